/*
 * Checks whether the user is a team member through a membership not tied to any environment.
 */
using Oblatix.CyveTor.Shared.Teams;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public static class PrimaryTeamExtensions
{
    public static bool CanBePrimaryTeamForUser(this Team team, int userId)
    {
        return team.Members.Any(a => a.UserId == userId && a.EnvironmentId is null);
    }
}
