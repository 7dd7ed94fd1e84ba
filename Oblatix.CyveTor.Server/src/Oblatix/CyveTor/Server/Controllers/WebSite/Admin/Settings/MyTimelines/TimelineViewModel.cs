/*
 * Describes one row of the timelines list returned by MyTimelinesController.Get; CanDelete and
 * CanMerge are worked out per row from the caller's permission and the user's server tag timeline.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class TimelineViewModel
{
    public string Username { get; set; }
    public string TimelineKey { get; set; }
    public string SchemaName { get; set; }
    public string DisplayName { get; set; }
    public DateTime UpdatedUtcTime { get; set; }
    /// <summary>
    /// Zero when the timeline has no last change id.
    /// </summary>
    public int CurrentChangeId { get; set; }
    public string Version { get; set; }
    public string DeviceDisplayName { get; set; }
    public bool CanDelete { get; set; }
    public bool CanMerge { get; set; }
}
