using System.Globalization;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>The figures a clerk types on a line, read in the current culture.</summary>
internal static class LineNumbers
{
    /// <summary>The typed number, or null when the box is blank or does not hold one.</summary>
    public static decimal? Read(string? text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var value) ? value : null;

    /// <summary>Quantity times rate, or null while either cannot be read.</summary>
    public static decimal? Product(string? quantity, string? rate) =>
        Read(quantity) is { } q && Read(rate) is { } r ? q * r : null;
}
