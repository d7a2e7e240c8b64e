/*
 * Holds one imported row's JSON-bound result and derives an acceptance flag and a display label
 * from it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

public sealed record ImportRowOutcome(
    [property: JsonPropertyName("rowNo")] int RowNo,
    [property: JsonPropertyName("outcome")] string Outcome,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("normalised")] IReadOnlyDictionary<string, string>? Normalised)
{
    /// <summary>
    /// Only "accepted" or "normalised" count, matched case-sensitively, so "Accepted" is not
    /// accepted.
    /// </summary>
    public bool IsAccepted => string.Equals(Outcome, "accepted", System.StringComparison.Ordinal)
        || string.Equals(Outcome, "normalised", System.StringComparison.Ordinal);

    /// <summary>
    /// Pairs with blank values are dropped, so {code: "A1", name: ""} gives "code = A1"; a null
    /// dictionary gives an empty string.
    /// </summary>
    public string NormalisedLabel => Normalised is null
        ? string.Empty
        : string.Join(" · ", Normalised.Where(pair => !string.IsNullOrWhiteSpace(pair.Value)).Select(pair => pair.Key + " = " + pair.Value));
}
