namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

/// <summary>
/// Whether the account that trackers log on as can sign in.
/// </summary>
public enum ClientValidStatus
{
    Valid,
    Invalid,
    InvalidPassword
}
