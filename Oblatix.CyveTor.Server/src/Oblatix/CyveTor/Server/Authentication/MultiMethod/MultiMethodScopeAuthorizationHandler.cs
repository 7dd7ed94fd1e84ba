/*
 * Grants a scope requirement when the user's scopes include the required scope.
 */
using Microsoft.AspNetCore.Authorization;
using OpenIddict.Abstractions;

namespace Oblatix.CyveTor.Server.Authentication.MultiMethod;

public class MultiMethodScopeAuthorizationHandler : AuthorizationHandler<MultiMethodScopeRequirement>
{
    protected override Task HandleRequirementAsync(
        AuthorizationHandlerContext context,
        MultiMethodScopeRequirement requirement)
    {
        // The comparison is ordinal and case-sensitive; with no match this handler does not
        // succeed, and the outcome depends on other handlers.
        if (context.User.GetScopes().Contains(requirement.Scope, StringComparer.Ordinal))
        {
            context.Succeed(requirement);
        }

        return Task.CompletedTask;
    }
}
