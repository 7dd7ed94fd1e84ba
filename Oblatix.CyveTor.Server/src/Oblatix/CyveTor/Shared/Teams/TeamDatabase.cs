/*
 * Stores teams as documents in the shared document database and pushes each save to subscribers.
 * Configure must run first so that Team documents are keyed by TeamId. SaveAsync holds a lock
 * while it gives a new team its id and writes it, then publishes the stored team once the lock is
 * released. DeleteUserFromAllTeamsAsync reads every team and re-saves each one that lists the user
 * through SaveAsync, so each of those changes is published too.
 */
using System.Reactive.Subjects;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// A membership with an environment counts only within that environment.
/// </summary>
public record TeamMember(int UserId, int? EnvironmentId);

public record Team(int TeamId, string Name, IReadOnlyList<TeamMember> Members);

public record TeamSaved(Team Team);

/// <summary>
/// Teams are documents of type "Team"; every save is published as <see cref="TeamSaved"/>.
/// </summary>
public class TeamDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase, IObservable<TeamSaved>, IDisposable
{
    /// <summary>
    /// Serializes saves so that two new teams cannot read the same highest id and both take it.
    /// </summary>
    private readonly AsyncLock _saveLock = new();
    /// <summary>
    /// OnNext calls observers synchronously, so subscribers run on the thread that saved.
    /// </summary>
    private readonly Subject<TeamSaved> _teamSaved = new();

    public void Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<Team>()
            .SetDocumentType("Team")
            .SetComputedId(t => t.TeamId.ToString()));
    }

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken = default) =>
        documentDatabase.GetAsync<Team>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).AsTask();

    /// <summary>
    /// A team with TeamId 0 is new and gets the next id.
    /// </summary>
    public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken = default)
    {
        using (await _saveLock.LockAsync(cancellationToken).ConfigureAwait(false))
        {
            // Id 0 means new: the next id is the highest stored id plus one, so ids 3 and 7 give
            // 8. With no teams, DefaultIfEmpty yields 0 and the first team gets 1.
            if (team.TeamId == 0)
                team = team with { TeamId = (await GetAllAsync(cancellationToken).ConfigureAwait(false)).Select(t => t.TeamId).DefaultIfEmpty().Max() + 1 };
            // The team the database returns is the one that gets published and returned.
            team = await documentDatabase.SaveAsync(team, cancellationToken).ConfigureAwait(false);
        }

        // Published outside the lock, so a slow observer does not delay other saves.
        _teamSaved.OnNext(new TeamSaved(team));
        return team;
    }

    public async Task DeleteUserFromAllTeamsAsync(int userId, CancellationToken cancellationToken = default)
    {
        foreach (var team in await GetAllAsync(cancellationToken).ConfigureAwait(false))
        {
            // Teams without the user are skipped and not re-saved, so they raise no event.
            if (team.Members.Any(m => m.UserId == userId))
                await SaveAsync(team with { Members = team.Members.Where(m => m.UserId != userId).ToArray() }, cancellationToken).ConfigureAwait(false);
        }
    }

    public IDisposable Subscribe(IObserver<TeamSaved> observer) => _teamSaved.Subscribe(observer);

    public void Dispose() => _teamSaved.Dispose();
}
