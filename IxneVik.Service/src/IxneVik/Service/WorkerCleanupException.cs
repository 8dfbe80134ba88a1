namespace IxneVik.Service;

/// <summary>
/// A worker's cleanup failed: Retry repeats a cleanup that failed before its session existed;
/// otherwise Step names the stage of the session's disposal that failed, with its cause.
/// </summary>
internal sealed class WorkerCleanupException(Func<Task>? retry, string? step, Exception? inner)
    : Exception("Worker cleanup failed.", inner)
{
    public Func<Task>? Retry { get; } = retry;
    public string? Step { get; } = step;
}
