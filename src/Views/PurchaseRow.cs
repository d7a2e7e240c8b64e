using System.Globalization;
using System.Windows.Media;

using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// One line of a purchase list: a quotation, a purchase order, or a purchase
/// bill. It wears its own kind, so a list that mixes all three still reads.
/// </summary>
/// <remarks>
/// Every string the row shows is formed here, in the current culture, and
/// the view binds the ready strings.
/// </remarks>
public sealed class PurchaseRow
{
    /// <summary>
    /// Internal because it takes PurchaseRowData, which is internal; a public constructor with that
    /// parameter would not compile. Only the glyph and the two brushes are held apart from the
    /// data.
    /// </summary>
    internal PurchaseRow(
        PurchaseRowData data,
        string glyph,
        Brush glyphBrush,
        Brush tintBrush)
    {
        // Every public member but the glyph and brushes reads through this record, so labels such
        // as AmountLabel and DateLabel are formed on each read, in the culture current at that
        // read.
        Data = data;
        Glyph = glyph;
        GlyphBrush = glyphBrush;
        TintBrush = tintBrush;
    }

    /// <summary>
    /// Kept internal for the same accessibility reason; view predicates match on this record, not
    /// on the bound strings.
    /// </summary>
    internal PurchaseRowData Data { get; }

    /// <summary>The row's kind — <see cref="PurchaseDocumentKind"/>.</summary>
    public string Kind => Data.Kind;

    /// <summary>The label for the kind, in the operator's tongue.</summary>
    public string KindLabel => PurchaseWords.KindLabel(Data.Kind);

    /// <summary>The document's identifier, for the drill.</summary>
    public Guid Id => Data.Id;

    /// <summary>The human number.</summary>
    public string Number => Data.Number;

    /// <summary>The buying-from name.</summary>
    public string SupplierName => Data.SupplierName;

    /// <summary>The supplier's name and the document's kind, for the name line.</summary>
    public string Subtitle => string.Create(CultureInfo.CurrentCulture, $"{Data.SupplierName}  ·  {KindLabel}");

    /// <summary>The row's date.</summary>
    public DateOnly Date => Data.Date;

    /// <summary>The row's date and what it means, for the state cell.</summary>
    public string DateContext =>
        string.IsNullOrWhiteSpace(DateNote)
            ? DateLabel
            : DateLabel + " · " + DateNote;

    /// <summary>The row's date, short.</summary>
    public string DateLabel => Data.Date.ToString("dd MMM", CultureInfo.CurrentCulture);

    /// <summary>What the date is — a validity, due, or sent date.</summary>
    public string DateNote => Data.DateNote;

    /// <summary>The amount, in paisa, for the total and the sort.</summary>
    public long AmountMinor => Data.AmountMinor;

    /// <summary>The amount, as rupees.</summary>
    public string AmountLabel => PurchaseWords.Rupees(Data.AmountMinor);

    /// <summary>What the amount is — a quoted total, a still-to-be-billed balance, or unpaid.</summary>
    public string AmountNote => Data.AmountNote;

    /// <summary>The label for the row's state.</summary>
    public string StateLabel => Data.StateLabel;

    /// <summary>The state's tone.</summary>
    public string StateTone => Data.StateTone;

    /// <summary>The row's kind sign.</summary>
    public string Glyph { get; }

    /// <summary>The glyph's brush.</summary>
    public Brush GlyphBrush { get; }

    /// <summary>The row's kind wash.</summary>
    public Brush? TintBrush { get; }
}
