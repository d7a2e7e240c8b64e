/*
 * Immutable record for one receipt line with item, quantity and serial strings. OrderLineNo,
 * UqcCode, RateMinor and LotCode are nullable, and SerialModelAliasId defaults to null.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

public sealed record ReceiptLineInput(
    int? OrderLineNo,
    Guid ItemId,
    decimal Quantity,
    string? UqcCode,
    decimal? RateMinor,
    string? LotCode,
    IReadOnlyList<string> Serials,
    Guid? SerialModelAliasId = null);
