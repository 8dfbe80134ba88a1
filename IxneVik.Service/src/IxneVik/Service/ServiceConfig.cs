/*
 * Holds the service's settings and derives file locations from them. The key file and staging
 * folder sit under DataPath, and the definition updater and its config default to the engine's
 * folder and the application folder. Validate rejects relative paths and any other pipe name, then
 * requires already provisioned storage.
 */
namespace IxneVik.Service;

public sealed record ServiceConfig(string EnginePath, string DatabasePath, string DataPath, string ClientSid,
    string PipeName = "IxneVik.v1", string? FreshClamPath = null, string? FreshClamConfigPath = null, bool AutoUpdateDefinitions = false,
    string? WorkerPath = null, string? WorkerSha256 = null, string? LibrarySha256 = null)
{
    public string TokenPath => Path.Combine(DataPath, "client.key");
    public string StagingPath => Path.Combine(DataPath, "staging");
    public string DefinitionUpdaterPath => FreshClamPath ?? Path.Combine(Path.GetDirectoryName(EnginePath)!, "freshclam.exe");
    public string DefinitionUpdaterConfigPath => FreshClamConfigPath ?? Path.Combine(AppContext.BaseDirectory, "freshclam.conf");
    /// <summary>
    /// Setting any one of the three worker values turns on the resident engine, and Validate then
    /// requires all of them.
    /// </summary>
    public bool ResidentEngine => WorkerPath is not null || WorkerSha256 is not null || LibrarySha256 is not null;
    public string NativeLibraryPath => Path.Combine(Path.GetDirectoryName(EnginePath)!, "libclamav.dll");

    public void Validate()
    {
        // Fully qualified means, for example, that "data" or "C:data" is rejected while "C:\data"
        // passes.
        foreach (var path in new[] { EnginePath, DatabasePath, DataPath })
            if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Paths must be absolute.");
        foreach (var path in new[] { DefinitionUpdaterPath, DefinitionUpdaterConfigPath })
            if (!Path.IsPathFullyQualified(path)) throw new InvalidDataException("Definition updater paths must be absolute.");
        if (PipeName != "IxneVik.v1") throw new InvalidDataException("Unexpected pipe name.");
        if (ResidentEngine)
        {
            // Both pinned hashes must pass WorkerFiles.Hash, and the worker path must be absolute.
            if (WorkerPath is null || !Path.IsPathFullyQualified(WorkerPath) || !WorkerFiles.Hash(WorkerSha256) || !WorkerFiles.Hash(LibrarySha256)) throw new InvalidDataException("Pinned worker configuration required.");
        }
        // Staging storage and a 32-byte client key must already exist; a missing key file gives
        // the same message.
        if (!Directory.Exists(StagingPath) || !File.Exists(TokenPath) || File.ReadAllBytes(TokenPath).Length != 32) throw new InvalidDataException("Run the installer to provision service storage.");
    }
}
