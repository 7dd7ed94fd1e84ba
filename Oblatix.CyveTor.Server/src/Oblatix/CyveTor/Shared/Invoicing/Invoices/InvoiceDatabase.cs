namespace Oblatix.CyveTor.Shared.Invoicing.Invoices;

/// <summary>
/// Invoices. The user service takes it; none of its members is used yet.
/// </summary>
public class InvoiceDatabase;
