/*
 * Identifies a server timeline by schema name and home, where home is "device" or "server" and a
 * null home is stored as "device".
 */
using System;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

public static class TimelineHome
{
    public static readonly string Device = "device";
    public static readonly string Server = "server";
}

public class SettingsServerTimeline
{
    public static readonly string DefaultHome = TimelineHome.Device;
    
    public string SchemaName { get; }
    public string Home { get; }
    
    public SettingsServerTimeline(string schemaName, string home)
    {
        SchemaName = schemaName;
        Home = home ?? DefaultHome;
    }
    
    /// <summary>
    /// Both parts match ignoring case, and a null home argument means the default, so ("Sales",
    /// null) matches a timeline built as ("sales", "DEVICE").
    /// </summary>
    public bool Includes(string timelineSchemaName, string home)
    {
        return string.Equals(SchemaName, timelineSchemaName, StringComparison.OrdinalIgnoreCase)
               && string.Equals(Home, home ?? DefaultHome, StringComparison.OrdinalIgnoreCase);
    }
}
