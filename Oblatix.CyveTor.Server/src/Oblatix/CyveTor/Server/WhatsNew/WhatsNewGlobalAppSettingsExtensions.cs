/*
 * Stores which What's new version a user has seen, as one string under a single settings key. The
 * save path opens a user-scoped updater, writes a fixed version string and commits it before the
 * updater is disposed.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.WhatsNew;

public static class WhatsNewGlobalAppSettingsExtensions
{
	public static string? GetWhatsNewSeenVersion(this IGlobalAppSettingsSnapshot snapshot)
		=> snapshot.Get<string>("whatsNewState.seenVersion");

	public static void SetWhatsNewSeenVersion(this IGlobalAppSettingsUpdater updater, string? value)
		=> updater.Update("whatsNewState.seenVersion", value, UpdateOptions.HideSecrets);

	public static async Task SaveWhatsNewSeenAsync(this GlobalAppSettings globalAppSettings, int userId, CancellationToken cancellationToken)
	{
		using var updater = await globalAppSettings.GetUpdaterAsync(SettingsScopes.User(userId), cancellationToken: cancellationToken).ConfigureAwait(false);
		updater.SetWhatsNewSeenVersion("2026.3");
		await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
	}
}
