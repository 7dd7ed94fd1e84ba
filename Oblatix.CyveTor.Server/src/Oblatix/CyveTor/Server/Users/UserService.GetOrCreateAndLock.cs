/*
 * Resolves a user source to a stored user, creating the user when none matches its type and key,
 * under a lock keyed by that type and key so two calls for the same identity cannot both create
 * it. A new user is saved as archived when the count of unarchived users has already reached the
 * license limit. The batch method resolves its sources one at a time, in order. Locking a user
 * stores the encrypted lock secret on the existing record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Database.Locking;
using Oblatix.CyveTor.Server.Licensing;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.GetOrCreateUserAsync"))
			{
				// Different identities proceed in parallel; only the lookup-then-save for one
				// identity is serialized.
				using (var lockHandle = await _getOrCreateUserLock
					.LockAsync(UserTypeAndKey.Format(userSource.UserType, userSource.UserKey), cancellationToken)
					.ConfigureAwait(false))
				{
					var databaseQuery = UserDatabaseQuery.All
						.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

					var users = await _userDatabase.GetAsync(databaseQuery, cancellationToken).ConfigureAwait(false);
					// SingleOrDefault throws if more than one record matches, so type and key must
					// identify at most one user.
					var CurrentUser = users.SingleOrDefault();

					if (CurrentUser == null)
					{
						// Only the exact type CyveTorUser is refused creation; a subclass would
						// fall through and be created.
						if (userSource.GetType() == typeof(CyveTorUser))
							throw new UserNotFoundException();

						using (Profiler.Task("CreateUser"))
						{
							// If no details come back, the name defaults to empty and the email to
							// null.
							var userDetails = await userSource.GetUserDetailsAsync(
								TimeSpan.FromSeconds(10),
								cancellationToken);

							CurrentUser = ServerUser.CreateNew(
								userSource.UserType,
								userSource.UserKey,
								userSource.Username ?? "",
								userDetails?.Name ?? "",
								userDetails?.Email,
								null,
								null,
								null,
								null,
								0,
								null);

							var callerAllowed = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
							// Over the limit the user is still saved, but archived.
							if (!callerAllowed)
								CurrentUser = CurrentUser.Archive();

							CurrentUser = await _userDatabase
								.SaveAsync(CurrentUser, cancellationToken)
								.ConfigureAwait(false);

							// False marks a newly created user; the final return passes true for
							// an existing one.
							return new GetOrCreateUserResult(CurrentUser, false);
						}
					}
					else if (CurrentUser.Username != (userSource.Username ?? ""))
					{
						// Only the username is refreshed; display name and key are kept.
						CurrentUser = await _userDatabase
							.SaveAsync(
								CurrentUser.Update(userSource.Username ?? "", CurrentUser.DisplayName, CurrentUser.UserKey),
								cancellationToken)
							.ConfigureAwait(false);
					}

					return new GetOrCreateUserResult(CurrentUser, true);
				}
			}
		}

		public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.GetOrCreateUsersAsync"))
			{
				var results = new List<ServerUser>();
				// A failure stops the loop; users already saved stay saved, but no array is
				// returned.
				foreach (var userSource in userSources)
				{
					var serverUser = (await GetOrCreateUserAsync(userSource, cancellationToken)
						.ConfigureAwait(false))
						.ServerUser;

					results.Add(serverUser);
				}
				return results.ToArray();
			}
		}

		public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken)
		{
			var license = _licenseReader.GetLicenseInfo();
			var infos = await _userDatabase
				.GetAsync(UserDatabaseQuery.All
					with { IncludeArchived = false }, cancellationToken)
				.ConfigureAwait(false);

			// With no license the limit is 1, so only an empty user set allows an active new user;
			// with MaxCount 5, four users give true and five give false.
			var returnValue = infos.Length < (license?.Trial.MaxCount ?? 1);
			return returnValue;
		}

		public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
		{
			using (Profiler.Task("UserService.LockUserAsync"))
			{
				// Any other source type makes this cast throw.
				var cyveTorUser = (CyveTorUser)user;
				if (string.IsNullOrEmpty(cyveTorUser.LockSecret))
					throw new ArgumentException("LockUser arguments are missing.");

				var databaseQuery = UserDatabaseQuery.All
					.WithUserTypeAndKey(cyveTorUser.UserType, cyveTorUser.UserKey);

				var users = await _userDatabase
					.GetAsync(databaseQuery, cancellationToken)
					.ConfigureAwait(false);

				var serverUser = users.SingleOrDefault();
				// An unknown user yields null instead of being created.
				if (serverUser == null)
					return null;

				var lockedUser = serverUser.Lock(TripleDesCipher.Encrypt(cyveTorUser.LockSecret));
				return await _userDatabase
					.SaveAsync(lockedUser, cancellationToken)
					.ConfigureAwait(false);
			}
		}
	}
}
