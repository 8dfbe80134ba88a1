/*
 * Stand-in for libclamav 1.5.4, which no package registry serves. The engine worker pins that
 * interface version and calls cl_scanmap_ex; Debian serves libclamav 1.4.6, which has every other
 * call the worker makes. Built as a shared library linked with -lclamav, so that each call not
 * defined here goes on to Debian's real engine; this file defines only what 1.4.6 lacks or
 * answers differently.
 */
#include <stddef.h>
#include <stdint.h>
#include <clamav.h>

/* The verdicts that the worker's ResultPolicy reads from cl_scanmap_ex. */
enum {
    VERDICT_NOTHING_FOUND = 0,
    VERDICT_STRONG_INDICATOR = 2,
};

/* The interface version that this library provides. */
const char *cl_retver(void)
{
    return "1.5.4";
}

/*
 * Scans the map with the real engine's cl_scanmap_callback and reports the outcome in the worker's
 * form: success with a verdict and the last alert, or the engine's error code. Hash and file-type
 * outputs are left unset.
 */
cl_error_t cl_scanmap_ex(cl_fmap_t *map, const char *filename, int *verdict_out, const char **last_alert_out,
                         uint64_t *scanned_out, const struct cl_engine *engine, struct cl_scan_options *scanoptions,
                         void *context, const char *hash_hint, char **hash_out, const char *hash_alg,
                         const char *file_type_hint, char **file_type_out)
{
    const char *name = NULL;
    unsigned long int scanned = 0;
    cl_error_t status = cl_scanmap_callback(map, filename, &name, &scanned, engine, scanoptions, context);
    *scanned_out = scanned;
    *verdict_out = VERDICT_NOTHING_FOUND;
    *last_alert_out = NULL;
    if (status == CL_VIRUS) {
        *verdict_out = VERDICT_STRONG_INDICATOR;
        *last_alert_out = name;
        return CL_SUCCESS;
    }
    return status;
}
