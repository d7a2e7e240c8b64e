namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>
/// A settlement specification: an amount settled between vouchers.
/// </summary>
/// <param name="AmountMinor">The settled amount in minor units.</param>
public sealed record SettlementCommand(
    Guid LegalEntityId,
    Guid FromVoucherId,
    Guid ToVoucherId,
    Guid OffVoucherId,
    Guid OntoVoucherId,
    long AmountMinor,
    string Reason);

/// <summary>
/// A bad-debt write-off of a document voucher.
/// </summary>
public sealed record WriteOffCommand(
    Guid LegalEntityId,
    Guid DocumentVoucherId,
    long AmountMinor,
    Guid? AccountId,
    DateOnly WrittenOffOn,
    string Reason);
