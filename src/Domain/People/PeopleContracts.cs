/*
 * Holds the shapes exchanged with the people and role endpoints and the wording the client shows
 * for them. RoleDefinition and RoleCatalog are read from JSON through the explicit property names
 * on each member, so renaming a C# property does not change the wire field. RoleChoice is a
 * client-side record with no JSON names. PeopleWords turns role keys into titles through its fixed
 * AssignableRoles list, with tenant-admin handled separately. It also turns failure codes from
 * people and role calls into sentences, and falls back to one general message for any code it does
 * not know.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.People;

/// <summary>One role as this company's administrators see it.</summary>
/// <param name="Key">The short name a person is given, for example <c>purchase-officer</c>.</param>
/// <param name="Name">What the operator sees.</param>
/// <param name="Description">Plain language, so several roles can be chosen between safely.</param>
/// <param name="Permissions">Permission keys, one per business action.</param>
public sealed record RoleDefinition(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("isBuiltIn")] bool IsBuiltIn,
    [property: JsonPropertyName("isAssignable")] bool IsAssignable,
    [property: JsonPropertyName("isActive")] bool IsActive,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("permissions")] IReadOnlyList<string> Permissions);

/// <summary>The catalogue a person chooses a role from and sees what each one allows.</summary>
public sealed record RoleCatalog(
    [property: JsonPropertyName("roles")] IReadOnlyList<RoleDefinition> Roles,
    [property: JsonPropertyName("permissions")] IReadOnlyList<PermissionDefinition> Permissions);

/// <summary>One role a person may be given, with a plain title and what it allows.</summary>
public sealed record RoleChoice(string Key, string Title, string Detail);

/// <summary>
/// Holds only constant text and lookups over a fixed list, with no state that changes, so any
/// screen can call it without creating or preparing anything. Describe matches codes exactly and
/// case-sensitively, so a code spelled any other way, or null, gets the general fallback sentence.
/// The "unreachable" case tells the operator to retry the same request, because the outcome is
/// unknown rather than failed. AdministratorSignInSteps separates its steps with \n, so it needs a
/// control that keeps line breaks.
/// </summary>
public static class PeopleWords
{
    /// <summary>Safe sign-in before registering or promoting any administrator.</summary>
    public const string AdministratorSignInSteps =
        "1. Choose Sign in with your mobile number and use the registered number and its WhatsApp code.\n" +
        "2. Open People and choose Confirm with Google. Verify the mobile number, then select your own Google account.\n\n" +
        "Google is linked at this step. No Google email is collected when an administrator is added.";

    /// <summary>What to show for a role. The headline role is <c>tenant-admin</c>, named
    /// "Company administrator" in the product, not "tenant administrator".</summary>
    public static string RoleTitle(string role)
    {
        // tenant-admin is not in AssignableRoles, so without this check it would miss the lookup
        // below and show the raw key. The product name "Company administrator" is returned here
        // instead.
        if (role == "tenant-admin") return "Company administrator";
        // Finds the first choice whose Key equals the role exactly. For "ledger-poster" this gives
        // "Records accounts". A custom role key such as "site-lead" finds no choice, so the key
        // itself is returned unchanged. A null role matches nothing either, so null comes back.
        return AssignableRoles.FirstOrDefault(choice => choice.Key == role)?.Title ?? role;
    }

    /// <summary>What to say, in plain words, for a people failure.</summary>
    public static string Describe(string code) => code switch
    {
        "people_stronger_sign_in_required" =>
            "Managing people needs Google and a WhatsApp code. Choose Confirm with Google; your first confirmation links the Google account you select.",
        "people_not_permitted" =>
            "Your account cannot manage people in this company. Ask a company administrator.",
        "people_self_change" =>
            "You cannot change your own access. Ask another administrator.",
        "people_already_member" =>
            "This person is already in the company. Change their roles instead.",
        "people_not_member" =>
            "This person is no longer in the company.",
        "people_roles_invalid" =>
            "Choose roles from the list. Company administrator is given separately, with a second person.",
        "people_phone_invalid" =>
            "Enter a mobile number, for example 98765 43210.",
        "people_phone_taken" =>
            "Someone else in the company already has this number.",
        "people_name_invalid" =>
            "Enter the person's name.",
        "people_reason_required" =>
            "Say why, in a few words. It is kept with the change.",
        "people_account_unavailable" =>
            "This number belongs to an account that is suspended. Contact Dalvodor support.",
        "people_enrolment_unavailable" =>
            "Dalvodor cannot register new numbers right now. Nothing was changed; try again in a few minutes.",
        "people_administrator_exists" =>
            "This company already has an administrator. Further administrators are added by them, with a second person.",
        "people_administrator_needs_second_person" =>
            "An administrator is removed only with a second person. Start a change instead.",
        "people_administrator_change_pending" =>
            "A change to this person's administrator role is already waiting for someone to confirm it.",
        "people_administrator_change_moot" =>
            "Nothing to change: this person already has, or already does not have, that role.",
        "people_administrator_request_unknown" =>
            "That request no longer exists.",
        "people_administrator_request_closed" =>
            "That request has already been decided or has expired.",
        "people_second_person_required" =>
            "Someone other than the person who asked, and other than the person being changed, must confirm this.",
        "people_last_administrator" =>
            "The company must keep at least one administrator.",
        "people_event_id_conflict" =>
            "This change clashed with an earlier one. Refresh and try again.",
        "roles_argument_invalid" =>
            "Check the role name, description and permissions. Choose at least one business permission.",
        "roles_not_permitted" =>
            "Your account cannot manage roles in this company. Ask a company administrator.",
        "roles_fixed" =>
            "Built-in roles are read only. Create a custom role for a different set of permissions.",
        "roles_missing" =>
            "This role is no longer available. Refresh the catalogue.",
        "roles_revision_conflict" =>
            "Someone changed this role. Refresh and review the latest permissions before saving again.",
        "roles_event_id_conflict" =>
            "This request conflicts with an earlier change. Refresh the catalogue before continuing.",
        "roles_self_change" =>
            "You cannot change your own access through this role. Ask another administrator.",
        "roles_in_use" =>
            "This role is still assigned. Review its people before archiving it.",
        "roles_archived" =>
            "This role has been archived. Refresh the catalogue and choose an active role.",
        "roles_name_taken" =>
            "Another role already uses that name. Choose a different name.",
        "roles_name_reserved" =>
            "Choose a different name. This name is reserved for a built-in administrator or job role.",
        "unreachable" =>
            "Dalvodor could not confirm the change. Retry the same request or refresh to check the result.",
        _ => "The change was not made. Refresh and try again; if it keeps happening, tell Dalvodor support.",
    };

    /// <summary>
    /// The ten built-in job roles named by key, each with a plain Title and a Detail saying what
    /// the role allows. tenant-admin is not among them, which matches the people_roles_invalid
    /// message that the administrator role is given separately. Keys must stay unique, because
    /// RoleTitle takes the first match and would hide any later entry with the same key. The list
    /// is built once, when the class is first used, and is shared by every caller.
    /// </summary>
    public static IReadOnlyList<RoleChoice> AssignableRoles { get; } =
    [
        new("purchase-officer", "Buys", "Raises purchase orders, records deliveries and supplier bills."),
        new("sales-officer", "Sells", "Raises quotations, orders and invoices, and sends the goods."),
        new("stores-operator", "Runs the stores", "Receives and issues stock, and moves it between stores."),
        new("stores-supervisor", "Supervises the stores", "Also counts stock, adjusts it and writes off scrap."),
        new("masters-editor", "Keeps the catalogue", "Adds and changes items, customers, suppliers and stores."),
        new("bom-editor", "Writes material lists", "Prepares what goes into each battery pack."),
        new("bom-approver", "Approves material lists", "Reviews and approves material lists someone else wrote."),
        new("ledger-poster", "Records accounts", "Records vouchers, payments and receipts."),
        new("ledger-approver", "Approves accounts", "Approves vouchers someone else recorded."),
        new("finance-close", "Closes the books", "Closes accounting periods and keeps the chart of accounts.")
    ];
}
