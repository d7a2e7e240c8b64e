/*
 * Formats minor-unit amounts as rupee strings and holds shared web-default JSON options.
 */
using System.Text.Json;

namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

public static class LedgerJson
{
    /// <summary>
    /// Dividing by 100m keeps paise until N0 rounds, so 12345 shows as ₹123.
    /// </summary>
    public static string Rupees(long minor) => $"₹{minor / 100m:N0}";
    public static string RupeesExact(long minor) => $"₹{minor / 100m:N2}";

    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}
