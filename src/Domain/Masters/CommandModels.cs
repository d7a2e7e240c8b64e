/*
 * Immutable records: two hold the fields for a new party address or registration, and three each
 * wrap only the Guid of a created party, address or registration.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Masters;

public sealed record PartyCreated(Guid PartyId);

/// <summary>
/// Line1 and City are non-nullable; the other text fields may be null.
/// </summary>
public sealed record NewPartyAddress(
    Guid AddressId,
    string? Kind,
    string Line1,
    string? Line2,
    string City,
    string? StateCode,
    string? Pincode,
    string? Country,
    bool IsDefault);

public sealed record PartyAddressCreated(Guid AddressId);

public sealed record NewPartyRegistration(
    Guid RegistrationId,
    string Gstin,
    string RegistrationType,
    string LegalName,
    string? TradeName,
    DateOnly ValidFrom);

public sealed record PartyRegistrationCreated(Guid RegistrationId);
