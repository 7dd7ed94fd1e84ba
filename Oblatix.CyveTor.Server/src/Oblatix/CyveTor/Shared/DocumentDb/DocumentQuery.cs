namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Selects documents of one type; an unset filter matches everything.
/// </summary>
public record DocumentQuery(IReadOnlyList<string>? Ids = null, IReadOnlyList<string>? Owners = null)
{
    public static readonly DocumentQuery All = new();

    public DocumentQuery WithIds(params string[] ids) => this with { Ids = ids };

    public DocumentQuery WithOwners(params string[] owners) => this with { Owners = owners };
}

public record DocumentMetadata(string DocumentType, string Id, string? Owner, string? Index, string? Timestamp, DateTime UpdatedUtcTime);

/// <summary>
/// A database class that configures its document types when the database is initialized.
/// </summary>
public interface IDocumentDatabase
{
    void Configure();
}
