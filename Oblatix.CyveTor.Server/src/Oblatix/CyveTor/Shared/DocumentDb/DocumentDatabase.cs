/*
 * Keeps documents of configured .NET types as rows of the documents table, one row per document
 * type and id. Configure registers a type's DocumentConfiguration, and every typed call looks it
 * up. Reads and deletes build their filter with Where and In, writes go through WriteAsync, and
 * read rows become objects through CreateDocument. Each operation opens and disposes its own
 * connection.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Oblatix.CyveTor.Shared.Json;
using Microsoft.Data.Sqlite;

namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Document store over one SQLite table: document type, id, owner, index, timestamp, updated UTC
/// time and content.
/// </summary>
public class DocumentDatabase
{
    private readonly string _connectionString;
    /// <summary>
    /// Holds each DocumentConfiguration&lt;T&gt; keyed by typeof(T), which is what lets
    /// GetConfiguration cast it back.
    /// </summary>
    private readonly ConcurrentDictionary<Type, object> _configurations = new();

    public DocumentDatabase(string databaseFile)
    {
        // DefaultTimeout gives commands on connections opened here a default timeout of 30
        // seconds.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databaseFile, DefaultTimeout = 30 }.ToString();
    }

    public void Configure<T>(DocumentConfiguration<T> configuration) where T : class =>
        _configurations[typeof(T)] = configuration;

    /// <summary>
    /// Returns an opened connection that the caller must dispose.
    /// </summary>
    public async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken = default)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        return connection;
    }

    public IAsyncEnumerable<T> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken = default) where T : class
    {
        var configuration = GetConfiguration<T>();
        // Rows are read with their content and turned into documents lazily as the sequence is
        // enumerated; the connection stays open until enumeration ends.
        return ReadAsync(configuration.DocumentType, query, true, cancellationToken)
            .Select(row => CreateDocument(configuration, row.Metadata, row.Content));
    }

    public IAsyncEnumerable<DocumentMetadata> GetMetadataAsync<T>(DocumentQuery query, CancellationToken cancellationToken = default) where T : class =>
        GetMetadataAsync(GetConfiguration<T>().DocumentType, query, cancellationToken);

    /// <summary>
    /// Reads the same rows without the content column, so no document is built.
    /// </summary>
    public IAsyncEnumerable<DocumentMetadata> GetMetadataAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken = default) =>
        ReadAsync(documentType, query, false, cancellationToken).Select(row => row.Metadata);

    /// <summary>
    /// Throws <see cref="DBConcurrencyException"/> when a document with the same id exists.
    /// </summary>
    public Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken = default) where T : class =>
        WriteAsync(document, WriteMode.Create, cancellationToken);

    /// <summary>
    /// Throws <see cref="DBConcurrencyException"/> when the document is missing or, with a configured
    /// timestamp, when the stored timestamp differs from the document's.
    /// </summary>
    public Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken = default) where T : class =>
        WriteAsync(document, WriteMode.Update, cancellationToken);

    /// <summary>
    /// Creates the document or replaces the stored one, without a timestamp check.
    /// </summary>
    public Task<T> SaveAsync<T>(T document, CancellationToken cancellationToken = default) where T : class =>
        WriteAsync(document, WriteMode.Save, cancellationToken);

    public Task DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken = default) where T : class =>
        DeleteAsync(GetConfiguration<T>().DocumentType, query, cancellationToken);

    public async Task DeleteAsync(string documentType, DocumentQuery query, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Where adds the type filter and, when the query gives them, the id and owner lists.
        command.CommandText = "DELETE FROM documents" + Where(command, documentType, query);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    private enum WriteMode { Create, Update, Save }

    private async Task<T> WriteAsync<T>(T document, WriteMode mode, CancellationToken cancellationToken) where T : class
    {
        var configuration = GetConfiguration<T>();
        var id = configuration.GetId(document);
        // The document's own time is used only when useCurrentTimeOnSave is off and the getter
        // returns a value; otherwise, and by default, the current UTC time is used.
        var updatedUtcTime = configuration.UseCurrentTimeOnSave || configuration.GetUpdatedUtcTime?.Invoke(document) is not { } time
            ? DateTime.UtcNow
            : time;
        // Content is the configured property, or else the whole object as JSON.
        var content = configuration.GetContent != null
            ? configuration.GetContent(document)
            : JsonSerializer.Serialize(document, JsonOptions.Default);

        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        // The existence and timestamp check and the write are committed together in this one
        // transaction.
        await using var transaction = (SqliteTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken).ConfigureAwait(false);

        await using var select = connection.CreateCommand();
        select.CommandText = "SELECT timestamp FROM documents WHERE document_type = $type AND id = $id";
        select.Parameters.AddWithValue("$type", configuration.DocumentType);
        select.Parameters.AddWithValue("$id", id);
        await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // exists tells whether a row with this type and id is stored; storedTimestamp stays null
        // when the row is missing or has no timestamp.
        var exists = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
        var storedTimestamp = exists && !reader.IsDBNull(0) ? reader.GetString(0) : null;
        // The reader is closed before the write command runs on the same connection.
        await reader.DisposeAsync().ConfigureAwait(false);

        if (mode == WriteMode.Create && exists)
            throw new DBConcurrencyException($"Document {configuration.DocumentType}/{id} already exists.");
        // For an update with a timestamp configured, stored "3" and document "3" pass, while
        // stored "4" and document "3" throw; a null on both sides also passes.
        if (mode == WriteMode.Update && (!exists || (configuration.GetTimestamp != null && storedTimestamp != configuration.GetTimestamp(document))))
            throw new DBConcurrencyException($"Document {configuration.DocumentType}/{id} was changed or removed by someone else.");

        // The next timestamp is derived from the stored one, which is null for a new row; without
        // SetComputedTimestamp the column is written as null.
        var timestamp = configuration.NextTimestamp?.Invoke(storedTimestamp);

        await using var write = connection.CreateCommand();
        // INSERT OR REPLACE serves all three modes; only the checks above tell them apart.
        write.CommandText = "INSERT OR REPLACE INTO documents (document_type, id, owner, document_index, timestamp, updated_utc_time, content) " +
                            "VALUES ($type, $id, $owner, $index, $timestamp, $updated, $content)";
        write.Parameters.AddWithValue("$type", configuration.DocumentType);
        write.Parameters.AddWithValue("$id", id);
        write.Parameters.AddWithValue("$owner", (object?)configuration.GetOwner(document) ?? DBNull.Value);
        write.Parameters.AddWithValue("$index", (object?)configuration.GetIndex(document) ?? DBNull.Value);
        write.Parameters.AddWithValue("$timestamp", (object?)timestamp ?? DBNull.Value);
        // Written as a round-trip "O" string, which ReadAsync parses back.
        write.Parameters.AddWithValue("$updated", updatedUtcTime.ToString("O", CultureInfo.InvariantCulture));
        write.Parameters.AddWithValue("$content", (object?)content ?? DBNull.Value);
        await write.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);

        var metadata = new DocumentMetadata(configuration.DocumentType, id, configuration.GetOwner(document), configuration.GetIndex(document), timestamp, updatedUtcTime);
        // The result is rebuilt from the stored content and the new metadata, so
        // UpdateDocumentMetadata can put the new timestamp on it.
        return CreateDocument(configuration, metadata, content);
    }

    private async IAsyncEnumerable<(DocumentMetadata Metadata, string? Content)> ReadAsync(
        string documentType, DocumentQuery query, bool withContent, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(cancellationToken).ConfigureAwait(false);
        await using var command = connection.CreateCommand();
        // Rows come in rowid order, and content is the sixth column only when withContent is set.
        command.CommandText = "SELECT id, owner, document_index, timestamp, updated_utc_time" + (withContent ? ", content" : "") +
                              " FROM documents" + Where(command, documentType, query) + " ORDER BY rowid";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            string? Text(int column) => reader.IsDBNull(column) ? null : reader.GetString(column);
            // AssumeUniversal together with AdjustToUniversal yields a UTC time, even for a stored
            // string that had no offset.
            var metadata = new DocumentMetadata(documentType, reader.GetString(0), Text(1), Text(2), Text(3),
                DateTime.Parse(reader.GetString(4), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
            yield return (metadata, withContent ? Text(5) : null);
        }
    }

    private static string Where(SqliteCommand command, string documentType, DocumentQuery query)
    {
        command.Parameters.AddWithValue("$type", documentType);
        // $type is bound here, so each command may pass through Where only once.
        var where = " WHERE document_type = $type";
        where += In(command, "id", query.Ids);
        where += In(command, "owner", query.Owners);
        return where;
    }

    private static string In(SqliteCommand command, string column, IReadOnlyList<string>? values)
    {
        // A null list adds no filter. For column id with values "a" and "b" the result is " AND id
        // IN ($id0, $id1)", with each value bound as a parameter.
        if (values == null)
            return "";
        var names = values.Select((value, i) =>
        {
            var name = $"${column}{i}";
            command.Parameters.AddWithValue(name, value);
            return name;
        });
        return $" AND {column} IN ({string.Join(", ", names)})";
    }

    private static T CreateDocument<T>(DocumentConfiguration<T> configuration, DocumentMetadata metadata, string? content) where T : class
    {
        T document;
        if (configuration.SetContentValue != null)
        {
            // With a content property, T needs a public parameterless constructor and gets only
            // the content; all other values come from UpdateDocumentMetadata.
            document = Activator.CreateInstance<T>();
            configuration.SetContentValue(document, content);
        }
        else
        {
            // Missing content is deserialized from the JSON "null" and then passed to
            // MustNotBeNull.
            document = JsonSerializer.Deserialize<T>(content ?? "null", JsonOptions.Default).MustNotBeNull();
        }

        // Without UpdateDocumentMetadata, the metadata is not put into the document.
        return configuration.UpdateDocumentMetadata?.Invoke(document, metadata) ?? document;
    }

    /// <summary>
    /// Any typed call on a type that was never passed to Configure throws here, before the database
    /// is touched.
    /// </summary>
    private DocumentConfiguration<T> GetConfiguration<T>() where T : class =>
        (DocumentConfiguration<T>)(_configurations.GetValueOrDefault(typeof(T))
                                   ?? throw new InvalidOperationException($"Document type {typeof(T).Name} is not configured."));
}
