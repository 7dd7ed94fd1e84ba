using System.Reactive.Subjects;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

public record PluginContext(PluginSpec Spec);

/// <summary>
/// Loads the plug-ins at start: each gets a fresh service collection with its own registrations,
/// <see cref="PluginServicesRegistering"/> is published for it, and its services live in a child
/// lifetime scope of the server. The startup services a plug-in registers start with it.
/// </summary>
public class PluginServiceProvider(IEnumerable<IPlugin> plugins, ILifetimeScope serverScope, ILogger<PluginServiceProvider> logger)
    : IPluginServiceProvider, IStartupService, IObservable<PluginServicesRegistering>, IDisposable
{
    private readonly Subject<PluginServicesRegistering> _registering = new();
    private readonly List<(PluginContext Context, ILifetimeScope Scope, IStartupService[] StartupServices)> _loaded = new();

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        var serverStartupServices = serverScope.Resolve<IEnumerable<IStartupService>>();
        foreach (var plugin in plugins)
        {
            var context = new PluginContext(plugin.Spec);
            var services = new ServiceCollection();
            plugin.RegisterServices(services);
            _registering.OnNext(new PluginServicesRegistering(context, services));

            var scope = serverScope.BeginLifetimeScope(builder =>
            {
                builder.RegisterInstance(context);
                builder.Populate(services);
            });
            var startupServices = scope.Resolve<IEnumerable<IStartupService>>().Except(serverStartupServices).ToArray();
            _loaded.Add((context, scope, startupServices));
            foreach (var startupService in startupServices)
                await startupService.StartAsync(cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Plug-in {PluginId} loaded", context.Spec.Id);
        }

        return StartupServiceStartResult.Success;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        foreach (var (_, scope, startupServices) in Enumerable.Reverse(_loaded))
        {
            foreach (var startupService in startupServices.Reverse())
                await startupService.StopAsync(cancellationToken).ConfigureAwait(false);
            await scope.DisposeAsync().ConfigureAwait(false);
        }
        _loaded.Clear();
    }

    /// <summary>
    /// The services of a loaded plug-in.
    /// </summary>
    public IServiceProvider GetServices(string pluginId) =>
        _loaded.Single(p => p.Context.Spec.Id == pluginId).Scope.Resolve<IServiceProvider>();

    /// <summary>
    /// Plug-ins keep what they hold per user in the server's stores (settings, tag combination
    /// lists), which are cleaned up with the user; their service scopes are shared by all users.
    /// </summary>
    public Task DeleteByUserIdAsync(int userId, CancellationToken cancellationToken = default) => Task.CompletedTask;

    public IDisposable Subscribe(IObserver<PluginServicesRegistering> observer) => _registering.Subscribe(observer);

    public void Dispose() => _registering.Dispose();
}
