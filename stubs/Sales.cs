// Stand-in for the cell's sales: quotations and orders, invoices (numbered from the ledger's invoice
// series, sending stock out through the inventory stand-in and posting a voucher), payments
// received, returns from customers (with a credit note drafted), and the posting and letterhead
// settings. Every read is computed from what was written.
using System.Text.Json.Serialization;

namespace Stubs;

public abstract record Sold(Guid LegalEntityId, Guid CustomerId)
{
    public string CustomerCode => Masters.PartyOf(CustomerId)!.PartyCode;
    public string CustomerName => Masters.PartyOf(CustomerId)!.Name;
    public DateTimeOffset CreatedAt { get; } = Cell.Now;
    public string CreatedBySubject { get; } = Cell.Actor;
}

public sealed record SalesOrderLine(int LineNo, Guid ItemId, decimal Quantity, string UqcCode, decimal RateMinor, int TaxRateBp)
{
    public string ItemCode => Masters.ItemOf(ItemId)!.ItemCode;
    public string ItemName => Masters.ItemOf(ItemId)!.Name;
    public decimal InvoicedQuantity { get; set; }
}

public sealed record SalesOrder(Guid OrderId, string Number, Guid LegalEntityId, Guid CustomerId, DateOnly OrderedOn, DateOnly? ExpectedOn,
    string? Notes, List<SalesOrderLine> Lines) : Sold(LegalEntityId, CustomerId)
{
    public string State => Ended ?? (!Confirmed ? "quoted" : Lines.All(line => line.InvoicedQuantity >= line.Quantity) ? "invoiced"
        : Lines.Any(line => line.InvoicedQuantity > 0) ? "partly_invoiced" : "open");
    public string? CloseReason { get; set; }
    public long TotalMinor => Lines.Sum(line => Cell.Minor(line.Quantity * line.RateMinor));
    public long InvoicedMinor => Lines.Sum(line => Cell.Minor(line.InvoicedQuantity * line.RateMinor));
    public int LineCount => Lines.Count;
    [JsonIgnore] public bool Confirmed { get; set; }
    [JsonIgnore] public string? Ended { get; set; }
}

public sealed record InvoiceLine(int LineNo, int? OrderLineNo, Guid ItemId, string ItemCode, string ItemName, string HsnSacCode, decimal Quantity,
    string UqcCode, decimal RateMinor, long TaxableMinor, int TaxRateBp, long CgstMinor, long SgstMinor, long IgstMinor, string? ZeroRateReason,
    string? LotCode, List<string> Serials, Guid MovementId)
{
    public decimal ReturnedQuantity { get; set; }
}

public sealed record NonStockLine(int LineNo, string Description, string? HsnSacCode, decimal Quantity, string? UqcCode, decimal RateMinor,
    long TaxableMinor, int TaxRateBp, long CgstMinor, long SgstMinor, long IgstMinor, string? ZeroRateReason);

public sealed record SalesInvoice(Guid InvoiceId, string Number, Guid LegalEntityId, string SellerGstin, Guid CustomerId, string? CustomerGstin,
    Guid? OrderId, Guid WarehouseId, string SiteStateCode, string PlaceOfSupply, string TaxSplit, DateOnly InvoiceDate, DateOnly DueOn, long TaxableMinor,
    long CgstMinor, long SgstMinor, long IgstMinor, long RoundOffMinor, long TotalMinor, Guid VoucherId, string Notes, List<InvoiceLine> Lines,
    List<NonStockLine> NonStockLines) : Sold(LegalEntityId, CustomerId)
{
    public string? OrderNumber => Sales.Orders.FirstOrDefault(order => order.OrderId == OrderId)?.Number;
    public string WarehouseCode => Masters.WarehouseOf(WarehouseId)!.WarehouseCode;
    public string BillToStateCode => PlaceOfSupply;
    public string ShipToStateCode => PlaceOfSupply;
    public long TaxMinor => CgstMinor + SgstMinor + IgstMinor;
    public long SettledMinor => TotalMinor - OutstandingMinor;
    public long OutstandingMinor => Ledger.Open(Ledger.Find(VoucherId)!);
    public string State => "posted";
    public string DispatchState => "dispatched";
    public bool Returned => Lines.Any(line => line.ReturnedQuantity > 0);
    public IEnumerable<object> Settlements => Ledger.Allocations.Where(allocation => allocation.To == VoucherId).Select(allocation => new
    {
        voucherId = allocation.From, voucherType = Ledger.Find(allocation.From)!.VoucherType, on = allocation.On, amountMinor = allocation.AmountMinor,
        reference = Ledger.Find(allocation.From)!.Money?.Number ?? "",
    });
}

public sealed record CustomerReceipt(Guid ReceiptId, Guid LegalEntityId, Guid CustomerId, Guid VoucherId, long? FiscalNumber, string? SeriesPrefix,
    DateOnly ReceivedOn, Guid IntoAccountId, long AmountMinor, string Mode, string? Reference, string? Notes) : Sold(LegalEntityId, CustomerId)
{
    public string IntoAccountCode => Ledger.Accounts.First(account => account.AccountId == IntoAccountId).AccountCode;
    public long AllocatedMinor => AmountMinor - Ledger.Open(Ledger.Find(VoucherId)!);
}

public sealed record SalesReturnLine(int LineNo, int InvoiceLineNo, Guid ItemId, string ItemCode, string ItemName, decimal Quantity, string UqcCode,
    string Status, long TaxableMinor, long TaxMinor, Guid MovementId);

public sealed record SalesReturn(Guid ReturnId, string Number, Guid LegalEntityId, Guid CustomerId, Guid InvoiceId, string InvoiceNumber,
    DateOnly ReturnedOn, string Reason, Guid? NoteDraftId, List<SalesReturnLine> Lines) : Sold(LegalEntityId, CustomerId)
{
    public string NoteState => Ledger.Drafts.FirstOrDefault(draft => draft.DraftId == NoteDraftId)?.LifecycleState ?? "none";
    public long ValueMinor => Lines.Sum(line => line.TaxableMinor + line.TaxMinor);
}

public sealed record SalesSettings(Guid LegalEntityId, Guid SalesAccountId, Guid OutputCgstAccountId, Guid OutputSgstAccountId,
    Guid OutputIgstAccountId, Guid ReceivablesAccountId, Guid? ReceiptAccountId, int? CreditDays, string InvoiceSeriesPrefix,
    string ReceiptSeriesPrefix, string CreditNoteSeriesPrefix, bool RoundToRupee, string EInvoicing, DateTimeOffset? UpdatedAt);

public sealed record PrintSettings(Guid LegalEntityId, string? Phone, string? Email, string? BankAccountName, string? BankName,
    string? BankAccountNumber, string? BankIfsc, string? BankBranch, string? UpiId, string? InvoiceTerms, string? PurchaseTerms, Guid? LogoFileId,
    DateTimeOffset? UpdatedAt);

public static class Sales
{
    public static readonly List<SalesOrder> Orders = [];
    public static readonly List<SalesInvoice> Invoices = [];
    public static readonly List<CustomerReceipt> Receipts = [];
    public static readonly List<SalesReturn> Returns = [];
    static readonly List<SalesSettings> Settings = [];
    static readonly List<PrintSettings> Prints = [];

    public static SalesSettings? SettingsOf(Guid entity) => Settings.LastOrDefault(settings => settings.LegalEntityId == entity);
    static SalesSettings Setup(Guid entity) => Cell.Need(SettingsOf(entity), "sales_settings_unset", 422);
    static Party Customer(Guid id) => Masters.PartyOf(id) is { IsCustomer: true } party ? party : throw new Refusal(422, "sales_customer_unknown");
    static bool Mine(Sold document, Guid entity, Guid? customer) => document.LegalEntityId == entity && (customer is null || document.CustomerId == customer);
    static T Known<T>(IEnumerable<T> documents, Func<T, bool> which) where T : class => Cell.Need(documents.FirstOrDefault(which), "sales_reference_unknown");
    static IEnumerable<Voucher> Owing(Guid entity, Guid? customer, bool documents) =>
        Ledger.Owing(entity, "receivable", customer).Where(voucher => voucher.Money!.Document == documents);

    public static void Map(WebApplication app)
    {
        var sales = app.MapGroup("/api/v1/sales");
        sales.MapGet("/orders", (Guid legalEntityId, Guid? customerId, string? state) =>
            Orders.Where(order => Mine(order, legalEntityId, customerId) && (state is null || order.State == state)));
        sales.MapGet("/orders/{id:guid}", (Guid id) => Known(Orders, order => order.OrderId == id));
        sales.MapPost("/orders", (HttpRequest request, NewOrder body) =>
        {
            Customer(body.CustomerId);
            Cell.Check(body.Lines.Count > 0 && body.Lines.All(line => line.Quantity > 0 && line.RateMinor >= 0), "sales_value_invalid");
            Cell.Check(body.Lines.All(line => Masters.ItemOf(line.ItemId) is not null), "sales_item_unknown");
            var order = new SalesOrder(Purchases.Key(request), $"SO-{Orders.Count + 1:D4}", body.LegalEntityId, body.CustomerId,
                body.OrderDate ?? Cell.Today, body.RequestedShipDate, body.Notes, body.Lines.Select((line, index) => new SalesOrderLine(index + 1,
                    line.ItemId, line.Quantity, line.UqcCode ?? Masters.ItemOf(line.ItemId)!.UqcCode, line.RateMinor, line.TaxRateBp)).ToList())
            { Confirmed = body.Confirmed };
            Orders.Add(order);
            return new { order.OrderId, order.Number };
        });
        // A quotation is confirmed into an order; an order still to invoice is closed, or cancelled before anything is invoiced.
        sales.MapPost("/orders/{id:guid}/{action:regex(^(confirm|cancel|close)$)}", (Guid id, string action, Inventory.Reasoned? body) =>
        {
            var order = Known(Orders, order => order.OrderId == id);
            Cell.Check(action switch { "confirm" => order.State == "quoted", "cancel" => order.State is "quoted" or "open", _ => order.State is "open" or "partly_invoiced" },
                "sales_order_closed", 409);
            if (action == "confirm") order.Confirmed = true;
            else (order.Ended, order.CloseReason) = (action == "close" ? "closed" : "cancelled", body?.Reason);
            return new { order.State };
        });

        sales.MapGet("/invoices", (Guid legalEntityId, Guid? customerId, bool? outstanding) =>
            Invoices.Where(invoice => Mine(invoice, legalEntityId, customerId) && (outstanding != true || invoice.OutstandingMinor > 0)));
        sales.MapGet("/invoices/{id:guid}", (Guid id) => Known(Invoices, invoice => invoice.InvoiceId == id));
        sales.MapPost("/invoices/preview", (NewInvoice body) => Quote(body));
        sales.MapPost("/invoices", (HttpRequest request, NewInvoice body) => Invoice(Purchases.Key(request), body));

        sales.MapGet("/receipts", (Guid legalEntityId, Guid? customerId) => Receipts.Where(receipt => Mine(receipt, legalEntityId, customerId)));
        sales.MapPost("/receipts", (HttpRequest request, NewReceipt body) =>
        {
            var settings = Setup(body.LegalEntityId);
            Customer(body.CustomerId);
            Cell.Check(body.AmountMinor > 0 && body.Allocations.All(allocation => allocation.AmountMinor > 0)
                && body.Allocations.Sum(allocation => allocation.AmountMinor) <= body.AmountMinor, "sales_value_invalid");
            var into = Cell.Need(body.IntoAccountId ?? settings.ReceiptAccountId, "sales_settings_unset", 422);
            var invoices = body.Allocations.Select(allocation => Known(Invoices, invoice => invoice.InvoiceId == allocation.InvoiceId)).ToList();
            Cell.Check(invoices.All(invoice => invoice.CustomerId == body.CustomerId), "sales_line_mismatch");
            Cell.Check(invoices.Zip(body.Allocations).All(pair => pair.First.OutstandingMinor >= pair.Second.AmountMinor), "posting_allocation_exceeds_outstanding");
            var receiptId = Purchases.Key(request);
            var date = body.ReceiptDate ?? Cell.Today;
            var series = Ledger.SeriesFor(body.LegalEntityId, "receipt", date);
            var voucher = Ledger.Post(body.LegalEntityId, "receipt", date,
                [new(into, true, body.AmountMinor), new(settings.ReceivablesAccountId, false, body.AmountMinor)],
                new Money(body.CustomerId, "receivable", false, body.AmountMinor, null, body.InstrumentNumber ?? body.Mode, receiptId), series);
            foreach (var (invoice, allocation) in invoices.Zip(body.Allocations))
                Ledger.Allocations.Add(new(Guid.NewGuid(), voucher.VoucherId, invoice.VoucherId, allocation.AmountMinor, date));
            Receipts.Add(new CustomerReceipt(receiptId, body.LegalEntityId, body.CustomerId, voucher.VoucherId, voucher.FiscalNumber, series?.Prefix, date,
                into, body.AmountMinor, body.Mode, body.InstrumentNumber, body.Narration));
            return new { receiptId, voucher.VoucherId, voucher.FiscalNumber };
        });

        sales.MapGet("/returns", (Guid legalEntityId, Guid? customerId) => Returns.Where(item => Mine(item, legalEntityId, customerId)));
        sales.MapPost("/returns", (HttpRequest request, NewReturn body) => Return(Purchases.Key(request), body));

        sales.MapGet("/customers", (Guid legalEntityId) => Masters.Parties.Where(party => party.IsCustomer).Select(party => new
        {
            customerId = party.PartyId, customerCode = party.PartyCode, customerName = party.Name,
            openOrders = Orders.Count(order => Mine(order, legalEntityId, party.PartyId) && order.State is "open" or "partly_invoiced"),
            outstandingMinor = Owing(legalEntityId, party.PartyId, true).Sum(Ledger.Open),
            overdueMinor = Owing(legalEntityId, party.PartyId, true).Where(voucher => voucher.Money!.DueOn < Cell.Today).Sum(Ledger.Open),
            onAccountMinor = Owing(legalEntityId, party.PartyId, false).Sum(Ledger.Open),
        }));
        sales.MapGet("/summary", (Guid legalEntityId) =>
        {
            var month = new DateOnly(Cell.Today.Year, Cell.Today.Month, 1);
            var open = Orders.Where(order => order.LegalEntityId == legalEntityId && order.State is "open" or "partly_invoiced").ToList();
            var unpaid = Owing(legalEntityId, null, true).Where(voucher => Ledger.Open(voucher) > 0).ToList();
            return new
            {
                legalEntityId, quotations = Orders.Count(order => order.LegalEntityId == legalEntityId && order.State == "quoted"),
                openOrders = open.Count, openOrdersMinor = open.Sum(order => order.TotalMinor - order.InvoicedMinor),
                invoicedThisMonthMinor = Invoices.Where(invoice => invoice.LegalEntityId == legalEntityId && invoice.InvoiceDate >= month).Sum(invoice => invoice.TotalMinor),
                unpaidInvoices = unpaid.Count, owedMinor = unpaid.Sum(Ledger.Open),
                dueWithinWeekMinor = unpaid.Where(voucher => voucher.Money!.DueOn >= Cell.Today && voucher.Money.DueOn <= Cell.Today.AddDays(7)).Sum(Ledger.Open),
                overdueMinor = unpaid.Where(voucher => voucher.Money!.DueOn < Cell.Today).Sum(Ledger.Open),
                receivedThisMonthMinor = Receipts.Where(receipt => receipt.LegalEntityId == legalEntityId && receipt.ReceivedOn >= month).Sum(receipt => receipt.AmountMinor),
            };
        });
        sales.MapGet("/settings", (Guid legalEntityId) => Cell.Need(SettingsOf(legalEntityId), "sales_settings_unset"));
        sales.MapPut("/settings", (SalesSettings body) =>
        {
            Cell.Check(Purchases.Owned(body.LegalEntityId, body.SalesAccountId, body.OutputCgstAccountId, body.OutputSgstAccountId, body.OutputIgstAccountId,
                body.ReceivablesAccountId, body.ReceiptAccountId ?? body.SalesAccountId), "sales_reference_unknown");
            Settings.Add(body with { CreditDays = body.CreditDays ?? 30, UpdatedAt = Cell.Now });
            return Settings[^1];
        });
        sales.MapGet("/accounting-references", (Guid legalEntityId) =>
            new { accounts = Purchases.Accounts(legalEntityId), series = Ledger.AllSeries.Where(series => series.LegalEntityId == legalEntityId) });
        // Once the sales settings exist, the print settings are kept beside them, empty until first saved.
        sales.MapGet("/print-settings", (Guid legalEntityId) => Cell.Need(Prints.LastOrDefault(print => print.LegalEntityId == legalEntityId)
            ?? (SettingsOf(legalEntityId) is null ? null : new PrintSettings(legalEntityId, null, null, null, null, null, null, null, null, null, null, null, null)),
            "sales_print_settings_unset"));
        sales.MapPut("/print-settings", (PrintSettings body) =>
        {
            Prints.Add(body with { UpdatedAt = Cell.Now });
            return Prints[^1];
        });
    }

    /// <summary>What an invoice comes to, in the shape its preview answers, with where the customer stands.</summary>
    sealed record Quoted([property: JsonIgnore] Party Customer, [property: JsonIgnore] SalesOrder? Order, [property: JsonIgnore] Series Series,
        [property: JsonIgnore] Guid LegalEntityId, string SiteStateCode, string PlaceOfSupply, string TaxSplit, DateOnly InvoiceDate, DateOnly DueOn,
        List<InvoiceLine> Lines, List<NonStockLine> NonStockLines, long TaxableMinor, long CgstMinor, long SgstMinor, long IgstMinor,
        long RoundOffMinor, long TotalMinor)
    {
        public string SellerGstin => Series.Gstin;
        public Guid SeriesId => Series.SeriesId;
        public string SeriesPrefix => Series.Prefix;
        public string? CustomerGstin => Customer.Gstin;
        public long OutstandingMinor => Owing(LegalEntityId, Customer.PartyId, true).Sum(Ledger.Open);
        public long OverdueMinor => Owing(LegalEntityId, Customer.PartyId, true).Where(voucher => voucher.Money!.DueOn < Cell.Today).Sum(Ledger.Open);
        public long OnAccountMinor => Owing(LegalEntityId, Customer.PartyId, false).Sum(Ledger.Open);
        public long ExposureAfterMinor => OutstandingMinor - OnAccountMinor + TotalMinor;
    }

    /// <summary>Works an invoice out: tax by where the goods go from and to, numbering from the year's series.</summary>
    static Quoted Quote(NewInvoice body)
    {
        var settings = Setup(body.LegalEntityId);
        var customer = Customer(body.CustomerId);
        var warehouse = Known(Masters.Warehouses, warehouse => warehouse.WarehouseId == body.WarehouseId && Masters.EntityOf(warehouse) == body.LegalEntityId);
        var order = body.OrderId is { } orderId ? Known(Orders, order => order.OrderId == orderId && order.CustomerId == body.CustomerId) : null;
        Cell.Check(order is null || order.State is "open" or "partly_invoiced", "sales_order_closed", 409);
        var date = body.InvoiceDate ?? Cell.Today;
        Cell.Check(date <= Cell.Today, "sales_date_invalid");
        var place = Cell.Need(customer.StateCode, "sales_place_of_supply_unknown", 422);
        var series = Cell.Need(Ledger.SeriesFor(body.LegalEntityId, "invoice", date), "sales_series_unavailable", 422);
        var siteState = Masters.SiteOf(warehouse).StateCode;
        Cell.Check(series.Gstin.StartsWith(siteState, StringComparison.Ordinal), "sales_series_gstin_mismatch");
        // A typed line with no item may carry a negative rate: a discount, its sign moved off the quantity.
        Cell.Check(body.Lines.Count > 0 && body.Lines.All(line => line.Quantity > 0 && (line.RateMinor is null or >= 0 || line.ItemId is null)), "sales_value_invalid");
        var split = place == siteState ? "intra" : "inter";
        var lines = new List<InvoiceLine>();
        var nonStock = new List<NonStockLine>();
        foreach (var line in body.Lines)
        {
            var ordered = line.OrderLineNo is { } no ? order?.Lines.ElementAtOrDefault(no - 1) : null;
            Cell.Check(line.OrderLineNo is null || ordered?.ItemId == line.ItemId, "sales_line_mismatch");
            Cell.Check(ordered is null || ordered.InvoicedQuantity + body.Lines.Where(other => other.OrderLineNo == line.OrderLineNo).Sum(other => other.Quantity)
                <= ordered.Quantity, "sales_over_invoice");
            var rate = Cell.Need(line.TaxRateBp ?? ordered?.TaxRateBp, "sales_tax_rate_invalid", 422);
            Cell.Check(rate > 0 || !string.IsNullOrWhiteSpace(line.ZeroRateReason), "sales_tax_rate_invalid");
            var price = line.RateMinor ?? ordered?.RateMinor ?? 0;
            var taxable = Cell.Minor(line.Quantity * price);
            var (cgst, sgst, igst) = Cell.Gst(taxable, rate, split);
            var lineNo = lines.Count + nonStock.Count + 1;
            if (line.ItemId is not { } itemId)
            {
                nonStock.Add(new NonStockLine(lineNo, line.Description ?? "", line.HsnSacCode, line.Quantity, line.UqcCode, price, taxable, rate, cgst, sgst,
                    igst, line.ZeroRateReason));
                continue;
            }
            var item = Cell.Need(Masters.ItemOf(itemId), "sales_item_unknown", 422);
            Cell.Check(item.State == "active", "sales_item_inactive");
            lines.Add(new InvoiceLine(lineNo, line.OrderLineNo, itemId, item.ItemCode, item.Name, item.HsnSacCode ?? "", line.Quantity,
                line.UqcCode ?? item.UqcCode, price, taxable, rate, cgst, sgst, igst, line.ZeroRateReason, line.LotCode, line.Serials ?? [], Guid.Empty));
        }
        long Sum(Func<InvoiceLine, long> stock, Func<NonStockLine, long> other) => lines.Sum(stock) + nonStock.Sum(other);
        long taxableSum = Sum(line => line.TaxableMinor, line => line.TaxableMinor), cgstSum = Sum(line => line.CgstMinor, line => line.CgstMinor),
            sgstSum = Sum(line => line.SgstMinor, line => line.SgstMinor), igstSum = Sum(line => line.IgstMinor, line => line.IgstMinor);
        var computed = taxableSum + cgstSum + sgstSum + igstSum;
        var roundOff = settings.RoundToRupee ? (long)Math.Round(computed / 100m, MidpointRounding.AwayFromZero) * 100 - computed : 0;
        return new Quoted(customer, order, series, body.LegalEntityId, siteState, place, split, date, date.AddDays(settings.CreditDays ?? 30), lines, nonStock,
            taxableSum, cgstSum, sgstSum, igstSum, roundOff, computed + roundOff);
    }

    static object Invoice(Guid invoiceId, NewInvoice body)
    {
        var quote = Quote(body);
        var settings = Setup(body.LegalEntityId);
        var number = quote.SeriesPrefix + quote.Series.NextNumber;
        var lines = quote.Lines.Select(line =>
        {
            var movement = Inventory.Post(new Inventory.NewMovement(Guid.NewGuid(), "dispatch", body.WarehouseId, line.ItemId, line.Quantity,
                line.UqcCode, null, line.LotCode, line.Serials, BusinessDate: quote.InvoiceDate, SourceKind: "sales_invoice", SourceReference: number));
            return line with { MovementId = movement.MovementId, Serials = movement.Serials };
        }).ToList();
        foreach (var line in lines.Where(line => line.OrderLineNo is not null)) quote.Order!.Lines[line.OrderLineNo!.Value - 1].InvoicedQuantity += line.Quantity;
        var voucher = Ledger.Post(body.LegalEntityId, "invoice", quote.InvoiceDate,
        [
            new(settings.ReceivablesAccountId, true, quote.TotalMinor), new(settings.SalesAccountId, false, quote.TaxableMinor),
            new(settings.OutputCgstAccountId, false, quote.CgstMinor), new(settings.OutputSgstAccountId, false, quote.SgstMinor),
            new(settings.OutputIgstAccountId, false, quote.IgstMinor), new(Ledger.RoundOff(body.LegalEntityId), false, quote.RoundOffMinor),
        ], new Money(body.CustomerId, "receivable", true, quote.TotalMinor, quote.DueOn, number, invoiceId), quote.Series);
        Invoices.Add(new SalesInvoice(invoiceId, number, body.LegalEntityId, quote.SellerGstin, body.CustomerId, quote.CustomerGstin, body.OrderId,
            body.WarehouseId, quote.SiteStateCode, quote.PlaceOfSupply, quote.TaxSplit, quote.InvoiceDate, quote.DueOn, quote.TaxableMinor, quote.CgstMinor,
            quote.SgstMinor, quote.IgstMinor, quote.RoundOffMinor, quote.TotalMinor, voucher.VoucherId, body.Notes ?? "", lines, quote.NonStockLines));
        return new { invoiceId, number, voucher.VoucherId };
    }

    static object Return(Guid returnId, NewReturn body)
    {
        var invoice = Known(Invoices, invoice => invoice.InvoiceId == body.InvoiceId);
        var date = body.ReturnDate ?? Cell.Today;
        Cell.Check(date >= invoice.InvoiceDate && date <= Cell.Today, "sales_date_invalid");
        Cell.Check(body.Lines.Count > 0 && body.Lines.All(line => line.Quantity > 0), "sales_value_invalid");
        Cell.Check(body.Lines.All(line => invoice.Lines.FirstOrDefault(sold => sold.LineNo == line.LineNo) is { } sold
            && sold.ReturnedQuantity + body.Lines.Where(other => other.LineNo == line.LineNo).Sum(other => other.Quantity) <= sold.Quantity),
            "sales_return_exceeds_invoice");
        var number = $"SR-{Returns.Count + 1:D4}";
        var lines = body.Lines.Select((line, index) =>
        {
            var sold = invoice.Lines.First(sold => sold.LineNo == line.LineNo);
            var status = line.Disposition ?? "available";
            var movement = Inventory.Post(new Inventory.NewMovement(Guid.NewGuid(), "sales_return", invoice.WarehouseId, sold.ItemId, line.Quantity,
                sold.UqcCode, Inventory.Movements.First(movement => movement.MovementId == sold.MovementId).UnitCostMinor, sold.LotCode, line.Serials, status,
                BusinessDate: date, SourceKind: "sales_return", SourceReference: number, Reason: body.Reason));
            var taxable = Cell.Minor(line.Quantity * sold.RateMinor);
            var (cgst, sgst, igst) = Cell.Gst(taxable, sold.TaxRateBp, invoice.TaxSplit);
            return (cgst, sgst, igst, line: new SalesReturnLine(index + 1, sold.LineNo, sold.ItemId, sold.ItemCode, sold.ItemName, line.Quantity,
                sold.UqcCode, status, taxable, cgst + sgst + igst, movement.MovementId));
        }).ToList();
        foreach (var line in body.Lines) invoice.Lines.First(sold => sold.LineNo == line.LineNo).ReturnedQuantity += line.Quantity;
        // What comes back is owed to the customer: a credit note is drafted for approval.
        var settings = Setup(invoice.LegalEntityId);
        var note = Ledger.Prepare(invoice.LegalEntityId, "credit_note", date,
        [
            new(settings.SalesAccountId, true, lines.Sum(made => made.line.TaxableMinor)), new(settings.OutputCgstAccountId, true, lines.Sum(made => made.cgst)),
            new(settings.OutputSgstAccountId, true, lines.Sum(made => made.sgst)), new(settings.OutputIgstAccountId, true, lines.Sum(made => made.igst)),
            new(settings.ReceivablesAccountId, false, lines.Sum(made => made.line.TaxableMinor + made.line.TaxMinor)),
        ], new Money(invoice.CustomerId, "receivable", false, lines.Sum(made => made.line.TaxableMinor + made.line.TaxMinor), null, number, returnId),
            Ledger.Settling(invoice.VoucherId));
        Returns.Add(new SalesReturn(returnId, number, invoice.LegalEntityId, invoice.CustomerId, invoice.InvoiceId, invoice.Number, date,
            body.Reason ?? "", note.DraftId, [.. lines.Select(made => made.line)]));
        return new { returnId, number, noteDraftId = note.DraftId };
    }

    sealed record NewOrderLine(Guid ItemId, decimal Quantity, string? UqcCode, decimal RateMinor, int TaxRateBp);
    sealed record NewOrder(Guid LegalEntityId, Guid CustomerId, DateOnly? OrderDate, DateOnly? RequestedShipDate, bool Confirmed, string? Notes,
        List<NewOrderLine> Lines);
    sealed record NewInvoiceLine(int? OrderLineNo, Guid? ItemId, decimal Quantity, string? UqcCode, decimal? RateMinor, int? TaxRateBp,
        string? ZeroRateReason, string? LotCode, List<string>? Serials, string? Description, string? HsnSacCode);
    sealed record NewInvoice(Guid LegalEntityId, Guid CustomerId, Guid? OrderId, Guid WarehouseId, DateOnly? InvoiceDate, string? Notes,
        List<NewInvoiceLine> Lines);
    sealed record NewAllocation(Guid InvoiceId, long AmountMinor);
    sealed record NewReceipt(Guid LegalEntityId, Guid CustomerId, DateOnly? ReceiptDate, Guid? IntoAccountId, long AmountMinor, string Mode,
        string? InstrumentNumber, string? Narration, List<NewAllocation> Allocations);
    sealed record NewReturnLine(int LineNo, decimal Quantity, string? Disposition, List<string>? Serials);
    sealed record NewReturn(Guid InvoiceId, DateOnly? ReturnDate, string? Reason, List<NewReturnLine> Lines);
}
