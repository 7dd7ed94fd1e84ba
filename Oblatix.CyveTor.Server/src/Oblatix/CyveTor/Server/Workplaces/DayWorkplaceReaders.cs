using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.Workplaces;

/// <summary>
/// The time at one workplace on one shifted day, as disjoint clock-time intervals.
/// </summary>
public record DayWorkplaceIntervals(DateOnly Date, string Workplace, TimeOnlyInterval[] Intervals);

/// <summary>
/// Reads the workplaces of timelines' activities day by day. Overlapping activities at one workplace
/// (several devices at once) count once.
/// </summary>
public class DayWorkplaceIntervalsReader(IActivityReader activityReader)
{
	public async Task<DayWorkplaceIntervals[]> GetAsync(string[] timelineKeys, DateOnly from, DateOnly to, DayStartShift dayStartShift, CancellationToken cancellationToken)
	{
		var activities = await activityReader.GetWorkplaceActivitiesAsync(timelineKeys, from, to, dayStartShift, cancellationToken)
			.ToArrayAsync(cancellationToken).ConfigureAwait(false);
		return activities
			.GroupBy(a => (a.Date, a.Workplace))
			.Select(g => new DayWorkplaceIntervals(g.Key.Date, g.Key.Workplace, g.Select(a => ToTimes(a, dayStartShift)).JoinIntervals()
				.Select(i => new TimeOnlyInterval(TimeOnly.FromDateTime((DateTime)i.Start), TimeOnly.FromDateTime((DateTime)i.End)))
				.ToArray()))
			.ToArray();
	}

	/// <summary>
	/// Puts the clock times back on the shifted day: a start before the day start is on the next
	/// calendar day.
	/// </summary>
	private static Interval<DateTimeSeconds> ToTimes(WorkplaceActivity activity, DayStartShift dayStartShift)
	{
		var start = activity.Date.ToDateTime(activity.Interval.Start);
		if (start < activity.Date.RealDayStartTime(dayStartShift).ToDateTime())
			start = start.AddDays(1);
		return Interval.Create((DateTimeSeconds)start, (DateTimeSeconds)(start + activity.Interval.Duration));
	}
}

/// <summary>
/// The time at each workplace on one shifted day.
/// </summary>
public record DayWorkplaceSummary(DateOnly Date, IReadOnlyDictionary<string, TimeSpan> Times)
{
	public const string RemoteWorkplace = "remote";

	/// <summary>
	/// The whole percent of the day's workplace time spent at the workplace "remote" (any casing);
	/// null without workplace time.
	/// </summary>
	public int? RemotePercentage
	{
		get
		{
			var total = Times.Values.Sum(t => t.TotalSeconds);
			var remote = Times.Where(t => t.Key.Equals(RemoteWorkplace, StringComparison.OrdinalIgnoreCase)).Sum(t => t.Value.TotalSeconds);
			return total == 0 ? null : (int)Math.Round(100 * remote / total);
		}
	}
}

public class DayWorkplaceSummaryReader(DayWorkplaceIntervalsReader intervalsReader)
{
	public async Task<DayWorkplaceSummary[]> GetAsync(string[] timelineKeys, DateOnly from, DateOnly to, DayStartShift dayStartShift, CancellationToken cancellationToken) =>
		(await intervalsReader.GetAsync(timelineKeys, from, to, dayStartShift, cancellationToken).ConfigureAwait(false))
		.GroupBy(d => d.Date)
		.Select(g => new DayWorkplaceSummary(g.Key, g.ToDictionary(d => d.Workplace, d => d.Intervals.Aggregate(TimeSpan.Zero, (sum, i) => sum + i.Duration))))
		.ToArray();
}
