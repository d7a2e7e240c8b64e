using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>A party in the list, with the data of its current revision — mirrors the
/// server's party list DTO.</summary>
/// <param name="PartyId">The party's id.</param>
/// <param name="PartyCode">The party's code.</param>
/// <param name="LegalName">The current revision's legal name (null if there is none).</param>
/// <param name="TradeName">The current revision's trade name.</param>
/// <param name="IsCustomer">Whether the party is a customer.</param>
/// <param name="IsSupplier">Whether the party is a supplier.</param>
/// <param name="Pan">The PAN.</param>
/// <param name="State">The party's state, e.g. <c>active</c>.</param>
/// <param name="InactiveFrom">The date inactivity takes effect, if inactive.</param>
/// <param name="RegistrationCount">How many GSTIN registrations the party has.</param>
public sealed record PartySummary(
    [property: JsonPropertyName("partyId")] Guid PartyId,
    [property: JsonPropertyName("partyCode")] string PartyCode,
    [property: JsonPropertyName("legalName")] string? LegalName,
    [property: JsonPropertyName("tradeName")] string? TradeName,
    [property: JsonPropertyName("isCustomer")] bool IsCustomer,
    [property: JsonPropertyName("isSupplier")] bool IsSupplier,
    [property: JsonPropertyName("pan")] string? Pan,
    [property: JsonPropertyName("state")] string? State,
    [property: JsonPropertyName("inactiveFrom")] DateOnly? InactiveFrom,
    [property: JsonPropertyName("registrationCount")] int RegistrationCount)
{
    /// <summary>The business's name for the UI — the current revision's legal name.</summary>
    public string DisplayName => LegalName ?? "(no revision)";

    /// <summary>The party's role, as a short phrase for the UI.</summary>
    public string RoleLabel => (IsCustomer, IsSupplier) switch
    {
        (true, true) => "Customer and supplier",
        (true, false) => "Customer",
        (false, true) => "Supplier",
        _ => "Neither",
    };

    /// <summary>True when the party has no GSTIN registration.</summary>
    public bool NeedsRegistration => RegistrationCount == 0;

    /// <summary>True when the party is active.</summary>
    public bool IsActive => string.Equals(State, "active", StringComparison.Ordinal);

    /// <summary>The one-line detail under the party's name — PAN and registration count,
    /// omitting facts the row does not carry.</summary>
    public string DetailLine
    {
        // A new string is built on every read, from the current Pan and RegistrationCount.
        get
        {
            // Only 0 and 1 get their own wording. Every other count, including any negative value,
            // takes the plural arm, so 5 gives "5 GSTINs".
            var registrations = RegistrationCount switch
            {
                0 => "no GSTIN",
                1 => "1 GSTIN",
                _ => RegistrationCount + " GSTINs",
            };
            // The PAN part is null when Pan is null or empty, and the join below then skips it.
            // The registration part is never null or blank, so the joined text always has at least
            // one part.
            var bits = new[] { Pan is { Length: > 0 } ? "PAN " + Pan : null, registrations };
            // The result always starts with the separator, even when only the registration part
            // remains. For example, PAN "ABC" with 2 registrations gives "  ·  PAN ABC  ·  2
            // GSTINs", and no PAN with 0 registrations gives "  ·  no GSTIN". The filter drops the
            // null left by a missing PAN, so no doubled separators appear.
            return "  ·  " + string.Join("  ·  ", bits.Where(part => !string.IsNullOrWhiteSpace(part)));
        }
    }
}

/// <summary>One revision of a party — mirrors the server's party revision DTO.</summary>
/// <param name="RevisionId">The revision's id.</param>
/// <param name="RevisionNo">The revision's number within the party.</param>
/// <param name="LegalName">The legal name this revision established, if changed.</param>
/// <param name="TradeName">The trade name this revision established, if changed.</param>
/// <param name="ValidFrom">The business date this revision takes effect from.</param>
/// <param name="ValidTo">The end of this revision's validity.</param>
/// <param name="Reason">The reason for the change, where one was given.</param>
/// <param name="CreatedBySubject">The subject that created the revision.</param>
/// <param name="CreatedAt">When the revision was recorded.</param>
public sealed record PartyRevision(
    [property: JsonPropertyName("revisionId")] Guid RevisionId,
    [property: JsonPropertyName("revisionNo")] int RevisionNo,
    [property: JsonPropertyName("legalName")] string? LegalName,
    [property: JsonPropertyName("tradeName")] string? TradeName,
    [property: JsonPropertyName("validFrom")] DateOnly ValidFrom,
    [property: JsonPropertyName("validTo")] DateOnly? ValidTo,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("createdBySubject")] string? CreatedBySubject,
    [property: JsonPropertyName("createdAt")] DateTimeOffset CreatedAt);

/// <summary>One GSTIN registration of a party — mirrors the server's party registration
/// DTO.</summary>
/// <param name="RegistrationId">The registration's id.</param>
/// <param name="Gstin">The GSTIN.</param>
/// <param name="StateCode">The GSTIN's state code.</param>
/// <param name="RegistrationType">The registration type.</param>
/// <param name="LegalName">The legal name as registered.</param>
/// <param name="TradeName">The trade name as registered, if any.</param>
/// <param name="ValidFrom">The business date this registration takes effect from.</param>
/// <param name="ValidTo">The end of this registration's validity.</param>
/// <param name="Status">The registration's status.</param>
public sealed record PartyRegistration(
    [property: JsonPropertyName("registrationId")] Guid RegistrationId,
    [property: JsonPropertyName("gstin")] string Gstin,
    [property: JsonPropertyName("stateCode")] string StateCode,
    [property: JsonPropertyName("registrationType")] string RegistrationType,
    [property: JsonPropertyName("legalName")] string LegalName,
    [property: JsonPropertyName("tradeName")] string? TradeName,
    [property: JsonPropertyName("validFrom")] DateOnly ValidFrom,
    [property: JsonPropertyName("validTo")] DateOnly? ValidTo,
    [property: JsonPropertyName("status")] string Status);
