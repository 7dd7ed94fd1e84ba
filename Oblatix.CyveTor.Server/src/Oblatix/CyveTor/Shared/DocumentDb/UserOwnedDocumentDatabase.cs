namespace Oblatix.CyveTor.Shared.DocumentDb;

/// <summary>
/// Documents of one type that belong to one user each: the owner is the user id.
/// </summary>
public abstract class UserOwnedDocumentDatabase(DocumentDatabase documentDatabase, string documentType)
{
    protected DocumentDatabase DocumentDatabase => documentDatabase;

    protected string DocumentType => documentType;

    public Task DeleteByUserIdAsync(int userId, CancellationToken cancellationToken = default) =>
        documentDatabase.DeleteAsync(documentType, DocumentQuery.All.WithOwners(userId.ToString()), cancellationToken);
}
