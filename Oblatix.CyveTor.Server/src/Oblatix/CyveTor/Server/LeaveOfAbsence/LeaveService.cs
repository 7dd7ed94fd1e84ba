using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// A user's leave from one day to another, both included.
/// </summary>
public record Leave(string LeaveId, int UserId, string LeaveTypeId, DateOnly From, DateOnly To, string? Description);

public record LeaveType(string LeaveTypeId, string Name);

/// <summary>
/// Leaves are documents of type "Leave" owned by the user.
/// </summary>
public class LeaveService(DocumentDatabase documentDatabase) : UserOwnedDocumentDatabase(documentDatabase, "Leave"), IDocumentDatabase
{
    public void Configure()
    {
        DocumentDatabase.Configure(DocumentConfiguration.Create<Leave>()
            .SetDocumentType(DocumentType)
            .SetComputedId(l => l.LeaveId)
            .SetComputedOwner(l => l.UserId.ToString()));
    }

    public Task<Leave[]> GetUserLeavesAsync(int userId, CancellationToken cancellationToken = default) =>
        DocumentDatabase.GetAsync<Leave>(DocumentQuery.All.WithOwners(userId.ToString()), cancellationToken).ToArrayAsync(cancellationToken).AsTask();

    public Task DeleteAllUserLeavesAsync(int userId, CancellationToken cancellationToken = default) =>
        DeleteByUserIdAsync(userId, cancellationToken);
}

/// <summary>
/// Leave types (holiday, sick day, …), documents of type "LeaveType".
/// </summary>
public class LeaveTypeDatabase(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    public void Configure()
    {
        documentDatabase.Configure(DocumentConfiguration.Create<LeaveType>()
            .SetDocumentType("LeaveType")
            .SetComputedId(t => t.LeaveTypeId));
    }

    public Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken = default) =>
        documentDatabase.GetAsync<LeaveType>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).AsTask();
}
