/*
 * Positional record carrying a new party's identifiers, names, independent customer and supplier
 * flags, and validity start date.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Masters;

public sealed record NewParty(
    Guid PartyId,
    string PartyCode,
    string LegalName,
    string TradeName,
    bool IsCustomer,
    bool IsSupplier,
    string Pan,
    DateOnly ValidFrom);
