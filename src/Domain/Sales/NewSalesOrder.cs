/*
 * Immutable input record for creating a sales order, with optional dates and notes and its line
 * inputs.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Sales;

public sealed record NewSalesOrder(
    Guid OrderId,
    Guid LegalEntityId,
    Guid CustomerId,
    DateOnly? OrderedOn,
    DateOnly? ExpectedOn,
    bool Confirmed,
    string? Notes,
    IReadOnlyList<SalesOrderLineInput> Lines);
