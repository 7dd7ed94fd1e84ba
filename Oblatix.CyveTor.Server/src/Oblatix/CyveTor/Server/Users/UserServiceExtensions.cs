/*
 * Gets the operations the current user may perform on one user by running the batch permission
 * lookup over a single-element list.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
        this IUserService userService,
        ServerUser user,
        int currentUserId,
        CancellationToken cancellationToken = default)
    {
        var allowedOperations =
            await userService.GetAllUserPermissionsAsync(currentUserId, new[] { user }, cancellationToken).ConfigureAwait(false);

        // Single throws unless the lookup returns exactly one entry.
        return allowedOperations.Single().Value;
    }
}
