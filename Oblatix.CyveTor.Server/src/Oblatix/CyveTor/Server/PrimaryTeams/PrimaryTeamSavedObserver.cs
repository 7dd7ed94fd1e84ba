/*
 * Turns every TeamSaved event into a request to run the primary team update one second later,
 * handling events on the task pool. Start keeps a single subscription and does nothing while one
 * already exists. Stop disposes it and clears the field so a later Start can subscribe again.
 */
using System.Reactive.Linq;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver
{
    private readonly IObservable<TeamSaved> _teamSavedObservable;
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private IDisposable? _subscription;

    public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable,
        PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
    {
        _teamSavedObservable = teamSavedObservable;
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
    }

    public void Start()
    {
        if (_subscription is not null)
        {
            return;
        }

        _subscription = _teamSavedObservable
            .ObserveOn(Schedulers.TaskPool)
            .Subscribe(_ =>
            {
                _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1));
            });
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
