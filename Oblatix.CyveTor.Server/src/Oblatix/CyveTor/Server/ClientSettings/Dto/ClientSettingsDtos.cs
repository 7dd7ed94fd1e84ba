using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto;

/// <summary>
/// Settings the server hands to the trackers; the global part applies to every tracker.
/// </summary>
public record ClientSettingsDto(ClientSettingsLicensingDto? Licensing);

public record ClientSettingsLicensingDto(string? License);

public class ClientSettings(IGlobalAppSettingsSnapshot snapshot)
{
    public ClientSettingsDto? DeserializeGlobal() => snapshot.Get<ClientSettingsDto>("clientSettings.global");
}

/// <summary>
/// The tracker settings file that the setup page offers for download.
/// </summary>
public class DeploymentFileDto
{
    public ClientSettingsServerDto? Server { get; set; }
    public string? _override { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
}

public static class ClientSettingsExtensions
{
    public static ClientSettings GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => new(snapshot);

    public static DeploymentFileDto? GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DeploymentFileDto>("deploymentContent");
}

public static class DeploymentContentGuard
{
    /// <summary>
    /// When the content is required and none is stored, throws <see cref="NotFoundException"/>.
    /// </summary>
    public static void AssertDefined(DeploymentFileDto? content, bool required)
    {
        if (content == null && required)
            throw new NotFoundException("No deployment settings are stored.");
    }
}
