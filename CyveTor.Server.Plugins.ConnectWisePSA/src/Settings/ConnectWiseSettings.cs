using Connectwise.Client;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

/// <summary>
/// Where the ConnectWise PSA REST API is and the keys it is called with; PrivateKey is decrypted,
/// null when none is stored.
/// </summary>
public record ConnectWiseConfiguration(string SiteUrl, string? CompanyId, string? PublicKey, string? PrivateKey, string? ClientId);

/// <summary>
/// What the plug-in fetches and how often: tickets closed longer ago than ResolvedWithinDays are
/// left out; the last-hour update runs every UpdateInterval, the full update every FullUpdateInterval.
/// </summary>
public record ConnectWiseSettings(string SiteUrl, int ResolvedWithinDays, TimeSpan UpdateInterval, TimeSpan FullUpdateInterval);

/// <summary>
/// Settings under "connectWise.": siteUrl (without it there are no ConnectWise settings),
/// companyId, publicKey, privateKey (encrypted with <see cref="IEncryptor"/>), clientId, resolvedWithinDays,
/// maxTicketCount, updateIntervalMinutes, fullUpdateIntervalMinutes.
/// </summary>
public static class ConnectWiseSettingsExtensions
{
    public static ConnectWiseSettings? GetConnectWiseSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string>("connectWise.siteUrl") is { Length: > 0 } siteUrl
            ? new ConnectWiseSettings(
                siteUrl,
                snapshot.Get<int?>("connectWise.resolvedWithinDays") ?? 30,
                TimeSpan.FromMinutes(snapshot.Get<int?>("connectWise.updateIntervalMinutes") ?? 5),
                TimeSpan.FromMinutes(snapshot.Get<int?>("connectWise.fullUpdateIntervalMinutes") ?? 60))
            : null;

    public static ConnectWiseConfiguration? GetConnectWiseConfiguration(this IGlobalAppSettingsSnapshot snapshot, IEncryptor encryptor) =>
        snapshot.GetConnectWiseSettings() is { } settings
            ? new ConnectWiseConfiguration(
                settings.SiteUrl,
                snapshot.Get<string>("connectWise.companyId"),
                snapshot.Get<string>("connectWise.publicKey"),
                snapshot.Get<string>("connectWise.privateKey") is { Length: > 0 } privateKey ? encryptor.Decrypt(privateKey) : null,
                snapshot.Get<string>("connectWise.clientId"))
            : null;

    /// <summary>
    /// The most items fetched of each kind.
    /// </summary>
    public static int GetConnectWiseMaxTicketCount(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<int?>("connectWise.maxTicketCount") ?? 1000;
}

public static class ConnectWiseSdkConfigurationProvider
{
    /// <summary>
    /// The SDK's configuration from the settings; null when there are no ConnectWise settings.
    /// </summary>
    public static Configuration? CreateConnectWiseApiConfigurationFromSettings(IGlobalAppSettingsSnapshot snapshot, IEncryptor encryptor) =>
        snapshot.GetConnectWiseConfiguration(encryptor) is { } configuration
            ? new Configuration
            {
                SiteUrl = configuration.SiteUrl,
                CompanyId = configuration.CompanyId,
                PublicKey = configuration.PublicKey,
                PrivateKey = configuration.PrivateKey,
                ClientId = configuration.ClientId
            }
            : null;
}
