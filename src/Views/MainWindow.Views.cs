using System.Windows.Media;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// One entry in the views column: its name, its glyph and the voucher type
/// it lists.
/// </summary>
public sealed class LedgerViewOption(
    string name,
    string glyph,
    string brushKey,
    string? VoucherType = null,
    bool IsQueue = false)
{
    public string Name { get; } = name;

    public string Glyph { get; } = glyph;

    public string BrushKey { get; } = brushKey;

    /// <summary>
    /// The constructor does not set this, so it stays null until assigned.
    /// </summary>
    public Brush GlyphBrush { get; set; } = null!;

    /// <summary>What is left in this queue; empty on a view that is not one.</summary>
    public int? Count { get; set; }

    /// <summary>
    /// Empty when Count is null, so a view that is not a queue shows no number. 1234 reads "1,234"
    /// under an English culture.
    /// </summary>
    public string CountLabel =>
        Count?.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// Which voucher type this view lists, or null for the drafts queue.
    /// </summary>
    public string? VoucherType { get; } = VoucherType;

    /// <summary>
    /// True when this view is the drafts queue rather than a type's book.
    /// </summary>
    public bool IsQueue { get; } = IsQueue;
}
