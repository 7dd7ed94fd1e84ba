/*
 * Turns a timeline into a transfer object, giving null for a null timeline and sending the default
 * home as null, which the timeline constructor maps back to "device"; the comparison is
 * case-sensitive, so "Device" is kept.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

public class SettingsServerTimelineDto
{
    public static SettingsServerTimelineDto Create(SettingsServerTimeline timeline)
    {
        if (timeline == null) return null;
        return new SettingsServerTimelineDto
        {
            SchemaName = timeline.SchemaName,
            Home = (timeline.Home == SettingsServerTimeline.DefaultHome ? null : timeline.Home)
        };
    }
    
    public string SchemaName { get; set; }
    public string Home { get; set; }
}
