namespace Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;

/// <summary>
/// Creates and judges the value stored in the database lock while one server instance initializes
/// the database.
/// </summary>
public interface IDatabaseLockProvider
{
    string CreateLock();

    bool IsLockOwnedByMe(string? value);

    Task<bool> IsLockOwnerAliveAsync(string? value, CancellationToken cancellationToken = default);
}
