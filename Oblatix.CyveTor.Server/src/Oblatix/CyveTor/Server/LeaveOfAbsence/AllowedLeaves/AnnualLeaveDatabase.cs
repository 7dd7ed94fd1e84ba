using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The leave each user is allowed per year, documents of type "AnnualLeave" owned by the user.
/// </summary>
public class AnnualLeaveDatabase(DocumentDatabase documentDatabase) : UserOwnedDocumentDatabase(documentDatabase, "AnnualLeave")
{
    public Task DeleteFromUserIdAsync(int userId, CancellationToken cancellationToken = default) =>
        DeleteByUserIdAsync(userId, cancellationToken);
}
