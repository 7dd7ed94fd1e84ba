/*
 * Groups items by their user's primary team and drops items whose team cannot be resolved.
 */
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public static class PrimaryTeamAggregationExtensions
{
    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source,
        Func<T, ServerUser> getUser,
        IReadOnlyDictionary<int, Team> teamById)
    {
        // A user without a PrimaryTeamId, or with an id missing from teamById, maps to null and is
        // filtered out by the other overload.
        return source.GroupByPrimaryTeam(a => getUser(a) is { PrimaryTeamId: { } teamId } ? teamById.GetValueOrDefault(teamId) : null);
    }

    public static IEnumerable<IGrouping<Team, T>> GroupByPrimaryTeam<T>(this IEnumerable<T> source, Func<T, Team?> getPrimaryTeam)
    {
        // Each team is computed once per item and paired with it. Grouping relies on Team
        // equality, and nothing runs until the result is enumerated.
        return source.Select(a => new
            {
                Item = a,
                Team = getPrimaryTeam(a),
            })
            .Where(a => a.Team is not null)
            .GroupBy(a => a.Team!, a => a.Item);
    }
}
