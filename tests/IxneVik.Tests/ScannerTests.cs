/*
 * Exercises ClamScanner end to end against a scratch configuration from DevSetup. It covers a
 * resident engine that must settle before it scans, the same engine refusing to start after the
 * library pin is changed, and the command-line path. It also covers a DefinitionUpdater that fills
 * an empty database, after which the scanner it was given can see the new definitions. Each test
 * owns its scanner and disposes it asynchronously at the end.
 */
using IxneVik.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxneVik.Tests;

public class ScannerTests
{
    [Fact]
    public async Task ResidentEngineScansThroughTheWorker()
    {
        var config = DevSetup.Scratch(resident: true);
        await using var scanner = new ClamScanner(config, NullLogger<ClamScanner>.Instance);
        // Settled is awaited first so the verdicts below come from a ready engine rather than one
        // still loading.
        Assert.Equal("ready", (await DevSetup.Settled(scanner)).State);
        Assert.Equal("clean", (await DevSetup.Scan(scanner, config, "nothing here"u8.ToArray())).Verdict);
        var infected = await DevSetup.Scan(scanner, config, DevSetup.Marker);
        Assert.Equal("infected", infected.Verdict);
        Assert.StartsWith("IxneVik.Test.Marker", Assert.Single(infected.Detections));
        // Empty content is expected to be reported as skipped rather than clean.
        Assert.Equal("skipped", (await DevSetup.Scan(scanner, config, [])).Verdict);
    }

    [Fact]
    public async Task WrongLibraryPinStopsTheEngine()
    {
        // Only the pin differs from the first test's setup, so the engine_error state and the
        // error verdict can be traced to the pin check.
        var config = DevSetup.Scratch(resident: true) with { LibrarySha256 = new string('0', 64) };
        await using var scanner = new ClamScanner(config, NullLogger<ClamScanner>.Instance);
        Assert.Equal("engine_error", (await DevSetup.Settled(scanner)).State);
        Assert.Equal("error", (await DevSetup.Scan(scanner, config, DevSetup.Marker)).Verdict);
    }

    [Fact]
    public async Task CommandLineScannerReportsTheSignature()
    {
        var config = DevSetup.Scratch(resident: false);
        await using var scanner = new ClamScanner(config, NullLogger<ClamScanner>.Instance);
        var infected = await DevSetup.Scan(scanner, config, DevSetup.Marker);
        Assert.Equal("infected", infected.Verdict);
        Assert.StartsWith("IxneVik.Test.Marker", Assert.Single(infected.Detections));
    }

    [Fact]
    public async Task UpdateBringsDefinitionsThatTheEngineThenLoads()
    {
        var config = DevSetup.Scratch(resident: true, empty: true);
        await using var scanner = new ClamScanner(config, NullLogger<ClamScanner>.Instance);
        var updated = await new DefinitionUpdater(config, scanner, NullLogger<DefinitionUpdater>.Instance).Update(default);
        Assert.True(File.Exists(Path.Combine(config.DatabasePath, "ixnevik-test.ndb")));
        Assert.Equal("ready", updated.State);
        Assert.Equal("infected", (await DevSetup.Scan(scanner, config, DevSetup.Marker)).Verdict);

        // A FreshClamPath inside the database folder is expected to make Update throw.
        var missing = new DefinitionUpdater(config with { FreshClamPath = config.DatabasePath + "/freshclam" }, scanner,
            NullLogger<DefinitionUpdater>.Instance);
        await Assert.ThrowsAsync<InvalidOperationException>(() => missing.Update(default));
    }
}
