/*
 * Bundles sales data into one positional record: a summary together with read-only lists of
 * orders, invoices, receipts, returns and customers.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

public sealed record SalesBook(
    SalesSummary Summary,
    IReadOnlyList<SalesOrderSummary> Orders,
    IReadOnlyList<SalesInvoiceSummary> Invoices,
    IReadOnlyList<CustomerReceipt> Receipts,
    IReadOnlyList<SalesReturn> Returns,
    IReadOnlyList<CustomerAccount> Customers);
