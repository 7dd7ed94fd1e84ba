/*
 * Streams workplace-tagged activity for a date range, split into per-day pieces under a shifted
 * day start. Activities are read for the whole shifted range, those without a workplace are
 * dropped, and each remaining one is cut at shifted day boundaries.
 */
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Time;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Workplaces;

public record WorkplaceActivity(string Workplace, DateOnly Date, TimeOnlyInterval Interval);

public static class WorkplaceActivityReaderExtensions
{
	public static async IAsyncEnumerable<WorkplaceActivity> GetWorkplaceActivitiesAsync(this IActivityReader activityReader, string[] timelineKeys, DateOnly from, DateOnly to, DayStartShift dayStartShift, [EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		// The query window runs from the real start of the shifted day from to the real end of the
		// shifted day to.
		DateTimeSeconds realDayStartTime = from.RealDayStartTime(dayStartShift);
		DateTimeSeconds realDayEndTime = to.RealDayEndTime(dayStartShift);
			
		var query = new GetActivitiesQuery.General(timelineKeys, (DateTime)realDayStartTime, (DateTime)realDayEndTime);
		await foreach (var reportActivity in activityReader.GetAsync(query, new GetActivitiesOptions.NoFill(), cancellationToken).ConfigureAwait(false))
		{
			var workplace = reportActivity.GetWorkplace();
			if (workplace == null) continue;
			
			var activityInterval = Interval.Create((DateTimeSeconds)reportActivity.StartTime.DateTime, (DateTimeSeconds)reportActivity.EndTime.DateTime);
			// An activity can overlap the edge of the range, so pieces that fall on days outside
			// from..to are discarded.
			foreach (var (date, interval) in activityInterval.GetTimeIntervalsByShiftedDay(dayStartShift).Where(ti => ti.Key >= from && ti.Key <= to))
				yield return new WorkplaceActivity(workplace, date, interval);
		}
	}
}
