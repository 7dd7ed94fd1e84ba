/*
 * Updates stored user records in the user database: it refreshes names from Active Directory,
 * unlocks a locked user by checking a supplied lock secret and storing new credentials, sets a
 * primary team, and records a mail error. The unlock, primary-team and mail-error methods each
 * load the user by key or id, expect at most one match, apply a change method on the loaded record
 * and save the record it returns. Every public method opens a profiler task that spans the whole
 * call through a using declaration.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task UpdateNamesFromActiveDirectory(IEnumerable<ServerUser> users,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

        // Users are updated one at a time, each awaited before the next, so an exception stops the
        // remaining updates.
        foreach (var user in users)
        {
            await UpdateNameFromActiveDirectory(user, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.UnlockUserAsync");

        // The cast throws InvalidCastException when the source is not a CyveTorUser.
        var cyveTorUser = (CyveTorUser)user;
        // All four values are required, and a null or empty one raises ArgumentException before
        // the database is queried.
        if (string.IsNullOrEmpty(cyveTorUser.LockSecret) ||
            string.IsNullOrEmpty(cyveTorUser.Password) ||
            string.IsNullOrEmpty(cyveTorUser.Token) ||
            string.IsNullOrEmpty(cyveTorUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        var dbUsers = await _userDatabase.GetAsync(
            UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);

        var dbUser = dbUsers.SingleOrDefault();
        // A missing user, a user without a stored lock secret and a wrong secret all return null,
        // so callers cannot tell them apart; the stored secret is decrypted before comparing.
        if (dbUser is not { LockSecret: not null } || !LockSecretMatches(TripleDesCipher.Decrypt(dbUser.LockSecret), cyveTorUser.LockSecret))
        {
            return null;
        }

        // The password is hashed, while the token and cookie secret are encrypted with the same
        // cipher as the lock secret.
        var passwordHash = _passwordHasher.HashPassword(cyveTorUser.Password);
        var passwordSecret = TripleDesCipher.Encrypt(cyveTorUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(cyveTorUser.CookieSecret);

        var dbUserToSave = dbUser.Unlock(passwordHash, passwordSecret, cookieSecret);

        return await _userDatabase.SaveAsync(dbUserToSave, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the UTF-16 bytes with FixedTimeEquals, so "abc" against "abd" checks all six bytes
    /// rather than stopping at the first difference; null on either side gives false.
    /// </summary>
    private static bool LockSecretMatches(string stored, string supplied)
    {
        return stored is not null && supplied is not null &&
            CryptographicOperations.FixedTimeEquals(
                MemoryMarshal.AsBytes(stored.AsSpan()),
                MemoryMarshal.AsBytes(supplied.AsSpan()));
    }

    /// <summary>
    /// A null primaryTeamId is passed on to SetPrimaryTeamId, and an unknown user id returns null
    /// without saving.
    /// </summary>
    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId,
        CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.SetPrimaryTeamAsync");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false);
        var dbUser = users.SingleOrDefault();
        if (dbUser is null)
        {
            return null;
        }

        dbUser = dbUser.SetPrimaryTeamId(primaryTeamId);

        return await _userDatabase.SaveAsync(dbUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task("UserService.SetMailErrorAsync");

        var dbUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] { userId }), cancellationToken).ConfigureAwait(false);
        var dbUser = dbUsers.SingleOrDefault();
        // Unlike SetPrimaryTeamAsync, an unknown id throws instead of returning null.
        if (dbUser is null)
        {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        // The error is recorded only for CyveTor users that still have a lock secret, or
        // MultiMethod users with a password method that holds a reset secret; anything else throws
        // and nothing is saved.
        if (dbUser.UserType == "CyveTor")
        {
            if (string.IsNullOrEmpty(dbUser.LockSecret))
            {
                throw new InvalidOperationException("Invalid user active status.");
            }
        }
        else if (dbUser.UserType == "MultiMethod")
        {
            if (!(dbUser.AuthMethods is { } methods && methods.Any(a => a.MethodType == "password" && a.PasswordResetSecret is not null)))
            {
                throw new InvalidOperationException("The user has no outstanding password link.");
            }
        }
        else
        {
            throw new InvalidOperationException("Invalid user type");
        }

        dbUser = dbUser.SetMailError(mailError);

        await _userDatabase.SaveAsync(dbUser, cancellationToken).ConfigureAwait(false);
    }
}
