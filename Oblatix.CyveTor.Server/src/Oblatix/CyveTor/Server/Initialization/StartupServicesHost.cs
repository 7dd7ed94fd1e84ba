/*
 * Starts the startup services one at a time at host start, awaiting each before the next, and
 * records each one that started. At stop, it stops the recorded services newest first. A failing
 * stop is logged and swallowed, so the remaining services are still stopped.
 */
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.Hosting;

namespace Oblatix.CyveTor.Server.Initialization;

/// <summary>
/// Starts every <see cref="IStartupService"/> in registration order when the host starts, and stops
/// them in reverse order when it stops.
/// </summary>
public class StartupServicesHost(IEnumerable<IStartupService> startupServices, ILogger<StartupServicesHost> logger) : IHostedService
{
    private readonly IStartupService[] _startupServices = startupServices.ToArray();
    private readonly List<IStartupService> _started = new();

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        foreach (var startupService in _startupServices)
        {
            var result = await startupService.StartAsync(cancellationToken).ConfigureAwait(false);
            // Recorded only after StartAsync returns. A service whose start throws is never
            // stopped, and that exception ends the loop, so later services do not start.
            _started.Add(startupService);
            logger.LogInformation("Startup service {Service}: {Result}", startupService.GetType().Name, result);
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var startupService in Enumerable.Reverse(_started))
        {
            try
            {
                await startupService.StopAsync(cancellationToken).ConfigureAwait(false);
                logger.LogInformation("Startup service {Service} stopped", startupService.GetType().Name);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Stopping startup service {Service} failed", startupService.GetType().Name);
            }
        }
        // Clearing means a second StopAsync call stops nothing.
        _started.Clear();
    }
}
