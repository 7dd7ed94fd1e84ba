namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// A user's own work time; without one the user has no work time defined.
/// </summary>
public record CustomWorkTime(WorkTimeUser? User, double HoursPerDay, DayOfWeek[]? WorkDays);

public record WorkTimeUser(int UserId);

public static class GeneralSettingsExtensions
{
    public static DayOfWeek GetGeneralFirstDayOfWeek(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DayOfWeek?>("general.firstDayOfWeek") ?? DayOfWeek.Monday;

    public static string GetDisplayDecimalSeparator(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string>("display.decimalSeparator") ?? ".";

    /// <summary>
    /// The URL users reach the server at; without a stored one, this machine's name.
    /// </summary>
    public static string GetActualServerUrl(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string>("general.serverUrl") ?? $"http://{Environment.MachineName}";

    public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<List<CustomWorkTime>>("workTime.customWorkTime") ?? new List<CustomWorkTime>();

    public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTime) =>
        updater.Update("workTime.customWorkTime", customWorkTime);
}
