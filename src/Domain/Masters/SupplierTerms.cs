/*
 * Plain records for supplier credit terms and a terms identifier, with no JSON name attributes.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Masters;

public sealed record SupplierTerms(
    Guid TermsId,
    DateOnly ValidFrom,
    int CreditDays);

public sealed record SupplierTermsRecorded(Guid TermsId);
