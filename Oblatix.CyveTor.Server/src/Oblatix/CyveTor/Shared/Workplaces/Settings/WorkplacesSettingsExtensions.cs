/*
 * Reads whether workplaces are enabled from the global app settings, treating an absent value as
 * off.
 */
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Workplaces.Settings;

public static class WorkplacesSettingsExtensions
{
    public static bool GetWorkplaceEnabled(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<bool?>("workplaces.enabled") ?? false;
}
