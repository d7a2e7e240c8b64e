using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>One account's balance line on a trial balance.</summary>
/// <param name="AccountCode">The hierarchical account code.</param>
/// <param name="AccountName">The account's name.</param>
/// <param name="Polarity">Asset, Liability, Income or Expense.</param>
/// <param name="PeriodDebitMinor">Debit movement in the period.</param>
/// <param name="PeriodCreditMinor">Credit movement in the period.</param>
/// <param name="ClosingDebitMinor">Debit balance.</param>
/// <param name="ClosingCreditMinor">Credit balance.</param>
public sealed record TrialBalanceLine(
    [property: JsonPropertyName("accountCode")] string AccountCode,
    [property: JsonPropertyName("accountName")] string AccountName,
    [property: JsonPropertyName("polarity")] string Polarity,
    [property: JsonPropertyName("periodDebitMinor")] long PeriodDebitMinor,
    [property: JsonPropertyName("periodCreditMinor")] long PeriodCreditMinor,
    [property: JsonPropertyName("closingDebitMinor")] long ClosingDebitMinor,
    [property: JsonPropertyName("closingCreditMinor")] long ClosingCreditMinor);
