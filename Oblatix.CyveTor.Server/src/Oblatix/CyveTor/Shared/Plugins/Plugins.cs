using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Shared.Plugins;

public record PluginSpec(string Id, string Name);

/// <summary>
/// A plug-in the host hands to the server: it registers its own services, which run in a service
/// scope of their own; server services resolve from the server's scope.
/// </summary>
public interface IPlugin
{
    PluginSpec Spec { get; }

    void RegisterServices(IServiceCollection services);
}

/// <summary>
/// Published while a plug-in's services are being registered, so that the server can add its own.
/// </summary>
public record PluginServicesRegistering(PluginContext Context, IServiceCollection Services);

public interface IPluginServiceProvider
{
    Task DeleteByUserIdAsync(int userId, CancellationToken cancellationToken = default);
}
