/*
 * Registers the three primary-team services as single instances, so every consumer resolved from
 * the container shares the same observer, updater and scheduler.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.PrimaryTeams;

public static class PrimaryTeamsConfigurationExtensions
{
    public static ContainerBuilder RegisterPrimaryTeams(this ContainerBuilder builder)
    {
        builder.RegisterType<PrimaryTeamSavedObserver>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdater>().SingleInstance();
        builder.RegisterType<PrimaryTeamUpdaterScheduler>().SingleInstance();

        return builder;
    }
}
