using System;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// What the Sales Home asks a cell for.
/// </summary>
public sealed record SalesSummary(
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("quotations")] int Quotations,
    [property: JsonPropertyName("openOrders")] int OpenOrders,
    [property: JsonPropertyName("openOrdersMinor")] long OpenOrdersMinor,
    [property: JsonPropertyName("invoicedThisMonthMinor")] long InvoicedThisMonthMinor,
    [property: JsonPropertyName("unpaidInvoices")] int UnpaidInvoices,
    [property: JsonPropertyName("owedMinor")] long OwedMinor,
    [property: JsonPropertyName("dueWithinWeekMinor")] long DueWithinWeekMinor,
    [property: JsonPropertyName("overdueMinor")] long OverdueMinor,
    [property: JsonPropertyName("receivedThisMonthMinor")] long ReceivedThisMonthMinor,
    [property: JsonPropertyName("customersOverLimit")] int CustomersOverLimit);
