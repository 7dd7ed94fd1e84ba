using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Security;

namespace Oblatix.CyveTor.Shared.Users;

/// <summary>
/// The user an operation runs for, with the operations the user's server roles allow.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken Token)
{
    public int UserId => User.UserId;
}

public interface IUserAccessor
{
    UserContext? User { get; }
}

public interface IUserContextScopeFactory
{
    /// <summary>
    /// Makes the context current for this async flow until the returned scope is disposed.
    /// </summary>
    IDisposable Create(UserContext userContext);
}

public class UserContextFactory(ServerRoleDatabase serverRoleDatabase)
{
    public async Task<UserContext> CreateAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
        var roles = await serverRoleDatabase.GetRolesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        return new UserContext(user, AuthorizationToken.FromRoles(roles));
    }
}
