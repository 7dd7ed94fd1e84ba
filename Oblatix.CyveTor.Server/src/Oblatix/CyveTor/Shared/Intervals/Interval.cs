using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.Intervals;

public record Interval<T>(T Start, T End);

/// <summary>
/// A part of a day by clock time; an End before Start runs over midnight.
/// </summary>
public record TimeOnlyInterval(TimeOnly Start, TimeOnly End)
{
    public TimeSpan Duration => End - Start;
}

public static class Interval
{
    public static Interval<T> Create<T>(T start, T end) => new(start, end);

    /// <summary>
    /// Splits the interval at the shifted day starts; each piece is keyed by the date of its
    /// shifted day. An empty interval gives nothing.
    /// </summary>
    public static IEnumerable<KeyValuePair<DateOnly, Interval<DateTimeSeconds>>> SplitByShiftedDay(this Interval<DateTimeSeconds> interval, DayStartShift dayStartShift)
    {
        var start = interval.Start;
        while (start < interval.End)
        {
            var date = start.GetShiftedDate(dayStartShift);
            var dayEnd = date.RealDayEndTime(dayStartShift);
            var end = dayEnd < interval.End ? dayEnd : interval.End;
            yield return new(date, Create(start, end));
            start = end;
        }
    }

    /// <summary>
    /// As <see cref="SplitByShiftedDay"/>, each piece given by its clock times.
    /// </summary>
    public static IEnumerable<KeyValuePair<DateOnly, TimeOnlyInterval>> GetTimeIntervalsByShiftedDay(this Interval<DateTimeSeconds> interval, DayStartShift dayStartShift) =>
        interval.SplitByShiftedDay(dayStartShift).Select(piece => new KeyValuePair<DateOnly, TimeOnlyInterval>(piece.Key,
            new TimeOnlyInterval(TimeOnly.FromDateTime((DateTime)piece.Value.Start), TimeOnly.FromDateTime((DateTime)piece.Value.End))));

    /// <summary>
    /// Merges overlapping and touching intervals into a sorted list of disjoint ones.
    /// </summary>
    public static IEnumerable<Interval<DateTimeSeconds>> JoinIntervals(this IEnumerable<Interval<DateTimeSeconds>> intervals)
    {
        Interval<DateTimeSeconds>? current = null;
        foreach (var interval in intervals.OrderBy(i => i.Start))
        {
            if (current == null)
                current = interval;
            else if (interval.Start <= current.End)
                current = current with { End = interval.End > current.End ? interval.End : current.End };
            else
            {
                yield return current;
                current = interval;
            }
        }

        if (current != null)
            yield return current;
    }
}
