/*
 * Registers both workplace readers with Autofac as singletons, one instance per container, and
 * returns the builder for chaining.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.Workplaces;

public static class WorkplacesConfigurationExtensions
{
	public static ContainerBuilder RegisterWorkplaces(this ContainerBuilder builder)
	{
		builder.RegisterType<DayWorkplaceIntervalsReader>().SingleInstance();
		builder.RegisterType<DayWorkplaceSummaryReader>().SingleInstance();
		return builder;
	}
}
