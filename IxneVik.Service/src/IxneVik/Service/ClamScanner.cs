using System.Diagnostics;

namespace IxneVik.Service;

/// <summary>
/// Scans snapshots with the resident engine worker when the worker fields are set, otherwise with
/// ClamAV's command-line scanner at EnginePath, run once for each scan.
/// </summary>
public sealed class ClamScanner : IAsyncDisposable
{
    /// <summary>Above the worker's own 120-second scan limit, so the engine gives up first.</summary>
    private const int ScanTimeoutMs = 180_000;
    /// <summary>Loading a full set of official definitions takes a while.</summary>
    private const int StartupTimeoutMs = 300_000;
    private static readonly EngineStatus Starting = new(false, "engine_starting", "", null, "ClamAV", false, false,
        "El motor de análisis se está iniciando.");
    private static readonly EngineStatus Failed = new(false, "engine_error", "", null, "ClamAV", false, false,
        "El motor de análisis no está disponible. Actualiza las definiciones o reinstala IxneVik.");
    private readonly ServiceConfig config;
    private readonly ILogger<ClamScanner> logger;
    /// <summary>Null for the command-line scanner.</summary>
    private readonly WorkerLaunch? launch;
    /// <summary>Held by a scan or by a replacement, so the session never changes under a scan.</summary>
    private readonly SemaphoreSlim turn = new(1);
    private readonly Lock sync = new();
    private OwnedWorkerSession? session;
    private EngineStatus status = Starting;
    private Task replacing = Task.CompletedTask;
    private Func<Task>? cleanupRetry;

    public ClamScanner(ServiceConfig config, ILogger<ClamScanner> logger)
    {
        this.config = config;
        this.logger = logger;
        if (!config.ResidentEngine) return;
        launch = new WorkerLaunch(config.WorkerPath!, config.WorkerSha256!, config.NativeLibraryPath, config.LibrarySha256!,
            config.DatabasePath, Path.Combine(config.DataPath, "workers"), StartupTimeoutMs, OperatingSystem.IsWindows(), null);
        // The engine starts in the background as the service starts; a hello meanwhile sees
        // engine_starting.
        _ = Replace(false);
    }

    public Task<EngineStatus> Status(CancellationToken ct)
    {
        if (launch is null) return Task.FromResult(File.Exists(config.EnginePath) ? Ready("", null) : Failed);
        // A worker that died or served its last scan is replaced in the background.
        if (session is { CanAccept: false }) _ = Replace(false);
        return Task.FromResult(replacing.IsCompleted ? status : Starting);
    }

    /// <summary>
    /// A failed engine gives the verdict error rather than an exception, so that PipeWorker can
    /// check whether the host's antivirus took the snapshot; a request cancelled through ct throws.
    /// </summary>
    public async Task<ScanResult> Scan(string snapshot, string sha256, long length, CancellationToken ct)
    {
        var timer = Stopwatch.StartNew();
        try
        {
            if (launch is null) return await ScanOnce(snapshot, sha256, length, timer, ct);
            // A worker that died or served its last scan is replaced before this scan.
            if (session is not { CanAccept: true }) await Replace(false);
            await turn.WaitAsync(ct);
            try
            {
                var result = await (session ?? throw new IOException("Worker unavailable."))
                    .Scan(snapshot, sha256, length, ScanTimeoutMs, ct);
                return new ScanResult(result.Verdict, result.Sha256, result.Bytes, result.Detections, Message(result.Verdict),
                    result.DurationMs, result.InspectionComplete);
            }
            finally
            {
                turn.Release();
            }
        }
        catch (Exception error) when (!ct.IsCancellationRequested)
        {
            logger.LogWarning("Scan failed: {Error}", error.GetType().Name);
            return new ScanResult("error", sha256, length, [], Message("error"), timer.ElapsedMilliseconds);
        }
    }

    /// <summary>
    /// Loads new definitions: the resident engine replaces its session and waits until it is ready
    /// or has failed; the command-line scanner reads them on every run anyway.
    /// </summary>
    public Task Reload() => launch is null ? Task.CompletedTask : Replace(true);

    /// <summary>Ends the worker when the service stops.</summary>
    public async ValueTask DisposeAsync()
    {
        await replacing;
        await turn.WaitAsync();
        if (Interlocked.Exchange(ref session, null) is { } current) await Clean(() => current.DisposeAsync().AsTask());
    }

    /// <summary>
    /// Runs ClamAV's command-line scanner on the snapshot: exit code 0 is clean, 1 infected with the
    /// names from its FOUND lines, anything else an error.
    /// </summary>
    private async Task<ScanResult> ScanOnce(string snapshot, string sha256, long length, Stopwatch timer, CancellationToken ct)
    {
        var (exitCode, output) = await Run(config.EnginePath, ["--no-summary", "--database=" + config.DatabasePath, snapshot],
            ScanTimeoutMs, ct);
        // Each detection is a line "<path>: <name> FOUND".
        var detections = output.Split('\n').Where(line => line.EndsWith(" FOUND", StringComparison.Ordinal))
            .Select(line => line[(line.LastIndexOf(": ", StringComparison.Ordinal) + 2)..^" FOUND".Length]).ToArray();
        var verdict = exitCode switch { 0 => "clean", 1 => "infected", _ => "error" };
        return new ScanResult(verdict, sha256, length, verdict == "infected" ? detections : [], Message(verdict),
            timer.ElapsedMilliseconds);
    }

    /// <summary>
    /// Runs a ClamAV program and returns its exit code and standard output; past the time limit it is
    /// ended with a TimeoutException, and when ct is cancelled it is ended too.
    /// </summary>
    internal static async Task<(int ExitCode, string Output)> Run(string program, string[] arguments, int timeoutMs,
        CancellationToken ct)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true,
        }) ?? throw new IOException("Program could not start.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(timeoutMs);
        try
        {
            var output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            return (process.ExitCode, output);
        }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException();
        }
    }

    /// <summary>
    /// Replaces the session; unless again is set, a replacement already under way serves instead.
    /// </summary>
    private Task Replace(bool again)
    {
        lock (sync)
        {
            // On the thread pool, so that no caller runs the start's synchronous part.
            if (again || replacing.IsCompleted) replacing = Task.Run(ReplaceSession);
            return replacing;
        }
    }

    private async Task ReplaceSession()
    {
        await turn.WaitAsync();
        try
        {
            // The old session is disposed before the new one starts, so one worker runs at a time.
            if (Interlocked.Exchange(ref session, null) is { } old) await Clean(() => old.DisposeAsync().AsTask());
            if (cleanupRetry is { } retry)
            {
                cleanupRetry = null;
                await Clean(retry);
            }
            session = await OwnedWorkerSession.Start(launch!, CancellationToken.None);
            status = Ready(session.Ready.Version, session.Ready.DatabaseTime);
        }
        catch (Exception error)
        {
            // Start cleans up what it launched; a cleanup that failed there is retried before the
            // next start.
            if (error is WorkerCleanupException cleanup) cleanupRetry = cleanup.Retry ?? cleanupRetry;
            logger.LogError("Engine worker could not start: {Error}", error.GetType().Name);
            status = Failed;
        }
        finally
        {
            turn.Release();
        }
    }

    /// <summary>
    /// Runs one cleanup; a failure is logged and its retry, where it has one, kept for the next start.
    /// </summary>
    private async Task Clean(Func<Task> cleanup)
    {
        try
        {
            await cleanup();
        }
        catch (WorkerCleanupException error)
        {
            cleanupRetry = error.Retry ?? cleanupRetry;
            logger.LogWarning("Engine worker cleanup failed at {Step}: {Error}", error.Step ?? "launch",
                error.InnerException?.GetType().Name);
        }
    }

    private static EngineStatus Ready(string version, DateTimeOffset? definitionsUpdatedAt) =>
        new(true, "ready", version, definitionsUpdatedAt, "ClamAV", true, false, "Motor listo para el análisis manual.");

    private static string Message(string verdict) => verdict switch
    {
        "clean" => "No se encontraron amenazas.",
        "infected" => "Se detectó una amenaza. No abras este archivo.",
        "incomplete" => "El análisis no pudo completarse; no des este archivo por seguro.",
        "skipped" => "El archivo está vacío; no había nada que analizar.",
        _ => "El motor de análisis falló; no des este archivo por seguro.",
    };
}
