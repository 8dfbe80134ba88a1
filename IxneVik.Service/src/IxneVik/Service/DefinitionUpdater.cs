namespace IxneVik.Service;

/// <summary>
/// Fetches new definitions with freshclam, one update at a time, and has the scanner load them;
/// with AutoUpdateDefinitions it also updates once at start and then every few hours.
/// </summary>
public sealed class DefinitionUpdater(ServiceConfig config, ClamScanner scanner, ILogger<DefinitionUpdater> logger) : BackgroundService
{
    /// <summary>Within the six minutes that PipeWorker allows one connection.</summary>
    private const int TimeoutMs = 300_000;
    private static readonly TimeSpan Interval = TimeSpan.FromHours(4);
    private readonly SemaphoreSlim running = new(1);

    public EngineStatus Decorate(EngineStatus status) => status with
    {
        DefinitionUpdateAvailable = File.Exists(config.DefinitionUpdaterPath) && File.Exists(config.DefinitionUpdaterConfigPath),
        DefinitionUpdateRunning = running.CurrentCount == 0,
    };

    /// <summary>
    /// Throws InvalidOperationException with a message for the user when the updater is missing,
    /// fails or runs out of time.
    /// </summary>
    public async Task<EngineStatus> Update(CancellationToken ct)
    {
        if (!File.Exists(config.DefinitionUpdaterPath))
            throw new InvalidOperationException("No se encontró el actualizador de definiciones. Reinstala IxneVik.");
        await running.WaitAsync(ct);
        try
        {
            var (exitCode, _) = await ClamScanner.Run(config.DefinitionUpdaterPath,
                ["--config-file=" + config.DefinitionUpdaterConfigPath, "--datadir=" + config.DatabasePath], TimeoutMs, ct);
            if (exitCode != 0)
                throw new InvalidOperationException("No se pudieron actualizar las definiciones. Intenta nuevamente más tarde.");
            await scanner.Reload();
        }
        catch (TimeoutException)
        {
            throw new InvalidOperationException("La actualización de definiciones tardó demasiado. Intenta nuevamente más tarde.");
        }
        finally
        {
            running.Release();
        }
        return Decorate(await scanner.Status(ct));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (!config.AutoUpdateDefinitions) return;
        while (true)
        {
            try
            {
                await Update(stoppingToken);
            }
            catch (InvalidOperationException error)
            {
                logger.LogWarning("Automatic definitions update failed: {Message}", error.Message);
            }
            await Task.Delay(Interval, stoppingToken);
        }
    }
}
