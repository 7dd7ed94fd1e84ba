// REPLACEMENT for the ConnectWise PSA SDK's list calls that the plug-in makes.
using Connectwise.Client;
using Connectwise.Model;

namespace Connectwise.Api;

/// <summary>
/// The lists the service filters by date: closedSince keeps open items and those closed since then,
/// updatedSince keeps items changed since then. Pages are counted from 1, ordered by id.
/// </summary>
public class ProjectTicketsApi(Configuration configuration)
{
    public Task<ProjectTicket[]> GetProjectTicketsAsync(DateTimeOffset? closedSince, DateTimeOffset? updatedSince, int page, int pageSize, CancellationToken cancellationToken = default) =>
        new ApiClient(configuration).GetPageAsync<ProjectTicket>("project/tickets", Filters.Of(closedSince, updatedSince), page, pageSize, cancellationToken);
}

public class ServiceTicketsApi(Configuration configuration)
{
    public Task<Ticket[]> GetServiceTicketsAsync(DateTimeOffset? closedSince, DateTimeOffset? updatedSince, int page, int pageSize, CancellationToken cancellationToken = default) =>
        new ApiClient(configuration).GetPageAsync<Ticket>("service/tickets", Filters.Of(closedSince, updatedSince), page, pageSize, cancellationToken);
}

public class ChargeCodesApi(Configuration configuration)
{
    public Task<ChargeCode[]> GetChargeCodesAsync(DateTimeOffset? updatedSince, int page, int pageSize, CancellationToken cancellationToken = default) =>
        new ApiClient(configuration).GetPageAsync<ChargeCode>("time/chargeCodes", Filters.Of(null, updatedSince), page, pageSize, cancellationToken);
}

internal static class Filters
{
    public static Dictionary<string, string?> Of(DateTimeOffset? closedSince, DateTimeOffset? updatedSince) => new()
    {
        ["closedSince"] = closedSince?.ToString("o"),
        ["updatedSince"] = updatedSince?.ToString("o")
    };
}
