/*
 * Deletes and deactivates users through the user database and clears their work-time settings and
 * owned timelines. Delete loads a user by id, saves a deleted copy and only then calls
 * RemoveAllUserReferencesAsync with the saved record. Deactivate finds the stored user by type and
 * key and saves a deactivated copy. The two private helpers each remove one user's data by user
 * id.
 */
using Autofac;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.CurrentUsers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Server.Database;
using Oblatix.CyveTor.Server.Database.Locking;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.Initialization;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.Delete");

            // SingleOrDefault gives null when no user has this id and throws if more than one
            // matches.
            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] { userId }), cancellationToken)
                .ConfigureAwait(false);
            var serverUser = serverUsers.SingleOrDefault();
            // A missing or already deleted user returns early, so a repeated call saves nothing
            // again.
            if (serverUser == null || serverUser.Deleted)
            {
                return;
            }

            var serverUserToDelete = await _userDatabase.SaveAsync(serverUser.Delete(), cancellationToken).ConfigureAwait(false);

            // The record returned by SaveAsync is passed on, and references are removed only after
            // the deletion is stored.
            await RemoveAllUserReferencesAsync(serverUserToDelete, cancellationToken).ConfigureAwait(false);
        }

        public async Task<ServerUser?> Deactivate(ServerUser serverUser, CancellationToken cancellationToken)
        {
            // The stored user is matched by type and key, so only those two fields of the passed
            // instance are used.
            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken)
                .ConfigureAwait(false);
            var existingUser = serverUsers.SingleOrDefault();
            if (existingUser == null)
            {
                return null;
            }

            return await _userDatabase.SaveAsync(existingUser.Deactivate(), cancellationToken).ConfigureAwait(false);
        }

        private async Task CleanUpWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            IGlobalAppSettingsUpdater? globalAppSettings;
            if (_globalAppSettings.GetSnapshot().MultitenancyEnabled())
            {
                // Getting the updater ignores cancellation, while the commit below honours the
                // caller's token.
                globalAppSettings = await _globalAppSettings.GetUpdaterAsync(CancellationToken.None);
            }
            else
            {
                globalAppSettings = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            }

            try
            {
                var workTimeSettings = globalAppSettings.GetWorkTimeCustomWorkTime();

                // ToArray copies the matches before RemoveRange changes the list being filtered.
                // Settings with no user never match.
                var workTimeSettingsToRemove = workTimeSettings
                    .Where(setting => setting.User?.UserId == userId).ToArray();
                // Nothing is committed when the user has no custom work time. With three settings
                // and one for this user, two are saved.
                if (workTimeSettingsToRemove.Any())
                {
                    workTimeSettings.RemoveRange(workTimeSettingsToRemove);
                    globalAppSettings.SetWorkTimeCustomWorkTime(workTimeSettings);
                    await globalAppSettings.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // The updater is disposed even when the commit throws.
                globalAppSettings?.Dispose();
            }
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

            // Timelines owned by the user are deleted one after another, each awaited before the
            // next.
            foreach (var timeline in timelines.Where(timeline => timeline.OwnerId == userId))
            {
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
