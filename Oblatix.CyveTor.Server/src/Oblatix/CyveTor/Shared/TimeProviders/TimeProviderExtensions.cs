namespace Oblatix.CyveTor.Shared.TimeProviders;

public static class TimeProviderExtensions
{
    public static DateTime GetUtcDateTimeNow(this TimeProvider timeProvider, DateTimeKind kind = DateTimeKind.Utc) =>
        DateTime.SpecifyKind(timeProvider.GetUtcNow().UtcDateTime, kind);
}

/// <summary>
/// The clock of code that has none injected.
/// </summary>
public static class SettingsTimeProvider
{
    public static TimeProvider Current { get; set; } = TimeProvider.System;
}
