namespace IxneVik.EngineWorker;

internal static class ResultPolicy
{
    /// <summary>
    /// Maps native outcomes to a status. Only "clean" with no error and no warnings is trusted, and
    /// "infected" is trusted only without errors or warnings.
    /// </summary>
    internal static (string Result, bool Trusted) Classify(int error, int verdict, string? label, bool warnings)
    {
        // Enforcement fails closed for every native error class and for native
        // warnings.
        if (label is { Length: > 512 or 0 } || label?.Any(char.IsControl) == true)
        {
            return ("error", false);
        }
        // Verdicts outside 0 to 3 are not recognised and yield "error".
        if (verdict is < 0 or > 3)
        {
            return ("error", false);
        }

        var noErrorOrWarning = error == 0 && !warnings;
        // Even with a nonnull alert label, "possible" is not a known detection.
        var incompleteLabel = label is not null && new[]
        {
            "Heuristics.Limits.", "Heuristics.Encrypted.", "Heuristics.Broken.",
        }.Any(prefix => label.StartsWith(prefix, StringComparison.Ordinal));
        // An infected verdict is still reported as infected when errors or warnings occurred, but
        // untrusted.
        if (verdict == 2 && label is not null && !incompleteLabel)
        {
            return ("infected", noErrorOrWarning);
        }
        if (incompleteLabel || !noErrorOrWarning || verdict == 3)
        {
            return ("incomplete", false);
        }
        // Clean requires verdict 0 or 1 and no label. Any other combination is an error.
        return verdict is 0 or 1 && label is null ? ("clean", true) : ("error", false);
    }
}
