/*
 * Checks whether one user may perform an operation, creates local users, and changes a user's
 * email, all through the user database. The operation check and user creation both ask whether the
 * user count is below the license limit. Creation also needs license info unless the account is a
 * non-hosted ADMIN. An email change loads one user by id, rebuilds it by user type, may reset its
 * password data, then saves it.
 */
using Autofac;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.Database.Locking;
using Oblatix.CyveTor.Server.Filters.WebSite;
using Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Server.Modules;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Models;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;

#nullable enable

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    #region Read

    public async Task<bool> CheckAllowedOperationsAsync(ServerUser user,
                                                        int currentUserId,
                                                        ServerUserOperation serverUserOperation,
                                                        CancellationToken cancellationToken = default)
    {
        // The license headroom decides which operations the builder offers for the target user as
        // seen by currentUserId; the result is true only if the requested operation is in that
        // set.
        var userCount                    = await this.IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var usersOperationBuilder        = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(this._effectiveAuthenticationTypeReader, currentUserId, userCount));
        var hasPermissionToUpdateAccount = usersOperationBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
        return hasPermissionToUpdateAccount;
    }

    #endregion

    #region Create

    public async Task<ServerUser> CreateUserAsync(IUserSource cyveTorUser, CancellationToken cancellationToken = default)
    {
        using var profiler = Profiler.Task("UserService.CreateUserAsync");

        var user = (CyveTorUser)cyveTorUser;
        // Username, secret and a valid email are all required before anything else runs.
        if (string.IsNullOrEmpty(user.LockSecret) || string.IsNullOrEmpty(user.Username) || !user.ValidateEmail())
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        if (_licenseReader.GetLicenseInfo() is null)
        {
            // With no license, only a user named ADMIN in any case passes, and only when IS_HOSTED
            // is not "true" in any case; for example "admin" with IS_HOSTED unset is allowed,
            // while "admin" with IS_HOSTED=TRUE is rejected.
            var isHosted = Environment.GetEnvironmentVariable("IS_HOSTED")?.ToLowerInvariant() == "true";
            var isAllow = user.Username?.ToUpperInvariant() == "ADMIN" &&
                          isHosted != true;
            if (isAllow != true)
            {
                _logger.LogError("Task CreateUser(): License not found");
                throw new UnauthorizedAccessException("License not found");
            }
        }

        // The stored password value is the encrypted secret, and the user type is set to
        // "CyveTor".
        var passwordHash  = TripleDesCipher.Encrypt(user.LockSecret);
        var serverUser    = ServerUser.CreateNew("CyveTor",
                                                 user.UserKey,
                                                 user.Username,
                                                 user.DisplayName,
                                                 null,
                                                 null,
                                                 null,
                                                 null,
                                                 passwordHash,
                                                 1,
                                                 null);
        var countIsAllowed = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        // Over the license limit, the user is still saved but in archived state rather than
        // rejected.
        if(!countIsAllowed)
        {
            serverUser = serverUser.Archive();
        }

        serverUser = await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        return serverUser;
    }

    #endregion

    #region Update

    public async Task ChangeUserEmailAsync(int userId, CancellationToken cancellationToken, string email)
    {
        using var profiler   = Profiler.Task("UserService.ChangeUserEmailAsync");
        // The query is filtered to this single id; SingleOrDefault yields null for no match and
        // throws if more than one row comes back.
        var       serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        var       serverUser  = serverUsers.SingleOrDefault();
        if (serverUser == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // For "CyveTor" users the username and email both become the new address and the user key
        // is rebuilt from it. "Windows" users keep their username and key. "MultiMethod" users
        // change only when no email source is set, and any other type throws.
        serverUser = serverUser.UserType switch
        {
            "CyveTor" => serverUser.Update(email, serverUser.DisplayName, CyveTorUser.CreateUserKey(email), email),
            "Windows" => serverUser.Update(serverUser.Username.MustNotBeNull(), serverUser.DisplayName, serverUser.UserKey, email),
            "MultiMethod" when serverUser.EmailSource is null => serverUser with
                                                                 {
                                                                     Email = email, UpdatedUtcTime = SettingsTimeProvider.Current.GetUtcDateTimeNow(DateTimeKind.Utc)
                                                                 },
            "MultiMethod" => throw new ArgumentValidationException("The email address is supplied by the user's sign-in method."),
            _ => throw new UserNotFoundException()
        };

        if (serverUser.Password is not null)
        {
            // The current password is passed along with two newly generated, encrypted tokens.
            serverUser = serverUser.ResetPasswordHard(serverUser.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
        }

        // The save uses CancellationToken.None, so cancelling the caller's token after the lookup
        // does not stop it.
        await _userDatabase.SaveAsync(serverUser, CancellationToken.None).ConfigureAwait(false);
        _logger.LogInformation($"User updated: UserId {serverUser.UserId}, UserKey {serverUser.UserKey}");
    }

    #endregion
}
