using System.Diagnostics;
using IxneVik.Service;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxneVik.Tests;

public class RulesTests
{
    [Theory]
    [InlineData("relative path")]
    [InlineData("other pipe")]
    [InlineData("worker path alone")]
    [InlineData("missing key")]
    public void ValidateRefusesAnUnprovisionedOrChangedConfiguration(string fault)
    {
        var config = DevSetup.Scratch(resident: true);
        // Validating the untouched configuration first shows that any later throw comes from the
        // one fault under test, not from the setup.
        config.Validate();
        // The key file is removed only after a successful validation, so validation must check the
        // file each time it runs.
        if (fault == "missing key") File.Delete(config.TokenPath);
        var changed = fault switch
        {
            "relative path" => config with { DatabasePath = "database" },
            "other pipe" => config with { PipeName = "IxneVik.v2" },
            "worker path alone" => config with { WorkerSha256 = null, LibrarySha256 = null },
            _ => config,
        };
        Assert.Throws<InvalidDataException>(changed.Validate);
    }

    [Fact]
    public void StagingRecoveryRemovesOnlyStaleSnapshots()
    {
        var staging = DevSetup.Scratch(resident: false).StagingPath;
        string Snapshot(string name, TimeSpan age)
        {
            var path = Path.Combine(staging, name);
            File.WriteAllText(path, "");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
            return path;
        }
        var stale = Snapshot(new string('a', 32) + ".scan", TimeSpan.FromHours(1));
        var recent = Snapshot(new string('b', 32) + ".scan", TimeSpan.Zero);
        // This name has the same length and extension as the stale one and is just as old, yet it
        // must survive: removal depends on the name as well as the age.
        var foreign = Snapshot(new string('C', 32) + ".scan", TimeSpan.FromHours(1));
        Assert.Equal(1, StagingRecovery.RemoveOrphans(staging, DateTimeOffset.UtcNow, NullLogger.Instance));
        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(recent) && File.Exists(foreign));
    }

    [Fact]
    public async Task RecoverOrphansEndsTheJournaledWorkerAndRemovesItsFolder()
    {
        var stateRoot = Path.Combine(DevSetup.Scratch(resident: false).DataPath, "workers");
        var leftover = Path.Combine(stateRoot, "worker-" + Guid.NewGuid().ToString("N"));
        var other = Path.Combine(stateRoot, "keep");
        Directory.CreateDirectory(leftover);
        Directory.CreateDirectory(other);
        // The process would outlive the test by a minute unless RecoverOrphans ends it through the
        // journal.
        using var orphan = Process.Start("sleep", "60");
        await WorkerFiles.Journal(leftover, orphan);
        WorkerFiles.RecoverOrphans(stateRoot);
        Assert.True(orphan.HasExited);
        Assert.False(Directory.Exists(leftover));
        // A folder without a worker journal must be left in place.
        Assert.True(Directory.Exists(other));
    }
}
