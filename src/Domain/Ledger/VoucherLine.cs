using System.Text.Json.Serialization;


namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>
/// One line of a voucher as it rides the wire, with its amount in paise.
/// </summary>
/// <param name="LineNo">The line's position on the voucher.</param>
/// <param name="AccountId">The account the line posts to.</param>
/// <param name="Side">The side on the wire: <c>debit</c> or <c>credit</c>.</param>
/// <param name="AmountMinor">The line amount in the minor unit (paise).</param>
/// <param name="Currency">The currency code.</param>
public sealed record VoucherLine(
    [property: JsonPropertyName("lineNo")]
    int LineNo,
    [property: JsonPropertyName("accountId")]
    Guid AccountId,
    [property: JsonPropertyName("side")]
    string Side,
    [property: JsonPropertyName("amountMinor")]
    long AmountMinor,
    [property: JsonPropertyName("currency")]
    string Currency)
{
    /// <summary>The line amount in full rupees, paise kept.</summary>
    public string AmountLabel => LedgerJson.RupeesExact(AmountMinor);

    /// <summary>"Dr" for a debit, "Cr" otherwise.</summary>
    public string SideLabel => Side == "debit" ? "Dr" : "Cr";
}
