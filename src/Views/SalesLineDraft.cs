using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;

using System.ComponentModel;

using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// One row of the sales invoice being drafted, with the item, GST and related-document choices
/// the register has fetched.
/// </summary>
[SuppressMessage("Globalization", "CA1303:Do not pass literals as localized parameters", Justification = "A desktop app with one language; interpolation carries the culture here too.")]
[SuppressMessage("Globalization", "CA1305:Specify IFormatProvider", Justification = "ToString here formats one decimal for the screen; InvariantCulture has no digit-grouping comma.")]
public sealed class SalesLineDraft : INotifyPropertyChanged, ILineAmount
{
    internal const string TypedHint = "Not in the catalog: typed on the invoice, no stock leaves. A minus quantity takes money off.";
    private string quantity = string.Empty;
    private ItemChoice? item;
    private string typedName = string.Empty;
    private string rate = string.Empty;
    private string hint = string.Empty;
    private string lot = string.Empty;

    // The sources the operator chose to take this line back against; empty when there are none.
    internal IReadOnlyList<ReturnSource> BackFrom { get; set; } = [];

    // Serial numbers as they are keyed, one per line.
    public string Serials { get; set; } = string.Empty;

    internal SalesLineDraft(
        IReadOnlyList<ItemChoice> items,
        ItemChoice chosen,
        bool canChooseItem,
        int? orderLineNo,
        IReadOnlyList<GstChoice> gstChoices,
        GstChoice gst,
        IReadOnlyList<WordChoice> zeroReasons,
        bool dispatches)
    {
        Items = items;
        item = chosen;
        CanChooseItem = canChooseItem;
        OrderLineNo = orderLineNo;
        GstChoices = gstChoices;
        this.gst = gst;
        ZeroReasons = zeroReasons;
        Dispatches = dispatches;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<ItemChoice> Items { get; }

    public ItemChoice? Item
    {
        get => item;
        set
        {
            // Only a different instance gets through, so a binding writing back the same choice
            // raises none of the notifications below. An equal but separate instance still raises
            // them.
            if (ReferenceEquals(item, value))
            {
                return;
            }

            item = value;
            Raise();
            // IsTyped depends on item being null, so choosing or clearing an item can switch the
            // line between catalogue and typed.
            RaiseTyped();
            Raise(nameof(QuantityLabel));
            Raise(nameof(RateLabel));
            Raise(nameof(UnitLabel));
            Raise(nameof(HsnLabel));
            Raise(nameof(LotVisibility));
            Raise(nameof(SerialsVisibility));
            Raise(nameof(IsComingBack));
            Raise(nameof(IsPriced));
        }
    }

    public bool CanChooseItem { get; }

    // Typing a line the catalogue does not know is allowed only on a dispatching line whose item may be chosen.
    public bool AllowsTyping => Dispatches && CanChooseItem;

    public string TypedName
    {
        get => typedName;
        set
        {
            // Null from the binding is stored as empty so that Trim in IsTyped always has a
            // string.
            typedName = value ?? string.Empty;
            Raise();
            RaiseTyped();
        }
    }

    // Typed means the operator is writing the line's name, not that an HSN has been keyed.
    public bool IsTyped => AllowsTyping && item == null && typedName.Trim().Length > 0;

    // A negative quantity on a catalogue line is a line coming back.
    public bool IsComingBack
    {
        get
        {
            // Parsed on every read. A quantity that cannot be read never counts as coming back.
            var quantity = LineNumbers.Read(this.quantity);
            return AllowsTyping && item != null && quantity != null && quantity.Value < 0;
        }
    }

    public string Hsn
    {
        get => hsn;
        set
        {
            hsn = value ?? string.Empty;
            Raise();
        }
    }

    private string hsn = string.Empty;

    // Typed is the only state where the HSN may be keyed.
    public Visibility HsnInputVisibility => IsTyped ? Visibility.Visible : Visibility.Collapsed;

    public int? OrderLineNo { get; }

    public bool Dispatches { get; }

    public IReadOnlyList<GstChoice> GstChoices { get; }

    public GstChoice? Gst
    {
        get => gst;
        set
        {
            gst = value;
            Raise();
            Raise(nameof(ZeroReasonVisibility));
            Raise(nameof(WithGstLabel));
        }
    }

    private GstChoice? gst;

    // The reason for charging no tax is asked for exactly when the rate is 0%.
    public IReadOnlyList<WordChoice> ZeroReasons { get; }
    public WordChoice? ZeroReason { get; set; }
    /// <summary>
    /// With no GST chosen, gst?.RateBp is null rather than 0, so the reason stays hidden.
    /// </summary>
    public Visibility ZeroReasonVisibility =>
        Dispatches && gst?.RateBp == 0 ? Visibility.Visible : Visibility.Collapsed;

    // LOT: shown exactly when the item is tracked by lot or serial.
    public Visibility LotVisibility =>
        Dispatches && item?.TrackingMode is "lot" or "serial" ? Visibility.Visible : Visibility.Collapsed;

    // Serials are keyed only on a serial-tracked line.
    public Visibility SerialsVisibility =>
        Dispatches && item?.TrackingMode == "serial" ? Visibility.Visible : Visibility.Collapsed;

    private void RaiseTyped()
    {
        Raise(nameof(IsTyped));
        Raise(nameof(HsnInputVisibility));
        // Only the typed hint is cleared here. Any other hint stays until something else replaces
        // it.
        if (IsTyped) Hint = TypedHint;
        else if (hint == TypedHint) Hint = string.Empty;
    }

    public string Quantity
    {
        get => quantity;
        set
        {
            quantity = value;
            Raise();
            Raise(nameof(Amount));
            Raise(nameof(AmountLabel));
            // IsComingBack and IsPriced are derived from the quantity, so they are raised with it.
            Raise(nameof(IsComingBack));
            Raise(nameof(IsPriced));
        }
    }

    // A line coming back is not priced.
    public bool IsPriced => !IsComingBack;

    public string Rate
    {
        get => rate;
        set
        {
            rate = value;
            Raise();
            Raise(nameof(Amount));
            Raise(nameof(AmountLabel));
            Raise(nameof(WithGstLabel));
        }
    }

    // The rate's own unit, beside the box.
    public string UnitLabel => item?.Unit ?? string.Empty;

    // The item's HSN, next to the product; empty unless the item has one.
    public string HsnLabel
    {
        get
        {
            var hsn = item?.Hsn;
            return hsn is { Length: > 0 } ? "HSN " + hsn : string.Empty;
        }
    }

    // What the customer pays per unit, shown only where GST is charged.
    public string WithGstLabel
    {
        get
        {
            // Empty when the rate cannot be read, when no GST is chosen, or when the GST is 0%.
            if (LineNumbers.Read(this.rate) is not decimal rate || this.gst is not { RateBp: > 0 } gst)
            {
                return string.Empty;
            }

            // RateBp counts hundredths of a percent. A rate of 100 at 1800 gives 100 × 11800 /
            // 10000 = 118.00. A rate of 99.99 gives 117.9882, which rounds to 117.99.
            var withTax = Math.Round(rate * (10000 + gst.RateBp) / 10000m, 2, MidpointRounding.AwayFromZero);
            return string.Create(CultureInfo.CurrentCulture, $"₹{withTax:N2} with GST");
        }
    }

    public decimal? Amount => LineNumbers.Product(quantity, rate);

    // The line's own sub-total; a negative amount reads as a minus.
    public string AmountLabel =>
        Amount is decimal value ? $"{(value < 0 ? "−" : string.Empty)}₹{Math.Abs(value):N2}" : "—";

    public string Lot
    {
        get => lot;
        set
        {
            lot = value;
            Raise();
        }
    }

    public string? Hint
    {
        get => hint;
        set
        {
            hint = value;
            Raise();
        }
    }

    public string QuantityLabel =>
        string.Create(CultureInfo.CurrentCulture, $"Quantity ({item?.Unit ?? "unit"})");

    public string RateLabel =>
        string.Create(CultureInfo.CurrentCulture, $"Rate per {item?.Unit ?? "unit"} (₹), before GST");

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters can call Raise() with no
    /// argument.
    /// </summary>
    private void Raise([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
