/*
 * Registers the plug-in's services as singletons and runs the ConnectWise updater in a background
 * loop. StartAsync starts the loop and returns success without waiting for any update. Each pass
 * re-reads the settings and runs either a full update or, without multitenancy, a last-hour
 * update, then waits. StopAsync cancels the shared token and waits for the loop to end.
 */
using CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;
using CyveTor.Server.Plugins.ConnectWisePSA.Settings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.StartupServices;

namespace CyveTor.Server.Plugins.ConnectWisePSA;

/// <summary>
/// Keeps a tag combination list of ConnectWise PSA project tickets, service tickets and charge codes.
/// </summary>
public class ConnectWisePsaPlugin : IPlugin
{
    public PluginSpec Spec { get; } = new("connectwise-psa", "ConnectWise PSA");

    public void RegisterServices(IServiceCollection services)
    {
        services.AddSingleton<IDataProvider, ConnectWiseDataProvider>();
        services.AddSingleton<ConnectWiseTagCombinationsUpdater>();
        services.AddSingleton<IStartupService, ConnectWiseUpdateStartupService>();
    }
}

/// <summary>
/// Runs the updater in the background: the full update at start and then every full-update interval,
/// the last-hour update at every update interval between them (without multitenancy: with it, the
/// full update covers each user). The intervals are read again before each wait; failures are logged.
/// </summary>
public class ConnectWiseUpdateStartupService(
    ConnectWiseTagCombinationsUpdater updater,
    GlobalAppSettings appSettings,
    IMultitenancySettings multitenancySettings,
    TimeProvider timeProvider,
    ILogger<ConnectWiseUpdateStartupService> logger) : IStartupService
{
    private readonly CancellationTokenSource _stopping = new();
    private Task? _running;

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The loop observes only _stopping's token, so the caller's start token cannot cancel it.
        _running = Task.Run(() => RunAsync(_stopping.Token), CancellationToken.None);
        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Cancel before awaiting: the loop then ends by swallowing its OperationCanceledException,
        // so awaiting _running completes without throwing.
        await _stopping.CancelAsync().ConfigureAwait(false);
        if (_running != null)
            await _running.ConfigureAwait(false);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        DateTimeOffset? lastFullUpdate = null;
        try
        {
            while (true)
            {
                var settings = appSettings.GetSnapshot(SettingsScopes.Global).GetConnectWiseSettings();
                var now = timeProvider.GetUtcNow();
                // The filter lets exceptions raised after cancellation skip the warning and reach
                // the outer catch, which ends the loop.
                try
                {
                    // With no settings the threshold is zero, so every pass is a full update. With
                    // 60 and 5 minutes: a full update at 0, last-hour updates at 5 through 55, and
                    // a full update again at 60.
                    if (lastFullUpdate == null || now - lastFullUpdate >= (settings?.FullUpdateInterval ?? TimeSpan.Zero))
                    {
                        // Set before the call, so a failed full update is not retried until the
                        // full interval has passed again.
                        lastFullUpdate = now;
                        await updater.UpdateConnectWiseDataAsync(cancellationToken).ConfigureAwait(false);
                    }
                    else if (!multitenancySettings.Enabled)
                    {
                        await updater.UpdateConnectWisePsaForLastHourAsync(cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                {
                    logger.LogWarning(ex, "Updating ConnectWise PSA data failed.");
                }

                // The wait uses timeProvider's clock, and cancellation interrupts it.
                await Task.Delay(settings?.UpdateInterval ?? TimeSpan.FromMinutes(5), timeProvider, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
    }
}
