/*
 * Part of UserService that reads one user by user type and key, records a password-reset request,
 * and builds the allowed operations for a batch of users. The two lookups query _userDatabase with
 * the same type-and-key filter, and the reset path also saves the changed user back through it.
 * GetAsync and ForgetPasswordAsync are timed with Profiler scopes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;


namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using(Profiler.Task("UserService.GetAsync"))
        {
            // SingleOrDefault yields null when no user matches and throws when the query returns
            // more than one user.
            return(await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType,
                                                                                     userSource.UserKey),
                                                cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }
    }

    public async Task<ServerUser?> ForgetPasswordAsync(
        CyveTorUser cyveTorUser,
        CancellationToken cancellationToken)
    {
        using(Profiler.Task("UserService.ForgetPasswordAsync"))
        {
            // Both the secret and the date must be present, because both are passed to
            // ServerUser.ForgetPassword below.
            if(string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || cyveTorUser.PasswordResetDate == null)
            {
                throw new ArgumentException("ForgetPassword arguments are missing.");
            }

            var serverUser = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType,
                                                                                                 cyveTorUser
                                                                                                     .UserKey),
                                                        cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if(serverUser == null)
            {
                return null;
            }

            // A user with a non-empty LockSecret gets no reset and returns null, the same result
            // as an unknown user.
            if(!string.IsNullOrEmpty(serverUser.LockSecret))
            {
                return null;
            }

            // The secret goes through TripleDesCipher.Encrypt before it reaches the user record,
            // and the result of SaveAsync is what the caller receives.
            var forgetPassword = serverUser.ForgetPassword(
                TripleDesCipher.Encrypt(cyveTorUser.PasswordResetSecret),
                cyveTorUser.PasswordResetDate.Value);
            return await _userDatabase.SaveAsync(forgetPassword, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllUserPermissionsAsync(int currentUserId,
                                                                                                                                  IEnumerable<ServerUser> users,
                                                                                                                                  CancellationToken cancellationToken)
    {
        // The admin check runs once and is shared by the builder for every user in the batch.
        var currentUserIsAdmin = await IsCurrentUserAdminAsync(cancellationToken).ConfigureAwait(false);
        var usersOperationBuilder =
            new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(_effectiveAuthenticationTypeReader,
                                                                               currentUserId,
                                                                               currentUserIsAdmin));

        // Keys are UserId, so duplicate ids make ToDictionary throw, and an empty sequence gives
        // an empty dictionary.
        return users.ToDictionary(a => a.UserId, usersOperationBuilder.GetAllowedOperations);
    }
}
