using System;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>The ledger accounts used to post a purchase.</summary>
public sealed record PurchasePostingAccounts(
    Guid LegalEntityId,
    Guid PurchasesAccountId,
    Guid InputCgstAccountId,
    Guid InputSgstAccountId,
    Guid InputIgstAccountId,
    Guid PayablesAccountId,
    Guid? PaymentAccountId,
    int? DueDays);
