/*
 * Turns minor-unit amounts into rupee display text and maps a cell refusal to an operator message.
 * Failure matches the wire code first, and only a code it does not recognise falls through to the
 * status check. So a 403 that carries a known code still shows that code's message, and anything
 * else, including a null code, gets the generic refresh-and-check text. Several codes share one
 * message because they lead the operator to the same next step.
 */
using System.Globalization;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>Display words for money and for the cell's refusals, so a code
/// means one thing everywhere.</summary>
public static class ArapWords
{
    /// <summary>
    /// Dividing by 100m keeps the value in decimal, so no binary rounding creeps in. The en-IN
    /// currency format adds the rupee sign and lakh grouping, so 12345678 becomes ₹1,23,456.78.
    /// </summary>
    public static string Money(long minor) => (minor / 100m).ToString("C2", CultureInfo.GetCultureInfo("en-IN"));

    /// <summary>What a refusal means for the operator, keyed on the wire code.</summary>
    public static string Failure(CellFailure failure)
        => failure.Code switch
        {
            "arap_party_mismatch" => "Choose documents belonging to the same customer or supplier.",
            "arap_not_attributed" => "This older entry has no customer or supplier. Settle it in the ledger.",
            "arap_nothing_to_unallocate" => "That much is not set against this document. Refresh and check the amount.",
            "arap_amount_invalid" => "Enter a positive amount within what is owed. Above ₹10, choose a write-off account.",
            "arap_reason_required" => "Give a reason, up to 500 characters.",
            "arap_round_off_unset" => "Set up a round-off account in the ledger first.",
            "arap_settings_unset" => "Set up the sales or purchase accounts first.",
            "arap_document_unknown" => "This document is unavailable or has been reversed. Refresh the statement.",
            "posting_scope_invalid" or "posting_allocation_exceeds_outstanding" =>
                "The amount exceeds what can be settled. Refresh the statement and check both documents.",
            "arap_idempotency_conflict" or "posting_idempotency_conflict" =>
                "This request was already used for a different change. Refresh before trying again.",
            "posting_period_soft_closed" or "posting_period_locked" =>
                "That accounting period is closed. Ask your finance administrator to review it.",
            "unreachable" => "The service cannot be reached. Your request can be retried safely.",
            _ when failure.Status == 403 => "Your role cannot make this change.",
            _ => "The change could not be completed. Refresh and check the document, date and amount.",
        };
}
