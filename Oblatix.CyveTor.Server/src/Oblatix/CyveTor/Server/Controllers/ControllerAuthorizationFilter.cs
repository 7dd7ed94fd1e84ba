/*
 * Decides for each MVC controller action whether the caller's token grants every operation that
 * the controller's namespace requires, and sets a forbid result when one is missing. Actions that
 * are not controller actions, controllers whose own route is "privateapi" or lies under
 * "privateapi/", and actions with allow-anonymous metadata skip the check. GetRequiredOperations
 * maps the controller's full type name to operations lazily, and the loop stops at the first one
 * the token refuses.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.Controllers;

public class ControllerAuthorizationFilter : IAuthorizationFilter
{
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        // Pokud je autorizace vynechana v rámci celého controlleru
        if (context.ActionDescriptor is not ControllerActionDescriptor controllerActionDescriptor)
        {
            return;
        }
        var controllerRoute = controllerActionDescriptor.ControllerTypeInfo.GetCustomAttribute<RouteAttribute>(false);
        if (controllerRoute != null)
        {
            // Only a route attribute declared directly on the controller class counts, because
            // inheritance is off. For example, "privateapi/jobs" is skipped, while "privateapix"
            // is still checked.
            if (controllerRoute.Template == "privateapi" || controllerRoute.Template.StartsWith("privateapi/"))
            {
                return;
            }
        }
        // Pokud je nastavení AllowAnonymous atributem na metodě
        if (context.ActionDescriptor.EndpointMetadata.Any(a => a is IAllowAnonymous))
        {
            return;
        }
        
        // Autorizace (operace podle controlleru)
        var tokenAccessor = context.HttpContext.RequestServices.GetRequiredService<IAuthorizationTokenAccessor>();

        foreach (var operation in GetRequiredOperations(controllerActionDescriptor.ControllerTypeInfo.FullName!))
        {
            if (!tokenAccessor.Token.IsAuthorized(operation))
            {
                context.Result = new ForbidResult();
                return;
            }
        }
    }

    private IEnumerable<Operation> GetRequiredOperations(string controllerName)
    {
        // Public website controllers yield nothing, so the caller's loop runs zero times and the
        // request passes.
        if (controllerName.StartsWith("Oblatix.CyveTor.Server.Controllers.WebSite.Public."))
        {
            yield break;
        }
        
        // Api controllers need ViewData and every other controller needs Configure. A controller
        // under WebSite.Reports therefore yields Configure and then ViewReport.
        if (controllerName.StartsWith("Oblatix.CyveTor.Server.Controllers.Api."))
        {
            yield return Operation.ViewData;
        }
        else
        {
            yield return Operation.Configure;
        }
        if (controllerName.StartsWith("Oblatix.CyveTor.Server.Controllers.WebSite.Reports."))
        {
            yield return Operation.ViewReport;
        }
    }
}
