using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// Full sales-invoice response. Money is exact minor-unit integers.
/// </summary>
public sealed record SalesInvoiceDetail(
    [property: JsonPropertyName("invoiceId")] Guid InvoiceId,
    [property: JsonPropertyName("number")] string Number,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("sellerGstin")] string SellerGstin,
    [property: JsonPropertyName("customerId")] Guid CustomerId,
    [property: JsonPropertyName("customerCode")] string CustomerCode,
    [property: JsonPropertyName("customerName")] string CustomerName,
    [property: JsonPropertyName("customerGstin")] string CustomerGstin,
    [property: JsonPropertyName("orderId")] Guid? OrderId,
    [property: JsonPropertyName("orderNumber")] string OrderNumber,
    [property: JsonPropertyName("warehouseId")] Guid WarehouseId,
    [property: JsonPropertyName("warehouseCode")] string WarehouseCode,
    [property: JsonPropertyName("siteStateCode")] string SiteStateCode,
    [property: JsonPropertyName("billToStateCode")] string BillToStateCode,
    [property: JsonPropertyName("shipToStateCode")] string ShipToStateCode,
    [property: JsonPropertyName("placeOfSupply")] string PlaceOfSupply,
    [property: JsonPropertyName("taxSplit")] string TaxSplit,
    [property: JsonPropertyName("invoiceDate")] DateOnly InvoiceDate,
    [property: JsonPropertyName("dueOn")] DateOnly DueOn,
    [property: JsonPropertyName("taxableMinor")] long TaxableMinor,
    [property: JsonPropertyName("cgstMinor")] long CgstMinor,
    [property: JsonPropertyName("sgstMinor")] long SgstMinor,
    [property: JsonPropertyName("igstMinor")] long IgstMinor,
    [property: JsonPropertyName("roundOffMinor")] long RoundOffMinor,
    [property: JsonPropertyName("totalMinor")] long TotalMinor,
    [property: JsonPropertyName("settledMinor")] long SettledMinor,
    [property: JsonPropertyName("outstandingMinor")] long OutstandingMinor,
    [property: JsonPropertyName("dispatchState")] string DispatchState,
    [property: JsonPropertyName("voucherId")] Guid VoucherId,
    [property: JsonPropertyName("notes")] string Notes,
    [property: JsonPropertyName("createdBySubject")] string CreatedBySubject,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("lines")] IReadOnlyList<SalesInvoiceLine> Lines,
    [property: JsonPropertyName("settlements")] IReadOnlyList<InvoiceSettlement> Settlements,
    [property: JsonPropertyName("nonStockLines")] IReadOnlyList<InvoiceNonStockLine>? NonStockLines = null,
    [property: JsonPropertyName("billToAddressId")] Guid? BillToAddressId = null,
    [property: JsonPropertyName("shipToAddressId")] Guid? ShipToAddressId = null)
{
    /// <summary>Never null — an absent nonStockLines property means "no non-stock lines".</summary>
    public IReadOnlyList<InvoiceNonStockLine> TypedLines => NonStockLines ?? [];
}
