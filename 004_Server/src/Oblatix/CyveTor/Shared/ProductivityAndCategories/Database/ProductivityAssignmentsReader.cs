namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;

// DECLARED ONLY: filled by the daily report mail issue.
public record ProductivityAssignments(bool IsProductivityDefined);

public class ProductivityAssignmentsReader
{
    public Task<ProductivityAssignments> GetAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
}
