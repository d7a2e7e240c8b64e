/*
 * Turns internal keys into the words a clerk reads: movement kinds, stock statuses, category keys
 * and inventory failure codes, each through its own switch expression. An unknown key is never
 * rejected. A kind or status comes back unchanged, a category comes back capitalised, and a
 * failure falls back to its own Detail. The two kind lists are fixed at type initialisation and
 * are the only state held. IsAdjusting reads only AdjustingKinds, and nothing here depends on the
 * order in which members are called.
 */
using System.Globalization;

namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>
/// The words the clerk sees, in one place, so that the same situation is described the same way
/// wherever it appears.
/// </summary>
public static class InventoryWords
{
    /// <summary>
    /// The movement kinds the clerk may record by hand.
    /// </summary>
    public static IReadOnlyList<string> RecordingKinds { get; } = [
        "opening",
        "receipt",
        "completion",
        "issue",
        "dispatch",
        "transfer",
        "release",
    ];

    /// <summary>The kinds that <i>must</i> carry a reason; every other kind may leave it blank.</summary>
    public static IReadOnlyList<string> AdjustingKinds { get; } = [
        "adjustment",
        "scrap",
        "damage",
        "loss",
        "wastage",
        "free_sample",
    ];

    /// <summary>
    /// Matching is ordinal, so case must agree exactly: "scrap" is adjusting but "Scrap" is not.
    /// Any kind outside AdjustingKinds gives false, which covers all of RecordingKinds and kinds
    /// such as "return" or "reversal" that neither list holds.
    /// </summary>
    public static bool IsAdjusting(string kind) =>
        AdjustingKinds.Contains(kind, StringComparer.Ordinal);

    /// <summary>
    /// Labels every kind in both lists, plus "return", "sales_return" and "reversal", which are in
    /// neither list. Any other kind is shown exactly as stored, so "rework" reads "rework" rather
    /// than failing.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "opening" => "Opening",
        "receipt" => "Receipt",
        "completion" => "Completion",
        "issue" => "Issue",
        "dispatch" => "Dispatch",
        "transfer" => "Transfer",
        "release" => "Release",
        "adjustment" => "Adjustment",
        "scrap" => "Scrap",
        "return" => "Return",
        "sales_return" => "Customer return",
        "damage" => "Damage",
        "loss" => "Loss",
        "wastage" => "Wastage",
        "free_sample" => "Free sample",
        "reversal" => "Reversal",
        _ => kind,
    };

    /// <summary>A status in the middle of a sentence; never shown on its own.</summary>
    public static string StatusLabel(string status) => status switch
    {
        "available" => "available",
        "quarantined" => "in quarantine",
        "on_hold" => "on hold",
        "rejected" => "rejected",
        _ => status,
    };

    /// <summary>
    /// The fallback upper-cases only the first character using the current culture and keeps the
    /// rest as given: "tooling" becomes "Tooling", while "pcba" is caught earlier and becomes
    /// "Boards". Because the fallback reads categoryKey[0], an empty key throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static string CategoryLabel(string categoryKey) => categoryKey switch
    {
        "cell" => "Cells",
        "pcba" => "Boards",
        "casing" => "Casings",
        "adapter" => "Chargers",
        "cable" => "Cables",
        "battery" => "Finished packs",
        "consumable" => "Consumables",
        "packaging" => "Packaging",
        "other" => "Other",
        _ => char.ToUpper(categoryKey[0], CultureInfo.CurrentCulture) + categoryKey[1..],
    };

    /// <summary>Describes a failure from an inventory call in the clerk's words.</summary>
    public static string Describe(CellFailure failure, string unit, string where)
    {
        // Only failure is checked here; unit and where are not validated and are simply placed
        // into the messages that mention them.
        ArgumentNullException.ThrowIfNull(failure);
        // Codes are compared exactly. Only some messages use the arguments: with where "Main
        // store", "inventory_insufficient_stock" reads "There isn't that much in Main store…", and
        // "inventory_unit_cost_required" with unit "kg" asks for the cost per kg. Both
        // "tenant_access_denied" and "http_403" give the same permission message. Any code not
        // listed returns failure.Detail unchanged, so a new code still shows something rather than
        // throwing.
        return failure.Code switch
        {
            "inventory_insufficient_stock" =>
                $"There isn't that much in {where}. Check what is on hand there and try a smaller quantity.",
            "inventory_lot_required" =>
                "This item is tracked by lot. Enter the lot code.",
            "inventory_lot_unknown" =>
                $"No lot with that code has stock in {where}.",
            "inventory_lot_not_tracked" =>
                "This item is not tracked by lot, so leave the lot blank.",
            "inventory_serial_required" =>
                "This item is tracked by serial. Enter one serial per line.",
            "inventory_serial_count_mismatch" =>
                "The quantity must equal the number of serials entered, one per line, in the base unit.",
            "inventory_serial_duplicate" =>
                "One of those serials is already in stock, or was entered twice.",
            "inventory_serial_not_here" =>
                $"One of those serials is not in {where}.",
            "inventory_serial_not_tracked" =>
                "This item is not tracked by serial, so leave the serials blank.",
            "inventory_serial_generation_invalid" =>
                "Generate serials only when adding whole batteries to stock, without entering serials manually.",
            "inventory_serial_model_required" =>
                "Choose an active OEM model and set the battery's brand in Master data.",
            "inventory_serial_prefix_invalid" =>
                "The brand and model must contain letters or numbers and fit within 44 characters together.",
            "inventory_serial_series_exhausted" =>
                "This serial series has reached its limit. Contact support.",
            "inventory_unit_cost_required" =>
                $"Enter what it cost per {unit}. There is nothing on hand to take an average from.",
            "inventory_unit_unknown" =>
                "That unit is not one of this item's units.",
            "inventory_quantity_invalid" =>
                "Enter a quantity greater than zero.",
            "inventory_reason_required" =>
                "Say why, in a few words.",
            "inventory_business_date_future" =>
                "The date cannot be in the future.",
            "inventory_status_invalid" =>
                "Choose where the quantity moves to.",
            "inventory_item_inactive" =>
                "This item has been deactivated. Reactivate it in Master data first.",
            "inventory_item_unknown" =>
                "This item is not in the catalog any more.",
            "inventory_warehouse_inactive" =>
                $"{where} has been closed. Choose another store.",
            "inventory_warehouse_unknown" =>
                "Choose a store.",
            "inventory_transfer_crosses_entity" =>
                "A transfer stays within one legal entity. Choose a store of the same entity.",
            "inventory_idempotency_conflict" =>
                "This movement was already recorded with different details. Refresh and record it again.",
            "inventory_already_reversed" =>
                "This movement has already been undone.",
            "inventory_reversal_mismatch" =>
                "This cannot be undone exactly any more; record a count instead.",
            "inventory_movement_unknown" =>
                "That movement no longer exists.",
            "inventory_valuation_unsupported" =>
                "This entity's valuation method is FIFO, which is not built yet. Choose weighted average in stock settings.",
            "inventory_valuation_locked" =>
                "The valuation method is locked by the first movement and cannot change.",
            "inventory_value_invalid" =>
                "One of the values is out of range; check the quantity, the cost and the date.",
            "inventory_code_taken" =>
                "That lot code already exists for this item.",
            "inventory_reference_unknown" =>
                "Something this refers to no longer exists; refresh and try again.",
            "tenant_access_denied" or "http_403" =>
                "You do not have permission to record this. Ask for the stores role.",
            "unreachable" =>
                "The result could not be confirmed. Retry the same action in a moment.",
            _ => failure.Detail,
        };
    }
}
