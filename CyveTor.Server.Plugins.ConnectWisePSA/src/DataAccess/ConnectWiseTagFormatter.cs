using Connectwise.Model;
using Oblatix.CyveTor.Shared.Tags;

namespace CyveTor.Server.Plugins.ConnectWisePSA.DataAccess;

/// <summary>
/// The tags of a stored tag combination: company, project or board, then "id: summary" for a
/// ticket; the name for a charge code. Empty parts are left out and the tag separator is replaced.
/// </summary>
public static class ConnectWiseTagFormatter
{
    public static IReadOnlyList<string> CreateProjectTicketTag(ProjectTicket ticket) =>
        Tags(ticket.Company?.Name, ticket.Project?.Name, $"{ticket.Id}: {ticket.Summary}");

    public static IReadOnlyList<string> CreateServiceTicketTag(Ticket ticket) =>
        Tags(ticket.Company?.Name, ticket.Board?.Name, $"{ticket.Id}: {ticket.Summary}");

    public static IReadOnlyList<string> CreateChargeCodeTag(ChargeCode chargeCode) =>
        Tags(chargeCode.Name ?? chargeCode.Id.ToString());

    private static string[] Tags(params string?[] parts) =>
        parts.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p!.Replace(TagUtil.Separator, '/').Trim()).ToArray();
}

/// <summary>
/// Stored lists are ordered by this type, in this order, then by id.
/// </summary>
public enum TicketType
{
    ProjectTicket,
    ServiceTicket,
    ChargeCode
}

/// <summary>
/// The custom data of a stored tag combination: which item it came from and who owns it.
/// </summary>
public record ConnectWiseTagCombinationCustomData(int TicketId, TicketType TicketType, int? OwnerId);
