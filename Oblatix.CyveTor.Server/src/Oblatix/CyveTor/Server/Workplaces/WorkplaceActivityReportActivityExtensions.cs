/*
 * Reads an activity's workplace from its "workplace" entry in Other as text, or null when that
 * entry is missing.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Server.Workplaces;

public static class WorkplaceActivityReportActivityExtensions
{
	public static string? GetWorkplace(this ActivityReportActivity activity)
	{
		return activity.Other.GetValueOrDefault("workplace")?.ToString();
	}
}
