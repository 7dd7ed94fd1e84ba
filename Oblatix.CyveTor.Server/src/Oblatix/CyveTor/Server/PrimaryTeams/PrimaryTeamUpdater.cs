using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

/// <summary>
/// Gives every user whose primary team is missing, or can no longer be primary, the first team
/// (by id) that can be, or none.
/// </summary>
public class PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase, UserService userService, ILogger<PrimaryTeamUpdater> logger)
{
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        var teams = (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).OrderBy(t => t.TeamId).ToArray();
        foreach (var user in await userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
        {
            if (teams.FirstOrDefault(t => t.TeamId == user.PrimaryTeamId) is { } current && current.CanBePrimaryTeamForUser(user.UserId))
                continue;

            var primaryTeamId = teams.FirstOrDefault(t => t.CanBePrimaryTeamForUser(user.UserId))?.TeamId;
            if (primaryTeamId == user.PrimaryTeamId)
                continue;

            await userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken).ConfigureAwait(false);
            logger.LogInformation("Primary team of user {UserId} set to {TeamId}", user.UserId, primaryTeamId);
        }
    }
}

/// <summary>
/// Runs the updater once after a delay. Requests that arrive while one is pending fold into it;
/// a request during a run schedules one more run after it.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
{
    private readonly object _syncRoot = new();
    private readonly CancellationTokenSource _stopping = new();
    private Task _last = Task.CompletedTask;
    private bool _pending;

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
        {
            if (_pending || _stopping.IsCancellationRequested)
                return;
            _pending = true;
            var previous = _last;
            _last = RunAsync(previous, delay);
        }
    }

    public async Task StopAsync()
    {
        Task last;
        lock (_syncRoot)
        {
            _stopping.Cancel();
            last = _last;
        }
        await last.ConfigureAwait(false);
    }

    private async Task RunAsync(Task previous, TimeSpan delay)
    {
        try
        {
            await previous.ConfigureAwait(false);
            await Task.Delay(delay, _stopping.Token).ConfigureAwait(false);
            lock (_syncRoot)
                _pending = false;
            await primaryTeamUpdater.UpdateAsync(_stopping.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Updating primary teams failed");
        }
    }
}
