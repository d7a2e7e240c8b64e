using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>An item entry for the item picker, shown as its code and name.</summary>
public sealed record ItemChoice(Guid Id, string Code, string Name, string Unit, string TrackingMode, string? Hsn = null, string CategoryKey = "")
{
    public string Label => $"{Code}  ·  {Name}";
    /// <summary>
    /// WPF pickers with no item template show each entry through ToString, so this makes the label
    /// the visible text.
    /// </summary>
    public override string ToString() => Label;
}

internal sealed record StoreChoice(Guid Id, string? Code, string Label, string? StateCode = null)
{
    /// <summary>
    /// Pickers show the label rather than the record's member dump.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>A selectable Purchase Order plus its display label for the order picker.</summary>
public sealed record OrderChoice(PurchaseOrderSummary? Order, string Label)
{
    public Guid? OrderId => Order?.OrderId;
    public override string ToString() => Label;
}

/// <summary>A finance account for the account picker.</summary>
public sealed record AccountChoice(Guid Id, string Code, string Name)
{
    public string Label => $"{Code}  ·  {Name}";
    public override string ToString() => Label;
}

/// <summary>One tax split row with its rate in basis points.</summary>
public sealed record TaxChoice(string Split, int RateBp, string Label)
{
    /// <summary>
    /// RateBp is in basis points, so 1800 means 18%.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>The order-level GST choice; RateBp is null when no rate applies.</summary>
public sealed record OrderGst(int? RateBp, string Label)
{
    public override string ToString() => Label;
}

public sealed record StockStatusChoice(string Key, string Label)
{
    public override string ToString() => Label;
}

/// <summary>A document row with its amount and a tick that can be changed.</summary>
public sealed class DocumentCheck(Guid id, string label, long amountMinor, bool isChecked)
{
    public Guid Id { get; } = id;
    public string Label { get; } = label;
    /// <summary>
    /// This is in minor units, so 12345 is 123.45 in a two-decimal currency.
    /// </summary>
    public long AmountMinor { get; } = amountMinor;
    /// <summary>
    /// This raises no change notice, so a bound tick box writes its value here, but a value set in
    /// code shows only after the binding refreshes.
    /// </summary>
    public bool Checked { get; set; } = isChecked;
}
