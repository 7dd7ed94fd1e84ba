/*
 * Runs two cleanup passes over the user database: one removes every reference to users marked as
 * deleted, the other clears password resets that are older than one day or have no reset date.
 * Each pass loads users once, filters them in memory, then awaits its work per user one at a time
 * inside a profiler scope.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

#nullable enable

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllDeletedUserReferences", null))
            {
                // The All query is widened to return users marked as deleted, and the Where below
                // keeps only those.
                ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
                foreach (ServerUser user in users.Where(u => u.Deleted))
                {
                    await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null))
            {
                ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
                var expiredUsers = users.Where(u =>
                {
                    if (u.PasswordResetSecret == null)
                        return false;
                    // A reset secret with no recorded date is treated as expired.
                    if (!u.PasswordResetDate.HasValue)
                        return true;
                    // The current time is read for each user as the lazy Where is enumerated by
                    // the foreach.
                    DateTime now = _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc);
                    TimeSpan age = now.Subtract(u.PasswordResetDate.Value);
                    // The comparison is strict: an age of 25 hours gives about 1.04 days and
                    // expires, while exactly 24 hours gives 1.0 and stays.
                    return age.TotalDays > 1d;
                });
                foreach (ServerUser user in expiredUsers)
                {
                    await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
