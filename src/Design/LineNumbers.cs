using System.Globalization;

namespace Dalvodor.Windows.ClientGate.Design;

/// <summary>The numbers typed on a line — a quantity, a rate — read the way the user writes them.</summary>
internal static class LineNumbers
{
    /// <summary>
    /// The number in the box, read in the current culture; null while the box is blank or holds
    /// no number, so a half-typed entry reads as nothing rather than as zero.
    /// </summary>
    public static decimal? Read(string? text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var value) ? value : null;

    /// <summary>Quantity times rate; null while either of them cannot be read.</summary>
    public static decimal? Product(string? quantity, string? rate) =>
        Read(quantity) is { } count && Read(rate) is { } each ? count * each : null;
}
