/*
 * Holds time values at whole-second resolution: a duration stored as a long count of seconds, and
 * a point in time that drops its sub-second ticks when constructed. Values move to and from
 * DateTime and TimeSpan only through explicit casts, and those casts truncate fractions toward
 * zero. The extensions map dates onto days that start at a shifted hour, sum durations, and build
 * duration text from hour, minute and second parts chosen by the options.
 */
using System.Globalization;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Shared.Time;

/// <summary>
/// A duration in whole seconds.
/// </summary>
public readonly record struct TimeSpanSeconds(long Seconds) : IComparable<TimeSpanSeconds>
{
    public static readonly TimeSpanSeconds Zero = new(0);

    /// <summary>
    /// Uses floating-point division, so 5400 seconds gives 1.5.
    /// </summary>
    public double TotalHours => Seconds / 3600d;

    /// <summary>
    /// The cast to long truncates toward zero: 1.5 minutes gives 90 seconds, and 0.01 minutes (0.6
    /// s) gives 0.
    /// </summary>
    public static TimeSpanSeconds FromMinutes(double minutes) => new((long)(minutes * 60));

    /// <summary>
    /// Fractions are dropped, not rounded: TotalSeconds of 2.9 becomes 2, and -2.9 becomes -2.
    /// </summary>
    public static explicit operator TimeSpanSeconds(TimeSpan timeSpan) => new((long)timeSpan.TotalSeconds);

    public static explicit operator TimeSpan(TimeSpanSeconds time) => TimeSpan.FromSeconds(time.Seconds);

    public static TimeSpanSeconds operator +(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.Seconds + b.Seconds);

    public static TimeSpanSeconds operator -(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.Seconds - b.Seconds);

    public static bool operator <(TimeSpanSeconds a, TimeSpanSeconds b) => a.Seconds < b.Seconds;

    public static bool operator >(TimeSpanSeconds a, TimeSpanSeconds b) => a.Seconds > b.Seconds;

    public static bool operator <=(TimeSpanSeconds a, TimeSpanSeconds b) => a.Seconds <= b.Seconds;

    public static bool operator >=(TimeSpanSeconds a, TimeSpanSeconds b) => a.Seconds >= b.Seconds;

    public int CompareTo(TimeSpanSeconds other) => Seconds.CompareTo(other.Seconds);
}

/// <summary>
/// A point in time, truncated to whole seconds.
/// </summary>
public readonly record struct DateTimeSeconds : IComparable<DateTimeSeconds>
{
    private readonly DateTime _value;

    /// <summary>
    /// Subtracts the leftover ticks, so 10:00:05.7 becomes 10:00:05 and equality and ordering
    /// ignore sub-second parts. AddTicks keeps the DateTime's Kind.
    /// </summary>
    public DateTimeSeconds(DateTime value) => _value = value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));

    public DateOnly Date => DateOnly.FromDateTime(_value);

    public DateTime ToDateTime() => _value;

    public static explicit operator DateTimeSeconds(DateTime value) => new(value);

    public static explicit operator DateTime(DateTimeSeconds value) => value._value;

    public static bool operator <(DateTimeSeconds a, DateTimeSeconds b) => a._value < b._value;

    public static bool operator >(DateTimeSeconds a, DateTimeSeconds b) => a._value > b._value;

    public static bool operator <=(DateTimeSeconds a, DateTimeSeconds b) => a._value <= b._value;

    public static bool operator >=(DateTimeSeconds a, DateTimeSeconds b) => a._value >= b._value;

    public int CompareTo(DateTimeSeconds other) => _value.CompareTo(other._value);

    /// <summary>
    /// The sortable "s" pattern gives date, "T", then hours:minutes:seconds, with no offset.
    /// </summary>
    public override string ToString() => _value.ToString("s", CultureInfo.InvariantCulture);
}

/// <summary>
/// How far after midnight a day starts: with four hours, 02:00 still belongs to the previous day.
/// </summary>
public readonly record struct DayStartShift(TimeSpan Offset);

public enum TimeSpanFormat
{
    /// <summary>Hours and minutes, for example "7h 30m".</summary>
    Short
}

/// <summary>
/// ZeroText replaces a zero duration; ShowSign puts "+" before positive durations.
/// </summary>
public record FormatTimeSpanOptions(
    string DecimalSeparator,
    TimeSpanFormat Format,
    string? ZeroText,
    bool ShowSign,
    bool ShowSeconds,
    bool ShowHours,
    bool ShowMinutes);

public static class TimeExtensions
{
    /// <summary>
    /// With a four-hour shift, a date's day starts at 04:00 on that date.
    /// </summary>
    public static DateTimeSeconds RealDayStartTime(this DateOnly date, DayStartShift dayStartShift) =>
        (DateTimeSeconds)(date.ToDateTime(TimeOnly.MinValue) + dayStartShift.Offset);

    /// <summary>
    /// A day ends at the start of the next date, so consecutive days share one boundary.
    /// </summary>
    public static DateTimeSeconds RealDayEndTime(this DateOnly date, DayStartShift dayStartShift) =>
        date.AddDays(1).RealDayStartTime(dayStartShift);

    /// <summary>
    /// The date whose shifted day contains the time.
    /// </summary>
    public static DateOnly GetShiftedDate(this DateTimeSeconds time, DayStartShift dayStartShift) =>
        DateOnly.FromDateTime((DateTime)time - dayStartShift.Offset);

    public static TimeSpanSeconds Sum(this IEnumerable<TimeSpanSeconds> times) =>
        times.Aggregate(TimeSpanSeconds.Zero, (a, b) => a + b);

    /// <summary>
    /// Both ends are already whole seconds, so the cast of their difference loses nothing.
    /// </summary>
    public static TimeSpanSeconds Duration(this Interval<DateTimeSeconds> interval) =>
        (TimeSpanSeconds)((DateTime)interval.End - (DateTime)interval.Start);

    public static string ToTimeSpanString(this TimeSpanSeconds time, FormatTimeSpanOptions options)
    {
        // ZeroText applies only to exactly zero; any nonzero value is formatted normally.
        if (time.Seconds == 0 && options.ZeroText != null)
            return options.ZeroText;

        // Negative values always get "-", whatever ShowSign says. Zero gets no sign.
        var sign = time.Seconds < 0 ? "-" : options.ShowSign && time.Seconds > 0 ? "+" : "";
        // Math.Abs throws OverflowException for long.MinValue.
        var seconds = Math.Abs(time.Seconds);
        var parts = new List<string>();
        // The hours part appears only from one full hour upward.
        if (options.ShowHours && seconds >= 3600)
            parts.Add($"{seconds / 3600}h");
        // Minutes appear when the minute remainder is nonzero, or when no part has been added yet,
        // so 45 s gives "0m". With hours hidden, minutes count the whole duration: 5400 s gives
        // "90m" instead of "1h 30m".
        if (options.ShowMinutes && (seconds % 3600 >= 60 || parts.Count == 0))
            parts.Add($"{(options.ShowHours ? seconds % 3600 : seconds) / 60}m");
        // Seconds appear only when they are nonzero, so 45 s with all flags set gives "0m 45s".
        if (options.ShowSeconds && seconds % 60 != 0)
            parts.Add($"{seconds % 60}s");
        // When no flag adds a part, the result is only the sign, or an empty string.
        return sign + string.Join(" ", parts);
    }
}
