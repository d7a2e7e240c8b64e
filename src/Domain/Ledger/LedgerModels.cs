/*
 * Defines the ledger records that are read from and written to JSON, and formats amounts stored as
 * paise (hundredths of a rupee) for display. Each record fixes its JSON names with attributes, and
 * LedgerJson supplies shared serializer options and two rupee formatters. For example, 1234550
 * paise becomes 12345.50, which shows as ₹12,346 whole or ₹12,345.50 exact, with separators taken
 * from the current culture.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>Filter for voucher listing.</summary>
public sealed record VoucherFilter(
    Guid?     PeriodId    = null,
    DateOnly? From        = null,
    DateOnly? To          = null,
    string?   VoucherType = null,
    int       Limit       = 50,
    string?   Cursor      = null);

/// <summary>Shared JSON options and paise formatting helpers.</summary>
public static class LedgerJson
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, and one static instance
    /// lets every caller reuse the same serializer setup.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    /// <summary>Whole-rupee display, e.g. "₹12,345".</summary>
    public static string Rupees(long minor) =>
        $"₹{(minor / 100m).ToString("N0", CultureInfo.CurrentCulture)}";

    /// <summary>Exact rupees with paise, e.g. "₹12,345.05".</summary>
    public static string RupeesExact(long minor) =>
        $"₹{(minor / 100m).ToString("N2", CultureInfo.CurrentCulture)}";
}

/// <summary>
/// The attribute names fix the wire format, so renaming a C# property here does not change the JSON
/// it reads or writes.
/// </summary>
public sealed record LedgerSeries(
    [property: JsonPropertyName("seriesId")]           Guid   SeriesId,
    [property: JsonPropertyName("legalEntityId")]      Guid   LegalEntityId,
    [property: JsonPropertyName("documentClass")]      string DocumentClass,
    [property: JsonPropertyName("seriesPrefix")]       string SeriesPrefix,
    [property: JsonPropertyName("gstin")]              string Gstin,
    [property: JsonPropertyName("fiscalYearStartYear")] int   FiscalYearStartYear,
    [property: JsonPropertyName("nextNumber")]         long   NextNumber);

public sealed record LegalEntity(
    [property: JsonPropertyName("legalEntityId")] Guid           LegalEntityId,
    [property: JsonPropertyName("entityName")]    string         EntityName,
    [property: JsonPropertyName("createdAt")]     DateTimeOffset CreatedAt)
{
    /// <summary>Picker display — the entity name.</summary>
    public override string ToString() => EntityName;
}

/// <summary>
/// NormalSide is held as a plain string, and nothing here limits it to particular values.
/// </summary>
public sealed record Account(
    [property: JsonPropertyName("accountId")]     Guid   AccountId,
    [property: JsonPropertyName("legalEntityId")] Guid   LegalEntityId,
    [property: JsonPropertyName("accountCode")]   string AccountCode,
    [property: JsonPropertyName("accountName")]   string AccountName,
    [property: JsonPropertyName("normalSide")]    string NormalSide,
    [property: JsonPropertyName("isRoundOff")]    bool   IsRoundOff);
