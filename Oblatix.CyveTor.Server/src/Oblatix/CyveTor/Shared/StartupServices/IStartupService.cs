namespace Oblatix.CyveTor.Shared.StartupServices;

/// <summary>
/// A part of the server that starts with it, in registration order, and stops in reverse order.
/// </summary>
public interface IStartupService
{
    Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken);

    Task StopAsync(CancellationToken cancellationToken);
}

public enum StartupServiceStartResult
{
    Success
}
