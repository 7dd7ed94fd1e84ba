using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

public class AssignmentUpdaterFactory(AssignmentUpdater assignmentUpdater)
{
    public AssignmentUpdater Instance => assignmentUpdater;
}

/// <summary>
/// Changes the category and productivity assignments: documents of type
/// "ProductivityAssignment", owned by the user they apply to, or by no one when they apply to all.
/// </summary>
public class AssignmentUpdater(DocumentDatabase documentDatabase, ILogger<AssignmentUpdater> logger)
    : UserOwnedDocumentDatabase(documentDatabase, DocumentTypeName)
{
    public const string DocumentTypeName = "ProductivityAssignment";

    public async Task UserDeletedAsync(int userId, string source, CancellationToken cancellationToken = default)
    {
        await DeleteByUserIdAsync(userId, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Assignments of user {UserId} removed ({Source})", userId, source);
    }
}
