using Oblatix.CyveTor.Server.Authentication;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public enum ServerUserOperation
{
    ChangeEmail,
    ResetPassword,
    Archive,
    Activate,
    Delete
}

/// <summary>
/// What the current user may do with another user's account. Activating an archived account needs
/// canActivateUsers (the caller's right to add an active user); nobody archives or deletes their
/// own account.
/// </summary>
public class UserAllowedOperationsBuilder(IEffectiveAuthenticationTypeReader effectiveAuthenticationTypeReader, int currentUserId, bool canActivateUsers)
{
    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        if (user.Deleted)
            return operations;

        if (user.UserType is CyveTorUser.Type or WindowsUserSource.Type || (user.UserType == "MultiMethod" && user.EmailSource is null))
            operations.Add(ServerUserOperation.ChangeEmail);
        if (user.UserType == CyveTorUser.Type && user.LockSecret == null && effectiveAuthenticationTypeReader.Value != WindowsUserSource.Type)
            operations.Add(ServerUserOperation.ResetPassword);
        if (user.UserId != currentUserId)
        {
            operations.Add(ServerUserOperation.Delete);
            if (!user.Archived)
                operations.Add(ServerUserOperation.Archive);
        }
        if (user.Archived && canActivateUsers)
            operations.Add(ServerUserOperation.Activate);

        return operations;
    }
}

/// <summary>
/// The allowed operations of several users, each computed once.
/// </summary>
public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    private readonly Dictionary<int, IReadOnlySet<ServerUserOperation>> _operations = new();

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) =>
        _operations.TryGetValue(user.UserId, out var operations)
            ? operations
            : _operations[user.UserId] = userAllowedOperationsBuilder.GetAllowedOperations(user);
}

/// <summary>
/// IsExisting is false when the account was created by this call.
/// </summary>
public record GetOrCreateUserResult(ServerUser ServerUser, bool IsExisting);

public interface IUserService
{
    Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllUserPermissionsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken);
}
