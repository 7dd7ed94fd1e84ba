using Oblatix.CyveTor.Shared.AppSettings;

internal enum LicenseKind
{
    /// <summary>No licence key: the trial.</summary>
    None,
    Key
}

/// <summary>
/// The applied licence with its record; for the trial, the trial's record.
/// </summary>
internal record LicenseInfo(ParsedLicense License, ActivityFilter Trial)
{
    public const int TrialUserCount = 5;

    public static readonly LicenseInfo Invalid = new(ParsedLicense.Empty, new ActivityFilter(true, null, TrialUserCount, "trial"));
}

/// <summary>
/// Validates licence keys against the product key. The product key is one of the values hidden from
/// readers of the original code, so no key validates here: every check ends as an invalid key.
/// </summary>
internal class LicenseDataProvider
{
    public ActivityFilter? GetLicenseInfo(string? licenseName, string? licenseKey)
    {
        if (string.IsNullOrEmpty(licenseName) || string.IsNullOrEmpty(licenseKey))
            return null;
        return ValidateLicenseKey(licenseName, licenseKey);
    }

    public ActivityFilter? ValidateLicenseKey(string keyPart, string secretPart) => null;
}

/// <summary>
/// Stores the applied licence (or "0" for the trial) in the licensing section of the client settings.
/// </summary>
internal class LicenseWriter(GlobalAppSettings globalAppSettings)
{
    public const string LicenseSettingName = "clientSettings.global.licensing.license";

    public async Task ApplyLicenseAndTrialAsync(ParsedLicense license, CancellationToken cancellationToken)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
        updater.Update(LicenseSettingName, license.Format(), UpdateOptions.HideSecrets);
        await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
