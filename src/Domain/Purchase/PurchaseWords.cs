/*
 * Turns the purchase cell's codes and minor-unit amounts into the text a clerk reads on the
 * purchase screens. Each label method maps a known code to fixed English text and returns any
 * other input unchanged, so an unlisted code still shows as itself instead of vanishing. Amounts,
 * rates and quantities are formatted with the current culture's digit grouping and decimal mark,
 * around a fixed rupee sign or GST suffix. Describe turns a refused document's failure into an
 * instruction, first by exact code, then by HTTP status, then by the failure's own detail. Every
 * member is static and stateless, so calls can come in any order.
 */
using System.Globalization;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// The words and figures of the purchase screens, as a clerk sees them.
/// </summary>
public static class PurchaseWords
{
    /// <summary>The GST slabs this build offers, in basis points.</summary>
    public static IReadOnlyList<int> TaxRatesBp { get; } = [0, 500, 1200, 1800, 2800];

    /// <summary>
    /// Labels the kind of a purchase document; any kind outside the five listed comes back as
    /// given, and a null kind reaches the discard arm and comes back null.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "order" => "Order",
        "receipt" => "Receipt",
        "bill" => "Bill",
        "payment" => "Payment",
        "return" => "Return",
        _ => kind,
    };

    /// <summary>
    /// The "open" state reads as "Awaiting delivery" rather than "Open", so the clerk sees what the
    /// order is waiting for; unlisted states pass through unchanged.
    /// </summary>
    public static string OrderState(string state) => state switch
    {
        "open" => "Awaiting delivery",
        "partly_received" => "Partly received",
        "received" => "Received",
        "closed" => "Closed",
        "cancelled" => "Cancelled",
        _ => state,
    };

    /// <summary>
    /// Shows "reversed" as "Undone", the same word Describe uses in its messages about undoing
    /// receipts and bills.
    /// </summary>
    public static string DocumentState(string state) => state switch
    {
        "posted" => "Posted",
        "reversed" => "Undone",
        _ => state,
    };

    /// <summary>
    /// Names the GST heads a document carries: intra-state supply splits into CGST and SGST,
    /// inter-state supply carries IGST alone.
    /// </summary>
    public static string TaxSplitLabel(string split) => split switch
    {
        "intra" => "CGST + SGST",
        "inter" => "IGST",
        "none" => "no GST",
        _ => split,
    };

    /// <summary>
    /// Divides basis points by 100m to get a percentage, and the "0.#" format keeps at most one
    /// decimal: 1800 gives "18% GST", 250 gives "2.5% GST", and a rate with two decimals is rounded
    /// to one. Zero is caught first, so it reads "no GST" and never "0% GST".
    /// </summary>
    public static string TaxRateLabel(int rateBp) =>
        rateBp == 0 ? "no GST" : $"{rateBp / 100m:0.#}% GST";

    /// <summary>
    /// Takes an amount in paise, hundredths of a rupee, and prints whole amounts without decimals,
    /// so round figures stay short on screen.
    /// </summary>
    public static string Rupees(long minor)
    {
        // Decimal division by 100 is exact for every long, so no paise are lost, and even
        // long.MaxValue divided by 100 stays well inside decimal's range.
        var rupees = minor / 100m;
        // A value equal to its truncation has no paise: 150000 becomes 1500 and prints as
        // "₹1,500", while 150050 becomes 1500.50 and prints as "₹1,500.50". A fractional amount
        // always gets two decimals, so 150 prints "₹1.50", never "₹1.5". Grouping follows the
        // current culture, and a negative amount's sign falls after the rupee sign, placed by the
        // culture's negative pattern.
        return rupees == decimal.Truncate(rupees)
            ? $"₹{rupees.ToString("N0", CultureInfo.CurrentCulture)}"
            : $"₹{rupees.ToString("N2", CultureInfo.CurrentCulture)}";
    }

    /// <summary>
    /// Shows up to three decimals, drops trailing zeros and groups thousands: 2.500 with "kg" gives
    /// "2.5 kg", and 1234.5678 rounds to "1,234.568". The unit is appended after one space exactly
    /// as given; a null unit leaves the trailing space.
    /// </summary>
    public static string Quantity(decimal quantity, string unit) =>
        $"{quantity.ToString("#,##0.###", CultureInfo.CurrentCulture)} {unit}";

    /// <summary>
    /// What to tell the clerk when the cell refuses a purchase document.
    /// </summary>
    public static string Describe(CellFailure failure)
    {
        // Rejects a null failure before Code or Status is read.
        ArgumentNullException.ThrowIfNull(failure);
        // Arms are tested top to bottom, so a listed code wins even when its status is 400:
        // "purchase_value_invalid" sent with status 400 still gets the figures message. Several
        // codes share one message through "or". The 400 arm then catches any other code with that
        // status, and only failures matching neither fall through to the cell's own Detail text. A
        // 403 is matched by its "http_403" code, not by Status.
        return failure.Code switch
        {
            "purchase_supplier_unknown" => "Choose a supplier.",
            "purchase_supplier_inactive" =>
                "This supplier has been deactivated. Reactivate it in Master data first.",
            "purchase_item_unknown" =>
                "One of the items is not in the catalog any more. Refresh and choose it again.",
            "purchase_item_inactive" =>
                "One of the items has been deactivated. Reactivate it in Master data first.",
            "purchase_unit_unknown" => "One of the units is not a unit of that item.",
            "purchase_value_invalid" =>
                "Check the figures: every quantity must be more than zero, rates and charges cannot be "
                + "negative, and a challan needs its number and date.",
            "purchase_date_invalid" =>
                "The dates do not agree: nothing can be dated in the future, and the paper cannot be dated "
                + "after the day it arrived.",
            "purchase_order_closed" =>
                "This order is closed or cancelled, so nothing more can be received against it. Receive "
                + "without an order instead.",
            "purchase_order_received" => "This order has been fully received already.",
            "purchase_over_receipt" =>
                "That is more than the order has left to come. Check the quantity, or receive the extra "
                + "without an order.",
            "purchase_line_mismatch" =>
                "The lines do not match the order: every line must be one of the order's lines, with its "
                + "item and unit.",
            "purchase_duplicate_challan" =>
                "A delivery with this challan number and date from this supplier is already recorded.",
            "purchase_duplicate_bill" =>
                "An invoice with this number and date from this supplier is already recorded.",
            "purchase_already_billed" => "One of these receipt lines is on a bill already.",
            "purchase_receipt_billed" =>
                "This receipt is on a bill, so it cannot be undone. Undo the bill first.",
            "purchase_receipt_returned" =>
                "Part of this receipt has been returned, so it cannot be undone.",
            "purchase_return_exceeds_receipt" =>
                "That is more than was received on that line, less what has already gone back.",
            "purchase_bill_paid" =>
                "This bill has a payment against it, so it cannot be undone.",
            "purchase_accounts_unset" =>
                "Say where purchases post first: the purchases, input tax and payables accounts, under "
                + "\"Where purchases post\".",
            "purchase_total_mismatch" =>
                "The lines with their tax do not come to the total on the invoice. Check the rates and the "
                + "GST, or leave the total blank to accept what they come to.",
            "purchase_voucher_mismatch" =>
                "The ledger's figures do not agree with the bill. Refresh and record it again.",
            "purchase_already_reversed" => "This has already been undone.",
            "purchase_note_linked" => "A debit note for this return already exists.",
            "purchase_reference_unknown" =>
                "Something this refers to no longer exists: the order, the receipt, the store or the "
                + "account. Refresh and try again.",
            "purchase_idempotency_conflict" =>
                "This was already recorded with different details. Refresh and record it again.",

            "purchase_actor_asserted" or "purchase_immutable_column_changed" =>
                "The cell refused this change. Refresh and try again; if it happens again, tell support.",

            "inventory_insufficient_stock" =>
                "There is not that much of it in the store in that status. If it is still in quarantine, "
                + "choose \"In quarantine\" as where it comes from.",
            "inventory_lot_required" =>
                "One of the items is tracked by lot. Enter the lot code from the challan.",
            "inventory_lot_unknown" => "No lot with that code is in the store.",
            "inventory_lot_not_tracked" => "One of the items is not tracked by lot, so leave its lot blank.",
            "inventory_serial_required" =>
                "One of the items is tracked by serial. Enter its serials, one per line.",
            "inventory_serial_count_mismatch" =>
                "The quantity must equal the number of serials entered, one per line.",
            "inventory_serial_duplicate" =>
                "One of those serials is already in stock, or was entered twice.",
            "inventory_serial_not_here" => "One of those serials is not in the store.",
            "inventory_serial_not_tracked" =>
                "One of the items is not tracked by serial, so leave the serials blank.",
            "inventory_serial_generation_invalid" =>
                "Generate serials for a delivery of 1 to 10,000 whole batteries. Enter existing serials "
                + "when moving or returning stock.",
            "inventory_serial_model_required" =>
                "Add the battery's brand and an active OEM model in Master data, then choose that model here.",
            "inventory_serial_prefix_invalid" =>
                "The brand and model must contain letters or numbers and fit within 44 characters "
                + "together, including their separator.",
            "inventory_serial_series_exhausted" =>
                "The running numbers for this brand and model are exhausted. Contact Dalvodor support.",
            "inventory_warehouse_inactive" => "That store has been closed. Choose another.",
            "inventory_warehouse_unknown" => "Choose a store.",
            "inventory_valuation_unsupported" =>
                "This entity's valuation method is FIFO, which is not built yet. Choose weighted average in "
                + "stock settings.",

            "posting_period_soft_closed" or "posting_period_locked" =>
                "The ledger period for that date is closed. Use a date in an open period.",
            "posting_period_unknown" => "No ledger period covers that date. Ask the accountant to open it.",
            "posting_series_unavailable" =>
                "No number series exists for payments this financial year. Ask the accountant to add a PAY "
                + "series in the Ledger.",
            "posting_series_year_mismatch" =>
                "The payment's date falls outside the payment series' financial year.",
            "posting_series_exhausted" =>
                "The payment number series has run out. Ask the accountant to add a new series.",
            "posting_duplicate" => "A voucher with this reference is already posted.",
            "posting_allocation_exceeds_outstanding" =>
                "That is more than is still owed on the bill. Refresh to see what is owing, and pay that or "
                + "less.",
            "posting_approval_required" =>
                "This posting needs an approval it does not have. Refresh and try again.",
            "posting_correction_invalid" or "posting_correction_unlinked" =>
                "The ledger cannot reverse this voucher any more. Ask the accountant to correct it in the Ledger.",
            "posting_precision_invalid" or "posting_scope_invalid" or "posting_unbalanced"
                or "posting_snapshot_incomplete" =>
                "The ledger refused the voucher's figures. Refresh and record it again; if it happens again, tell support.",

            "tenant_access_denied" or "http_403" =>
                "You do not have permission to record this. Ask for the purchase officer role.",
            "unreachable" => "The result could not be confirmed. Retry the same action in a moment.",
            _ when failure.Status == 400 =>
                "The cell could not read this request, so nothing was recorded. Refresh and try again; if it "
                + "happens again, tell support.",
            _ => failure.Detail,
        };
    }
}
