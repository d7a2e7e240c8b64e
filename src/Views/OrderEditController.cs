/*
 * View-model types for an order dialog. LineDraft holds the editable text of one order line, works
 * out its discounted amount from quantity, rate and discount, and decides which lot, serial-entry
 * and serial-generation inputs are shown. Each setter raises PropertyChanged for itself and for
 * every property derived from it, so WPF bindings refresh. SetSerialModels supplies a tracking
 * mode and a list of BatterySerialModel entries, which is the shape BatterySerials.Models returns
 * from an item's aliases. Choosing a different Item clears that serial state until SetSerialModels
 * is called again. ReturnLineDraft fixes its labels and the remaining quantity once, at
 * construction.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// One line in the order dialog — an item, a quantity, a rate and an optional order line no.
/// </summary>
public sealed class LineDraft : INotifyPropertyChanged, Design.ILineAmount
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Tracked and item are assigned before generateSerials because CanGenerateSerials reads both.
    /// A line built with tracked false therefore starts with generation off.
    /// </summary>
    internal LineDraft(IReadOnlyList<ItemChoice> items, ItemChoice chosen, bool canChooseItem,
        int? orderLineNo, bool tracked = true)
    {
        Items = items;
        item = chosen;
        CanChooseItem = canChooseItem;
        OrderLineNo = orderLineNo;
        Tracked = tracked;
        generateSerials = CanGenerateSerials;
    }

    /// <summary>The GST rates a line can carry.</summary>
    public static IReadOnlyList<OrderGst> OrderGstChoices { get; } =
    [
        new(1800, "18%"),
        new(1200, "12%"),
        new(500, "5%"),
        new(2800, "28%"),
        new(0, "0%  ·  nil or exempt"),
        new(null, "Not stated"),
    ];

    /// <summary>
    /// Each line exposes the shared static list as an instance property so that its GST picker can
    /// bind to it.
    /// </summary>
    public IReadOnlyList<OrderGst> GstChoices { get; } = OrderGstChoices;

    public IReadOnlyList<ItemChoice> Items { get; }

    public ItemChoice Item
    {
        get => item;
        set
        {
            // Picking the same choice again keeps the current serial setup. Any other item
            // discards the tracking override, the model list and the chosen model, because they
            // belonged to the previous item.
            if (ReferenceEquals(item, value)) return;
            item = value;
            // With the override cleared, TrackingMode falls back to the new item's own mode. It
            // stays that way until SetSerialModels supplies a mode again.
            trackingOverride = null;
            serialModels = [];
            serialModel = null;
            // This is recomputed only after the override is cleared, so it reflects the new item
            // alone.
            generateSerials = CanGenerateSerials;
            serialModelNote = "Reading the battery's brand and model…";
            Raise();
            Raise(nameof(QuantityLabel));
            Raise(nameof(RateLabel));
            Raise(nameof(UnitLabel));
            Raise(nameof(LotVisibility));
            Raise(nameof(SerialsVisibility));
            RaiseSerialChoices();
        }
    }

    public bool CanChooseItem { get; }
    public int? OrderLineNo { get; }
    public bool Tracked { get; }

    public string Lot { get; set; } = string.Empty;

    /// <summary>Customer serials for this line.</summary>
    public string Serials { get; set; } = string.Empty;

    public string Quantity
    {
        get => quantity;
        // Amount and AmountLabel are derived from this text, so they are raised here as well. The
        // same applies to Rate and Discount.
        set { quantity = value; Raise(); Raise(nameof(Amount)); Raise(nameof(AmountLabel)); }
    }

    public string Rate
    {
        get => rate;
        set { rate = value; Raise(); Raise(nameof(Amount)); Raise(nameof(AmountLabel)); }
    }

    /// <summary>The line's own percentage discount — &quot;10&quot; or &quot;10%&quot;.</summary>
    public string Discount
    {
        get => discount;
        set { discount = value; Raise(); Raise(nameof(Amount)); Raise(nameof(AmountLabel)); }
    }

    /// <summary>Whether the Discount box is empty or holds a percentage from 0 to 100.</summary>
    public bool DiscountValid =>
        discount.Trim().Length == 0
        || LineNumbers.Read(discount.Replace("%", string.Empty, StringComparison.Ordinal))
            is { } d && d >= 0 && d <= 100;

    /// <summary>The discount in basis points — 1000 is 10.00 — or nothing.</summary>
    public int? DiscountBp
    {
        get
        {
            // An invalid discount yields null, and Amount then treats it as no discount.
            if (!DiscountValid) return null;
            var parsed = LineNumbers.Read(discount.Replace("%", string.Empty, StringComparison.Ordinal));
            // "12.5%" becomes 12.5, then 1250 basis points. "0" and an empty box both give null.
            return parsed is > 0
                ? (int)decimal.Round(parsed!.Value * 100, 0, MidpointRounding.AwayFromZero)
                : null;
        }
    }

    /// <summary>The GST rate this line carries.</summary>
    public OrderGst Gst
    {
        get => gst;
        // Only Gst is raised, because Amount does not read the GST rate.
        set { gst = value; Raise(); }
    }

    /// <summary>The item's unit, taken from the item.</summary>
    public string UnitLabel => item?.Unit ?? string.Empty;

    private OrderGst gst;
    /// <summary>
    /// This is assigned in the constructor, so it is not null once a line exists.
    /// </summary>
    private ItemChoice item = null!;
    private bool generateSerials;
    private BatterySerialModel? serialModel;
    private string? trackingOverride;
    private string quantity = string.Empty;
    private string rate = string.Empty;
    private string discount = string.Empty;
    private string hint = string.Empty;
    private IReadOnlyList<BatterySerialModel> serialModels = [];
    /// <summary>
    /// This text is shown while generation is possible but SetSerialModels has not yet run.
    /// </summary>
    private string serialModelNote = "Reading the battery's brand and model…";

    public decimal? Amount
    {
        get
        {
            // If Product yields null, Amount is null and AmountLabel shows a dash. For example, a
            // product of 1000 with 1250 basis points gives 1000 × 8750 / 10000 = 875.00, rounded
            // to two places.
            var product = LineNumbers.Product(quantity, rate);
            return product is null ? null
                : decimal.Round(product.Value * (10000 - (DiscountBp ?? 0)) / 10000, 2,
                    MidpointRounding.AwayFromZero);
        }
    }

    public string AmountLabel => Amount is { } a ? $"₹{a:N2}" : "—";

    /// <summary>
    /// A mode passed to SetSerialModels takes precedence over the item's own mode. With neither,
    /// the mode is "none".
    /// </summary>
    public string TrackingMode => trackingOverride ?? item?.TrackingMode ?? "none";
    public bool CanGenerateSerials => Tracked && item?.CategoryKey == "battery" && TrackingMode == "serial";

    public bool GenerateSerials
    {
        // The getter checks CanGenerateSerials again. A stored true flag therefore reads false
        // once the tracking override or the item stops allowing generation.
        get => generateSerials && CanGenerateSerials;
        set
        {
            generateSerials = value && CanGenerateSerials;
            RaiseSerialChoices();
        }
    }

    public IReadOnlyList<BatterySerialModel> SerialModels => serialModels;

    public BatterySerialModel? SerialModel
    {
        get => serialModel;
        set
        {
            // SerialModelNote shows the chosen model's prefix, so it is raised together with the
            // model.
            this.serialModel = value;
            Raise();
            Raise(nameof(SerialModelNote));
        }
    }

    /// <summary>
    /// Manual entry of existing serials is tested first. Next comes the chosen model's prefix
    /// pattern, then the stored note. If generation is not allowed at all, the Master data hint is
    /// shown.
    /// </summary>
    public string SerialModelNote => TrackingMode == "serial" && !GenerateSerials
        ? "Enter each existing serial exactly as printed on the battery. Generation setup is only needed for new brand-and-model numbers."
        : CanGenerateSerials
            ? serialModel is { } model
                ? $"{model.Prefix}-<running number>. One unique serial per battery, assigned when recorded."
                : serialModelNote
            : "Enable individual serials for this battery in Master data before generating numbers.";

    public Visibility SerialGenerationVisibility =>
        Tracked && item?.CategoryKey == "battery" ? Visibility.Visible : Visibility.Collapsed;

    public Visibility SerialModelVisibility => GenerateSerials ? Visibility.Visible : Visibility.Collapsed;

    internal void SetSerialModels(string trackingMode, IReadOnlyList<BatterySerialModel> choices,
        string? problem = null)
    {
        // This is captured before the override changes. Generation is switched on only when it
        // newly becomes possible, so an earlier opt-out by the user is kept when it was already
        // possible.
        var wasGenerating = CanGenerateSerials;
        trackingOverride = trackingMode;
        serialModels = choices;
        // an undisputed model is chosen without needing an extra click; several different models need one
        serialModel = choices.Count == 1 ? choices[0] : null;
        if (!wasGenerating && CanGenerateSerials) generateSerials = true;
        // A problem passed by the caller replaces both standard notes.
        serialModelNote = problem ?? (choices.Count == 0
            ? "Add the battery's brand and an OEM model in Master data. The combined serial prefix must fit within 44 characters."
            : "Choose the OEM model printed on this battery.");
        RaiseSerialChoices();
    }

    private void RaiseSerialChoices()
    {
        // Every serial-related property depends on the mode, the flag or the model, so all of them
        // are raised together after any change.
        foreach (var property in new[]
            {
                nameof(GenerateSerials), nameof(CanGenerateSerials), nameof(SerialModels),
                nameof(SerialModel), nameof(SerialModelNote), nameof(SerialGenerationVisibility),
                nameof(SerialModelVisibility), nameof(SerialsVisibility), nameof(LotVisibility),
            })
            Raise(property);
    }

    public string Hint
    {
        get => hint;
        set { hint = value; Raise(); }
    }

    public string QuantityLabel => $"Quantity ({item?.Unit ?? "unit"})";

    public string RateLabel => $"Rate per {item?.Unit ?? "unit"} (₹)";

    /// <summary>
    /// The lot box is shown for both lot and serial tracking, but only on tracked lines.
    /// </summary>
    public Visibility LotVisibility => Tracked && TrackingMode is "lot" or "serial"
        ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The box for typing serials appears only when serials are tracked and are not being
    /// generated.
    /// </summary>
    public Visibility SerialsVisibility => Tracked && TrackingMode == "serial" && !GenerateSerials
        ? Visibility.Visible : Visibility.Collapsed;

    private void Raise([CallerMemberName] string? property = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}

/// <summary>One received line a return can be booked against.</summary>
public sealed class ReturnLineDraft
{
    internal ReturnLineDraft(GoodsReceiptLine line,
        IReadOnlyList<StockStatusChoice> statuses, StockStatusChoice status)
    {
        Line = line;
        Statuses = statuses;
        Status = status;
        // For example, 10 received with 3 already returned leaves 7.
        Remaining = line.Quantity - line.ReturnedQuantity;

        var name = line.ItemName ?? line.ItemCode;
        Label = $"{name}  ·  received {PurchaseWords.Quantity(line.Quantity, line.UqcCode)}";
        // The already-returned quantity takes priority over the lot code. A line with neither gets
        // an empty note.
        Note = line.ReturnedQuantity > 0
            ? $"{PurchaseWords.Quantity(line.ReturnedQuantity, line.UqcCode)} already returned"
            : string.IsNullOrEmpty(line.LotCode) ? string.Empty : "lot " + line.LotCode;
        Quantity = string.Empty;
        // The serials box is shown only when the received line carries at least one serial.
        SerialsVisibility = line.Serials is { Count: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        QuantityLabel = $"Quantity to return ({line.UqcCode})";
    }

    internal GoodsReceiptLine Line { get; }
    public string Label { get; }
    public string Note { get; }
    public string QuantityLabel { get; }
    public decimal Remaining { get; }
    public string Quantity { get; set; }
    public IReadOnlyList<StockStatusChoice> Statuses { get; }
    public StockStatusChoice Status { get; set; }
    public string Serials { get; set; } = string.Empty;
    public Visibility SerialsVisibility { get; }
}

/// <summary>An OEM model a battery's serials are generated from: the model's alias and the prefix it makes with the brand.</summary>
public sealed record BatterySerialModel(Guid AliasId, string Model, string Prefix)
{
    /// <summary>
    /// A picker or any other text rendering shows just the model name.
    /// </summary>
    public override string ToString() => Model;
}

/// <summary>The OEM models Master data holds for a battery, as the receiving form offers them.</summary>
internal static class BatterySerials
{
    /// <summary>
    /// The item's active OEM-model aliases under its brand. Without a brand there are none, and a
    /// model whose brand-and-model prefix has no letters or numbers on a side, or runs past 44
    /// characters with its separator, is left out, as the cell would refuse it.
    /// </summary>
    internal static IReadOnlyList<BatterySerialModel> Models(Domain.Masters.Item item)
    {
        // The brand is compacted in the same way as each model, so the prefix is built only from
        // uppercase letters and digits.
        var brand = Compact(item.CurrentRevision.BrandName ?? string.Empty);
        return [.. item.Aliases
            .Where(alias => alias.IsActive && alias.AliasKind == "oem-model")
            .Select(alias => (alias, model: Compact(alias.Alias)))
            .Where(pair => brand.Length > 0 && pair.model.Length > 0 && brand.Length + 1 + pair.model.Length <= 44)
            .Select(pair => new BatterySerialModel(pair.alias.AliasId, pair.alias.Label, $"{brand}-{pair.model}"))];
    }

    /// <summary>
    /// Everything that is not a letter or digit is removed, and the rest is uppercased. For
    /// example, "ab-12 x" becomes "AB12X".
    /// </summary>
    private static string Compact(string text) => string.Concat(text.Where(char.IsLetterOrDigit)).ToUpperInvariant();
}
