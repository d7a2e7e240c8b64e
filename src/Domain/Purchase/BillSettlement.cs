/*
 * Holds one payment against a voucher as an immutable value; fixed JSON names keep serialized keys
 * stable if properties are renamed.
 */
using System;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// Equality compares all five values.
/// </summary>
public sealed record BillSettlement(
    [property: JsonPropertyName("paymentId")] Guid PaymentId,
    [property: JsonPropertyName("voucherId")] Guid VoucherId,
    [property: JsonPropertyName("paidOn")] DateOnly PaidOn,
    [property: JsonPropertyName("amountMinor")] long AmountMinor,
    [property: JsonPropertyName("reference")] string Reference);
