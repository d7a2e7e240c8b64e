namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>One address of a party as the party read carries it; State is <c>active</c> until it
/// is deactivated.</summary>
public sealed record PartyAddress(
    Guid AddressId,
    string? Kind,
    string Line1,
    string? Line2,
    string City,
    string? StateCode,
    string? Pincode,
    string? Country,
    bool IsDefault,
    string State)
{
    /// <summary>The address on one line, skipping the parts it lacks.</summary>
    public string OneLine => string.Join(", ",
        new[] { Line1, Line2, City, Pincode, StateCode }.Where(part => !string.IsNullOrWhiteSpace(part)));
}

/// <summary>One contact person of a party.</summary>
public sealed record PartyContact(
    Guid ContactId,
    string Name,
    string? Role,
    string? Phone,
    string? Email,
    string State);

/// <summary>The credit a customer is given: days to pay and, where one is set, a limit.</summary>
public sealed record CustomerTerms(
    Guid TermsId,
    DateOnly ValidFrom,
    int CreditDays,
    long? CreditLimitMinor);
