/*
 * Reads and validates a JSON service configuration, then calls WorkerJob.AttachToProcessLifetime
 * before building the host. The configuration and services are registered as singletons, and
 * DefinitionUpdater and PipeWorker run as hosted services until shutdown.
 */
using System.Text.Json;
using IxneVik.Service;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

internal class Program
{
    private static async Task Main(string[] args)
    {
        bool console = args.Contains("--console");
        // Outside Windows, startup throws unless --console is given.
        if (!OperatingSystem.IsWindows() && !console)
            throw new PlatformNotSupportedException("Use --console for development outside Windows.");
        var path = Path.Combine(AppContext.BaseDirectory,
                "service.json");
        if (console)
        {
            // --config is honoured only in console mode, and only when a value follows it;
            // otherwise the service.json beside the executable is used.
            var at = Array.IndexOf(args, "--config");
            if (at >=
                0 && at + 1 < args.Length)
            {
                path = args[at + 1];
            }
        }
        // A JSON literal null deserializes to null and throws.
        var config = JsonSerializer.Deserialize<ServiceConfig>(File.ReadAllText(path),Wire.Json)
            ?? throw new InvalidDataException("Missing service configuration.");
        config.Validate();
        WorkerJob.AttachToProcessLifetime();
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddWindowsService(options =>
        {
            options.ServiceName = "IxneVik";
        });
        builder.Services.AddSingleton(config);
        builder.Services.AddSingleton<ClamScanner>();
        builder.Services.AddSingleton<ExecutionGuardStatus>();
        builder.Services.AddSingleton<DefinitionUpdater>();
        // Resolving through the provider makes the hosted service the same DefinitionUpdater
        // singleton that other services receive.
        builder.Services.AddHostedService(provider =>
                    provider.GetRequiredService<DefinitionUpdater>());
        builder.Services.AddHostedService<PipeWorker>();
        await builder.Build().RunAsync();
    }
}
