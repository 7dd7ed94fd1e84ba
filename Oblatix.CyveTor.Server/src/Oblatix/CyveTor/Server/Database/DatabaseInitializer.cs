/*
 * At start, this opens a SQLite connection, switches it to WAL journaling and creates the lock
 * table. It then takes the lock row before creating the documents table, inserting the marker
 * record and calling Configure on every registered IDocumentDatabase. A finally block deletes the
 * lock row even when a step throws. AcquireLockAsync loops: it inserts the row, or takes it over
 * when the provider owns it or its owner is not alive, or else waits a second and retries.
 * StopAsync does nothing.
 */
using Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;
using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.StartupServices;
using Microsoft.Data.Sqlite;

namespace Oblatix.CyveTor.Server.Database;

/// <summary>
/// Creates the schema and configures the document types at start, holding the database lock of
/// <see cref="IDatabaseLockProvider"/> so that only one server instance does it at a time.
/// </summary>
public class DatabaseInitializer(
    DocumentDatabase documentDatabase,
    IDatabaseLockProvider lockProvider,
    IEnumerable<IDocumentDatabase> documentDatabases,
    ILogger<DatabaseInitializer> logger) : IStartupService
{
    /// <summary>
    /// Primary-key value of the lock row; every instance competes for this one name.
    /// </summary>
    private const string LockName = "DatabaseInitialization";

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        await using var connection = await documentDatabase.OpenAsync(cancellationToken).ConfigureAwait(false);
        // The lock table has to exist before AcquireLockAsync inserts into it, so it is created
        // outside the lock; IF NOT EXISTS makes repeated runs harmless.
        await ExecuteAsync(connection, "PRAGMA journal_mode = WAL; CREATE TABLE IF NOT EXISTS database_locks (name TEXT PRIMARY KEY, value TEXT NOT NULL)", cancellationToken);

        await AcquireLockAsync(connection, cancellationToken).ConfigureAwait(false);
        try
        {
            await ExecuteAsync(connection,
                "CREATE TABLE IF NOT EXISTS documents (document_type TEXT NOT NULL, id TEXT NOT NULL, owner TEXT, document_index TEXT, " +
                "timestamp TEXT, updated_utc_time TEXT NOT NULL, content TEXT, PRIMARY KEY (document_type, id))", cancellationToken);
            // The WebCat key of a server without a licence key is signed from the age of this record.
            await ExecuteAsync(connection, "INSERT OR IGNORE INTO documents (document_type, id, updated_utc_time) VALUES ($type, $id, $updated)", cancellationToken,
                ("$type", @"ApiKeyProvider\WebCat"), ("$id", "database"), ("$updated", DateTime.UtcNow.ToString("O")));
            // These Configure calls run under the lock and after the documents table exists.
            foreach (var database in documentDatabases)
                database.Configure();
        }
        finally
        {
            // CancellationToken.None lets a cancelled start still release the lock row.
            await ExecuteAsync(connection, "DELETE FROM database_locks WHERE name = $name", CancellationToken.None, ("$name", LockName));
        }

        return StartupServiceStartResult.Success;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    private async Task AcquireLockAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var value = lockProvider.CreateLock();
        while (true)
        {
            // INSERT OR IGNORE reports 1 affected row when this instance created the row, and 0
            // when another value already holds the name.
            if (await ExecuteAsync(connection, "INSERT OR IGNORE INTO database_locks (name, value) VALUES ($name, $value)", cancellationToken,
                    ("$name", LockName), ("$value", value)) == 1)
                return;

            await using var select = connection.CreateCommand();
            select.CommandText = "SELECT value FROM database_locks WHERE name = $name";
            select.Parameters.AddWithValue("$name", LockName);
            // ExecuteScalar gives null when the row was deleted between the insert and this
            // select; the provider then decides.
            var stored = (string?)await select.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);

            // Takes over when the stored value is the provider's own or its owner is found not
            // alive; otherwise it waits.
            if (lockProvider.IsLockOwnedByMe(stored) || !await lockProvider.IsLockOwnerAliveAsync(stored, cancellationToken).ConfigureAwait(false))
            {
                logger.LogWarning("Taking over the database lock left by {Owner}.", stored);
                await ExecuteAsync(connection, "UPDATE database_locks SET value = $value WHERE name = $name", cancellationToken, ("$name", LockName), ("$value", value));
                return;
            }

            logger.LogInformation("Waiting for the database lock held by {Owner}.", stored);
            // Cancellation makes Task.Delay throw, which ends the wait loop with an exception.
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the affected-row count; the lock insert relies on it.
    /// </summary>
    private static async Task<int> ExecuteAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }
}
