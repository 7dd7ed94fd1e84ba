/*
 * Marks What's new as seen for each newly created user. Saved-user batches are flattened into
 * single changes, only changes with no prior user state pass, and each starts an asynchronous
 * settings save.
 */
using System.Reactive;
using System.Reactive.Linq;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.WhatsNew;

public class WhatsNewUserSavedObserver(IObservable<UsersSaved> usersSavedObservable, GlobalAppSettings globalAppSettings, ILogger<WhatsNewUserSavedObserver> logger) : IDisposable
{
	private IDisposable? _subscription;

	public void Start()
	{
		// The ??= keeps repeated Start calls from subscribing twice, and Concat runs the saves one
		// at a time in arrival order.
		_subscription ??= usersSavedObservable
			.SelectMany(saved => saved.Changes)
			.Where(change => change.UserBeforeSave == null)
			.Select(change => Observable.FromAsync(() => SaveSeenAsync(change.UserId)))
			.Concat()
			.Subscribe();
	}

	public void Stop()
	{
		_subscription?.Dispose();
		_subscription = null;
	}

	public void Dispose() => Stop();

	private async Task SaveSeenAsync(int userId)
	{
		try
		{
			await globalAppSettings.SaveWhatsNewSeenAsync(userId, CancellationToken.None).ConfigureAwait(false);
		}
		catch (Exception exception)
		{
			// Logging here instead of rethrowing keeps one failed save from ending the
			// subscription.
			logger.LogError(exception, "Saving the What's new seen version failed for user {UserId}", userId);
		}
	}
}
