/*
 * Converts a server entry between the legacy settings record and the JSON settings shape, in both
 * directions. On the way in, fields the legacy record lacks get fixed values. On the way out those
 * fields are dropped, so a round trip keeps only the URL, credentials, screenshot flag and
 * timelines. Timelines go through SettingsServerTimelineDto.Create on the way in and are rebuilt
 * from its SchemaName and Home on the way out.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.UserSettings.Dto;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

public class SettingsServer
{
    /// <summary>
    /// Builds the JSON server entry from a legacy server record; authentication is always set to
    /// Windows and tokens, tag refresh and headers are left null.
    /// </summary>
    public static SettingsServer CreateServerDtoFromLegacy(CyveTorSettingsServer server, int? publishInterval)
    {
        // The publish interval is kept only when it differs from 60. For example, null or 60 gives
        // a null SyncInterval, while 30 stays 30. Id reuses the URL because the legacy record has
        // no separate key.
        return new SettingsServer
        {
            Id = server.Url,
            Url = server.Url,
            AuthenticationType = "Windows",
            Username = server.Username,
            Password = server.Password,
            AccessToken = null,
            RefreshToken = null,
            SyncInterval = publishInterval == null || publishInterval == 60 ? null : publishInterval,
            TagRefreshInterval = null,
            DefaultRequestHeaders = null,
            Timelines = server.PublishedTimelines?
                .Select(a => SettingsServerTimelineDto.Create(new SettingsServerTimeline(a.TimelineType, a.TimelineHome)))
                .ToArray(),
            PublishScreenshots = server.PublishScreenshots
        };
    }
    
    /// <summary>
    /// Reverse mapping for the legacy format; returns null for a null server and keeps null
    /// timelines as null.
    /// </summary>
    public static CyveTorSettingsServer CreateCyveTorSettingsServerFromJsonServer(SettingsServer server)
    {
        if (server == null)
            return null;
        
        // Id, AuthenticationType, both tokens, both intervals and the request headers have no
        // legacy field and are lost here.
        return new CyveTorSettingsServer
        {
            Url = server.Url,
            Username = server.Username,
            Password = server.Password,
            PublishScreenshots = server.PublishScreenshots,
            PublishedTimelines = server.Timelines?.Select(a => new CyveTorSettingsServerPublishedTimeline
            {
                TimelineHome = a.Home,
                TimelineType = a.SchemaName
            }).ToArray()
        };
    }
    
    public string Id { get; set; }
    public string Url { get; set; }
    public string AuthenticationType { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    /// <summary>
    /// Null when the legacy publish interval was missing or equal to 60.
    /// </summary>
    public int? SyncInterval { get; set; }
    public int? TagRefreshInterval { get; set; }
    public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; }

    public SettingsServerTimelineDto[] Timelines { get; set; }

    public bool PublishScreenshots { get; set; }
}
