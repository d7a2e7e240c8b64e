using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// An invoice line a returned line is taken back against, with the quantity and value drawn from it.
/// </summary>
internal sealed record ReturnSource(Guid InvoiceId, string Number, SalesInvoiceLine Line, decimal Quantity, long ValueMinor);
