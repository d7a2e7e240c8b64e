using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// One row of <c>ITEM.UQC_MASTER</c>: the checked vocabulary of unit-of-measurement codes,
/// wire-shaped by <c>GET /api/masters/uqc-codes</c>.
/// </summary>
public sealed record UqcCode(
    [property: JsonPropertyName("uqcCode")] string Code,
    [property: JsonPropertyName("description")] string Description)
{
    /// <summary>
    /// A list or combo box showing this record without a display path or template shows its code.
    /// </summary>
    public override string ToString() => Code;
}
