/*
 * Turns the codes, rates and amounts that the cells send into the words a person reads on the
 * screen. The three lists supply the choices a form offers. ZeroRateLabel reads its labels from
 * the same list it offers, so a chosen reason and its displayed label always agree. Every member
 * is static and keeps no mutable state, so calls can come in any order. Amounts arrive as whole
 * minor units and rates as basis points; they become decimals only here, for printing. An
 * unrecognised code is shown as itself rather than failing, so a code these mappings do not yet
 * know still displays.
 */
using System;
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// Mirrors of the cells' own vocabulary, in the words shown on the screen. An
/// unfamiliar word still displays as itself.
/// </summary>
public static class SalesWords
{
    /// <summary>Tax rates, in basis points: 18%, 5%, 12%, 28%, and no GST.</summary>
    public static IReadOnlyList<int> TaxRatesBp { get; } = [1800, 500, 1200, 2800, 0];

    /// <summary>Why a line carries no GST, as the postings cell spells them.</summary>
    public static IReadOnlyList<(string Code, string Label)> ZeroRateReasons { get; } =
    [
        ("exempt", "Exempt"),
        ("nil_rated", "Nil-rated"),
        ("export_under_lut", "Export under LUT"),
        ("sez_supply", "Supply to an SEZ"),
    ];

    /// <summary>The ways a payment can be received, as offered on the screen.</summary>
    public static IReadOnlyList<(string Code, string Label)> ReceiptModes { get; } =
    [
        ("bank_transfer", "Bank transfer (NEFT, RTGS, IMPS)"),
        ("upi", "UPI"),
        ("cash", "Cash"),
        ("cheque", "Cheque"),
        ("card", "Card"),
    ];

    /// <summary>
    /// Names a record's kind for display. Any kind outside the five listed is returned unchanged,
    /// so an unfamiliar kind still shows instead of throwing.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "quotation" => "Quotation",
        "order" => "Order",
        "invoice" => "Invoice",
        "receipt" => "Payment received",
        "return" => "Return",
        _ => kind,
    };

    /// <summary>An order's own state, where it differs from the cell's net.</summary>
    public static string OrderState(string state) => state switch
    {
        "quoted" => "Quotation",
        "open" => "To invoice",
        "partly_invoiced" => "Partly invoiced",
        "invoiced" => "Invoiced",
        "closed" => "Closed",
        "cancelled" => "Cancelled",
        _ => state,
    };

    /// <summary>How a payment came to be received.</summary>
    public static string ModeLabel(string mode) => mode switch
    {
        "bank_transfer" => "Bank transfer",
        "upi" => "UPI",
        "cash" => "Cash",
        "cheque" => "Cheque",
        "card" => "Card",
        _ => mode,
    };

    /// <summary>Why a line carries no GST, in the words on the screen.</summary>
    public static string ZeroRateLabel(string? reason)
    {
        // Searches the same list the screen offers, so every reason a user can pick shows with
        // exactly this label. The search is linear, which is cheap at four entries.
        foreach (var (code, label) in ZeroRateReasons)
        {
            // String equality here is ordinal and case-sensitive: "Exempt" does not match
            // "exempt", so it falls through and is shown as typed.
            if (code == reason)
            {
                return label;
            }
        }
        // Reached only when no code matched. Null becomes an empty string, so the caller always
        // gets text back. An unknown code is echoed back as it stands, so "composition" shows as
        // "composition".
        return reason ?? string.Empty;
    }

    /// <summary>How GST is split, by whether the goods stay in the state.</summary>
    public static string TaxSplitLabel(string split) => split switch
    {
        "intra" => "CGST + SGST, within the state",
        "inter" => "IGST, to another state",
        _ => split,
    };

    /// <summary>A GST rate, in basis points, the way it is printed: 1800 is "18% GST",
    /// and no GST is "no GST".</summary>
    public static string TaxRateLabel(int rateBp)
    {
        // Dividing by a decimal 100 keeps the fraction: 1800 gives 18 and prints "18% GST", and
        // 1250 gives 12.5 and prints "12.5% GST". The "0.#" format shows at most one decimal
        // place, so a rate like 1225 is rounded in the label but not in the stored value. Zero is
        // special-cased to read "no GST" rather than "0% GST".
        return rateBp == 0 ? "no GST" : $"{rateBp / 100m:0.#}% GST";
    }

    /// <summary>A state by its GST code, the way an invoice names one.</summary>
    public static string StateName(string? code) => code switch
    {
        null or "" => "no state",
        "01" => "Jammu and Kashmir",
        "02" => "Himachal Pradesh",
        "03" => "Punjab",
        "04" => "Chandigarh",
        "05" => "Uttarakhand",
        "06" => "Haryana",
        "07" => "Delhi",
        "08" => "Rajasthan",
        "09" => "Uttar Pradesh",
        "10" => "Bihar",
        "18" => "Assam",
        "19" => "West Bengal",
        "20" => "Jharkhand",
        "21" => "Odisha",
        "22" => "Chhattisgarh",
        "23" => "Madhya Pradesh",
        "24" => "Gujarat",
        "27" => "Maharashtra",
        "29" => "Karnataka",
        "30" => "Goa",
        "32" => "Kerala",
        "33" => "Tamil Nadu",
        "34" => "Puducherry",
        "36" => "Telangana",
        "37" => "Andhra Pradesh",
        _ => $"state {code}",
    };

    /// <summary>A rupee amount in minor units, the way an invoice prints one; drops the
    /// decimals when the amount is a whole number of rupees.</summary>
    public static string Rupees(long minor)
    {
        // A negative amount prints as a minus sign (U+2212, not a hyphen) before the positive
        // amount, so -250 becomes "−₹2.50". The negation of long.MinValue does not fit in a long;
        // checked makes it throw OverflowException instead of recursing forever on a value that
        // stays negative.
        if (minor < 0) return "−" + Rupees(checked(-minor));
        // Dividing by the decimal 100m keeps paise exact. Integer division would drop them,
        // turning 12345 into 123 instead of 123.45.
        decimal rupees = minor / 100m;
        // A whole number of rupees drops the decimals: 150000 minor units is 1500 and prints as
        // "₹1,500", while 12345 prints as "₹123.45". Interpolation formats with the current
        // culture, so that culture supplies the grouping and decimal separators.
        return rupees == decimal.Truncate(rupees)
            ? $"₹{rupees:N0}"
            : $"₹{rupees:N2}";
    }

    /// <summary>A quantity with its unit, the way the records spell it.</summary>
    public static string Quantity(decimal quantity, string unit)
        => $"{quantity:#,##0.###} {unit}";

    /// <summary>A failure from a cell, in words a person can act on. Anything not named
    /// here falls back to the cell's own detail.</summary>
    public static string Describe(CellFailure failure)
    {
        // A null failure throws ArgumentNullException here, instead of a NullReferenceException
        // when Code is read below.
        ArgumentNullException.ThrowIfNull(failure);
        // The arms are tried in order, and every named code comes before the status guard. A
        // failure whose status is 400 but whose code is named here therefore keeps its specific
        // message. Several codes share one message through "or" patterns. Codes beginning
        // inventory_, posting_ and tenant_ are mapped alongside the sales_ ones, so one call
        // covers all of them. Only an unnamed code reaches the guard: status 400 then gets a
        // generic "could not read" message, and any other unnamed code shows the cell's Detail as
        // it was sent.
        return failure.Code switch
        {
            "sales_customer_unknown" => "Choose a customer.",
            "sales_customer_inactive" => "This customer has been deactivated. Reactivate them in Master data first.",
            "sales_item_unknown" => "One of the items is not in the catalog any more. Refresh and choose it again.",
            "sales_item_inactive" => "One of the items has been deactivated. Reactivate it in Master data first.",
            "sales_unit_unknown" => "One of the units is not a unit of that item.",
            "sales_value_invalid" => "Check the figures: every quantity must be more than zero, a rate cannot be negative, and an amount received must be more than zero.",
            "sales_date_invalid" => "The date cannot be in the future, and goods cannot come back before the day they were invoiced.",
            "sales_order_closed" => "This order cannot take that any more: only a quotation can be confirmed, and only an order still to invoice can be invoiced, closed or cancelled.",
            "sales_over_invoice" => "That is more than the order has left to invoice. Check the quantity, or invoice the extra without the order.",
            "sales_line_mismatch" => "The lines do not match: each must be a line of the order or invoice it names, with its item, and a serial must be one that left on it.",
            "sales_tax_rate_invalid" => "Choose a GST rate from the list for every line, and say why a line carries no GST.",
            "sales_place_of_supply_unknown" => "The customer needs an address in India in Master data: the tax follows the state the goods go to, and goods going abroad cannot be invoiced here yet.",
            "sales_settings_unset" => "Say where sales post first: the sales, output tax and receivables accounts, under \"Where sales post\".",
            "sales_e_invoicing_required" => "This entity answered that e-invoicing applies to it, and e-invoicing is not built yet, so invoices cannot be raised here. Change the answer under \"Where sales post\" if it does not apply.",
            "sales_series_unavailable" => "This financial year's invoice numbering is not open yet. Someone who sets up the books opens it by saving \"Where sales post\" once.",
            "sales_series_gstin_mismatch" => "Invoices are numbered under the GSTIN of another state than the store's. Check the GSTIN under \"Where sales post\".",
            "sales_credit_limit_exceeded" => "This invoice would take the customer past their credit limit. Collect a payment first, or raise the limit in Master data.",
            "sales_voucher_mismatch" => "The ledger's figures do not agree with the invoice. Refresh and record it again.",
            "sales_return_exceeds_invoice" => "That is more than was invoiced on that line, less what has already come back.",
            "sales_note_linked" => "A credit note for this return already exists.",
            "sales_reference_unknown" => "Something this refers to no longer exists: the order, the invoice, the store, an address or the account. Refresh and try again.",
            "sales_idempotency_conflict" => "This was already recorded with different details. Refresh and record it again.",
            "sales_actor_asserted" or "sales_immutable_column_changed" =>
                "The cell refused this change. Refresh and try again; if it happens again, tell support.",

            "inventory_insufficient_stock" => "There is not that much of it available in that store. Check the store and the lot, or record what came in first.",
            "inventory_lot_required" => "One of the items is tracked by lot. Choose the lot the goods leave from.",
            "inventory_lot_unknown" => "No lot with that code is in the store.",
            "inventory_lot_not_tracked" => "One of the items is not tracked by lot, so leave its lot blank.",
            "inventory_serial_required" => "One of the items is tracked by serial. Enter the serials that leave, one per line.",
            "inventory_serial_count_mismatch" => "The quantity must equal the number of serials entered, one per line.",
            "inventory_serial_duplicate" => "One of those serials was entered twice.",
            "inventory_serial_not_here" => "One of those serials is not in the store.",
            "inventory_serial_not_tracked" => "One of the items is not tracked by serial, so leave the serials blank.",
            "inventory_warehouse_inactive" => "That store has been closed. Choose another.",
            "inventory_warehouse_unknown" => "Choose the store the goods leave from.",
            "inventory_valuation_unsupported" => "This entity's valuation method is FIFO, which is not built yet. Choose weighted average in stock settings.",

            "posting_period_soft_closed" or "posting_period_locked" =>
                "The ledger period for that date is closed. Use a date in an open period.",
            "posting_period_unknown" => "No ledger period covers that date. Ask the accountant to open it.",
            "posting_series_unavailable" =>
                "This financial year's numbering for this document is not open yet. Someone who sets up the books opens it by saving \"Where sales post\" once.",
            "posting_series_year_mismatch" => "The date falls outside the number series' financial year.",
            "posting_series_exhausted" => "This year's numbers have run out at the longest a GST number may be. Choose a shorter code under \"Where sales post\".",
            "posting_duplicate" => "A voucher with this reference is already posted.",
            "posting_approval_required" => "This posting needs an approval it does not have. Refresh and try again.",
            "posting_correction_invalid" or "posting_correction_unlinked" =>
                "The ledger cannot correct this voucher any more. Ask the accountant to correct it in the Ledger.",

            "posting_allocation_exceeds_outstanding" => "That is more than is still owed on the invoice. Refresh to see what is owing, and set that or less against it.",
            "posting_scope_invalid" => "The amounts set against invoices come to more than the payment. Check them and record it again.",
            "posting_unbalanced" or "posting_snapshot_incomplete" or "posting_precision_invalid" =>
                "The ledger refused the voucher's figures. Refresh and record it again; if it happens again, tell support.",

            "tenant_access_denied" or "http_403" =>
                "You do not have permission to record this. Ask for the sales officer role; payments are recorded by finance.",
            "unreachable" => "The cell could not be reached, so nothing was recorded. Try again in a moment.",
            _ when failure.Status == 400 =>
                "The cell could not read this request, so nothing was recorded. Refresh and try again; if it happens again, tell support.",
            _ => failure.Detail,
        };
    }
}
