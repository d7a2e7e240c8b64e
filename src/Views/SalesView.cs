using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The single shape the sales list reads from one stream — an order, a challan, or something owed — with
/// its search haystack built once. Held as a record so a change to any one row's content rebuilds it
/// rather than mutating it in place.
/// </summary>
internal sealed record SalesRowData( string Kind, Guid Id, string Number, Guid CustomerId,
    string CustomerName, DateOnly Date, string? DateNote, long AmountMinor, string? AmountNote,
    string StateLabel, string StateTone, bool IsToInvoice, bool IsUnpaid, bool IsOverdue,
    bool IsDueSoon, string Search);

/// <summary>One row of the sales list, decided for display: the words it reads as, the glyph it leads with, and the colours those take.</summary>
public sealed class SalesRow
{
    /// <summary>
    /// The glyph and both brushes are passed in already chosen, so this class never picks a colour;
    /// only the row data decides what the row says.
    /// </summary>
    internal SalesRow(SalesRowData data, string glyph, Brush glyphBrush, Brush tintBrush)
    {
        Data = data;
        Glyph = glyph;
        GlyphBrush = glyphBrush;
        TintBrush = tintBrush;
    }

    /// <summary>
    /// Kept internal so views bind only to the projected members below, never to the record itself.
    /// </summary>
    internal SalesRowData Data { get; }

    /// <summary>The stream the row came from.</summary>
    public string Kind => Data.Kind;

    public string KindLabel => Domain.Sales.SalesWords.KindLabel(Data.Kind);

    public Guid Id => Data.Id;

    public string Number => Data.Number;

    public string CustomerName => Data.CustomerName;

    /// <summary>The line under the number — who it is for, and what kind of record it is.</summary>
    public string Subtitle => $"{Data.CustomerName}  ·  {KindLabel}";

    public DateOnly Date => Data.Date;

    /// <summary>The date, with the note beside it when there is one.</summary>
    public string DateContext => string.IsNullOrWhiteSpace(DateNote) ? DateLabel : $"{DateLabel} · {DateNote}";

    /// <summary>
    /// The month abbreviation follows the current UI culture, so the same date can read differently
    /// on another machine.
    /// </summary>
    public string DateLabel => Data.Date.ToString("dd MMM", CultureInfo.CurrentCulture);

    public string? DateNote => Data.DateNote;

    /// <summary>
    /// Whole minor units; formatting into rupees happens only in AmountLabel.
    /// </summary>
    public long AmountMinor => Data.AmountMinor;

    public string AmountLabel => Domain.Sales.SalesWords.Rupees(Data.AmountMinor);

    public string? AmountNote => Data.AmountNote;

    /// <summary>The state word the row was given — never worked out here.</summary>
    public string StateLabel => Data.StateLabel;

    public string StateTone => Data.StateTone;

    public string Glyph { get; }

    public Brush GlyphBrush { get; }

    public Brush TintBrush { get; }
}

/// <summary>
/// One filter over the sales list: which rows it matches, how they are grouped, and (for a
/// per-customer filter) which customer it reads.
/// </summary>
public sealed class SalesListView
{
    public string CountLabel { get; set; } = string.Empty;

    internal SalesListView(string name, string glyph, string brushKey,
        string section, Func<SalesRowData,
        bool> match, bool grouped, Guid? customerId = null)
    {
        Name = name;
        Glyph = glyph;
        BrushKey = brushKey;
        Section = section;
        Match = match;
        Grouped = grouped;
        CustomerId = customerId;
    }

    public string Name { get; }
    public string Glyph { get; }
    public string BrushKey { get; }

    /// <summary>
    /// The section heading the rows under this filter fall beneath, used only when the list is
    /// <see cref="Grouped"/>.
    /// </summary>
    public string Section { get; }

    /// <summary>
    /// Tested against the raw row data, not the display row, so a filter never depends on brushes
    /// or glyphs.
    /// </summary>
    internal Func<SalesRowData, bool> Match { get; }

    /// <summary>
    /// Whether the rows should be split by section.
    /// </summary>
    public bool Grouped { get; }

    /// <summary>
    /// When not <see langword="null"/>, the customer this per-customer filter reads.
    /// </summary>
    public Guid? CustomerId { get; }

    /// <summary>The filter's glyph colour.</summary>
    public Brush? GlyphBrush { get; set; }
}

/// <summary>One customer a record may be drafted for.</summary>
public sealed record CustomerChoice(Guid Id, string Code, string Name)
{
    /// <summary>
    /// ToString returns this, so a picker with no item template still shows "Name  ·  Code".
    /// </summary>
    public string Label => $"{Name}  ·  {Code}";

    public override string ToString() => Label;
}

/// <summary>One order a sheet may be drafted against.</summary>
public sealed record SalesOrderChoice(SalesOrderSummary Order, string Label)
{
    public override string ToString() => Label;
}

/// <summary>One rate GST may be struck at, as the sheet lists it.</summary>
public sealed record GstChoice(int RateBp, string Label)
{
    public override string ToString() => Label;
}

/// <summary>One allowed word a sheet may pick, with its key and display label.</summary>
public sealed record WordChoice(string Key, string Label)
{
    public override string ToString() => Label;
}

/// <summary>
/// What the payment sheet moves against, held until the record is sent so a half-filled draft
/// outlives the interactions that fill it.
/// </summary>
public sealed class PaymentDraft : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private WordChoice mode;

    private AccountChoice account;

    private string amount = string.Empty;

    /// <summary>
    /// Fields are set directly, so no change event fires during construction. The starting mode and
    /// account are not checked against the lists.
    /// </summary>
    internal PaymentDraft(IReadOnlyList<WordChoice> modes, IReadOnlyList<AccountChoice> accounts,
        WordChoice mode, AccountChoice account)
    {
        Modes = modes;
        Accounts = accounts;
        this.mode = mode;
        this.account = account;
    }

    public IReadOnlyList<WordChoice> Modes { get; }

    public IReadOnlyList<AccountChoice> Accounts { get; }

    public WordChoice Mode
    {
        get => mode;
        set
        {
            // Raises the event on every assignment, including one that repeats the current value.
            mode = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Mode)));
        }
    }

    public AccountChoice Account
    {
        get => account;
        set
        {
            account = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Account)));
        }
    }

    /// <summary>
    /// Kept as the typed text, with no parsing here, so a partial entry survives between edits.
    /// </summary>
    public string Amount
    {
        get => amount;
        set
        {
            amount = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Amount)));
        }
    }
}
