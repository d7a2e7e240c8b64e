using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Dalvodor.Windows.ClientGate.Domain.Ledger;

namespace Dalvodor.Windows.ClientGate.Domain;

/// <summary>
/// A reference to an account against which a scan can be entered.
/// </summary>
public sealed record AccountingAccountReference(
    [property: JsonPropertyName("accountId")] Guid AccountId,
    [property: JsonPropertyName("accountCode")] string AccountCode,
    [property: JsonPropertyName("accountName")] string AccountName);

/// <summary>The accounts against which a purchase scan may be entered.</summary>
public sealed record PurchaseAccountingReferences(
    [property: JsonPropertyName("accounts")] IReadOnlyList<AccountingAccountReference> Accounts);

/// <summary>The accounts and series against which a sales scan may be entered.</summary>
public sealed record SalesAccountingReferences(
    [property: JsonPropertyName("accounts")] IReadOnlyList<AccountingAccountReference> Accounts,
    [property: JsonPropertyName("series")] IReadOnlyList<LedgerSeries> Series);
