/*
 * Turns failures, revision states, history kinds and actor subjects into short sentences for
 * operators. Describe checks in a fixed order: first a missing failure, then a transport failure,
 * then a 403 status, and only after these the failure code, so a status always wins over a code.
 * Event hands any kind it does not list to State, so both share one fallback. Actor compares
 * subjects ordinally. None of the methods keep any state, so calls can come in any order.
 */
using System.Globalization;
using Dalvodor.Windows.ClientGate.Domain.Manufacturing;

namespace Dalvodor.Windows.ClientGate.Domain.Manufacturing
{
    /// <summary>
    /// A failure from Production, reduced to the words an operator is shown.
    /// </summary>
    public static class BomWords
    {
        /// <summary>
        /// Returns one sentence for every input. A code that no arm below matches, including a null
        /// code, gets the generic refusal text, so a new service code needs its own arm or
        /// operators will see that fallback.
        /// </summary>
        public static string Describe(CellFailure failure)
        {
            if (failure is null)
            {
                // A null failure is shown as no answer rather than as a refusal, so the operator
                // is told to try again and not to change anything.
                return "The company database did not answer. Try again in a moment.";
            }

            // A transport failure means no response came back, so the connection is blamed before
            // any status or code is looked at.
            if (failure.Status == FailureStatus.Transport)
            {
                return "The company server could not be reached. Check the internet connection and try again.";
            }

            // Checked before the code, so a 403 status that carries any code, even
            // bom_version_conflict, shows the permission text.
            if (failure.Status == 403)
            {
                return "You don't have permission to do that here. Ask your administrator if you need it.";
            }

            // Several codes share one sentence through or-patterns. The limits named in the text
            // (200 lines, 80 characters, six decimal places, 500 characters) are only words here
            // and are never checked in this class, so they must be changed by hand to match the
            // service.
            return failure.Code switch
            {
                "bom_component_invalid"
                    => "One of the materials is inactive or doesn't use that unit. Check the item is active in Master data and use its own unit, such as NOS.",
                "bom_component_item_required"
                    => "Choose the item for every material line.",
                "bom_component_required" or "bom_components_required"
                    => "Add at least one material before sending it for review.",
                "bom_components_limit"
                    => "A BOM can hold up to 200 materials. Remove some lines.",
                "bom_identity_conflict" or "bom_identity_immutable"
                    => "This BOM belongs to a different battery or site. Start a new draft for this one.",
                "bom_position_duplicate"
                    => "Two materials have the same position. Give each its own position, or leave it blank.",
                "bom_position_invalid"
                    => "A position is a short label of up to 80 characters, or blank.",
                "bom_product_required"
                    => "Choose the finished battery this BOM is for.",
                "bom_product_or_site_invalid"
                    => "Choose an active battery and an active assembly site.",
                "bom_quantity_invalid"
                    => "Enter a quantity above zero, with at most six decimal places.",
                "bom_request_invalid" or "bom_input_invalid" or "bom_line_invalid"
                    => "A material line could not be read. Check each line's item, quantity, unit and role.",
                "bom_revision_not_approved"
                    => "This revision is not approved yet, so that step isn't available.",
                "bom_revision_not_editable"
                    => "This revision is waiting for review and can't be changed. The reviewer can send it back for changes.",
                "bom_not_submittable" or "bom_revision_not_submitted"
                    => "Only a saved draft can be sent for review. Save your changes first.",
                "bom_not_suspendable"
                    => "Only an approved revision can be suspended.",
                "bom_role_invalid"
                    => "Give every material a role, such as Cell or Casing, of up to 80 characters.",
                "bom_self_approval_forbidden"
                    => "Someone other than the person who prepared or sent this BOM must review it.",
                "bom_self_reference"
                    => "A battery can't be a material in its own BOM.",
                "bom_site_required"
                    => "Choose the assembly site.",
                "bom_trace_mode_invalid"
                    => "Choose None, Lot or Serial as each material's trace rule.",
                "bom_unknown"
                    => "This BOM is no longer there. Refresh the list.",
                "bom_uqc_required"
                    => "Enter the unit for every material, such as NOS.",
                "bom_version_conflict"
                    => "Someone else changed this BOM meanwhile. Refresh to see their revision, then make your change again.",
                "bom_actor_invalid"
                    => "Your sign-in could not be matched to a member of this company. Sign out and sign in again.",
                "bom_reason_required" or "bom_change_reason_invalid"
                    => "Give a reason for this decision, in 500 characters or fewer.",
                _ => "The company database refused this change. Try again; if it happens again, contact support.",
            };
        }

        /// <summary>
        /// The revision state in words. A state not listed here is shown
        /// title-cased, with its underscores as spaces.
        /// </summary>
        public static string State(string? state) => state switch
        {
            "draft" => "Draft",
            "submitted" => "Waiting for review",
            "approved" => "Approved",
            "changes_requested" => "Changes requested",
            "suspended" => "Suspended",
            null => "New",
            _ => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(state.Replace('_', ' ')),
        };

        /// <summary>
        /// A revision history row, taken in words. Both <c>changes_requested</c>
        /// and <c>request-changes</c> read as a send-back; any other kind falls
        /// back to the state's words.
        /// </summary>
        public static string Event(string kind) => kind switch
        {
            "saved" => "Saved",
            "submitted" => "Sent for review",
            "approved" => "Approved",
            "changes_requested" or "request-changes" => "Sent back for changes",
            "suspended" => "Suspended",
            _ => State(kind),
        };

        /// <summary>
        /// Who drove a revision's latest step, in words. The signed-in member's
        /// own step reads as <c>you</c>.
        /// </summary>
        public static string Actor(string? actorSubject, string? signedInSubject)
        {
            // Ordinal comparison is case-sensitive. Two null subjects count as equal, so a missing
            // actor with no signed-in member also reads as you.
            if (string.Equals(actorSubject, signedInSubject, StringComparison.Ordinal))
            {
                return "you";
            }

            // Show only the last eight characters of the subject, enough to tell
            // two members apart.
            if (actorSubject is not { Length: > 8 } subject)
            {
                // A null subject, or one of eight characters or fewer, gets no suffix, because its
                // tail would show the whole subject.
                return "another member";
            }

            // Example: the subject user-123456789 has 14 characters, so it reads as another member
            // …23456789.
            return "another member …" + subject[^8..];
        }
    }
}
