/*
 * Holds one supplier bill as a read-only record that System.Text.Json reads from or writes to
 * camelCase JSON. It carries header fields, tax and payment amounts, reversal details, and the
 * bill's child lines and settlements. Every money amount is a long, so amounts stay whole-number
 * integers with no floating-point rounding.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// As a positional record, it is built by System.Text.Json through the primary constructor, which
/// matches each parameter to its property and takes the JSON name from that property's attribute.
/// Record equality compares Lines and Settlements by reference, so two copies read from the same
/// JSON are not equal unless they share those list instances. The three nullable reversal fields
/// are null when their JSON keys are absent or null.
/// </summary>
public sealed record SupplierBillDetail(
    [property: JsonPropertyName("billId")]                Guid BillId,
    [property: JsonPropertyName("number")]                string Number,
    [property: JsonPropertyName("legalEntityId")]         Guid LegalEntityId,
    [property: JsonPropertyName("supplierId")]            Guid SupplierId,
    [property: JsonPropertyName("supplierCode")]          string SupplierCode,
    [property: JsonPropertyName("supplierName")]          string SupplierName,
    [property: JsonPropertyName("supplierInvoiceNumber")] string SupplierInvoiceNumber,
    [property: JsonPropertyName("supplierInvoiceDate")]   DateOnly SupplierInvoiceDate,
    [property: JsonPropertyName("billDate")]              DateOnly BillDate,
    [property: JsonPropertyName("dueOn")]                 DateOnly DueOn,
    [property: JsonPropertyName("taxSplit")]              string TaxSplit,
    [property: JsonPropertyName("taxableMinor")]          long TaxableMinor,
    [property: JsonPropertyName("cgstMinor")]             long CgstMinor,
    [property: JsonPropertyName("sgstMinor")]             long SgstMinor,
    [property: JsonPropertyName("igstMinor")]             long IgstMinor,
    [property: JsonPropertyName("roundOffMinor")]         long RoundOffMinor,
    [property: JsonPropertyName("totalMinor")]            long TotalMinor,
    [property: JsonPropertyName("paidMinor")]             long PaidMinor,
    [property: JsonPropertyName("outstandingMinor")]      long OutstandingMinor,
    [property: JsonPropertyName("voucherId")]             Guid VoucherId,
    [property: JsonPropertyName("notes")]                 string Notes,
    [property: JsonPropertyName("state")]                 string State,
    [property: JsonPropertyName("reversedAt")]            DateTimeOffset? ReversedAt,
    [property: JsonPropertyName("reversalReason")]        string? ReversalReason,
    [property: JsonPropertyName("reversalVoucherId")]     Guid? ReversalVoucherId,
    [property: JsonPropertyName("createdBySubject")]      string CreatedBySubject,
    [property: JsonPropertyName("createdAt")]             DateTimeOffset CreatedAt,
    [property: JsonPropertyName("lines")]                 IReadOnlyList<SupplierBillLine> Lines,
    [property: JsonPropertyName("settlements")]           IReadOnlyList<BillSettlement> Settlements);
