/*
 * Builds a fixed, repeatable set of purchase records from a tenant snapshot. Each inward stock
 * receipt group becomes a goods receipt, and a hash of its number decides whether it has a backing
 * purchase order and extra charges. Bills are then raised for older receipts, bills are paid, and
 * returns are drawn from billed receipts, in that order, since each step reads the records the
 * step before produced. Records are immutable and are swapped for `with` copies as later steps
 * stamp them. Summaries are built last, so they see every change. Ids come from hashing a kind and
 * a key, so every run yields the same values.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Dalvodor.Windows.ClientGate.Domain.Purchase;

/// <summary>
/// Purchase activity derived from the sample tenant: purchase orders, goods receipts,
/// supplier bills, supplier payments and purchase returns.
/// </summary>
public sealed class SamplePurchases
{
    /// <summary>GST on material bought for a battery-management board is 18%.</summary>
    private const int TaxRateBp = 1800;

    /// <summary>Credit terms with these suppliers run 30 days from the supplier invoice.</summary>
    private const int DueDays = 30;

    /// <summary>Every purchase belongs to the one sample entity, as the sales book does.</summary>
    public static Guid EntityId { get; } = Id("entity", "DALVODOR");

    /// <summary>
    /// Private, so every instance comes out of Derive with its collections already built and
    /// cross-linked.
    /// </summary>
    private SamplePurchases(
        PurchaseBook book,
        IReadOnlyDictionary<Guid, PurchaseOrderDetail> orders,
        IReadOnlyDictionary<Guid, GoodsReceiptDetail> receipts,
        IReadOnlyDictionary<Guid, SupplierBillDetail> bills,
        IReadOnlyList<SampleSupplier> suppliers,
        IReadOnlyList<SampleAccount> accounts)
    {
        Book = book;
        OrderDetails = orders;
        ReceiptDetails = receipts;
        BillDetails = bills;
        Suppliers = suppliers;
        Accounts = accounts;
    }

    /// <summary>
    /// Holds the list-level views: summaries sorted newest first, payments, returns and
    /// per-supplier balances.
    /// </summary>
    public PurchaseBook Book { get; }

    /// <summary>
    /// Keyed by OrderId and holding the same orders the book summarises, including the open orders
    /// that have no receipt.
    /// </summary>
    public IReadOnlyDictionary<Guid, PurchaseOrderDetail> OrderDetails { get; }

    public IReadOnlyDictionary<Guid, GoodsReceiptDetail> ReceiptDetails { get; }

    public IReadOnlyDictionary<Guid, SupplierBillDetail> BillDetails { get; }

    public IReadOnlyList<SampleSupplier> Suppliers { get; }

    public IReadOnlyList<SampleAccount> Accounts { get; }

    public static SamplePurchases Derive(TenantSnapshot tenant, int receiptCount = 36)
    {
        // A null tenant fails here, before any lookup is built.
        ArgumentNullException.ThrowIfNull(tenant);

        DateOnly asAt = tenant.AsAt;
        // ToDictionary throws if two items share a code, so item codes must be unique under
        // ordinal comparison. Every receipt line looks its item up here.
        var itemByCode = tenant.Items.ToDictionary(item => item.Code, StringComparer.Ordinal);
        var warehouseByCode = tenant.Warehouses.ToDictionary(warehouse => warehouse.Code, StringComparer.Ordinal);

        // Suppliers are sorted by code so that the index-based choice in SupplierFor picks the
        // same supplier on every run.
        var suppliers = tenant.Parties.Where(party => party.Kind == PartyKind.Supplier)
            .OrderBy(party => party.Code, StringComparer.Ordinal)
            .Select(party => new SampleSupplier(Id("supplier", party.Code), party.Code, party.Name, party.State))
            .ToArray();
        // The first account is the one every generated payment is drawn on.
        var accounts = new[]
        {
            new SampleAccount(Id("account", "1210"), "1210", "HDFC Bank current account"),
            new SampleAccount(Id("account", "1220"), "1220", "SBI current account"),
            new SampleAccount(Id("account", "1010"), "1010", "Cash in hand"),
        };

        // Stock receipts are grouped on the movement's own reference. Only the inward movements
        // are taken; the latest receipts are kept and then walked oldest first.
        var receipts = tenant.StockMovements
            .Where(movement => movement.Kind == MovementKind.Receipt && movement.Quantity > 0)
            .GroupBy(movement => movement.Reference, StringComparer.Ordinal)
            .Select(group => (
                Number: group.Key,
                Date: group.Max(movement => movement.Date),
                Lines: group.OrderBy(movement => movement.ItemCode, StringComparer.Ordinal).ToList()))
            .OrderByDescending(group => group.Date)
            .ThenBy(group => group.Number, StringComparer.Ordinal)
            .Take(receiptCount)
            .OrderBy(group => group.Date)
            .ThenBy(group => group.Number, StringComparer.Ordinal)
            .ToList();

        var orders = new List<PurchaseOrderDetail>();
        var goodsReceipts = new List<GoodsReceiptDetail>();
        var bills = new List<SupplierBillDetail>();
        var payments = new List<SupplierPayment>();
        var returns = new List<PurchaseReturn>();

        var orderSequence = 0;
        foreach (var raw in receipts)
        {
            // The receipt's first line, by ordinal item code, decides the supplier for the whole
            // receipt.
            Item item = itemByCode[raw.Lines[0].ItemCode];
            SampleSupplier supplier = SupplierFor(item, Hash(raw.Number), suppliers);
            // A movement whose warehouse code is not in the tenant falls back to the tenant's
            // first warehouse.
            Warehouse warehouse = warehouseByCode.GetValueOrDefault(raw.Lines[0].WarehouseCode) ?? tenant.Warehouses[0];
            Guid receiptId = Id("receipt", raw.Number);

            PurchaseOrderDetail? order = null;
            // Hash values are never negative, so about two receipts in three get an order. For
            // example, Hash("A") is 592, and 592 % 3 is 1, so that receipt gets an order.
            if (Hash(raw.Number) % 3 != 0)
            {
                orderSequence += 1;
                // The order date falls 5 to 15 days before the receipt. With hash 592, 592 % 11 is
                // 9, so the order is dated 14 days earlier.
                DateOnly orderedOn = raw.Date.AddDays(-(5 + Hash(raw.Number) % 11));
                string orderNumber = string.Create(CultureInfo.InvariantCulture, $"PO/26-27/{orderSequence:D4}");
                // Partial orders ask for half as much again as was received. decimal.Round rounds
                // midpoints to even, so a receipt of 3 gives an ordered quantity of 4, not 5.
                bool partial = Hash(raw.Number) % 4 == 0;
                var lines = new List<PurchaseOrderLine>();
                var lineNo = 0;
                foreach (StockMovement movement in raw.Lines)
                {
                    Item orderItem = itemByCode[movement.ItemCode];
                    lineNo += 1;
                    decimal orderedQuantity = partial
                        ? decimal.Round(movement.Quantity * 1.5m, 0)
                        : movement.Quantity;
                    lines.Add(new PurchaseOrderLine(lineNo, Id("item", orderItem.Code), orderItem.Code, orderItem.Name,
                        orderedQuantity, Unit(orderItem), Rate(orderItem), movement.Quantity, null, 0, null, null));
                }

                // The order total prices the ordered quantity, while the received value prices
                // what actually arrived, so the two differ only on partial orders.
                long orderValue = lines.Sum(line => (long)decimal.Round(line.Quantity * line.RateMinor));
                long receivedValue = lines.Sum(line => (long)decimal.Round(line.ReceivedQuantity * line.RateMinor));
                order = new PurchaseOrderDetail(Id("order", raw.Number), orderNumber, EntityId, supplier.Id, supplier.Code, supplier.Name,
                    orderedOn, orderedOn.AddDays(10), partial ? "partly_received" : "received",
                    null, null, orderValue, receivedValue, "sample", At(orderedOn), lines);
                orders.Add(order);
            }

            // Uses the same hash test as a partial order, so only receipts whose order is partly
            // received carry charges. The charge is twice the summed movement value, rounded to
            // the nearest 100 minor units.
            long charges = Hash(raw.Number) % 4 == 0 ? RoundTo(raw.Lines.Sum(movement => (long)decimal.Round(movement.Value * 2)), 100) : 0L;
            var receiptLines = new List<GoodsReceiptLine>();
            long receiptValue = 0;
            var lineNumber = 0;
            long chargesPlaced = 0;
            // The total that the charges are spread over. Each line's share below is its own minor
            // value over this total.
            long valueTotal = raw.Lines.Sum(movement => (long)decimal.Round(movement.Value * 100));
            foreach (StockMovement movement in raw.Lines)
            {
                Item receiptItem = itemByCode[movement.ItemCode];
                lineNumber += 1;
                long rateMinor = (long)decimal.Round(movement.Value * 100);
                // Charges are apportioned by value, and the last line takes the remainder so the
                // parts add back to the whole.
                long lineCharges = valueTotal == 0 ? 0 : (long)Math.Floor((decimal)charges * rateMinor / valueTotal);
                if (lineNumber == raw.Lines.Count)
                {
                    lineCharges = charges - chargesPlaced;
                }
                chargesPlaced += lineCharges;
                receiptValue += rateMinor;
                // Order lines were built from the same ordered movements, so position lineNumber −
                // 1 is the matching order line. Only cell items get a lot code, which runs from
                // CW-70000 to CW-78999.
                receiptLines.Add(new GoodsReceiptLine(lineNumber, order?.Lines[lineNumber - 1].LineNo, Id("item", receiptItem.Code), receiptItem.Code, receiptItem.Name,
                    movement.Quantity, Unit(receiptItem), Rate(receiptItem), lineCharges,
                    receiptItem.Category == ItemCategory.Cell ? string.Create(CultureInfo.InvariantCulture, $"CW-{70000 + (Hash(raw.Number) % 9000):D5}") : null, Array.Empty<string>(),
                    Id("movement", raw.Number + ":" + receiptItem.Code), null, null, 0m));
            }

            // The challan number reuses the receipt number's last four characters, which fails on
            // a number shorter than four. The challan is dated the day before receipt.
            goodsReceipts.Add(new GoodsReceiptDetail(receiptId, raw.Number, EntityId, supplier.Id,
                supplier.Code, supplier.Name, order?.OrderId, order?.Number, Id("warehouse", warehouse.Code), warehouse.Code,
                string.Create(CultureInfo.InvariantCulture, $"CH-{raw.Number[^4..]}"), raw.Date.AddDays(-1), raw.Date,
                charges, null, "posted", null, null, receiptValue, "sample", At(raw.Date), receiptLines));
        }

        // Orders placed but not yet delivered, so the pipeline shows work still open.
        foreach ((string itemCode, decimal quantity, int daysFromAsAt) in new[]
        {
            ("CEL-32700", 4000m, -3),
            ("BMS-16S60", 120m, 6),
            ("BUSBAR-CU-3MM", 150m, 12),
        })
        {
            // An item missing from the tenant is skipped before the sequence moves on, so order
            // numbers stay consecutive.
            if (!itemByCode.TryGetValue(itemCode, out Item? openItem))
            {
                continue;
            }

            orderSequence += 1;
            int digest = Hash(itemCode);
            SampleSupplier supplier = SupplierFor(openItem, digest, suppliers);
            // A negative offset puts the expected date before the as-at date, so that order shows
            // as overdue in the summary.
            DateOnly expected = asAt.AddDays(daysFromAsAt);
            DateOnly orderedOn = expected.AddDays(-12);
            var line = new PurchaseOrderLine(1, Id("item", openItem.Code), openItem.Code, openItem.Name, quantity,
                Unit(openItem), Rate(openItem), 0, null, 0, null, null);
            // The "open:" prefix keeps these ids apart from receipt-based order ids, which key on
            // the receipt number alone.
            orders.Add(new PurchaseOrderDetail(Id("order", "open:" + itemCode), string.Create(CultureInfo.InvariantCulture, $"PO/26-27/{orderSequence:D4}"),
                EntityId, supplier.Id, supplier.Code, supplier.Name, orderedOn, expected,
                "open", "Awaiting the supplier's dispatch", null, (long)decimal.Round(quantity * line.RateMinor), 0,
                "sample", At(orderedOn), new[] { line }));
        }

        // Receipts at least eight days old have been billed.
        int billSequence = 0;
        var billOfReceipt = new Dictionary<Guid, Guid>();
        // A receipt counts only when it is at least eight days older than the as-at date.
        foreach (GoodsReceiptDetail receipt in goodsReceipts.Where(receipt => receipt.ReceivedOn <= asAt.AddDays(-8)))
        {
            billSequence += 1;
            int digest = Hash(receipt.Number);
            // Never comes up empty, because every receipt's supplier was taken from this same
            // list.
            SampleSupplier supplier = suppliers.First(supplier => supplier.Id == receipt.SupplierId);
            // Tax splits into central and state halves only when the supplier's state equals the
            // one state literal. Any other state gets the single inter-state tax.
            string taxSplit = supplier.State == "Karnataka" ? "intra" : "inter";
            DateOnly billDate = receipt.ReceivedOn;
            // Posting falls one to three days after receipt, and the due date runs DueDays from
            // posting, not from the bill date.
            DateOnly postedOn = receipt.ReceivedOn.AddDays(1 + digest % 3);
            long itemsValue = receipt.Lines.Sum(line => (long)decimal.Round(line.Quantity * line.RateMinor));
            // 1800 basis points is 18%. Items worth 12345 minor units give tax 2222, gross 14567
            // and a total of 14600, so the round-off is 33.
            long tax = (long)decimal.Round(itemsValue * TaxRateBp / 10000m);
            long gross = itemsValue + tax;
            long total = RoundTo(gross, 100);
            // Line tax is rounded per line, so the line figures need not add up to the header tax.
            var billLines = receipt.Lines.Select(line => new SupplierBillLine(line.LineNo, receipt.ReceiptId,
                receipt.Number, line.LineNo, line.ItemId, line.ItemCode, line.ItemName, line.Quantity, line.UqcCode,
                line.RateMinor, TaxRateBp, (long)decimal.Round(line.Quantity * line.RateMinor),
                (long)decimal.Round(line.Quantity * line.RateMinor * TaxRateBp / 10000m))).ToList();
            Guid billId = Id("bill", receipt.Number);
            // This map is later used to stamp receipt lines with their bill, to pick returnable
            // receipts, and to set each receipt summary's Billed flag.
            billOfReceipt[receipt.ReceiptId] = billId;
            bills.Add(new SupplierBillDetail(billId, string.Create(CultureInfo.InvariantCulture, $"PB/26-27/{billSequence:D4}"),
                EntityId, supplier.Id, supplier.Code, supplier.Name,
                string.Create(CultureInfo.InvariantCulture, $"{supplier.Code[^4..]}/26-27/{1000 + digest % 900:D4}"),
                billDate, postedOn, postedOn.AddDays(DueDays), taxSplit, itemsValue,
                taxSplit == "intra" ? tax / 2 : 0, taxSplit == "intra" ? tax - tax / 2 : 0,
                taxSplit == "inter" ? tax : 0, total - gross,
                total, 0, total, Id("voucher", receipt.Number), null, "posted", null, null, null, "sample", At(postedOn), billLines,
                Array.Empty<BillSettlement>()));
        }

        // The lines of a billed receipt carry the bill that raised them.
        for (int i = 0; i < goodsReceipts.Count; i++)
        {
            // An index loop is used because each immutable receipt is replaced in place by its
            // stamped copy.
            GoodsReceiptDetail original = goodsReceipts[i];
            if (!billOfReceipt.TryGetValue(original.ReceiptId, out Guid billId))
            {
                continue;
            }

            var stampedLines = new List<GoodsReceiptLine>();
            stampedLines.AddRange(original.Lines.Select(line => line with { BilledByBillId = billId }));
            goodsReceipts[i] = original with { Lines = stampedLines };
        }

        // Bills that fell due at least three days before the as-at date are paid in full.
        int paymentSequence = 0;
        // The first account is used to settle every supplier payment.
        SampleAccount bank = accounts[0];
        for (int index = 0; index < bills.Count; index++)
        {
            SupplierBillDetail bill = bills[index];
            int digest = Hash(bill.Number);
            long amount = 0;
            DateOnly paidOn = bill.DueOn;
            // Bills due at least three days before as-at are paid in full, zero to four days
            // before their due date. Any other bill keeps amount 0 and is skipped below.
            if (bill.DueOn <= asAt.AddDays(-3))
            {
                amount = bill.TotalMinor;
                paidOn = bill.DueOn.AddDays(-(digest % 5));
            }

            if (amount != 0)
            {
                paymentSequence += 1;
                Guid paymentId = Id("payment", bill.Number);
                // The payment sequence doubles as the fiscal number, so paid bills are numbered in
                // list order.
                payments.Add(new SupplierPayment(paymentId, EntityId, bill.SupplierId, bill.SupplierCode, bill.SupplierName, Id("voucher", "pay:" + bill.Number), paymentSequence, "PAY", paidOn,
                    bank.Id, bank.Code, amount, amount, string.Create(CultureInfo.InvariantCulture, $"UTR-HDFC-{4000 + digest % 900:D4}"), null, false, At(paidOn)));
                // The bill is replaced by a copy that records the payment and an outstanding
                // balance of zero.
                bills[index] = bill with
                {
                    PaidMinor = amount,
                    OutstandingMinor = bill.TotalMinor - amount,
                    Settlements = new[]
                    {
                        new BillSettlement(paymentId, Id("voucher", "pay:" + bill.Number), paidOn, amount,
                            string.Create(CultureInfo.InvariantCulture, $"UTR-HDFC-{4000 + digest % 900:D4}")),
                    },
                };
            }
        }

        // The largest unpaid bill carries a part payment that leaves it open.
        int partIndex = -1;
        for (int index = 0; index < bills.Count; index++)
        {
            // A strict greater-than keeps the earliest bill when totals tie. If every bill is
            // paid, partIndex stays −1 and no part payment is made.
            if (bills[index].PaidMinor == 0 && (partIndex < 0 || bills[index].TotalMinor > bills[partIndex].TotalMinor))
            {
                partIndex = index;
            }
        }

        if (partIndex >= 0)
        {
            SupplierBillDetail bill = bills[partIndex];
            // Forty percent of the total, rounded to the nearest 10000 minor units. A total of
            // 1180000 gives 472000, which rounds to 470000.
            long paid = RoundTo(bill.TotalMinor * 2 / 5, 10000);
            paymentSequence += 1;
            Guid paymentId = Id("payment", "part:" + bill.Number);
            // Dated two days before as-at, so it falls within the month that the summary's
            // payments figure reads in most cases.
            DateOnly partPaidOn = asAt.AddDays(-2);
            payments.Add(new SupplierPayment(paymentId, EntityId, bill.SupplierId, bill.SupplierCode, bill.SupplierName,
                Id("voucher", "part:" + bill.Number), paymentSequence, "PAY", partPaidOn, bank.Id, bank.Code, paid, paid,
                "UTR-HDFC-4471", "On account, balance on inspection", false, At(partPaidOn)));
            bills[partIndex] = bill with
            {
                PaidMinor = paid,
                OutstandingMinor = bill.TotalMinor - paid,
                Settlements = new[] { new BillSettlement(paymentId, Id("voucher", "part:" + bill.Number), partPaidOn, paid, "UTR-HDFC-4471") },
            };
        }

        int returnSequence = 0;
        string[] returnReasons = { "Damaged in transit", "Failed incoming inspection" };
        // OrderByDescending buffers the whole list before the first iteration, so replacing
        // receipts inside the loop does not disturb the enumeration. Only the two most recently
        // received billed receipts with a lot-coded line are used.
        foreach (GoodsReceiptDetail receipt in goodsReceipts.Where(receipt => billOfReceipt.ContainsKey(receipt.ReceiptId)
                     && receipt.Lines.Any(line => line.LotCode is not null))
                     .OrderByDescending(receipt => receipt.ReceivedOn)
                     .Take(2))
        {
            GoodsReceiptLine line = receipt.Lines.First(line => line.LotCode is not null);
            // One percent of the line rounded up, with at least one unit. 250 gives 3, and 40
            // gives 1.
            decimal quantity = Math.Max(1m, decimal.Ceiling(line.Quantity / 100m));
            returnSequence += 1;
            DateOnly returnedOn = receipt.ReceivedOn.AddDays(2);
            // Reasons alternate by sequence. The first return waits for approval, and the second
            // is posted.
            returns.Add(new PurchaseReturn(Id("return", receipt.Number), string.Create(CultureInfo.InvariantCulture, $"PR/26-27/{returnSequence:D4}"), EntityId,
                receipt.SupplierId, receipt.SupplierCode, receipt.SupplierName, receipt.ReceiptId, receipt.Number,
                returnedOn, returnReasons[(returnSequence - 1) % returnReasons.Length], Id("note", receipt.Number),
                returnSequence == 1 ? "awaiting_approval" : "posted", (long)decimal.Round(quantity * line.RateMinor), At(returnedOn),
                new[]
                {
                    new PurchaseReturnLine(1, line.LineNo, line.ItemId, line.ItemCode, line.ItemName, quantity,
                        line.UqcCode, line.RateMinor, Id("movement", "return:" + receipt.Number)),
                }));
            // The receipt is found again by id, because the loop variable is a snapshot and the
            // list entry must be replaced.
            int receiptIndex = goodsReceipts.FindIndex(candidate => candidate.ReceiptId == receipt.ReceiptId);
            goodsReceipts[receiptIndex] = goodsReceipts[receiptIndex] with
            {
                Lines = goodsReceipts[receiptIndex].Lines.Select(candidate => candidate.LineNo == line.LineNo
                    ? candidate with { ReturnedQuantity = quantity } : candidate).ToList(),
            };
        }

        // Sorted newest first, with the document number as a descending tie-break so the order is
        // stable for equal dates.
        var orderSummaries = orders.OrderByDescending(order => order.OrderedOn).ThenByDescending(order => order.Number, StringComparer.Ordinal)
            .Select(order => new PurchaseOrderSummary(order.OrderId, order.Number, order.LegalEntityId, order.SupplierId, order.SupplierCode, order.SupplierName,
                order.OrderedOn, order.ExpectedOn, order.State, order.Lines.Count, order.TotalMinor, order.ReceivedMinor, order.CreatedAt))
            .ToList();
        var receiptSummaries = goodsReceipts.OrderByDescending(receipt => receipt.ReceivedOn).ThenByDescending(receipt => receipt.Number, StringComparer.Ordinal)
            .Select(receipt => new GoodsReceiptSummary(receipt.ReceiptId, receipt.Number, receipt.LegalEntityId, receipt.SupplierId, receipt.SupplierCode, receipt.SupplierName,
                receipt.OrderId, receipt.OrderNumber, receipt.WarehouseId, receipt.WarehouseCode, receipt.ChallanNumber, receipt.ChallanDate,
                receipt.ReceivedOn, receipt.ChargesMinor, receipt.State, receipt.Lines.Count, receipt.ValueMinor, billOfReceipt.ContainsKey(receipt.ReceiptId),
                receipt.Lines.Any(line => line.ReturnedQuantity > 0), receipt.CreatedAt))
            .ToList();
        var billSummaries = bills.OrderByDescending(bill => bill.BillDate).ThenByDescending(bill => bill.Number, StringComparer.Ordinal)
            .Select(bill => new SupplierBillSummary(bill.BillId, bill.Number, bill.LegalEntityId, bill.SupplierId, bill.SupplierCode, bill.SupplierName,
                bill.SupplierInvoiceNumber, bill.SupplierInvoiceDate, bill.BillDate, bill.DueOn, bill.TaxSplit, bill.TaxableMinor,
                bill.CgstMinor + bill.SgstMinor + bill.IgstMinor, bill.TotalMinor, bill.PaidMinor, bill.OutstandingMinor,
                bill.State, bill.VoucherId, bill.CreatedAt))
            .ToList();
        // For each supplier: open or partly received orders, unbilled receipts, total outstanding,
        // and the outstanding on bills already past due on the as-at date.
        var supplierAccounts = suppliers.Select(supplier => new SupplierAccount(supplier.Id, supplier.Code, supplier.Name,
            orderSummaries.Count(order => order.SupplierId == supplier.Id && (order.State is "open" or "partly_received")),
            receiptSummaries.Count(receipt => receipt.SupplierId == supplier.Id && !receipt.Billed),
            billSummaries.Where(bill => bill.SupplierId == supplier.Id).Sum(bill => bill.OutstandingMinor),
            billSummaries.Where(bill => bill.SupplierId == supplier.Id && bill.DueOn < asAt).Sum(bill => bill.OutstandingMinor), 0L)).ToList();
        // Due-soon covers bills falling due from the as-at date through seven days later. Payments
        // count only if they fall in the as-at date's calendar month and year.
        var summary = new PurchaseSummary(EntityId,
            orderSummaries.Count(order => order.State is "open" or "partly_received"),
            orderSummaries.Where(order => order.State is "open" or "partly_received").Sum(order => order.TotalMinor - order.ReceivedMinor),
            orderSummaries.Count(order => order.State is "open" or "partly_received" && order.ExpectedOn is { } expected && expected < asAt),
            receiptSummaries.Count(receipt => !receipt.Billed), receiptSummaries.Where(receipt => !receipt.Billed).Sum(receipt => receipt.ValueMinor),
            billSummaries.Count(bill => bill.OutstandingMinor > 0), billSummaries.Sum(bill => bill.OutstandingMinor),
            billSummaries.Where(bill => bill.DueOn >= asAt && bill.DueOn <= asAt.AddDays(7)).Sum(bill => bill.OutstandingMinor),
            billSummaries.Where(bill => bill.DueOn < asAt).Sum(bill => bill.OutstandingMinor),
            payments.Where(payment => payment.PaidOn.Year == asAt.Year && payment.PaidOn.Month == asAt.Month).Sum(payment => payment.AmountMinor));

        // The detail maps are keyed by the same ids the summaries carry, so a list row can be
        // resolved to its full record.
        return new SamplePurchases(
            new PurchaseBook(summary, orderSummaries, receiptSummaries, billSummaries,
                payments.OrderByDescending(payment => payment.PaidOn).ThenByDescending(payment => payment.FiscalNumber).ToList(),
                returns.OrderByDescending(purchaseReturn => purchaseReturn.ReturnedOn).ToList(),
                supplierAccounts),
            orders.ToDictionary(order => order.OrderId),
            goodsReceipts.ToDictionary(receipt => receipt.ReceiptId),
            bills.ToDictionary(bill => bill.BillId),
            suppliers,
            accounts);
    }

    /// <summary>Cells are spread over the first three suppliers, BMS boards go to the third,
    /// and everything else goes to the last.</summary>
    private static SampleSupplier SupplierFor(Item item, int hash, SampleSupplier[] suppliers)
    {
        // Fails fast with a clear message instead of an index error further down.
        if (suppliers.Length == 0)
        {
            throw new InvalidOperationException("The sample tenant has no supplier.");
        }

        // The hash is never negative, so the cell index stays in range. With five suppliers and
        // hash 592, 592 % 3 is 1, giving suppliers[1]. With two suppliers, BMS items fall to index
        // 1.
        return item.Category switch
        {
            ItemCategory.Cell => suppliers[hash % Math.Min(3, suppliers.Length)],
            ItemCategory.Bms => suppliers[Math.Min(2, suppliers.Length - 1)],
            _ => suppliers[suppliers.Length - 1],
        };
    }

    /// <summary>
    /// Units are compared in upper case, and a unit with no mapping passes through upper-cased.
    /// </summary>
    private static string Unit(Item item) => item.Uom.ToUpperInvariant() switch
    {
        "NOS" => "NOS",
        "KG" => "KGS",
        "M" => "MTR",
        "ROLL" => "ROL",
        var other => other,
    };

    /// <summary>Purchase rates are the standard cost in minor units.</summary>
    private static decimal Rate(Item item) => decimal.Round(item.StandardCost * 100m, 2);

    /// <summary>
    /// Midpoints round away from zero: RoundTo(12350, 100) is 12400, and RoundTo(12349, 100) is
    /// 12300. An overflowing product throws instead of wrapping.
    /// </summary>
    private static long RoundTo(long minor, long unit) =>
        checked((long)Math.Round((decimal)minor / unit, MidpointRounding.AwayFromZero) * unit);

    /// <summary>
    /// Every generated timestamp is 10:30 at a +05:30 offset on the given day.
    /// </summary>
    private static DateTimeOffset At(DateOnly date) => new(date.ToDateTime(new TimeOnly(10, 30)), TimeSpan.FromHours(5.5));

    /// <summary>
    /// A deterministic string hash that does not depend on the runtime's randomised string hashing.
    /// Hash("A") is 17 × 31 + 65 = 592.
    /// </summary>
    private static int Hash(string text)
    {
        unchecked
        {
            int hash = 17;
            foreach (char character in text)
            {
                hash = (hash * 31) + character;
            }

            // Clearing the sign bit keeps the result non-negative, so callers can use % as an
            // index or day offset.
            return hash & int.MaxValue;
        }
    }

    /// <summary>
    /// SHA-256 of a prefixed kind and key, truncated to 16 bytes. The same pair always gives the
    /// same Guid, and the kind keeps equal keys of different kinds apart.
    /// </summary>
    public static Guid Id(string kind, string key)
    {
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes("dalvodor-sample-purchase:" + kind + ":" + key));
        return new Guid(digest.AsSpan(0, 16));
    }
}
