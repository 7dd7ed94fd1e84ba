/*
 * Reads ConnectWise PSA project tickets, service tickets and charge codes through the SDK's API
 * classes. Each public method builds a page-reading lambda and hands it to ReadAsync, which
 * requests pages one after another and stops at a short page or at the count limit. Time cutoffs
 * come from the injected TimeProvider: full reads go back resolvedWithinDays days, last-hour reads
 * go back one hour. A null configuration returns an empty array without calling the API.
 */
using Connectwise.Api;
using Connectwise.Client;
using Connectwise.Model;

namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

/// <summary>
/// Reads items from ConnectWise PSA, at most maxTicketCount of each kind; without a configuration
/// (no ConnectWise settings) there is nothing to read and every list is empty.
/// </summary>
public interface IDataProvider
{
    /// <summary>
    /// Open project tickets and those closed within the last resolvedWithinDays days.
    /// </summary>
    Task<ProjectTicket[]> GetProjectsTickets(Configuration? configuration, int maxTicketCount, int resolvedWithinDays, CancellationToken cancellationToken = default);

    /// <summary>
    /// Service-ticket counterpart of GetProjectsTickets, with the same day window.
    /// </summary>
    Task<Ticket[]> GetServiceTickets(Configuration? configuration, int maxTicketCount, int resolvedWithinDays, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes no day window, unlike the two ticket reads.
    /// </summary>
    Task<ChargeCode[]> GetChargeCodesAsync(Configuration? configuration, int maxTicketCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Project tickets changed in the last hour, closed or not.
    /// </summary>
    Task<ProjectTicket[]> GetProjectsTicketsForLastHour(Configuration? configuration, int maxTicketCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Service-ticket counterpart of GetProjectsTicketsForLastHour.
    /// </summary>
    Task<Ticket[]> GetServiceTicketsForLastHour(Configuration? configuration, int maxTicketCount, CancellationToken cancellationToken = default);

    /// <summary>
    /// Charge codes changed in the last hour.
    /// </summary>
    Task<ChargeCode[]> GetChargeCodesForLastHour(Configuration? configuration, int maxTicketCount, CancellationToken cancellationToken = default);
}

/// <summary>
/// Every cutoff is taken from timeProvider's UTC now, so a substituted TimeProvider sets the
/// windows.
/// </summary>
public class ConnectWiseDataProvider(TimeProvider timeProvider) : IDataProvider
{
    /// <summary>
    /// Upper bound on the page size requested; a smaller maxCount shrinks the page instead.
    /// </summary>
    private const int MaxPageSize = 1000;

    /// <summary>
    /// The full reads pass DaysAgo as the first filter argument and null as the second. The
    /// last-hour reads pass null first and HourAgo second. The lambda runs once per page, so the
    /// cutoff is recomputed for each page request.
    /// </summary>
    public Task<ProjectTicket[]> GetProjectsTickets(Configuration? configuration, int maxTicketCount, int resolvedWithinDays, CancellationToken cancellationToken = default) =>
        ReadAsync(configuration, maxTicketCount, (c, page, size) =>
            new ProjectTicketsApi(c).GetProjectTicketsAsync(DaysAgo(resolvedWithinDays), null, page, size, cancellationToken));

    public Task<Ticket[]> GetServiceTickets(Configuration? configuration, int maxTicketCount, int resolvedWithinDays, CancellationToken cancellationToken = default) =>
        ReadAsync(configuration, maxTicketCount, (c, page, size) =>
            new ServiceTicketsApi(c).GetServiceTicketsAsync(DaysAgo(resolvedWithinDays), null, page, size, cancellationToken));

    /// <summary>
    /// The charge-code API takes a single filter argument: null here, HourAgo in the last-hour
    /// read.
    /// </summary>
    public Task<ChargeCode[]> GetChargeCodesAsync(Configuration? configuration, int maxTicketCount, CancellationToken cancellationToken = default) =>
        ReadAsync(configuration, maxTicketCount, (c, page, size) =>
            new ChargeCodesApi(c).GetChargeCodesAsync(null, page, size, cancellationToken));

    public Task<ProjectTicket[]> GetProjectsTicketsForLastHour(Configuration? configuration, int maxTicketCount, CancellationToken cancellationToken = default) =>
        ReadAsync(configuration, maxTicketCount, (c, page, size) =>
            new ProjectTicketsApi(c).GetProjectTicketsAsync(null, HourAgo(), page, size, cancellationToken));

    public Task<Ticket[]> GetServiceTicketsForLastHour(Configuration? configuration, int maxTicketCount, CancellationToken cancellationToken = default) =>
        ReadAsync(configuration, maxTicketCount, (c, page, size) =>
            new ServiceTicketsApi(c).GetServiceTicketsAsync(null, HourAgo(), page, size, cancellationToken));

    public Task<ChargeCode[]> GetChargeCodesForLastHour(Configuration? configuration, int maxTicketCount, CancellationToken cancellationToken = default) =>
        ReadAsync(configuration, maxTicketCount, (c, page, size) =>
            new ChargeCodesApi(c).GetChargeCodesAsync(HourAgo(), page, size, cancellationToken));

    /// <summary>
    /// With days = 30, the cutoff is the current UTC instant moved back 30 days; a negative value
    /// puts it in the future.
    /// </summary>
    private DateTimeOffset DaysAgo(int days) => timeProvider.GetUtcNow().AddDays(-days);

    private DateTimeOffset HourAgo() => timeProvider.GetUtcNow().AddHours(-1);

    /// <summary>
    /// Reads page after page until a short page or maxCount items.
    /// </summary>
    private static async Task<T[]> ReadAsync<T>(Configuration? configuration, int maxCount, Func<Configuration, int, int, Task<T[]>> readPage)
    {
        // No API object is built and no request is sent when there is no configuration.
        if (configuration == null)
            return [];
        var items = new List<T>();
        // maxCount 2500 gives pages of 1000, and maxCount 300 gives one page size of 300.
        var pageSize = Math.Min(maxCount, MaxPageSize);
        // Pages are numbered from 1. A maxCount of zero or less fails the condition at once, so
        // nothing is requested and the result is empty.
        for (var page = 1; items.Count < maxCount; page++)
        {
            var pageItems = await readPage(configuration, page, pageSize).ConfigureAwait(false);
            // Trims the last page to the limit. With maxCount 2500 and full pages of 1000, the
            // third page adds only 500 items, and the loop ends with 2500.
            items.AddRange(pageItems.Take(maxCount - items.Count));
            // A page shorter than requested means the source is exhausted. If the total is an
            // exact multiple of pageSize, one more request is made and returns an empty page.
            if (pageItems.Length < pageSize)
                break;
        }
        return items.ToArray();
    }
}
