using System.Reactive.Subjects;
using System.Text.Json;
using System.Text.Json.Nodes;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Settings kept as JSON, one file per scope in the data folder, read with dotted keys. A user
/// scope's snapshot falls back to the global scope for keys the user scope lacks. Subscribers
/// hear of every commit.
/// </summary>
public class GlobalAppSettings : IObservable<IGlobalAppSettingsSnapshot>, IDisposable
{
    private readonly string _folder;
    private readonly ITenantAccessor _tenantAccessor;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly ILogger<GlobalAppSettings> _logger;
    private readonly Dictionary<SettingsScope, JsonObject> _cache = new();
    private readonly AsyncLockWithKey _updateLock = new(false);
    private readonly Subject<IGlobalAppSettingsSnapshot> _changes = new();

    public GlobalAppSettings(string folder, ITenantAccessor tenantAccessor, IMultitenancySettings multitenancySettings, ILogger<GlobalAppSettings> logger)
    {
        _folder = folder;
        _tenantAccessor = tenantAccessor;
        _multitenancySettings = multitenancySettings;
        _logger = logger;
    }

    /// <summary>
    /// The current tenant's scope: the current user's with multitenancy on, else the global one.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot() => GetSnapshot(CurrentScope);

    public IGlobalAppSettingsSnapshot GetSnapshot(SettingsScope scope) =>
        new Snapshot(this, scope, Read(scope), scope == SettingsScopes.Global ? null : Read(SettingsScopes.Global));

    /// <summary>
    /// The global scope whatever the tenant. With a user id, that user's scope is laid over it;
    /// with includeUserScope false the user id is ignored.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(int? userId, bool includeUserScope) =>
        GetSnapshot(userId.HasValue && includeUserScope ? SettingsScopes.User(userId.Value) : SettingsScopes.Global);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(CurrentScope, cancellationToken);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(SettingsScopes.Global, cancellationToken);

    /// <summary>
    /// One updater per scope at a time: the next one waits until this one is disposed.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope scope, CancellationToken cancellationToken = default)
    {
        var handle = await _updateLock.LockAsync(scope.FileName, cancellationToken).ConfigureAwait(false);
        return new Updater(this, scope, (JsonObject)Read(scope).DeepClone(), handle);
    }

    public IDisposable Subscribe(IObserver<IGlobalAppSettingsSnapshot> observer) => _changes.Subscribe(observer);

    public void Dispose() => _changes.Dispose();

    private SettingsScope CurrentScope =>
        _multitenancySettings.Enabled && _tenantAccessor.Tenant.UserId is { } userId ? SettingsScopes.User(userId) : SettingsScopes.Global;

    private JsonObject Read(SettingsScope scope)
    {
        lock (_cache)
        {
            if (_cache.TryGetValue(scope, out var cached))
                return cached;
            var path = Path.Combine(_folder, scope.FileName);
            var values = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() ?? new JsonObject() : new JsonObject();
            return _cache[scope] = values;
        }
    }

    private async Task CommitAsync(SettingsScope scope, JsonObject values, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(_folder);
        var path = Path.Combine(_folder, scope.FileName);
        await File.WriteAllTextAsync(path + ".tmp", values.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), cancellationToken).ConfigureAwait(false);
        File.Move(path + ".tmp", path, true);
        lock (_cache)
            _cache[scope] = (JsonObject)values.DeepClone();
        _changes.OnNext(GetSnapshot(scope));
    }

    private static JsonNode? Find(JsonObject values, string key)
    {
        JsonNode? node = values;
        foreach (var part in key.Split('.'))
            node = node is JsonObject obj ? obj[part] : null;
        return node;
    }

    private static T? Convert<T>(JsonNode? node) => node == null ? default : node.Deserialize<T>(JsonOptions.Default);

    private sealed class Snapshot(GlobalAppSettings settings, SettingsScope scope, JsonObject values, JsonObject? fallback) : IGlobalAppSettingsSnapshot
    {
        public SettingsScope Scope => scope;

        /// <summary>
        /// Parsed JSON is read lazily, so snapshots that share it read one at a time.
        /// </summary>
        public T? Get<T>(string key)
        {
            lock (settings._cache)
                return Convert<T>(Find(values, key) ?? (fallback == null ? null : Find(fallback, key)));
        }

        public bool MultitenancyEnabled() => settings._multitenancySettings.Enabled;
    }

    private sealed class Updater(GlobalAppSettings settings, SettingsScope scope, JsonObject values, IDisposable handle) : IGlobalAppSettingsUpdater
    {
        public SettingsScope Scope => scope;

        public T? Get<T>(string key) => Convert<T>(Find(values, key));

        public bool MultitenancyEnabled() => settings._multitenancySettings.Enabled;

        public void Update(string key, object? value) => Update(key, value, UpdateOptions.None);

        /// <summary>
        /// A null value removes the key. The change is logged, with the value masked under
        /// <see cref="UpdateOptions.HideSecrets"/>.
        /// </summary>
        public void Update(string key, object? value, UpdateOptions options)
        {
            var parts = key.Split('.');
            var parent = values;
            foreach (var part in parts[..^1])
                parent = parent[part] as JsonObject ?? (JsonObject)(parent[part] = new JsonObject());
            if (value == null)
                parent.Remove(parts[^1]);
            else
                parent[parts[^1]] = JsonSerializer.SerializeToNode(value, JsonOptions.Default);
            settings._logger.LogDebug("Setting {Key} in {Scope} changed to {Value}", key, scope.FileName,
                options.HasFlag(UpdateOptions.HideSecrets) ? "***" : value);
        }

        public Task CommitAsync(CancellationToken cancellationToken = default) => settings.CommitAsync(scope, values, cancellationToken);

        public void Dispose() => handle.Dispose();
    }
}
