/*
 * Ties the new-user What's new observer to the startup service lifecycle: starting subscribes it
 * and stopping unsubscribes it. Start reports success at once, because subscribing does not wait
 * for any save.
 */
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.WhatsNew;

public class WhatsNewStartupService : IStartupService
{
	private readonly WhatsNewUserSavedObserver _userSavedObserver;

	public WhatsNewStartupService(WhatsNewUserSavedObserver userSavedObserver)
	{
		_userSavedObserver = userSavedObserver;
	}
	
	public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
	{
		_userSavedObserver.Start();
		return Task.FromResult(StartupServiceStartResult.Success);
	}

	public Task StopAsync(CancellationToken cancellationToken)
	{
		_userSavedObserver.Stop();
		return Task.CompletedTask;
	}
}
