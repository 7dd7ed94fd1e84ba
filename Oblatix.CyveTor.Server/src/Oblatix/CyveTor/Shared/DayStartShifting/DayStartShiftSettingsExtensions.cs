using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Shared.DayStartShifting;

public static class DayStartShiftSettingsExtensions
{
    /// <summary>
    /// "general.dayStartHour": the hour the working day starts at, 0 (midnight) when not set.
    /// </summary>
    public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
        new(TimeSpan.FromHours(snapshot.Get<double?>("general.dayStartHour") ?? 0));
}
