using System.Collections.Concurrent;
using Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

namespace Oblatix.CyveTor.Plugins.TagCombinationsStore;

/// <summary>
/// A plug-in's list of tag combinations for the current user, with the ETag of its content.
/// </summary>
public record StoredTagCombinations(StoredTagCombination[] TagCombinations, DateTime? UpdatedUtcTime, string ETag);

/// <summary>
/// The tag combination list of one plug-in and the current user.
/// </summary>
public interface ITagCombinationStore
{
    Task SaveAsync(StoredTagCombinations storedTagCombinations, CancellationToken cancellationToken = default);

    Task<StoredTagCombinations?> GetAsync(CancellationToken cancellationToken = default);

    Task DeleteAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The ETag of the stored list, read without its content; null when nothing is stored.
    /// </summary>
    Task<string?> GetETagAsync(CancellationToken cancellationToken = default);

    Task<IDisposable> LockAsync(CancellationToken cancellationToken = default);

    Task RefreshAsync(Func<CancellationToken, Task> refresh, CancellationToken cancellationToken = default);
}

/// <summary>
/// Tag combinations served to each user's trackers. Whoever changes a stored list invalidates the
/// user's entry.
/// </summary>
public class TagCombinationsCache
{
    private readonly ConcurrentDictionary<int, StoredTagCombination[]> _userTagCombinations = new();

    /// <summary>
    /// Without a user, every entry goes.
    /// </summary>
    public void InvalidateCache(int? userId)
    {
        if (userId is { } id)
            _userTagCombinations.TryRemove(id, out _);
        else
            _userTagCombinations.Clear();
    }
}
