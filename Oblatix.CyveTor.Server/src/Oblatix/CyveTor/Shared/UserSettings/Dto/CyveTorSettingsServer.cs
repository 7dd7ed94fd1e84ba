/*
 * Settable shapes for a server entry of the legacy tracker settings and for the timelines it
 * publishes. Every property except the screenshot flag may be null.
 */
namespace Oblatix.CyveTor.Shared.UserSettings.Dto;

/// <summary>
/// A server entry of the legacy tracker settings.
/// </summary>
public class CyveTorSettingsServer
{
    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public bool PublishScreenshots { get; set; }
    public CyveTorSettingsServerPublishedTimeline[]? PublishedTimelines { get; set; }
}

public class CyveTorSettingsServerPublishedTimeline
{
    public string? TimelineType { get; set; }
    public string? TimelineHome { get; set; }
}
