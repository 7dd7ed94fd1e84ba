namespace Oblatix.CyveTor.Shared.Invoicing;

/// <summary>
/// Clients that invoices are made out to. The user service takes it; none of its members is used yet.
/// </summary>
public class InvoicingClientDatabase;
