namespace IxneVik.Service;

/// <summary>
/// What OwnedWorkerSession.Start needs to launch one pinned worker; Prefix holds arguments placed
/// before the worker's own and may be null.
/// </summary>
internal sealed record WorkerLaunch(string Executable, string ExecutableHash, string Library, string LibraryHash,
    string Database, string StateRoot, int StartupTimeoutMs, bool RequireWindowsJob, string[]? Prefix);
