// Stand-in for the cell's ledger: legal entities (each given a small chart of accounts and monthly
// periods when it is created), number series, vouchers posted by the other stand-in routes, drafts
// waiting for approval, the trial balance from posted vouchers, and the allocations of receipts and
// payments against the documents they settle.
using System.Text.Json.Serialization;

namespace Stubs;

public sealed record LegalEntity(Guid LegalEntityId, string EntityName, DateTimeOffset CreatedAt);
public sealed record Account(Guid AccountId, Guid LegalEntityId, string AccountCode, string AccountName, string NormalSide, bool IsRoundOff);
public sealed record Period(Guid PeriodId, [property: JsonIgnore] Guid LegalEntityId, DateOnly PeriodStart, DateOnly PeriodEnd,
    string PeriodState = "open", long StateRevision = 1);
public sealed record Line(int LineNo, Guid AccountId, string Side, long AmountMinor, string Currency = "INR");
public sealed record Leg(Guid Account, bool Debit, long Amount);
public sealed record Allocation(Guid AllocationId, Guid From, Guid To, long AmountMinor, DateOnly On);

/// <summary>Who a voucher is owed by or to, and how much: a document adds to what the party owes (or
/// is owed), anything else (a receipt, a payment, a note, a write-off) takes off.</summary>
public sealed record Money(Guid Party, string Side, bool Document, long Amount, DateOnly? DueOn, string? Number, Guid? DocumentId);

public sealed record Series(Guid SeriesId, Guid LegalEntityId, string DocumentClass, [property: JsonPropertyName("seriesPrefix")] string Prefix,
    string Gstin, int FiscalYearStartYear)
{
    public long NextNumber { get; set; } = 1;
}

public sealed record Voucher(string VoucherType, Guid LegalEntityId, DateOnly BusinessDate, List<Line> Lines, [property: JsonIgnore] Money? Money,
    Guid? SeriesId = null, long? FiscalNumber = null, Guid? DraftId = null, Guid? ReversalOf = null)
{
    public Guid VoucherId { get; } = Guid.NewGuid();
    public Guid PeriodId => Ledger.PeriodOf(LegalEntityId, BusinessDate)?.PeriodId ?? Guid.Empty;
    public long? SettleableAmountMinor => Money?.Amount;
    public string ActorSubject { get; } = Cell.Actor;
    public DateTimeOffset PostedAt { get; } = Cell.Now;
    public long AmountMinor => Lines.Where(line => line.Side == "debit").Sum(line => line.AmountMinor);
    public int LineCount => Lines.Count;
    [JsonIgnore] public bool Reversed { get; set; }
}

public sealed record Draft(string VoucherType, Guid LegalEntityId, DateOnly BusinessDate, [property: JsonIgnore] List<Leg> Legs,
    [property: JsonIgnore] Money? Money, [property: JsonIgnore] Action<Voucher>? Posted)
{
    public Guid DraftId { get; } = Guid.NewGuid();
    public long? SettleableAmountMinor => Money?.Amount;
    public long ConcurrencyVersion { get; set; } = 1;
    public string LifecycleState { get; set; } = "awaiting_approval";
    public Guid? ApprovalEventId { get; set; }
    public long AmountMinor => Legs.Where(leg => leg.Debit).Sum(leg => leg.Amount);
    public int LineCount => Legs.Count;
    public string CreatedBySubject { get; } = Cell.Actor;
    public DateTimeOffset CreatedAt { get; } = Cell.Now;
    public DateTimeOffset? LastEventAt { get; set; }
    [JsonIgnore] public DateTimeOffset? ApprovalExpires { get; set; }
    [JsonIgnore] public Guid? VoucherId { get; set; }
}

public static class Ledger
{
    public static readonly List<LegalEntity> Entities = [];
    public static readonly List<Account> Accounts = [];
    public static readonly List<Period> Periods = [];
    public static readonly List<Series> AllSeries = [];
    public static readonly List<Voucher> Vouchers = [];
    public static readonly List<Draft> Drafts = [];
    public static readonly List<Allocation> Allocations = [];

    static readonly (string Code, string Name, string Side)[] Chart =
    [
        ("1000", "Cash", "debit"), ("1010", "Bank", "debit"), ("1100", "Trade receivables", "debit"),
        ("1300", "Input CGST", "debit"), ("1310", "Input SGST", "debit"), ("1320", "Input IGST", "debit"),
        ("2000", "Trade payables", "credit"), ("2100", "Output CGST", "credit"), ("2110", "Output SGST", "credit"),
        ("2120", "Output IGST", "credit"), ("3000", "Capital", "credit"), ("4000", "Sales", "credit"),
        ("5000", "Purchases", "debit"), ("5800", "Amounts written off", "debit"), ("5900", "Round off", "debit"),
    ];

    public static int YearOf(DateOnly date) => date.Month >= 4 ? date.Year : date.Year - 1;

    public static Period? PeriodOf(Guid entity, DateOnly date) =>
        Periods.FirstOrDefault(period => period.LegalEntityId == entity && date >= period.PeriodStart && date < period.PeriodEnd);

    public static Guid RoundOff(Guid entity) => Accounts.First(account => account.LegalEntityId == entity && account.IsRoundOff).AccountId;

    public static Series? SeriesFor(Guid entity, string documentClass, DateOnly date) => AllSeries.LastOrDefault(series =>
        series.LegalEntityId == entity && series.DocumentClass == documentClass && series.FiscalYearStartYear == YearOf(date));

    static List<Line> Lines(IEnumerable<Leg> legs) => legs.Where(leg => leg.Amount != 0)
        .Select((leg, index) => new Line(index + 1, leg.Account, leg.Debit == leg.Amount > 0 ? "debit" : "credit", Math.Abs(leg.Amount)))
        .ToList();

    public static Voucher Post(Guid entity, string type, DateOnly date, IEnumerable<Leg> legs, Money? money,
        Series? series = null, Guid? draftId = null)
    {
        var voucher = new Voucher(type, entity, date, Lines(legs), money, series?.SeriesId, series is null ? null : series.NextNumber++, draftId);
        Vouchers.Add(voucher);
        return voucher;
    }

    public static Voucher Reverse(Voucher original, DateOnly date)
    {
        original.Reversed = true;
        var reversal = new Voucher(original.VoucherType, original.LegalEntityId, date,
            original.Lines.Select(line => line with { Side = line.Side == "debit" ? "credit" : "debit" }).ToList(), null, ReversalOf: original.VoucherId);
        Vouchers.Add(reversal);
        return reversal;
    }

    public static Draft Prepare(Guid entity, string type, DateOnly date, List<Leg> legs, Money? money, Action<Voucher>? posted = null)
    {
        var draft = new Draft(type, entity, date, legs, money, posted);
        Drafts.Add(draft);
        return draft;
    }

    /// <summary>When the draft is posted, its voucher settles the document it was drafted against, as far as that is open.</summary>
    public static Action<Voucher> Settling(Guid document) => voucher =>
    {
        if (Math.Min(voucher.Money!.Amount, Open(Find(document)!)) is > 0 and var amount)
            Allocations.Add(new(Guid.NewGuid(), voucher.VoucherId, document, amount, voucher.BusinessDate));
    };

    /// <summary>What is still open on a voucher: a document less what was set against it, anything
    /// else less what it was set against.</summary>
    public static long Open(Voucher voucher) => voucher.Reversed || voucher.Money is null ? 0 : voucher.Money.Amount
        - Allocations.Where(allocation => (voucher.Money.Document ? allocation.To : allocation.From) == voucher.VoucherId).Sum(allocation => allocation.AmountMinor);

    public static IEnumerable<Voucher> Owing(Guid entity, string side, Guid? party = null) => Vouchers.Where(voucher =>
        voucher.LegalEntityId == entity && !voucher.Reversed && voucher.Money is { } money && money.Side == side && (party is null || money.Party == party));

    public static Voucher? Find(Guid voucherId) => Vouchers.FirstOrDefault(voucher => voucher.VoucherId == voucherId);

    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v1/ledger/legal-entities", (NewEntity body) =>
        {
            Cell.Check(!string.IsNullOrWhiteSpace(body.EntityName), "ledger_entity_name_required");
            if (Entities.FirstOrDefault(entity => entity.LegalEntityId == body.LegalEntityId) is { } known)
            {
                Cell.Check(known.EntityName == body.EntityName.Trim(), "ledger_entity_conflict", 409);
                return new { legalEntityId = known.LegalEntityId };
            }
            Entities.Add(new LegalEntity(body.LegalEntityId, body.EntityName.Trim(), Cell.Now));
            Accounts.AddRange(Chart.Select(account => new Account(Guid.NewGuid(), body.LegalEntityId, account.Code, account.Name, account.Side, account.Code == "5900")));
            for (var month = new DateOnly(YearOf(Cell.Today) - 1, 4, 1); month.Year < YearOf(Cell.Today) + 2 || month.Month < 4; month = month.AddMonths(1))
                Periods.Add(new Period(Guid.NewGuid(), body.LegalEntityId, month, month.AddMonths(1)));
            return new { legalEntityId = body.LegalEntityId };
        });
        app.MapGet("/api/v1/ledger/accounts", (Guid legalEntityId) => Accounts.Where(account => account.LegalEntityId == legalEntityId));
        app.MapGet("/api/v1/ledger/periods", (Guid legalEntityId) => Periods.Where(period => period.LegalEntityId == legalEntityId));
        app.MapGet("/api/v1/ledger/series", (Guid legalEntityId) => AllSeries.Where(series => series.LegalEntityId == legalEntityId));
        app.MapPost("/api/v1/ledger/series", (NewSeries body) =>
        {
            Cell.Check(Entities.Any(entity => entity.LegalEntityId == body.LegalEntityId), "posting_scope_invalid");
            Cell.Check(!AllSeries.Any(series => series.LegalEntityId == body.LegalEntityId && series.DocumentClass == body.DocumentClass
                && series.FiscalYearStartYear == body.FiscalYearStartYear && series.Prefix == body.Prefix), "posting_duplicate", 409);
            AllSeries.Add(new Series(body.SeriesId, body.LegalEntityId, body.DocumentClass, body.Prefix, body.Gstin, body.FiscalYearStartYear));
            return new { seriesId = body.SeriesId, fiscalYearStartYear = body.FiscalYearStartYear };
        });

        app.MapGet("/api/v1/ledger/vouchers", (Guid legalEntityId, int? limit, Guid? periodId, DateOnly? from, DateOnly? to, string? voucherType, string? cursor) =>
        {
            var (items, next) = Cell.Page(Vouchers.Where(voucher => voucher.LegalEntityId == legalEntityId
                    && (periodId is null || voucher.PeriodId == periodId) && (from is null || voucher.BusinessDate >= from)
                    && (to is null || voucher.BusinessDate <= to) && (voucherType is null || voucher.VoucherType == voucherType))
                .OrderByDescending(voucher => voucher.PostedAt), limit ?? 50, cursor, voucher => voucher.VoucherId);
            return new { items, nextCursor = next };
        });
        app.MapGet("/api/v1/ledger/vouchers/{id:guid}", (Guid id) => Cell.Need(Find(id), "posting_voucher_unknown"));
        app.MapGet("/api/v1/ledger/drafts", (Guid legalEntityId, string? state) =>
            Drafts.Where(draft => draft.LegalEntityId == legalEntityId && (state is null || draft.LifecycleState == state)));
        app.MapGet("/api/v1/ledger/drafts/{id:guid}", (Guid id) => DraftOf(id));
        app.MapPost("/api/v1/ledger/drafts/{id:guid}/transitions", (Guid id, DraftEvent body) => Decide(id, body, approving: false));
        app.MapPost("/api/v1/ledger/drafts/{id:guid}/decisions", (Guid id, DraftEvent body) => Decide(id, body, approving: true));
        app.MapPost("/api/v1/ledger/drafts/{id:guid}/post", (Guid id, PostDraft body) =>
        {
            var draft = DraftOf(id);
            if (draft.VoucherId is { } posted) return new { voucherId = posted, fiscalNumber = Find(posted)?.FiscalNumber, replayed = true };
            Cell.Check(body.ExpectedVersion == draft.ConcurrencyVersion, "posting_version_conflict", 409);
            Cell.Check(draft.LifecycleState == "approved", "posting_approval_required", 409);
            Cell.Check(body.ApprovalEventId == draft.ApprovalEventId && draft.ApprovalExpires > Cell.Now, "posting_approval_invalid", 409);
            var series = body.SeriesId is { } seriesId ? Cell.Need(AllSeries.FirstOrDefault(known => known.SeriesId == seriesId
                && known.LegalEntityId == draft.LegalEntityId && known.DocumentClass == draft.VoucherType), "posting_series_unavailable", 422) : null;
            Cell.Check(series is null || series.FiscalYearStartYear == YearOf(draft.BusinessDate), "posting_series_year_mismatch");
            var voucher = Post(draft.LegalEntityId, draft.VoucherType, draft.BusinessDate, draft.Legs, draft.Money, series, draft.DraftId);
            draft.VoucherId = voucher.VoucherId;
            draft.LifecycleState = "posted";
            draft.ConcurrencyVersion++;
            draft.LastEventAt = Cell.Now;
            draft.Posted?.Invoke(voucher);
            return new { voucherId = voucher.VoucherId, fiscalNumber = voucher.FiscalNumber, replayed = false };
        });

        app.MapGet("/api/v1/ledger/trial-balance", (Guid legalEntityId, Guid periodId) =>
        {
            var period = Cell.Need(Periods.FirstOrDefault(known => known.PeriodId == periodId && known.LegalEntityId == legalEntityId), "posting_period_unknown");
            var upTo = Vouchers.Where(voucher => voucher.LegalEntityId == legalEntityId && voucher.BusinessDate < period.PeriodEnd).ToList();
            long Sum(IEnumerable<Voucher> vouchers, Guid account, string side) => vouchers.SelectMany(voucher => voucher.Lines)
                .Where(line => line.AccountId == account && line.Side == side).Sum(line => line.AmountMinor);
            var within = upTo.Where(voucher => voucher.BusinessDate >= period.PeriodStart).ToList();
            var lines = Accounts.Where(account => account.LegalEntityId == legalEntityId).Select(account => new
            {
                accountId = account.AccountId, accountCode = account.AccountCode, accountName = account.AccountName, normalSide = account.NormalSide,
                periodDebitMinor = Sum(within, account.AccountId, "debit"), periodCreditMinor = Sum(within, account.AccountId, "credit"),
                closingDebitMinor = Sum(upTo, account.AccountId, "debit"), closingCreditMinor = Sum(upTo, account.AccountId, "credit"),
            }).Where(line => line.closingDebitMinor != 0 || line.closingCreditMinor != 0).ToList();
            return new
            {
                legalEntityId, periodId, periodStart = period.PeriodStart, periodEnd = period.PeriodEnd, periodState = period.PeriodState,
                voucherCount = within.Count, periodDebitMinor = lines.Sum(line => line.periodDebitMinor),
                periodCreditMinor = lines.Sum(line => line.periodCreditMinor), closingDebitMinor = lines.Sum(line => line.closingDebitMinor),
                closingCreditMinor = lines.Sum(line => line.closingCreditMinor), lines,
            };
        });
    }

    /// <summary>A decision approves or sends back a draft waiting for approval; a transition moves
    /// it by name (submitted sends it for approval again).</summary>
    static Draft DraftOf(Guid id) => Cell.Need(Drafts.FirstOrDefault(draft => draft.DraftId == id), "posting_draft_unknown");

    static object Decide(Guid id, DraftEvent body, bool approving)
    {
        var draft = DraftOf(id);
        Cell.Check(draft.LifecycleState != "posted" && (!approving || draft.LifecycleState == "awaiting_approval"), "posting_state_conflict", 409);
        var eventId = Guid.NewGuid();
        draft.LifecycleState = body.EventType switch { "submitted" => "awaiting_approval", "rejected" => "draft", var other => other };
        (draft.ApprovalEventId, draft.ApprovalExpires) = body.EventType == "approved" ? (eventId, body.ExpiresAt) : ((Guid?)null, (DateTimeOffset?)null);
        draft.ConcurrencyVersion++;
        draft.LastEventAt = Cell.Now;
        return new { eventId };
    }

    sealed record NewEntity(Guid LegalEntityId, string EntityName);
    sealed record NewSeries(Guid SeriesId, Guid LegalEntityId, string DocumentClass, string Prefix, string Gstin, int FiscalYearStartYear);
    sealed record DraftEvent(string EventType, DateTimeOffset? ExpiresAt, string? Reason);
    sealed record PostDraft(long ExpectedVersion, Guid? ApprovalEventId, Guid? SeriesId);
}
