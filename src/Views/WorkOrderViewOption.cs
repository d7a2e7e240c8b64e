namespace Dalvodor.Windows.ClientGate.Views;

using System.Globalization;
using System.Windows.Media;

/// <summary>
/// One way to look at the work orders on the board, with the filter that
/// picks the rows it shows.
/// </summary>
public sealed class WorkOrderViewOption
{
    /// <summary>
    /// Builds an option — a name, a glyph and the resource key of its
    /// colour, the filter that picks its rows, and whether it groups them.
    /// </summary>
    public WorkOrderViewOption(
        string name,
        string glyph,
        string brushKey,
        Func<WorkOrderRow, bool> match,
        bool grouped = false)
    {
        Name = name;
        Glyph = glyph;
        // Only the key is stored. GlyphBrush starts null until something sets it, so the key and
        // the brush can disagree.
        BrushKey = brushKey;
        // Count is not worked out from this filter. It stays 0 until a caller sets it, and goes
        // stale whenever the rows change without it being set again.
        Match = match;
        Grouped = grouped;
    }

    /// <summary>
    /// The view in words.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// The glyph on the button that asks for it.
    /// </summary>
    public string Glyph { get; }

    /// <summary>
    /// The resource key of the colour the glyph is drawn in.
    /// </summary>
    public string BrushKey { get; }

    /// <summary>
    /// Whether a work order belongs in this view.
    /// </summary>
    public Func<WorkOrderRow, bool> Match { get; }

    /// <summary>
    /// Whether the view shows its rows grouped.
    /// </summary>
    public bool Grouped { get; }

    /// <summary>
    /// The colour the glyph is drawn in.
    /// </summary>
    public Brush GlyphBrush { get; set; }

    /// <summary>
    /// How many work orders <see cref="Match"/> takes.
    /// </summary>
    public int Count { get; set; }

    /// <summary>
    /// The count, in the grouping the board is written in.
    /// </summary>
    public string CountLabel => Count.ToString("N0", CultureInfo.CurrentCulture);
}
