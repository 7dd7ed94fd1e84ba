/*
 * Maintains stored user records. One pass renames Windows accounts whose usernames collide
 * regardless of case, leaving one record per group with its name. Two reset paths look up a single
 * user by type and key, then replace the password hash and the encrypted token and cookie secret.
 * The soft reset first requires the stored reset secret to match the supplied one, while the hard
 * reset skips that check. Both throw ArgumentException on missing inputs and return null when no
 * user is found.
 */
using System.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernames(CancellationToken cancellationToken)
    {
        using var profiledTask = Profiler.Task();
        // Grouping is case-insensitive, so "Bob" and "bob" land together; only groups with two or
        // more records are kept for renaming.
        var groupedUsers = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                           .Where(a => a.UserType == "Windows")
                           .GroupBy(a => a.Username.MustNotBeNull("x.Username"), StringComparer.OrdinalIgnoreCase)
                           .ToDictionary(a => a.Key, a => a.ToArray())
                           .Where(a => a.Value.Length > 1);
        foreach (var (key, users) in groupedUsers)
        {
            // Under Windows authentication the directory lookup decides which record keeps the
            // name; otherwise, or when the found key matches no record in the group, the first
            // record is kept.
            var windowsUser = _effectiveAuthenticationTypeReader.Value == "Windows" ? _windowsUserFinder.Find(key) : null;
            var activeUser  = windowsUser != null ? users.SingleOrDefault(a => a.UserKey == windowsUser.UserKey) ?? users[0] : users[0];
            var i           = 0;
            foreach (var user in users.Where(a => a != activeUser))
            {
                // The first renamed record gets "_old", later ones "_old1", "_old2": three "bob"
                // records with the first kept become "bob", "bob_old", "bob_old1".
                var newUsername = $"{user.Username}_old{(i == 0 ? "" : i.ToString())}";
                await _userDatabase.SaveAsync(user.Update(newUsername, user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"User with id {user.UserId} renamed from {user.Username} to {newUsername}.");
                i++;
            }
        }
    }

    /// <summary>
    /// This method can be called when no one is logged in and user doesn't know current password.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using var profiledTask = Profiler.Task();
        // All four values must be non-empty, including the reset secret that proves the caller may
        // reset without the current password.
        if (string.IsNullOrEmpty(cyveTorUser.PasswordResetSecret) || string.IsNullOrEmpty(cyveTorUser.Password) || string.IsNullOrEmpty(cyveTorUser.Token) ||
            string.IsNullOrEmpty(cyveTorUser.CookieSecret))
        {
            throw new ArgumentException("ResetPassword arguments are missing.");
        }

        var users    = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
        var user     = users.SingleOrDefault();
        // The stored secret is held encrypted, so it is decrypted and compared ordinally; a null
        // stored secret or a mismatch returns null without saving.
        if (user?.PasswordResetSecret == null || TripleDesCipher.Decrypt(user.PasswordResetSecret) != cyveTorUser.PasswordResetSecret)
        {
            return null;
        }

        // Only the hash of the new password is stored, and the token and cookie secret are
        // encrypted before the updated record is saved.
        var hash     = _passwordHasher.HashPassword(cyveTorUser.Password);
        var token    = TripleDesCipher.Encrypt(cyveTorUser.Token);
        var cookie   = TripleDesCipher.Encrypt(cyveTorUser.CookieSecret);
        var response = user.ResetPassword(hash, token, cookie);
        return await _userDatabase.SaveAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// This method can be called when no one is logged in and user doesn't know current password.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordHardAsync(CyveTorUser cyveTorUser, CancellationToken cancellationToken)
    {
        using var profiledTask = Profiler.Task();
        if (string.IsNullOrEmpty(cyveTorUser.Password) || string.IsNullOrEmpty(cyveTorUser.Token) || string.IsNullOrEmpty(cyveTorUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var users  = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey), cancellationToken).ConfigureAwait(false);
        var user   = users.SingleOrDefault();
        // Unlike the soft reset, no reset secret is checked; finding the user is enough to
        // proceed.
        if (user == null)
        {
            return null;
        }

        var hash   = _passwordHasher.HashPassword(cyveTorUser.Password);
        var token  = TripleDesCipher.Encrypt(cyveTorUser.Token);
        var cookie = TripleDesCipher.Encrypt(cyveTorUser.CookieSecret);
        var result = user.ResetPasswordHard(hash, token, cookie);
        return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
    }
}
