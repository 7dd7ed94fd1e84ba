/*
 * Stores user accounts as documents, filters them by query and announces each save to subscribers.
 * Configure registers User documents with the user id as both id and owner, an index of type and
 * key, and the update time. GetAsync narrows the stored read by ids when ids are given and applies
 * the remaining filters in memory. SaveAsync reads all stored users under a lock to find the
 * previous version, numbers new accounts and grants Administrator to the first one. It then
 * publishes a single UsersSaved after the lock is released.
 */
using System.Reactive.Subjects;
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Users;

public interface IUserDatabase
{
    Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default);

    Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default);

    Task<ServerUser?> GetUserAsync(int userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// A user with UserId 0 is new and gets the next id.
    /// </summary>
    Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default);

    Task DeleteAsync(int userId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Archived users are included unless asked otherwise; users marked as deleted only when asked.
/// </summary>
public record UserDatabaseQuery(IReadOnlyList<int>? UserIds = null, string? UserType = null, string? UserKey = null)
{
    /// <summary>
    /// The default query has no id, type or key filter, includes archived users and excludes users
    /// marked as deleted.
    /// </summary>
    public static readonly UserDatabaseQuery All = new();

    public bool IncludeArchived { get; init; } = true;
    public bool IncludeMarkedAsDeleted { get; init; }

    public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

    public UserDatabaseQuery WithUserId(int userId) => WithUserIds(userId);

    public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

    /// <summary>
    /// A null filter matches anything, while an empty UserIds list matches no user. Example:
    /// WithUserId(5) on a user marked as deleted is false unless IncludeMarkedAsDeleted is set.
    /// </summary>
    public bool Matches(ServerUser user) =>
        (UserIds == null || UserIds.Contains(user.UserId)) &&
        (UserType == null || user.UserType == UserType) &&
        (UserKey == null || user.UserKey == UserKey) &&
        (IncludeArchived || !user.Archived) &&
        (IncludeMarkedAsDeleted || !user.Deleted);
}

public record UsersSaved(IReadOnlyList<UserSaved> Changes);

/// <summary>
/// UserBeforeSave is null for a new account.
/// </summary>
public record UserSaved(int UserId, ServerUser? UserBeforeSave, ServerUser UserAfterSave);

/// <summary>
/// Users are documents of type "User" with the user id as id and owner. The first account ever
/// created gets the Administrator role.
/// </summary>
public class UserDatabase(DocumentDatabase documentDatabase, ServerRoleDatabase serverRoleDatabase)
    : IUserDatabase, IDocumentDatabase, IObservable<UsersSaved>, IDisposable
{
    /// <summary>
    /// Serializes saves so that id assignment and the first-account check see a consistent store.
    /// </summary>
    private readonly AsyncLock _saveLock = new();
    private readonly Subject<UsersSaved> _usersSaved = new();

    public void Configure()
    {
        // The index is the type and key joined by a slash, as UserTypeAndKey.Format builds it.
        documentDatabase.Configure(DocumentConfiguration.Create<ServerUser>()
            .SetDocumentType("User")
            .SetComputedId(u => u.UserId.ToString())
            .SetComputedOwner(u => u.UserId.ToString())
            .SetComputedIndex(u => UserTypeAndKey.Format(u.UserType, u.UserKey))
            .SetUpdatedUtcTime(u => u.UpdatedUtcTime, false));
    }

    public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken = default)
    {
        // Only ids go into the document query; Matches applies the rest, so a query by type and
        // key reads every user.
        var documentQuery = query.UserIds == null ? DocumentQuery.All : DocumentQuery.All.WithIds(query.UserIds.Select(id => id.ToString()).ToArray());
        return await documentDatabase.GetAsync<ServerUser>(documentQuery, cancellationToken)
            .Where(query.Matches)
            .ToArrayAsync(cancellationToken).ConfigureAwait(false);
    }

    public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken = default) =>
        GetAsync(UserDatabaseQuery.All, cancellationToken);

    /// <summary>
    /// Null when the id is absent, or when the user is marked as deleted, because All excludes such
    /// users.
    /// </summary>
    public async Task<ServerUser?> GetUserAsync(int userId, CancellationToken cancellationToken = default) =>
        (await GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();

    public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken = default)
    {
        UserSaved change;
        using (await _saveLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            // Reads the raw documents rather than going through GetAsync. Users marked as deleted
            // therefore still count as a previous version and for the highest id, so their ids are
            // not handed out again.
            var stored = await documentDatabase.GetAsync<ServerUser>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
            var before = stored.SingleOrDefault(u => u.UserId == user.UserId);
            // Id 0 means new: stored ids 1, 2 and 4 give 5, and an empty store gives 1. A nonzero
            // id that is not stored throws UserNotFoundException instead of creating the user.
            if (user.UserId == 0)
                user = user with { UserId = stored.Select(u => u.UserId).DefaultIfEmpty().Max() + 1 };
            else if (before == null)
                throw new UserNotFoundException();

            var saved = await documentDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            // An empty store before this save makes this the first account, which gets the
            // Administrator role. The check runs inside the lock, so only one save can find the
            // store empty.
            if (stored.Length == 0)
                await serverRoleDatabase.AddRoleAsync(saved.UserId, ServerRoleDatabase.Administrator, cancellationToken).ConfigureAwait(false);
            // The previous version is null for a new account.
            change = new UserSaved(saved.UserId, before, saved);
        }

        // Published after the lock is released, as a batch of one change.
        _usersSaved.OnNext(new UsersSaved([change]));
        return change.UserAfterSave;
    }

    /// <summary>
    /// Removes the document outright, whereas ServerUser.Delete only marks it. This path publishes
    /// no UsersSaved.
    /// </summary>
    public Task DeleteAsync(int userId, CancellationToken cancellationToken = default) =>
        documentDatabase.DeleteAsync<ServerUser>(DocumentQuery.All.WithIds(userId.ToString()), cancellationToken);

    public IDisposable Subscribe(IObserver<UsersSaved> observer) => _usersSaved.Subscribe(observer);

    public void Dispose() => _usersSaved.Dispose();
}
