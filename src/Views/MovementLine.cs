/*
 * Turns one stock movement's raw fields into display values for a ledger grid row: a kind label, a
 * reference that is marked when undone, a tone bucket and a signed quantity string. Everything is
 * fixed at construction except ChallanVisibility, which is derived on each read.
 */
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Infrastructure;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>One movement row prepared for the ledger grid.</summary>
public sealed class MovementLine
{
    internal MovementLine(Guid? movementId, DateOnly date, string kind, string reference, decimal quantity, bool reversed)
    {
        MovementId = movementId;
        Date = date;
        KindKey = kind;
        Kind = InventoryWords.KindLabel(kind);
        Reference = reversed ? reference + "  (undone)" : reference;
        Quantity = quantity;
        Reversed = reversed;
        // Tone buckets kinds into in, out, adjust or loss; any unlisted kind, including
        // "transfer", falls through to "move".
        Tone = kind switch
        {
            "opening" or "receipt" or "completion" or "sales_return" => "in",
            "issue" or "dispatch" or "return" => "out",
            "adjustment" or "reversal" => "adjust",
            "wastage" or "scrap" or "damage" or "loss" or "free_sample" => "loss",
            _ => "move"
        };
        // The format sections are positive;negative;zero, with up to three decimals: 1234.5 gives
        // "+1,234.5", -2 gives "−2", and 0 gives "0".
        QuantityLabel = quantity.ToString("+#,##0.###;−#,##0.###;0");
    }

    /// <summary>
    /// ChallanVisibility shows the challan only when MovementId is non-null, KindKey is "transfer"
    /// and the row is not reversed.
    /// </summary>
    public Guid? MovementId { get; }

    /// <summary>The challan (delivery) behind a transfer, if there is one.</summary>
    public Visibility ChallanVisibility =>
        KindKey == "transfer" && MovementId is not null && !Reversed ? Visibility.Visible : Visibility.Collapsed;
    public DateOnly Date { get; }
    public string KindKey { get; }
    public string Kind { get; }
    public string Tone { get; }
    public string Reference { get; }
    public decimal Quantity { get; }
    public string QuantityLabel { get; }
    public bool Reversed { get; }
}
