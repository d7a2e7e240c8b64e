// Stand-in for the cell's receivables and payables: what each customer and supplier owes or is owed,
// read from the vouchers the sales and purchase stand-ins posted and the allocations between them,
// plus allocating, moving an allocation and drafting a write-off.
namespace Stubs;

public static class Arap
{
    static int Late(Voucher voucher, DateOnly asAt) => voucher.Money!.DueOn is { } due ? asAt.DayNumber - due.DayNumber : 0;

    static IEnumerable<Voucher> AsAt(Guid entity, string side, DateOnly asAt, Guid? party = null) =>
        Ledger.Owing(entity, side, party).Where(voucher => voucher.BusinessDate <= asAt && Ledger.Open(voucher) != 0);

    static object Item(Voucher voucher) => new
    {
        partyId = (Guid?)voucher.Money!.Party, partyCode = Masters.PartyOf(voucher.Money.Party)?.PartyCode, partyName = Masters.PartyOf(voucher.Money.Party)?.Name,
        voucherId = voucher.VoucherId, voucherType = voucher.VoucherType, number = voucher.Money.Number, date = voucher.BusinessDate,
        dueOn = voucher.Money.DueOn, openMinor = Ledger.Open(voucher),
    };

    /// <summary>The control account the side posts to, from the sales or purchase setup.</summary>
    static Guid? Control(Guid entity, string side) =>
        side == "receivable" ? Sales.SettingsOf(entity)?.ReceivablesAccountId : Purchases.SettingsOf(entity)?.PayablesAccountId;

    sealed record ControlRow(string Side, Guid? AccountId, string? AccountCode, string? AccountName, long LedgerBalanceMinor,
        long OpenItemsMinor, long DifferenceMinor, long UnexplainedMinor, object[] Differences);

    static ControlRow ControlLine(Guid entity, string side, DateOnly asAt)
    {
        var account = Ledger.Accounts.FirstOrDefault(account => account.AccountId == Control(entity, side));
        var lines = Ledger.Vouchers.Where(voucher => voucher.LegalEntityId == entity && voucher.BusinessDate <= asAt)
            .SelectMany(voucher => voucher.Lines).Where(line => line.AccountId == account?.AccountId).ToList();
        var balance = lines.Sum(line => line.Side == "debit" == (side == "receivable") ? line.AmountMinor : -line.AmountMinor);
        var open = AsAt(entity, side, asAt).Sum(voucher => voucher.Money!.Document ? Ledger.Open(voucher) : -Ledger.Open(voucher));
        return new ControlRow(side, account?.AccountId, account?.AccountCode, account?.AccountName, balance, open, balance - open, balance - open, []);
    }

    public static void Map(WebApplication app)
    {
        var arap = app.MapGroup("/api/v1/arap");
        arap.MapGet("/summary", (Guid legalEntityId, DateOnly asAt) =>
        {
            long Open(string side, Func<Voucher, bool> where) => AsAt(legalEntityId, side, asAt).Where(where).Sum(Ledger.Open);
            var receivable = Open("receivable", voucher => voucher.Money!.Document);
            var payable = Open("payable", voucher => voucher.Money!.Document);
            return new
            {
                legalEntityId, asAt, receivableMinor = receivable,
                receivableOverdueMinor = Open("receivable", voucher => voucher.Money!.Document && Late(voucher, asAt) > 0),
                customersToChase = AsAt(legalEntityId, "receivable", asAt).Where(voucher => voucher.Money!.Document && Late(voucher, asAt) > 0)
                    .Select(voucher => voucher.Money!.Party).Distinct().Count(),
                payableMinor = payable, payableOverdueMinor = Open("payable", voucher => voucher.Money!.Document && Late(voucher, asAt) > 0),
                payableDueSoonMinor = Open("payable", voucher => voucher.Money!.Document && Late(voucher, asAt) is <= 0 and > -7),
                customerAdvancesMinor = Open("receivable", voucher => !voucher.Money!.Document), supplierAdvancesMinor = Open("payable", voucher => !voucher.Money!.Document),
                reconciled = ControlLine(legalEntityId, "receivable", asAt).DifferenceMinor == 0 && ControlLine(legalEntityId, "payable", asAt).DifferenceMinor == 0,
            };
        });
        arap.MapGet("/ageing", (Guid legalEntityId, DateOnly asAt, string side) => AsAt(legalEntityId, side, asAt)
            .GroupBy(voucher => voucher.Money!.Party).Select(party =>
            {
                long Bucket(int from, int to) => party.Where(voucher => voucher.Money!.Document && Late(voucher, asAt) >= from && Late(voucher, asAt) <= to).Sum(Ledger.Open);
                var advances = party.Where(voucher => !voucher.Money!.Document).Sum(Ledger.Open);
                return new
                {
                    partyId = (Guid?)party.Key, partyCode = Masters.PartyOf(party.Key)?.PartyCode, partyName = Masters.PartyOf(party.Key)?.Name,
                    buckets = new
                    {
                        notDueMinor = Bucket(int.MinValue, 0), days1To30Minor = Bucket(1, 30), days31To60Minor = Bucket(31, 60),
                        days61To90Minor = Bucket(61, 90), over90Minor = Bucket(91, int.MaxValue),
                    },
                    advancesMinor = advances, netMinor = party.Where(voucher => voucher.Money!.Document).Sum(Ledger.Open) - advances,
                };
            }));
        arap.MapGet("/open-items", (Guid legalEntityId, DateOnly asAt, string side, string kind) => AsAt(legalEntityId, side, asAt)
            .Where(voucher => kind switch { "advances" => !voucher.Money!.Document, "residues" => false, _ => voucher.Money!.Document }).Select(Item));
        arap.MapGet("/statement", (Guid legalEntityId, Guid partyId, string side, DateOnly from, DateOnly to) =>
        {
            var party = Cell.Need(Masters.PartyOf(partyId), "arap_document_unknown");
            var vouchers = Ledger.Owing(legalEntityId, side, partyId).Where(voucher => voucher.BusinessDate <= to).OrderBy(voucher => voucher.BusinessDate).ToList();
            long Effect(Voucher voucher) => voucher.Money!.Document ? voucher.Money.Amount : -voucher.Money.Amount;
            var opening = vouchers.Where(voucher => voucher.BusinessDate < from).Sum(Effect);
            var balance = opening;
            var lines = vouchers.Where(voucher => voucher.BusinessDate >= from).Select(voucher => new
            {
                date = voucher.BusinessDate, kind = voucher.VoucherType, number = voucher.Money!.Number ?? voucher.VoucherType, voucherId = voucher.VoucherId,
                documentId = voucher.Money.DocumentId, addedMinor = Math.Max(Effect(voucher), 0), takenOffMinor = Math.Max(-Effect(voucher), 0),
                balanceMinor = balance += Effect(voucher), note = "",
            }).ToList();
            return new
            {
                legalEntityId, partyId, partyCode = party.PartyCode, partyName = party.Name, side, from, to, openingMinor = opening, lines, closingMinor = balance,
                unallocatedMinor = vouchers.Where(voucher => !voucher.Money!.Document).Sum(Ledger.Open),
                openItems = vouchers.Where(voucher => (voucher.Money!.Document || voucher.VoucherType is "receipt" or "payment") && Ledger.Open(voucher) != 0)
                    .Select(Item),
            };
        });
        arap.MapGet("/chase", (Guid legalEntityId, DateOnly asAt) => AsAt(legalEntityId, "receivable", asAt)
            .Where(voucher => voucher.Money!.Document && Late(voucher, asAt) > 0).GroupBy(voucher => voucher.Money!.Party).Select(late =>
            {
                var party = Masters.PartyOf(late.Key)!;
                var paid = Sales.Receipts.Where(receipt => receipt.CustomerId == late.Key && receipt.LegalEntityId == legalEntityId).MaxBy(receipt => receipt.ReceivedOn);
                var oldest = late.MinBy(voucher => voucher.Money!.DueOn)!;
                return new
                {
                    partyId = late.Key, partyCode = party.PartyCode, partyName = party.Name, overdueMinor = late.Sum(Ledger.Open), overdueInvoices = late.Count(),
                    oldestDueOn = oldest.Money!.DueOn, oldestDaysOverdue = Late(oldest, asAt), contactName = party.Contacts.FirstOrDefault()?.Name ?? "",
                    contactPhone = party.Contacts.FirstOrDefault()?.Phone ?? "", lastPaidOn = paid?.ReceivedOn, lastPaidMinor = paid?.AmountMinor,
                };
            }));
        arap.MapGet("/reconciliation", (Guid legalEntityId, DateOnly asAt) =>
        {
            ControlRow receivables = ControlLine(legalEntityId, "receivable", asAt), payables = ControlLine(legalEntityId, "payable", asAt);
            return new
            {
                legalEntityId, asAt, receivables, payables,
                reconciled = receivables.DifferenceMinor == 0 && payables.DifferenceMinor == 0,
            };
        });

        arap.MapPost("/allocations", (Settlement body) => Settle(body, off: null));
        arap.MapPost("/reallocations", (Settlement body) => Settle(body, off: body.OffVoucherId));
        arap.MapPost("/write-offs", (WriteOff body) =>
        {
            Cell.Check(!string.IsNullOrWhiteSpace(body.Reason), "arap_reason_required");
            var document = Document(body.DocumentVoucherId, true);
            Cell.Check(body.AmountMinor > 0 && body.AmountMinor <= Ledger.Open(document) && (body.AccountId is not null || body.AmountMinor <= 1000), "arap_amount_invalid");
            var control = Cell.Need(Control(body.LegalEntityId, document.Money!.Side), "arap_settings_unset", 422);
            var account = body.AccountId ?? Ledger.RoundOff(body.LegalEntityId);
            var receivable = document.Money.Side == "receivable";
            var draft = Ledger.Prepare(body.LegalEntityId, "journal", body.WrittenOffOn,
                [new(account, receivable, body.AmountMinor), new(control, !receivable, body.AmountMinor)],
                document.Money with { Document = false, Amount = body.AmountMinor, DueOn = null, Number = "Write-off" }, Ledger.Settling(document.VoucherId));
            return new { draft.DraftId, body.AmountMinor, accountId = account, draft.LifecycleState };
        });
    }

    /// <summary>Sets money against a document, or moves what is set from one document to another.</summary>
    static Voucher Document(Guid id, bool document) => Ledger.Find(id) is { Reversed: false } voucher && voucher.Money?.Document == document
        ? voucher : throw new Refusal(422, "arap_document_unknown");

    static object Settle(Settlement body, Guid? off)
    {
        Cell.Check(!string.IsNullOrWhiteSpace(body.Reason), "arap_reason_required");
        var from = Document(body.FromVoucherId, false);
        var document = Document(off is null ? body.ToVoucherId : body.OntoVoucherId, true);
        Cell.Check(from.Money!.Party == document.Money!.Party && from.Money.Side == document.Money.Side, "arap_party_mismatch");
        Cell.Check(body.AmountMinor > 0, "arap_amount_invalid");
        Cell.Check(off is null || Ledger.Allocations.Where(allocation => allocation.From == from.VoucherId && allocation.To == off)
            .Sum(allocation => allocation.AmountMinor) >= body.AmountMinor, "arap_nothing_to_unallocate");
        Cell.Check(Ledger.Open(document) >= body.AmountMinor && (off is not null || Ledger.Open(from) >= body.AmountMinor), "posting_allocation_exceeds_outstanding");
        var remaining = body.AmountMinor;
        foreach (var set in Ledger.Allocations.Where(allocation => off is not null && allocation.From == from.VoucherId && allocation.To == off).ToList())
        {
            var taken = Math.Min(remaining, set.AmountMinor);
            remaining -= taken;
            Ledger.Allocations.Remove(set);
            if (set.AmountMinor > taken) Ledger.Allocations.Add(set with { AmountMinor = set.AmountMinor - taken });
        }
        var allocation = new Allocation(Guid.NewGuid(), from.VoucherId, document.VoucherId, body.AmountMinor, Cell.Today);
        Ledger.Allocations.Add(allocation);
        return new { settlementId = Guid.NewGuid(), allocationIds = new[] { allocation.AllocationId } };
    }

    sealed record Settlement(Guid LegalEntityId, Guid FromVoucherId, Guid ToVoucherId, Guid OffVoucherId, Guid OntoVoucherId, long AmountMinor, string? Reason);
    sealed record WriteOff(Guid LegalEntityId, Guid DocumentVoucherId, long AmountMinor, Guid? AccountId, DateOnly WrittenOffOn, string? Reason);
}
