/*
 * Once ObservePluginRegistrations has subscribed, each plugin's service collection gets
 * TagCombinationStore registered as a transient ITagCombinationStore as that plugin registers its
 * services.
 */
using Oblatix.CyveTor.Plugins.TagCombinationsStore;
using Oblatix.CyveTor.Shared.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore;

public class TagCombinationPluginStoreObserver : IDisposable
{
    private readonly IObservable<PluginServicesRegistering> _pluginServicesRegisteringObservable;
    private IDisposable? _pluginServicesRegisteringSubscription;

    public TagCombinationPluginStoreObserver(IObservable<PluginServicesRegistering> pluginServicesRegisteringObservable)
    {
        _pluginServicesRegisteringObservable = pluginServicesRegisteringObservable;
    }

    public void ObservePluginRegistrations()
    {
        // Subscribes only once; later calls keep the first subscription.
        if (_pluginServicesRegisteringSubscription == null)
            _pluginServicesRegisteringSubscription =
                _pluginServicesRegisteringObservable.Subscribe(OnPluginServicesRegistering);
    }

    public void OnPluginServicesRegistering(
        PluginServicesRegistering pluginServicesRegistering) =>
        pluginServicesRegistering.Services.AddTransient<ITagCombinationStore, TagCombinationStore>();

    /// <summary>
    /// Ends the subscription, so later plugin registrations no longer get the store.
    /// </summary>
    public void Dispose() => _pluginServicesRegisteringSubscription?.Dispose();
}
