/*
 * Stores the machine name and process id as JSON in the lock value. A value is judged by comparing
 * it with this process, or by looking the process up when it runs on this machine.
 */
using System.Diagnostics;
using Oblatix.CyveTor.Shared.Json;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;

/// <summary>
/// The lock belongs to a process on a machine. Another machine's lock is taken as alive, since
/// its processes cannot be seen from here.
/// </summary>
public class ProcessDatabaseLockProvider : IDatabaseLockProvider
{
    public string CreateLock() =>
        JsonConvert.SerializeObject(new ProcessLock(Environment.MachineName, Environment.ProcessId), JsonSettings.Default);

    public bool IsLockOwnedByMe(string? value) =>
        Read(value) is { } owner && owner.MachineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase) &&
        owner.ProcessId == Environment.ProcessId;

    public Task<bool> IsLockOwnerAliveAsync(string? value, CancellationToken cancellationToken = default)
    {
        if (Read(value) is not { } owner)
            return Task.FromResult(false);
        if (!owner.MachineName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(true);
        try
        {
            // GetProcessById throws ArgumentException when no process with that id runs, and that
            // counts as a dead owner.
            using var process = Process.GetProcessById(owner.ProcessId);
            return Task.FromResult(!process.HasExited);
        }
        catch (ArgumentException)
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// A null value reads as no owner, so it is neither owned by this process nor alive.
    /// </summary>
    private static ProcessLock? Read(string? value) => value == null ? null : JsonConvert.DeserializeObject<ProcessLock>(value);

    private record ProcessLock(string MachineName, int ProcessId);
}
