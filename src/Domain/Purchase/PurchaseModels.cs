using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>Rollup of a legal entity's purchase pipeline.</summary>
public sealed record PurchaseSummary(
    [property: JsonPropertyName("legalEntityId")]       Guid LegalEntityId,
    [property: JsonPropertyName("openOrders")]          int OpenOrders,
    [property: JsonPropertyName("openOrdersMinor")]     long OpenOrdersMinor,
    [property: JsonPropertyName("ordersPastDue")]       int OrdersPastDue,
    [property: JsonPropertyName("unbilledReceipts")]    int UnbilledReceipts,
    [property: JsonPropertyName("unbilledReceiptsMinor")] long UnbilledReceiptsMinor,
    [property: JsonPropertyName("unpaidBills")]         int UnpaidBills,
    [property: JsonPropertyName("unpaidMinor")]         long UnpaidMinor,
    [property: JsonPropertyName("dueWithinWeekMinor")]  long DueWithinWeekMinor,
    [property: JsonPropertyName("overdueMinor")]        long OverdueMinor,
    [property: JsonPropertyName("paidThisMonthMinor")]  long PaidThisMonthMinor);

/// <summary>One purchase order's header line — number, supplier, state, value, and how much of it has been received.</summary>
public sealed record PurchaseOrderSummary(
    [property: JsonPropertyName("orderId")]        Guid OrderId,
    [property: JsonPropertyName("number")]         string Number,
    [property: JsonPropertyName("legalEntityId")]  Guid LegalEntityId,
    [property: JsonPropertyName("supplierId")]     Guid SupplierId,
    [property: JsonPropertyName("supplierCode")]   string SupplierCode,
    [property: JsonPropertyName("supplierName")]   string SupplierName,
    [property: JsonPropertyName("orderedOn")]      DateOnly OrderedOn,
    [property: JsonPropertyName("expectedOn")]     DateOnly? ExpectedOn,
    [property: JsonPropertyName("state")]          string State,
    [property: JsonPropertyName("lineCount")]      int LineCount,
    [property: JsonPropertyName("totalMinor")]     long TotalMinor,
    [property: JsonPropertyName("receivedMinor")]  long ReceivedMinor,
    [property: JsonPropertyName("createdAt")]      DateTimeOffset CreatedAt);
