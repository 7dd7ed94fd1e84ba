using System.Security.Cryptography;
using System.Text;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Shared.Security;

public enum Operation
{
    View,
    ViewData,
    ViewReport,
    Configure,
    License,
    MixedSettingsModify
}

/// <summary>
/// The operations a user may run. The Administrator role grants every operation, any other user
/// gets the viewing ones.
/// </summary>
public class AuthorizationToken(IReadOnlySet<Operation> operations)
{
    public static readonly AuthorizationToken None = new(new HashSet<Operation>());

    private static readonly Operation[] ViewingOperations = [Operation.View, Operation.ViewData, Operation.ViewReport];

    public static AuthorizationToken FromRoles(IEnumerable<string> roles) =>
        new(roles.Contains(ServerRoleDatabase.Administrator) ? Enum.GetValues<Operation>().ToHashSet() : ViewingOperations.ToHashSet());

    public bool IsAuthorized(Operation operation) => operations.Contains(operation);

    /// <summary>
    /// Throws <see cref="UnauthorizedAccessException"/>, which web requests answer with 403.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

/// <summary>
/// The token of the current user context; without one nothing is allowed.
/// </summary>
public class AuthorizationTokenAccessor(IUserAccessor userAccessor) : IAuthorizationTokenAccessor
{
    public AuthorizationToken Token => userAccessor.User?.Token ?? AuthorizationToken.None;
}

public static class HashHelper
{
    public static string GetHashAsBase64String(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
