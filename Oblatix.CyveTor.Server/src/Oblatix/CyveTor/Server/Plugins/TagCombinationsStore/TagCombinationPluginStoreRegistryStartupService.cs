/*
 * Startup hook that starts the observer's subscription to plugin service registrations and always
 * reports success; stopping does nothing.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public class TagCombinationPluginStoreRegistryStartupService : IStartupService
{
    private readonly TagCombinationPluginStoreObserver _tagCombinationPluginStoreObserver;

    public TagCombinationPluginStoreRegistryStartupService(TagCombinationPluginStoreObserver tagCombinationPluginStoreObserver)
    {
        _tagCombinationPluginStoreObserver = tagCombinationPluginStoreObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // Returns at once; the subscription stays alive until the observer is disposed.
        _tagCombinationPluginStoreObserver.ObservePluginRegistrations();

        return Task.FromResult(StartupServiceStartResult.Success);
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
