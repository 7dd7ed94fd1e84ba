// REPLACEMENT for the ConnectWise PSA SDK's models: only the members the plug-in reads.
namespace Connectwise.Model;

public class ProjectTicket
{
    public int Id { get; set; }
    public string? Summary { get; set; }
    public Reference? Company { get; set; }
    public Reference? Project { get; set; }
    public Reference? Owner { get; set; }
}

/// <summary>
/// A service ticket.
/// </summary>
public class Ticket
{
    public int Id { get; set; }
    public string? Summary { get; set; }
    public Reference? Company { get; set; }
    public Reference? Board { get; set; }
    public Reference? Owner { get; set; }
}

public class ChargeCode
{
    public int Id { get; set; }
    public string? Name { get; set; }
}

/// <summary>
/// Another record an item points at (company, project, board, owning member).
/// </summary>
public class Reference
{
    public int? Id { get; set; }
    public string? Name { get; set; }
}
