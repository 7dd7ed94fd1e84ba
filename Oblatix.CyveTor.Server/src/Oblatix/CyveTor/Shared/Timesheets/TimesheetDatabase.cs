using Oblatix.CyveTor.Shared.DocumentDb;

namespace Oblatix.CyveTor.Shared.Timesheets;

public interface ITimesheetDatabase
{
    Task DeleteByUserIdAsync(int userId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Timesheets a user submitted, documents of type "Timesheet" owned by the user.
/// </summary>
public class TimesheetDatabase(DocumentDatabase documentDatabase) : UserOwnedDocumentDatabase(documentDatabase, "Timesheet"), ITimesheetDatabase;
