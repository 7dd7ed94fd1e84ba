using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Settings;

/// <summary>
/// The e-mail settings dialog: the SMTP settings the server's mails go out with.
/// </summary>
[Route("ui-api/settings/email")]
public class EmailController(GlobalAppSettings globalAppSettings) : Controller
{
    [Authorize]
    [HttpGet]
    public EmailModel Get() => new(globalAppSettings.GetSnapshot());
}
