using System;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Security;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader,        
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _effectiveAuthenticationTypeReader = effectiveAuthenticationTypeReader;
        _userDatabase = userDatabase;
        _logger = logger;
    }
    
    //- Get -------------------------------------------------------------------
    
    [Authorize]
    [HttpGet]
    [Route("")]
    public DeploymentFileDto Get()
    {
        // This runs before any try block, so if the assertion throws, the exception is not caught
        // here.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.View);

        var serverSettings = _globalAppSettings.GetSnapshot().GetDeploymentContent();
        DeploymentContentGuard.AssertDefined(serverSettings, true);
        return serverSettings;
    }

    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IEffectiveAuthenticationTypeReader _effectiveAuthenticationTypeReader;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;
    
    //- Check User ------------------------------------------------------------
    
    [Authorize]
    [HttpPost]
    [Route("checkUser")]
    public async Task<object> CheckUser(
        [FromBody] SetupPostViewModel model,
        CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.View);

        var effectiveAuthenticationType = _effectiveAuthenticationTypeReader.Value;

        // MultiMethod gets 404 before the user name is read, so the endpoint looks absent for that
        // type.
        if (effectiveAuthenticationType == "MultiMethod")
            return new StatusCodeResult(StatusCodes.Status404NotFound);
        
        var userName = model?.ClientUsername;
        
        try
        {
            if (string.IsNullOrEmpty(userName))
                return ClientValidStatus.Invalid;

            if (effectiveAuthenticationType == "CyveTor")
            {
                // The key is lowered before lookup, so "Alice" and "alice" query the same key.
                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey("CyveTor", userName.ToLower()), 
                    cancellationToken);
                if (users.Length == 0)
                    return ClientValidStatus.Invalid;
                // Only an entry without a LockSecret counts. One locked and one unlocked match
                // gives Valid, and all locked gives InvalidPassword. Two unlocked makes
                // SingleOrDefault throw, which the catch turns into Invalid.
                var cyveTorUser = users.SingleOrDefault(a => a.LockSecret == null);
                return cyveTorUser != null 
                    ? ClientValidStatus.Valid 
                    : ClientValidStatus.InvalidPassword;
            }
            
            var chunks = userName.Split('\\');
            if (chunks.Length != 2)
                return ClientValidStatus.Invalid;
            
            var clientPassword = model.ClientPassword;
            // Unless the form asks to change the password, the stored server password is tested
            // instead of the submitted one, so an untouched password field still validates.
            if (!model.UpdateClientPassword)
            {
                var currentSettings = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                DeploymentContentGuard.AssertDefined(currentSettings, false);
                clientPassword = currentSettings?.Server?.Password;
            }
            return CheckWindowsUser(chunks[0], chunks[1], clientPassword) ? ClientValidStatus.Valid : ClientValidStatus.Invalid;
        }
        catch (Exception ex)
        {
            // Any failure, including a lookup or settings error, is logged and reported as Invalid
            // instead of an error status.
            _logger.LogError(ex, "Error checking user {user}", userName);
            return ClientValidStatus.Invalid;
        }
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string user, string password)
    {
        // A domain equal to this machine's name, compared ignoring case, selects local machine
        // accounts; anything else is treated as a domain.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName) 
            ? ContextType.Machine 
            : ContextType.Domain;
        try
        {
            using var pc = new PrincipalContext(contextType, domain);
            return pc.ValidateCredentials(user, password);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking Windows user {user}", user);
            return false;
        }
    }
    
    //- Post ------------------------------------------------------------------
    
    [Authorize]
    [HttpPost]
    [Route("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.View);

        Response.ContentType = MediaTypes.ApplicationJson;
        
        // The attachment header makes browsers save the body as CyveTorTrackerSettings.json
        // instead of showing it.
        Response.Headers.Append("Content-Disposition", "attachment; filename=CyveTorTrackerSettings.json");
        
        // With no stored content, an empty DeploymentFileDto is exported, so the file still gets a
        // server URL and the override marker.
        var deploymentContent = _globalAppSettings.GetSnapshot().GetDeploymentContent() ?? new DeploymentFileDto();

        // A missing Server section is created and attached to the content, so the URL set below
        // reaches the output.
        var server = deploymentContent.Server ?? (deploymentContent.Server = new ClientSettingsServerDto());
        
        // Next lines, on makeup server URL is done so that it's always accessible from the client PC.
        // using the server URL from configuration may not work as it may be `localhost` or 127.0.0.1
        if (server.Url == null)
        {
            server.Url = $"{Request.Scheme}://{Request.Host}";
        }

        deploymentContent._override = "forbid";

        // Indented camelCase output with nulls omitted, so unset settings do not appear in the
        // file; a null Password, for example, leaves no password key.
        return Json(
            deploymentContent, 
            new JsonSerializerSettings
            {
                Formatting = Formatting.Indented,
                NullValueHandling = NullValueHandling.Ignore,
                ContractResolver = new CamelCasePropertyNamesContractResolver()
            });
    }    
}
