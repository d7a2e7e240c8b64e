/*
 * Immutable record for a trading party whose properties map to camelCase JSON names through
 * System.Text.Json attributes. It bundles the party's current revision, registrations, addresses,
 * contacts and customer terms in one object.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// IsCustomer and IsSupplier are separate flags, so one party can be both. CustomerTerms is
/// required, but CurrentSupplierTerms is nullable and defaults to null, so callers may omit it.
/// </summary>
public sealed record Party(
    [property: JsonPropertyName("partyId")]              Guid PartyId,
    [property: JsonPropertyName("partyCode")]            string PartyCode,
    [property: JsonPropertyName("isCustomer")]           bool IsCustomer,
    [property: JsonPropertyName("isSupplier")]           bool IsSupplier,
    [property: JsonPropertyName("pan")]                  string Pan,
    [property: JsonPropertyName("state")]                string State,
    [property: JsonPropertyName("inactiveFrom")]         DateOnly? InactiveFrom,
    [property: JsonPropertyName("currentRevision")]      PartyRevision CurrentRevision,
    [property: JsonPropertyName("registrations")]        IReadOnlyList<PartyRegistration> Registrations,
    [property: JsonPropertyName("addresses")]            IReadOnlyList<PartyAddress> Addresses,
    [property: JsonPropertyName("contacts")]             IReadOnlyList<PartyContact> Contacts,
    [property: JsonPropertyName("currentTerms")]         CustomerTerms CurrentTerms,
    [property: JsonPropertyName("currentSupplierTerms")] SupplierTerms? CurrentSupplierTerms = null);
