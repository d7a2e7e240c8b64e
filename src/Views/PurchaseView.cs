using System.Windows.Media;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>An answer the Purchase module can give locally.</summary>
public sealed class PurchaseView
{
    /// <summary>
    /// Internal because match takes the internal row data. CountLabel and GlyphBrush are not set
    /// here; they are filled in afterwards, and CountLabel reads empty until then.
    /// </summary>
    internal PurchaseView(
        string name,
        string glyph,
        string brushKey,
        string section,
        Func<PurchaseRowData, bool> match,
        bool grouped,
        Guid? supplierId = null)
    {
        Name = name;
        Glyph = glyph;
        BrushKey = brushKey;
        Section = section;
        Match = match;
        Grouped = grouped;
        // Null when the view is not narrowed to one supplier, which is the default.
        SupplierId = supplierId;
    }

    /// <summary>The view's name.</summary>
    public string Name { get; }

    /// <summary>The view's glyph.</summary>
    public string Glyph { get; }

    /// <summary>The key of the view's tint brush in the resources.</summary>
    public string BrushKey { get; }

    /// <summary>What the glyph is, said aloud.</summary>
    public string Section { get; }

    /// <summary>
    /// The predicate. Internal because it works on the view model's row
    /// data, which only this assembly sees.
    /// </summary>
    internal Func<PurchaseRowData, bool> Match { get; }

    /// <summary>Whether rows also group under their own date.</summary>
    public bool Grouped { get; }

    /// <summary>The supplier this view is narrowed to, if any.</summary>
    public Guid? SupplierId { get; }

    /// <summary>The view's count, formatted.</summary>
    public string CountLabel { get; set; } = string.Empty;

    /// <summary>The glyph's brush, in the current skin.</summary>
    public Brush? GlyphBrush { get; set; }
}
