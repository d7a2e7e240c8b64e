using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>Supplier position — one row of the account read model.</summary>
public sealed record SupplierAccount(
    [property: JsonPropertyName("supplierId")] Guid SupplierId,
    [property: JsonPropertyName("supplierCode")] string SupplierCode,
    [property: JsonPropertyName("supplierName")] string SupplierName,
    [property: JsonPropertyName("openOrders")] int OpenOrders,
    [property: JsonPropertyName("unbilledReceipts")] int UnbilledReceipts,
    [property: JsonPropertyName("outstandingMinor")] long OutstandingMinor,
    [property: JsonPropertyName("overdueMinor")] long OverdueMinor,
    [property: JsonPropertyName("unallocatedPaymentsMinor")] long UnallocatedPaymentsMinor);
