// Stand-in for the cell's purchases: orders, goods receipts (which take stock in through the
// inventory stand-in), supplier bills and payments (which post vouchers to the ledger stand-in),
// returns to the supplier (with a debit note drafted when the goods were billed), and the posting
// setup. Every read is computed from what was written.
using System.Text.Json.Serialization;

namespace Stubs;

public abstract record Supplied(Guid LegalEntityId, Guid SupplierId)
{
    public string SupplierCode => Masters.PartyOf(SupplierId)!.PartyCode;
    public string SupplierName => Masters.PartyOf(SupplierId)!.Name;
    public DateTimeOffset CreatedAt { get; } = Cell.Now;
    public string CreatedBySubject { get; } = Cell.Actor;
}

public sealed record OrderLine(int LineNo, Guid ItemId, decimal Quantity, string UqcCode, decimal ListRateMinor, int DiscountBp, int? TaxRateBp)
{
    public string ItemCode => Masters.ItemOf(ItemId)!.ItemCode;
    public string ItemName => Masters.ItemOf(ItemId)!.Name;
    public decimal ReceivedQuantity { get; set; }
    public string? HsnCode => Masters.ItemOf(ItemId)!.HsnSacCode;
    /// <summary>The agreed rate: the list rate less the line's discount.</summary>
    public decimal RateMinor => ListRateMinor * (10000 - DiscountBp) / 10000;
}

public sealed record PurchaseOrder(Guid OrderId, string Number, Guid LegalEntityId, Guid SupplierId, DateOnly OrderedOn, DateOnly? ExpectedOn,
    string? Notes, List<OrderLine> Lines, Guid? DeliverToWarehouseId, string? SupplierReference) : Supplied(LegalEntityId, SupplierId)
{
    public string State => Ended ?? (Lines.All(line => line.ReceivedQuantity >= line.Quantity) ? "received"
        : Lines.Any(line => line.ReceivedQuantity > 0) ? "partly_received" : "open");
    public string? CloseReason { get; set; }
    public long TotalMinor => Lines.Sum(line => Cell.Minor(line.Quantity * line.RateMinor));
    public long ReceivedMinor => Lines.Sum(line => Cell.Minor(line.ReceivedQuantity * line.RateMinor));
    public int LineCount => Lines.Count;
    public string? DeliverToWarehouseCode => DeliverToWarehouseId is { } id ? Masters.WarehouseOf(id)?.WarehouseCode : null;
    [JsonIgnore] public string? Ended { get; set; }
}

public sealed record ReceiptLine(int LineNo, int? OrderLineNo, Guid ItemId, decimal Quantity, string UqcCode, decimal RateMinor, long ChargeShareMinor,
    string? LotCode, List<string> Serials, Guid MovementId)
{
    public string ItemCode => Masters.ItemOf(ItemId)!.ItemCode;
    public string ItemName => Masters.ItemOf(ItemId)!.Name;
    public Guid? ReversalMovementId { get; set; }
    public Guid? BilledByBillId { get; set; }
    public decimal ReturnedQuantity { get; set; }
}

public sealed record GoodsReceipt(Guid ReceiptId, string Number, Guid LegalEntityId, Guid SupplierId, Guid? OrderId, Guid WarehouseId,
    string ChallanNumber, DateOnly ChallanDate, DateOnly ReceivedOn, long ChargesMinor, string? Notes, List<ReceiptLine> Lines, string? Transporter,
    string? VehicleNumber, string? EwayBillNumber) : Supplied(LegalEntityId, SupplierId)
{
    public string? OrderNumber => Purchases.Orders.FirstOrDefault(order => order.OrderId == OrderId)?.Number;
    public string WarehouseCode => Masters.WarehouseOf(WarehouseId)!.WarehouseCode;
    public string State { get; set; } = "posted";
    public DateTimeOffset? ReversedAt { get; set; }
    public string? ReversalReason { get; set; }
    public long ValueMinor => Lines.Sum(line => Cell.Minor(line.Quantity * line.RateMinor) + line.ChargeShareMinor);
    public int LineCount => Lines.Count;
    public bool Billed => Lines.Any(line => line.BilledByBillId is not null);
    public bool Returned => Lines.Any(line => line.ReturnedQuantity > 0);
}

public sealed record BillLine(int LineNo, Guid ReceiptId, string ReceiptNumber, int ReceiptLineNo, Guid ItemId, string ItemCode, string ItemName,
    decimal Quantity, string UqcCode, decimal RateMinor, int TaxRateBp, long TaxableMinor, long TaxMinor);

public sealed record SupplierBill(Guid BillId, string Number, Guid LegalEntityId, Guid SupplierId, string SupplierInvoiceNumber,
    DateOnly SupplierInvoiceDate, DateOnly BillDate, DateOnly DueOn, string TaxSplit, long TaxableMinor, long CgstMinor, long SgstMinor, long IgstMinor,
    long RoundOffMinor, long TotalMinor, Guid VoucherId, string Notes, List<BillLine> Lines) : Supplied(LegalEntityId, SupplierId)
{
    public long TaxMinor => CgstMinor + SgstMinor + IgstMinor;
    public long PaidMinor => TotalMinor - OutstandingMinor;
    public long OutstandingMinor => Ledger.Open(Ledger.Find(VoucherId)!);
    public string State { get; set; } = "posted";
    public DateTimeOffset? ReversedAt { get; set; }
    public string? ReversalReason { get; set; }
    public Guid? ReversalVoucherId { get; set; }
    public IEnumerable<object> Settlements => Ledger.Allocations.Where(allocation => allocation.To == VoucherId).Select(allocation => new
    {
        paymentId = Ledger.Find(allocation.From)!.Money!.DocumentId, voucherId = allocation.From, paidOn = allocation.On,
        amountMinor = allocation.AmountMinor, reference = Ledger.Find(allocation.From)!.Money!.Number ?? "",
    });
}

public sealed record SupplierPayment(Guid PaymentId, Guid LegalEntityId, Guid SupplierId, Guid VoucherId, long? FiscalNumber, string? SeriesPrefix,
    DateOnly PaidOn, Guid FromAccountId, long AmountMinor, string Reference, string Notes) : Supplied(LegalEntityId, SupplierId)
{
    public string FromAccountCode => Ledger.Accounts.First(account => account.AccountId == FromAccountId).AccountCode;
    public long AllocatedMinor => AmountMinor - Ledger.Open(Ledger.Find(VoucherId)!);
}

public sealed record ReturnLine(int LineNo, int ReceiptLineNo, Guid ItemId, string ItemCode, string ItemName, decimal Quantity, string UqcCode,
    decimal RateMinor, Guid MovementId);

public sealed record PurchaseReturn(Guid ReturnId, string Number, Guid LegalEntityId, Guid SupplierId, Guid ReceiptId, string ReceiptNumber,
    DateOnly ReturnedOn, string Reason, Guid? NoteDraftId, List<ReturnLine> Lines) : Supplied(LegalEntityId, SupplierId)
{
    public string NoteState => Ledger.Drafts.FirstOrDefault(draft => draft.DraftId == NoteDraftId)?.LifecycleState ?? "none";
    public long ValueMinor => Lines.Sum(line => Cell.Minor(line.Quantity * line.RateMinor));
}

public sealed record PurchaseSettings(Guid LegalEntityId, Guid PurchasesAccountId, Guid InputCgstAccountId, Guid InputSgstAccountId,
    Guid InputIgstAccountId, Guid PayablesAccountId, Guid? PaymentAccountId, int? DueDays, DateTimeOffset? UpdatedAt);

public static class Purchases
{
    public static readonly List<PurchaseOrder> Orders = [];
    public static readonly List<GoodsReceipt> Receipts = [];
    public static readonly List<SupplierBill> Bills = [];
    public static readonly List<SupplierPayment> Payments = [];
    public static readonly List<PurchaseReturn> Returns = [];
    static readonly List<PurchaseSettings> Settings = [];

    public static PurchaseSettings? SettingsOf(Guid entity) => Settings.LastOrDefault(settings => settings.LegalEntityId == entity);
    static PurchaseSettings Setup(Guid entity) => Cell.Need(SettingsOf(entity), "purchase_accounts_unset", 422);
    static void Supplier(Guid id) => Cell.Check(Masters.PartyOf(id)?.IsSupplier == true, "purchase_supplier_unknown");
    static bool Mine(Supplied document, Guid entity, Guid? supplier) => document.LegalEntityId == entity && (supplier is null || document.SupplierId == supplier);
    static T Known<T>(IEnumerable<T> documents, Func<T, bool> which) where T : class => Cell.Need(documents.FirstOrDefault(which), "purchase_reference_unknown");
    static void Lines<T>(List<T> lines, Func<T, decimal> quantity) => Cell.Check(lines.Count > 0 && lines.All(line => quantity(line) > 0), "purchase_value_invalid");

    public static void Map(WebApplication app)
    {
        var purchase = app.MapGroup("/api/v1/purchase");
        purchase.MapGet("/orders", (Guid legalEntityId, Guid? supplierId, string? state) =>
            Orders.Where(order => Mine(order, legalEntityId, supplierId) && (state is null || order.State == state)));
        purchase.MapGet("/orders/{id:guid}", (Guid id) => Known(Orders, order => order.OrderId == id));
        purchase.MapPost("/orders", (HttpRequest request, NewOrder body) =>
        {
            Supplier(body.SupplierId);
            Lines(body.Lines, line => line.RateMinor < 0 ? 0 : line.Quantity);
            Cell.Check(body.Lines.All(line => Masters.ItemOf(line.ItemId) is not null), "purchase_item_unknown");
            var order = new PurchaseOrder(Key(request), $"PO-{Orders.Count + 1:D4}", body.LegalEntityId, body.SupplierId, body.OrderedOn ?? Cell.Today,
                body.ExpectedOn, body.Notes, body.Lines.Select((line, index) => new OrderLine(index + 1, line.ItemId, line.Quantity,
                    line.UqcCode ?? Masters.ItemOf(line.ItemId)!.UqcCode, line.RateMinor, line.DiscountBp ?? 0, line.TaxRateBp)).ToList(),
                body.DeliverToWarehouseId, body.SupplierReference);
            Orders.Add(order);
            return new { order.OrderId, order.Number };
        });
        purchase.MapPost("/orders/{id:guid}/{action:regex(^(cancel|close)$)}", (Guid id, string action, Inventory.Reasoned body) =>
        {
            var order = Known(Orders, order => order.OrderId == id);
            Cell.Check(order.State is "open" or "partly_received", "purchase_order_closed", 409);
            Cell.Check(action == "close" || order.State == "open", "purchase_order_received", 409);
            (order.Ended, order.CloseReason) = (action == "close" ? "closed" : "cancelled", body.Reason);
            return new { order.State };
        });

        purchase.MapGet("/receipts", (Guid legalEntityId, Guid? supplierId, Guid? orderId, bool? unbilled) => Receipts.Where(receipt =>
            Mine(receipt, legalEntityId, supplierId) && (orderId is null || receipt.OrderId == orderId)
            && (unbilled != true || receipt.State == "posted" && receipt.Lines.Any(line => line.BilledByBillId is null))));
        purchase.MapGet("/receipts/{id:guid}", (Guid id) => Known(Receipts, receipt => receipt.ReceiptId == id));
        purchase.MapPost("/receipts", (HttpRequest request, NewReceipt body) => Receive(Key(request), body));
        purchase.MapPost("/receipts/{id:guid}/reverse", (Guid id, Inventory.Reasoned body) =>
        {
            var receipt = Known(Receipts, receipt => receipt.ReceiptId == id);
            Cell.Check(receipt.State == "posted", "purchase_already_reversed", 409);
            Cell.Check(!receipt.Billed, "purchase_receipt_billed", 409);
            Cell.Check(!receipt.Returned, "purchase_receipt_returned", 409);
            // Stock that already left cannot be taken back: a refused reversal leaves the receipt as it was.
            var reversals = receipt.Lines.Select(line => Inventory.Reverse(line.MovementId, body.Reason, "purchase_receipt")).ToList();
            foreach (var (line, reversal) in receipt.Lines.Zip(reversals)) line.ReversalMovementId = reversal.MovementId;
            foreach (var line in receipt.Lines.Where(line => line.OrderLineNo is not null))
                Orders.First(order => order.OrderId == receipt.OrderId).Lines[line.OrderLineNo!.Value - 1].ReceivedQuantity -= line.Quantity;
            (receipt.State, receipt.ReversedAt, receipt.ReversalReason) = ("reversed", Cell.Now, body.Reason);
            return new { receipt.State };
        });

        purchase.MapGet("/bills", (Guid legalEntityId, Guid? supplierId, bool? outstanding) =>
            Bills.Where(bill => Mine(bill, legalEntityId, supplierId) && (outstanding != true || bill.OutstandingMinor > 0)));
        purchase.MapGet("/bills/{id:guid}", (Guid id) => Known(Bills, bill => bill.BillId == id));
        purchase.MapPost("/bills/preview", (NewBill body) => Compute(body));
        purchase.MapPost("/bills", (HttpRequest request, NewBill body) => RecordBill(Key(request), body));
        purchase.MapPost("/bills/{id:guid}/reverse", (Guid id, Inventory.Reasoned body) =>
        {
            var bill = Known(Bills, bill => bill.BillId == id);
            Cell.Check(bill.State == "posted", "purchase_already_reversed", 409);
            Cell.Check(bill.PaidMinor == 0, "purchase_bill_paid", 409);
            bill.ReversalVoucherId = Ledger.Reverse(Ledger.Find(bill.VoucherId)!, Cell.Today).VoucherId;
            (bill.State, bill.ReversedAt, bill.ReversalReason) = ("reversed", Cell.Now, body.Reason);
            foreach (var line in Receipts.SelectMany(receipt => receipt.Lines).Where(line => line.BilledByBillId == id)) line.BilledByBillId = null;
            return new { bill.State };
        });

        purchase.MapGet("/payments", (Guid legalEntityId, Guid? supplierId) => Payments.Where(payment => Mine(payment, legalEntityId, supplierId)));
        purchase.MapPost("/payments", (HttpRequest request, NewPayment body) =>
        {
            var settings = Setup(body.LegalEntityId);
            Supplier(body.SupplierId);
            Cell.Check(body.AmountMinor > 0 && body.Allocations.All(allocation => allocation.AmountMinor > 0)
                && body.Allocations.Sum(allocation => allocation.AmountMinor) <= body.AmountMinor, "purchase_value_invalid");
            var from = Cell.Need(body.FromAccountId ?? settings.PaymentAccountId, "purchase_accounts_unset", 422);
            var bills = body.Allocations.Select(allocation => Known(Bills, bill => bill.BillId == allocation.BillId)).ToList();
            Cell.Check(bills.All(bill => bill.SupplierId == body.SupplierId && bill.State == "posted"), "purchase_line_mismatch");
            Cell.Check(bills.Zip(body.Allocations).All(pair => pair.First.OutstandingMinor >= pair.Second.AmountMinor), "posting_allocation_exceeds_outstanding");
            var paymentId = Key(request);
            var paidOn = body.PaidOn ?? Cell.Today;
            var series = Ledger.SeriesFor(body.LegalEntityId, "payment", paidOn);
            var voucher = Ledger.Post(body.LegalEntityId, "payment", paidOn,
                [new(settings.PayablesAccountId, true, body.AmountMinor), new(from, false, body.AmountMinor)],
                new Money(body.SupplierId, "payable", false, body.AmountMinor, null, body.Reference, paymentId), series);
            foreach (var (bill, allocation) in bills.Zip(body.Allocations))
                Ledger.Allocations.Add(new(Guid.NewGuid(), voucher.VoucherId, bill.VoucherId, allocation.AmountMinor, paidOn));
            Payments.Add(new SupplierPayment(paymentId, body.LegalEntityId, body.SupplierId, voucher.VoucherId, voucher.FiscalNumber, series?.Prefix,
                paidOn, from, body.AmountMinor, body.Reference ?? "", body.Notes ?? ""));
            return new { paymentId, voucher.VoucherId, voucher.FiscalNumber };
        });

        purchase.MapGet("/returns", (Guid legalEntityId, Guid? supplierId) => Returns.Where(item => Mine(item, legalEntityId, supplierId)));
        purchase.MapPost("/returns", (HttpRequest request, NewReturn body) => ReturnGoods(Key(request), body));

        purchase.MapGet("/suppliers", (Guid legalEntityId) => Masters.Parties.Where(party => party.IsSupplier).Select(party =>
        {
            var owing = Ledger.Owing(legalEntityId, "payable", party.PartyId).ToList();
            return new
            {
                supplierId = party.PartyId, supplierCode = party.PartyCode, supplierName = party.Name,
                openOrders = Orders.Count(order => Mine(order, legalEntityId, party.PartyId) && order.State is "open" or "partly_received"),
                unbilledReceipts = Receipts.Count(receipt => Mine(receipt, legalEntityId, party.PartyId) && receipt.State == "posted" && !receipt.Billed),
                outstandingMinor = owing.Where(voucher => voucher.Money!.Document).Sum(Ledger.Open),
                overdueMinor = owing.Where(voucher => voucher.Money!.Document && voucher.Money.DueOn < Cell.Today).Sum(Ledger.Open),
                unallocatedPaymentsMinor = owing.Where(voucher => !voucher.Money!.Document).Sum(Ledger.Open),
            };
        }));
        purchase.MapGet("/summary", (Guid legalEntityId) =>
        {
            var open = Orders.Where(order => order.LegalEntityId == legalEntityId && order.State is "open" or "partly_received").ToList();
            var unbilled = Receipts.Where(receipt => receipt.LegalEntityId == legalEntityId && receipt.State == "posted" && !receipt.Billed).ToList();
            var bills = Bills.Where(bill => bill.LegalEntityId == legalEntityId && bill.State == "posted" && bill.OutstandingMinor > 0).ToList();
            var month = new DateOnly(Cell.Today.Year, Cell.Today.Month, 1);
            return new
            {
                legalEntityId, openOrders = open.Count, openOrdersMinor = open.Sum(order => order.TotalMinor - order.ReceivedMinor),
                ordersPastDue = open.Count(order => order.ExpectedOn < Cell.Today), unbilledReceipts = unbilled.Count,
                unbilledReceiptsMinor = unbilled.Sum(receipt => receipt.ValueMinor), unpaidBills = bills.Count, unpaidMinor = bills.Sum(bill => bill.OutstandingMinor),
                dueWithinWeekMinor = bills.Where(bill => bill.DueOn >= Cell.Today && bill.DueOn <= Cell.Today.AddDays(7)).Sum(bill => bill.OutstandingMinor),
                overdueMinor = bills.Where(bill => bill.DueOn < Cell.Today).Sum(bill => bill.OutstandingMinor),
                paidThisMonthMinor = Payments.Where(payment => payment.LegalEntityId == legalEntityId && payment.PaidOn >= month).Sum(payment => payment.AmountMinor),
            };
        });
        purchase.MapGet("/settings", (Guid legalEntityId) => Cell.Need(SettingsOf(legalEntityId), "purchase_accounts_unset"));
        purchase.MapPut("/settings", (PurchaseSettings body) =>
        {
            Cell.Check(Owned(body.LegalEntityId, body.PurchasesAccountId, body.InputCgstAccountId, body.InputSgstAccountId, body.InputIgstAccountId,
                body.PayablesAccountId, body.PaymentAccountId ?? body.PayablesAccountId), "purchase_reference_unknown");
            Settings.Add(body with { DueDays = body.DueDays ?? 30, UpdatedAt = Cell.Now });
            return Settings[^1];
        });
        purchase.MapGet("/accounting-references", (Guid legalEntityId) => new { accounts = Accounts(legalEntityId) });
    }

    /// <summary>Whether every account named is one of the entity's.</summary>
    public static bool Owned(Guid entity, params Guid[] accounts) =>
        accounts.All(id => Ledger.Accounts.Any(account => account.AccountId == id && account.LegalEntityId == entity));

    public static IEnumerable<object> Accounts(Guid entity) => Ledger.Accounts.Where(account => account.LegalEntityId == entity)
        .Select(account => new { account.AccountId, account.AccountCode, account.AccountName });

    /// <summary>The write's own id, which the program sends as its idempotency key.</summary>
    public static Guid Key(HttpRequest request) => Guid.TryParse(request.Headers["Idempotency-Key"], out var key) ? key : Guid.NewGuid();

    static object Receive(Guid receiptId, NewReceipt body)
    {
        Supplier(body.SupplierId);
        Cell.Check(Masters.WarehouseOf(body.WarehouseId) is not null, "purchase_reference_unknown");
        var order = body.OrderId is { } orderId ? Known(Orders, order => order.OrderId == orderId && order.SupplierId == body.SupplierId) : null;
        Cell.Check(order?.Ended is null, "purchase_order_closed", 409);
        Cell.Check(!Receipts.Any(receipt => receipt.SupplierId == body.SupplierId && receipt.ChallanNumber == body.ChallanNumber && receipt.State == "posted"),
            "purchase_duplicate_challan", 409);
        Lines(body.Lines, line => line.Quantity);
        foreach (var line in body.Lines.Where(line => line.OrderLineNo is not null))
        {
            var ordered = order?.Lines.ElementAtOrDefault(line.OrderLineNo!.Value - 1);
            Cell.Check(ordered?.ItemId == line.ItemId, "purchase_line_mismatch");
            Cell.Check(ordered!.ReceivedQuantity + body.Lines.Where(other => other.OrderLineNo == line.OrderLineNo).Sum(other => other.Quantity) <= ordered.Quantity,
                "purchase_over_receipt");
        }
        Cell.Check(body.Lines.All(line => Masters.ItemOf(line.ItemId) is not null), "purchase_item_unknown");
        var number = $"GRN-{Receipts.Count + 1:D4}";
        var date = body.ReceivedOn ?? Cell.Today;
        var rates = body.Lines.Select(line => line.RateMinor ?? (line.OrderLineNo is { } no ? order!.Lines[no - 1].RateMinor : 0)).ToList();
        var value = body.Lines.Zip(rates).Sum(pair => pair.First.Quantity * pair.Second);
        var lines = body.Lines.Select((line, index) =>
        {
            // Charges are shared over the lines by value and go into the cost of what came in.
            var share = value == 0 ? 0 : Cell.Minor((body.ChargesMinor ?? 0) * line.Quantity * rates[index] / value);
            var movement = Inventory.Post(new Inventory.NewMovement(Guid.NewGuid(), "receipt", body.WarehouseId, line.ItemId, line.Quantity,
                line.UqcCode, rates[index] + share / line.Quantity, line.LotCode, line.Serials, BusinessDate: date, SourceKind: "purchase_receipt",
                SourceReference: number));
            return new ReceiptLine(index + 1, line.OrderLineNo, line.ItemId, line.Quantity, movement.EnteredUqc, rates[index], share, line.LotCode,
                movement.Serials, movement.MovementId);
        }).ToList();
        foreach (var line in lines.Where(line => line.OrderLineNo is not null)) order!.Lines[line.OrderLineNo!.Value - 1].ReceivedQuantity += line.Quantity;
        Receipts.Add(new GoodsReceipt(receiptId, number, body.LegalEntityId, body.SupplierId, body.OrderId, body.WarehouseId, body.ChallanNumber,
            body.ChallanDate, date, body.ChargesMinor ?? 0, body.Notes, lines, body.Transporter, body.VehicleNumber, body.EwayBillNumber));
        return new { receiptId, number };
    }

    /// <summary>What a bill comes to, in the shape its preview answers.</summary>
    sealed record Figures(List<BillLine> Lines, long TaxableMinor, long CgstMinor, long SgstMinor, long IgstMinor, long RoundOffMinor, long TotalMinor);

    /// <summary>Works a bill out from the receipt lines it bills, or refuses it.</summary>
    static Figures Compute(NewBill body)
    {
        Setup(body.LegalEntityId);
        Supplier(body.SupplierId);
        Cell.Check(body.Lines.Count > 0, "purchase_value_invalid");
        Cell.Check(body.Lines.DistinctBy(line => (line.ReceiptId, line.LineNo)).Count() == body.Lines.Count, "purchase_line_mismatch");
        var taxes = new List<(long Cgst, long Sgst, long Igst)>();
        var lines = body.Lines.Select((line, index) =>
        {
            var receipt = Known(Receipts, receipt => receipt.ReceiptId == line.ReceiptId);
            var received = Known(receipt.Lines, received => received.LineNo == line.LineNo);
            Cell.Check(receipt.SupplierId == body.SupplierId && receipt.State == "posted", "purchase_line_mismatch");
            Cell.Check(received.BilledByBillId is null, "purchase_already_billed", 409);
            var quantity = received.Quantity - received.ReturnedQuantity;
            var rate = line.RateMinor ?? received.RateMinor;
            var taxable = Cell.Minor(quantity * rate);
            taxes.Add(Cell.Gst(taxable, line.TaxRateBp, body.TaxSplit));
            return new BillLine(index + 1, receipt.ReceiptId, receipt.Number, received.LineNo, received.ItemId, received.ItemCode, received.ItemName,
                quantity, received.UqcCode, rate, line.TaxRateBp, taxable, taxes[^1].Cgst + taxes[^1].Sgst + taxes[^1].Igst);
        }).ToList();
        long taxableSum = lines.Sum(line => line.TaxableMinor), cgst = taxes.Sum(tax => tax.Cgst), sgst = taxes.Sum(tax => tax.Sgst), igst = taxes.Sum(tax => tax.Igst);
        var computed = taxableSum + cgst + sgst + igst;
        // The supplier's own total is taken when it is within a rupee; the difference is round-off.
        var roundOff = body.TotalMinor is { } total ? total - computed : 0;
        Cell.Check(Math.Abs(roundOff) <= 100, "purchase_total_mismatch");
        return new Figures(lines, taxableSum, cgst, sgst, igst, roundOff, computed + roundOff);
    }

    static object RecordBill(Guid billId, NewBill body)
    {
        var figures = Compute(body);
        Cell.Check(!Bills.Any(bill => bill.SupplierId == body.SupplierId && bill.State == "posted"
            && string.Equals(bill.SupplierInvoiceNumber, body.SupplierInvoiceNumber, StringComparison.OrdinalIgnoreCase)), "purchase_duplicate_bill", 409);
        var settings = Setup(body.LegalEntityId);
        var billDate = body.BillDate ?? Cell.Today;
        var dueOn = body.DueOn ?? billDate.AddDays(Masters.PartyOf(body.SupplierId)!.CurrentSupplierTerms?.CreditDays ?? settings.DueDays ?? 30);
        var number = $"PB-{Bills.Count + 1:D4}";
        var voucher = Ledger.Post(body.LegalEntityId, "bill", billDate,
        [
            new(settings.PurchasesAccountId, true, figures.TaxableMinor), new(settings.InputCgstAccountId, true, figures.CgstMinor),
            new(settings.InputSgstAccountId, true, figures.SgstMinor), new(settings.InputIgstAccountId, true, figures.IgstMinor),
            new(Ledger.RoundOff(body.LegalEntityId), true, figures.RoundOffMinor), new(settings.PayablesAccountId, false, figures.TotalMinor),
        ], new Money(body.SupplierId, "payable", true, figures.TotalMinor, dueOn, number, billId));
        foreach (var line in figures.Lines)
            Receipts.First(receipt => receipt.ReceiptId == line.ReceiptId).Lines[line.ReceiptLineNo - 1].BilledByBillId = billId;
        Bills.Add(new SupplierBill(billId, number, body.LegalEntityId, body.SupplierId, body.SupplierInvoiceNumber ?? "", body.SupplierInvoiceDate,
            billDate, dueOn, body.TaxSplit, figures.TaxableMinor, figures.CgstMinor, figures.SgstMinor, figures.IgstMinor, figures.RoundOffMinor,
            figures.TotalMinor, voucher.VoucherId, body.Notes ?? "", figures.Lines));
        return new { billId, number, voucher.VoucherId };
    }

    static object ReturnGoods(Guid returnId, NewReturn body)
    {
        var receipt = Known(Receipts, receipt => receipt.ReceiptId == body.ReceiptId);
        Cell.Check(receipt.State == "posted", "purchase_already_reversed", 409);
        Lines(body.Lines, line => line.Quantity);
        Cell.Check(body.Lines.All(line => receipt.Lines.ElementAtOrDefault(line.LineNo - 1) is { } received
            && received.ReturnedQuantity + body.Lines.Where(other => other.LineNo == line.LineNo).Sum(other => other.Quantity) <= received.Quantity),
            "purchase_return_exceeds_receipt");
        var number = $"PR-{Returns.Count + 1:D4}";
        var date = body.ReturnedOn ?? Cell.Today;
        var lines = body.Lines.Select((line, index) =>
        {
            var received = receipt.Lines[line.LineNo - 1];
            var movement = Inventory.Post(new Inventory.NewMovement(Guid.NewGuid(), "return", receipt.WarehouseId, received.ItemId, line.Quantity,
                received.UqcCode, null, received.LotCode, line.Serials, line.Status, BusinessDate: date, SourceKind: "purchase_return",
                SourceReference: number, Reason: body.Reason));
            return new ReturnLine(index + 1, received.LineNo, received.ItemId, received.ItemCode, received.ItemName, line.Quantity, received.UqcCode,
                received.RateMinor, movement.MovementId);
        }).ToList();
        foreach (var line in body.Lines) receipt.Lines[line.LineNo - 1].ReturnedQuantity += line.Quantity;
        // Goods already billed are owed back by the supplier: a debit note is drafted for approval.
        Draft? note = null;
        var billed = lines.Select(line => (line, bill: Bills.FirstOrDefault(bill => bill.BillId == receipt.Lines[line.ReceiptLineNo - 1].BilledByBillId)))
            .Where(pair => pair.bill is { State: "posted" }).ToList();
        if (billed.Count > 0 && SettingsOf(receipt.LegalEntityId) is { } settings)
        {
            var taxable = billed.Sum(pair => Cell.Minor(pair.line.Quantity * pair.line.RateMinor));
            var taxes = billed.Select(pair => Cell.Gst(Cell.Minor(pair.line.Quantity * pair.line.RateMinor),
                pair.bill!.Lines.First(line => line.ReceiptId == receipt.ReceiptId && line.ReceiptLineNo == pair.line.ReceiptLineNo).TaxRateBp, pair.bill.TaxSplit)).ToList();
            long cgst = taxes.Sum(tax => tax.Cgst), sgst = taxes.Sum(tax => tax.Sgst), igst = taxes.Sum(tax => tax.Igst);
            note = Ledger.Prepare(receipt.LegalEntityId, "debit_note", date,
            [
                new(settings.PayablesAccountId, true, taxable + cgst + sgst + igst), new(settings.PurchasesAccountId, false, taxable),
                new(settings.InputCgstAccountId, false, cgst), new(settings.InputSgstAccountId, false, sgst), new(settings.InputIgstAccountId, false, igst),
            ], new Money(receipt.SupplierId, "payable", false, taxable + cgst + sgst + igst, null, number, returnId), Ledger.Settling(billed[0].bill!.VoucherId));
        }
        Returns.Add(new PurchaseReturn(returnId, number, receipt.LegalEntityId, receipt.SupplierId, receipt.ReceiptId, receipt.Number, date,
            body.Reason ?? "", note?.DraftId, lines));
        return new { returnId, number, noteDraftId = note?.DraftId };
    }

    sealed record NewOrderLine(Guid ItemId, decimal Quantity, string? UqcCode, decimal RateMinor, int? DiscountBp, int? TaxRateBp);
    sealed record NewOrder(Guid LegalEntityId, Guid SupplierId, DateOnly? OrderedOn, DateOnly? ExpectedOn, string? Notes, Guid? DeliverToWarehouseId,
        string? SupplierReference, List<NewOrderLine> Lines);
    sealed record NewReceiptLine(int? OrderLineNo, Guid ItemId, decimal Quantity, string? UqcCode, decimal? RateMinor, string? LotCode, List<string>? Serials);
    sealed record NewReceipt(Guid LegalEntityId, Guid SupplierId, Guid? OrderId, Guid WarehouseId, string ChallanNumber, DateOnly ChallanDate,
        DateOnly? ReceivedOn, long? ChargesMinor, string? Notes, string? Transporter, string? VehicleNumber, string? EwayBillNumber, List<NewReceiptLine> Lines);
    sealed record NewBillLine(Guid ReceiptId, int LineNo, decimal? RateMinor, int TaxRateBp);
    sealed record NewBill(Guid LegalEntityId, Guid SupplierId, string? SupplierInvoiceNumber, DateOnly SupplierInvoiceDate, DateOnly? BillDate,
        DateOnly? DueOn, string TaxSplit, long? TotalMinor, string? Notes, List<NewBillLine> Lines);
    sealed record NewAllocation(Guid BillId, long AmountMinor);
    sealed record NewPayment(Guid LegalEntityId, Guid SupplierId, DateOnly? PaidOn, Guid? FromAccountId, long AmountMinor, string? Reference,
        string? Notes, List<NewAllocation> Allocations);
    sealed record NewReturnLine(int LineNo, decimal Quantity, string? Status, List<string>? Serials);
    sealed record NewReturn(Guid ReceiptId, DateOnly? ReturnedOn, string? Reason, List<NewReturnLine> Lines);
}
