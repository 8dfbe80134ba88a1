using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IxneVik.Service;

namespace IxneVik.Tests;

/// <summary>
/// The development setup that stubs/start.sh prepares, made once for the whole test run, and
/// scratch configurations built on it.
/// </summary>
internal static class DevSetup
{
    /// <summary>The harmless string that stubs/definitions/ signs.</summary>
    public static readonly byte[] Marker = Encoding.ASCII.GetBytes("xx IXNEVIK-HARMLESS-TEST-MARKER yy");
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);
    public static readonly string Folder = Path.Combine(Root, ".dev");
    private static readonly Lazy<ServiceConfig> Prepared = new(Prepare);

    public static ServiceConfig Config => Prepared.Value;

    /// <summary>
    /// The setup's configuration with its own data folder (staging and a key) and its own
    /// database, holding the signature file unless empty is set.
    /// </summary>
    public static ServiceConfig Scratch(bool resident, bool empty = false)
    {
        var config = Config;
        var folder = Path.Combine(Folder, "tests", Guid.NewGuid().ToString("N"));
        var data = Path.Combine(folder, "data");
        var database = Path.Combine(folder, "database");
        Directory.CreateDirectory(Path.Combine(data, "staging"));
        Directory.CreateDirectory(database);
        File.WriteAllBytes(Path.Combine(data, "client.key"), RandomNumberGenerator.GetBytes(32));
        if (!empty) File.Copy(Path.Combine(Root, "stubs", "definitions", "ixnevik-test.ndb"), Path.Combine(database, "ixnevik-test.ndb"));
        return resident
            ? config with { DataPath = data, DatabasePath = database }
            : config with { DataPath = data, DatabasePath = database, WorkerPath = null, WorkerSha256 = null, LibrarySha256 = null };
    }

    /// <summary>The scanner's status once it is no longer starting.</summary>
    public static async Task<EngineStatus> Settled(ClamScanner scanner)
    {
        var timer = Stopwatch.StartNew();
        var status = await scanner.Status(default);
        while (status.State == "engine_starting" && timer.Elapsed < TimeSpan.FromSeconds(60))
        {
            await Task.Delay(100);
            status = await scanner.Status(default);
        }
        return status;
    }

    /// <summary>Scans the content as PipeWorker does, from a snapshot in the staging folder.</summary>
    public static Task<ScanResult> Scan(ClamScanner scanner, ServiceConfig config, byte[] content)
    {
        var snapshot = Path.Combine(config.StagingPath, Guid.NewGuid().ToString("N") + ".scan");
        File.WriteAllBytes(snapshot, content);
        return scanner.Scan(snapshot, Convert.ToHexStringLower(SHA256.HashData(content)), content.Length, default);
    }

    private static ServiceConfig Prepare()
    {
        using var script = Process.Start("bash", [Path.Combine(Root, "stubs", "start.sh"), "--prepare-only"]);
        script.WaitForExit();
        Assert.Equal(0, script.ExitCode);
        return JsonSerializer.Deserialize<ServiceConfig>(File.ReadAllText(Path.Combine(Folder, "service.json")), Wire.Json)!;
    }

    private static string FindRoot(string directory) =>
        File.Exists(Path.Combine(directory, "IxneVik.slnx")) ? directory : FindRoot(Path.GetDirectoryName(directory)!);
}
