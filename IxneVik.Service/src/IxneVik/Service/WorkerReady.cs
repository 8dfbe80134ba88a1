namespace IxneVik.Service;

/// <summary>
/// A worker's readiness as its session accepted it; DatabaseTime is null when the definitions carry
/// no time.
/// </summary>
internal sealed record WorkerReady(string Version, long DatabaseVersion, DateTimeOffset? DatabaseTime, string Fingerprint);
