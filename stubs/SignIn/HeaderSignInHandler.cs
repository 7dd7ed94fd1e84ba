// STAND-IN for the sign-in service (Windows sign-in of the real deployment). A request names its
// Windows account in the X-CyveTor-User header ("DOMAIN\name"); the account is found or created
// through the server's user service like any Windows sign-in, and archived, deleted or locked
// accounts are refused. Nothing checks a password: use it only to try the server.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Oblatix.CyveTor.Server.Users;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.Host.SignIn;

public class HeaderSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IUserService userService)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "HeaderSignIn";
    public const string HeaderName = "X-CyveTor-User";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var accountName = Request.Headers[HeaderName].ToString().Trim();
        if (accountName.Length == 0)
            return AuthenticateResult.NoResult();

        // The account name stands in for the security identifier that a Windows sign-in gives.
        var source = new WindowsUserSource(accountName.ToLowerInvariant(), accountName, accountName.Split('\\')[^1], null);
        var user = (await userService.GetOrCreateUserAsync(source, Context.RequestAborted)).ServerUser;
        if (user.Archived || user.Deleted || user.LockSecret != null)
            return AuthenticateResult.Fail($"Account {accountName} may not sign in.");

        var identity = new ClaimsIdentity(
            [new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, accountName)], SchemeName);
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName));
    }
}

public static class HeaderSignInExtensions
{
    public static AuthenticationBuilder AddHeaderSignIn(this IServiceCollection services) =>
        services.AddAuthentication(HeaderSignInHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, HeaderSignInHandler>(HeaderSignInHandler.SchemeName, null);
}
