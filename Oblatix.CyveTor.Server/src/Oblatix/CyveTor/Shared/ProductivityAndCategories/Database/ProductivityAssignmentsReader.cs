using Oblatix.CyveTor.Shared.DocumentDb;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;

/// <summary>
/// What time in an application counts as: its category (with a colour such as "#2F80ED") and
/// whether it is productive (null: not said). A document of type "ProductivityAssignment", owned by
/// the user it applies to, or by no one when it applies to all users.
/// </summary>
public record ProductivityAssignment(string AssignmentId, int? UserId, string Application, string? Category, string? Color, bool? Productive);

public record ProductivityAssignments(ProductivityAssignment[] Assignments)
{
    public bool IsProductivityDefined => Assignments.Any(a => a.Productive != null);

    /// <summary>
    /// The user's own assignment of the application, else the one for all users; application names
    /// compare ignoring case.
    /// </summary>
    public ProductivityAssignment? Find(int userId, string application) =>
        Assignments.Where(a => (a.UserId == null || a.UserId == userId) && string.Equals(a.Application, application, StringComparison.OrdinalIgnoreCase))
            .OrderBy(a => a.UserId == null)
            .FirstOrDefault();
}

public class ProductivityAssignmentsReader(DocumentDatabase documentDatabase) : IDocumentDatabase
{
    public void Configure() =>
        documentDatabase.Configure(DocumentConfiguration.Create<ProductivityAssignment>()
            .SetDocumentType(AssignmentUpdater.DocumentTypeName)
            .SetComputedId(a => a.AssignmentId)
            .SetComputedOwner(a => a.UserId?.ToString()));

    public async Task<ProductivityAssignments> GetAsync(CancellationToken cancellationToken) =>
        new(await documentDatabase.GetAsync<ProductivityAssignment>(DocumentQuery.All, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false));
}
