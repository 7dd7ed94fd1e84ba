namespace Oblatix.CyveTor.Shared.AppSettings;

public interface IGlobalAppSettingsSnapshot
{
    SettingsScope Scope { get; }

    /// <summary>
    /// Reads a dotted key, for example "email.hostName"; default when it is not set.
    /// </summary>
    T? Get<T>(string key);

    bool MultitenancyEnabled();
}

public interface IGlobalAppSettingsWriter
{
    void Update(string key, object? value);
}

/// <summary>
/// Changes of one scope, stored by <see cref="CommitAsync"/>; disposing it lets the next updater of
/// the scope in.
/// </summary>
public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IGlobalAppSettingsWriter, IDisposable
{
    void Update(string key, object? value, UpdateOptions options);

    Task CommitAsync(CancellationToken cancellationToken = default);
}

[Flags]
public enum UpdateOptions
{
    None = 0,
    HideSecrets = 1
}

public sealed record SettingsScope(int? UserId)
{
    public string FileName => UserId is { } userId ? $"settings.user.{userId}.json" : "settings.json";
}

public static class SettingsScopes
{
    public static readonly SettingsScope Global = new((int?)null);

    public static SettingsScope User(int userId) => new(userId);
}
