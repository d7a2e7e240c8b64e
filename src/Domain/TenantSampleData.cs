/*
 * Builds a fixed sample tenant for a battery-pack maker. Build turns the seed tables into items
 * and parties, then generates stock balances, movements, work orders, invoices and documents in
 * that order. Every generator draws from one shared DeterministicRandom, so the same seed yields
 * the same snapshot only while the order and number of draws stay unchanged. Documents link to
 * invoice and work-order numbers, so they are built last. Deal, DealFlags and Shuffle fix exact
 * counts for rare document states instead of leaving them to chance.
 */
namespace Dalvodor.Windows.ClientGate.Domain;

using Dalvodor.Windows.ClientGate.Register;

/// <summary>
/// Deterministic battery-pack maker tenant dataset (seed 20260904) for pilot demos and tests.
/// Everything is derived from one seed; AsAt is the fixed reference date. Counts:
/// 900 stock movements, 64 work orders, 78 invoices, 120 documents.
/// </summary>
public static class TenantSampleData
{
    /// <summary>Reference date ("data as at") for every derived figure.</summary>
    public static DateOnly AsAt { get; } = new(2026, 9, 4);

    /// <summary>
    /// These warehouse codes are repeated as literals in BuildBalances and WarehouseFor, so
    /// renaming one here means changing those strings too.
    /// </summary>
    private static readonly Warehouse[] WarehouseList =
    [
        new("WH-RM", "Raw material store"),
        new("WH-WIP", "Work in progress"),
        new("WH-FG", "Finished goods"),
        new("WH-QA", "Quality hold"),
    ];

    /// <summary>
    /// A Selling price of 0 marks an item that is never invoiced, because BuildInvoices keeps only
    /// items priced above zero. ReorderLevel sizes the available quantity for items that roll as
    /// low stock.
    /// </summary>
    private static readonly (string Code, string Name, ItemCategory Category, string Uom, string Hsn, decimal Standard, decimal Selling, decimal ReorderLevel)[] ItemSeed =
    [
        ("CELL-21700-LFP", "Cell 21700 LFP 3.2V 4000mAh", ItemCategory.Cell, "nos", "85076000", 148m, 0m, 20000m),
        ("CELL-18650-NMC", "Cell 18650 NMC 3.7V 2600mAh", ItemCategory.Cell, "nos", "85076000", 121m, 0m, 15000m),
        ("CELL-32140-LFP", "Cell 32140 LFP 3.2V 15000mAh", ItemCategory.Cell, "nos", "85076000", 402m, 0m, 6000m),
        ("BMS-16S-100A", "BMS 16S 100A smart, CAN", ItemCategory.Bms, "nos", "85044090", 2150m, 2950m, 400m),
        ("BMS-13S-60A", "BMS 13S 60A", ItemCategory.Bms, "nos", "85044090", 1180m, 1690m, 500m),
        ("NICKEL-0.2X8", "Nickel strip 0.2 x 8 mm, pure", ItemCategory.Component, "kg", "75052200", 1480m, 0m, 120m),
        ("ENCL-48V-STD", "Enclosure 48V standard, powder coated", ItemCategory.Component, "nos", "76109010", 890m, 0m, 250m),
        ("BUSBAR-CU-3MM", "Copper busbar 3 mm", ItemCategory.Component, "kg", "74091900", 920m, 0m, 80m),
        ("WIRE-10AWG", "Silicone wire 10 AWG", ItemCategory.Component, "m", "85444999", 62m, 0m, 900m),
        ("PACK-PRINOVIO-P4830", "Pack 48V 30Ah LFP, PRINOVIO-P4830", ItemCategory.FinishedPack, "nos", "85076000", 14260m, 18400m, 40m),
        ("PACK-PRINOVIO-P5150", "Pack 51.2V 50Ah LFP, PRINOVIO-P5150", ItemCategory.FinishedPack, "nos", "85076000", 24310m, 31250m, 20m),
        ("PACK-PRINOVIO-P4820", "Pack 48V 20Ah LFP, PRINOVIO-P4820", ItemCategory.FinishedPack, "nos", "85076000", 10140m, 13600m, 30m),
        ("KAPTON-25MM", "Kapton tape 25 mm", ItemCategory.Consumable, "roll", "39199090", 210m, 0m, 60m),
        ("SHRINK-180MM", "PVC heat shrink 180 mm", ItemCategory.Consumable, "m", "39204900", 74m, 0m, 400m),
    ];

    /// <summary>
    /// Only Customer rows are picked as invoice buyers; supplier rows reach the snapshot but no
    /// generator here draws from them.
    /// </summary>
    private static readonly (string Code, string Name, PartyKind Kind, string Gstin, string City, string State)[] PartySeed =
    [
        ("CUST-0001", "Nandi Mobility Works LLP", PartyKind.Customer, "29AAGFN9284K1Z6", "Bengaluru", "Karnataka"),
        ("CUST-0002", "Sunrise Solar Solutions", PartyKind.Customer, "29AACCS8812M1ZP", "Hubballi", "Karnataka"),
        ("CUST-0003", "Deccan E-Rickshaw Pvt Ltd", PartyKind.Customer, "36AABCD4471J1ZQ", "Hyderabad", "Telangana"),
        ("CUST-0004", "Konkan Marine Systems", PartyKind.Customer, "27AAFCK2290R1ZL", "Ratnagiri", "Maharashtra"),
        ("CUST-0005", "Anand Power Backup", PartyKind.Customer, "24AAGCA5567N1ZB", "Vadodara", "Gujarat"),
        ("SUPP-0001", "EVE Energy India", PartyKind.Supplier, "29AAECE1123L1ZH", "Bengaluru", "Karnataka"),
        ("SUPP-0002", "CATL Distribution", PartyKind.Supplier, "27AABCC7781P1ZD", "Pune", "Maharashtra"),
        ("SUPP-0003", "Higee Cells Trading", PartyKind.Supplier, "07AAGCH3390Q1ZF", "New Delhi", "Delhi"),
        ("SUPP-0004", "Sriram Metals", PartyKind.Supplier, "33AAFCS6612K1ZM", "Chennai", "Tamil Nadu"),
    ];

    /// <summary>
    /// Supervisors serve both as work-order supervisors and as document uploaders.
    /// </summary>
    private static readonly string[] Supervisors = ["R. Kulkarni", "S. Fernandes", "A. Deshpande", "M. Iyer"];
    private static readonly string[] Lines = ["LINE-1", "LINE-2", "LINE-3"];
    /// <summary>
    /// A hold reason is only drawn for work orders whose status is Held.
    /// </summary>
    private static readonly string[] HoldReasons =
        ["Awaiting QA disposition on a failed EOL test", "Short on matched cells for the remaining packs", "BMS firmware revision not approved for this BOM"];

    public static TenantSnapshot Build(ulong seed = 20260904)
    {
        // One generator feeds every builder below, so reordering these calls or adding a draw
        // anywhere shifts every value produced after it.
        var random = new DeterministicRandom(seed);
        var items = ItemSeed.Select(row => new Item(row.Code, row.Name, row.Category, row.Uom, row.Hsn, row.Standard, row.Selling, row.ReorderLevel)).ToArray();
        var parties = PartySeed.Select(row => new Party(row.Code, row.Name, row.Kind, row.Gstin, row.City, row.State)).ToArray();
        var balances = BuildBalances(random, items);
        var movements = BuildMovements(random, items);
        var workOrders = BuildWorkOrders(random, items);
        var invoices = BuildInvoices(random, items, parties);
        // This runs after BuildInvoices because the invoices it receives already carry their final
        // PRINOVIO numbers, which documents use as links.
        var documents = BuildDocuments(random, invoices, workOrders);
        return new TenantSnapshot(AsAt, items, WarehouseList, parties, balances, movements, invoices, workOrders, documents);
    }

    private static StockBalance[] BuildBalances(DeterministicRandom random, IReadOnlyList<Item> items)
    {
        var balances = new List<StockBalance>();
        foreach (var item in items)
        {
            // The low-stock roll is drawn for every item, before the on-hand roll, whether or not
            // the item ends up low.
            var lowStock = random.Next(100) < 22;
            var onHand = item.Category switch
            {
                ItemCategory.Cell => random.Next(4000, 60000),
                ItemCategory.Bms => random.Next(120, 1800),
                ItemCategory.Component => random.Next(40, 1400),
                ItemCategory.FinishedPack => random.Next(5, 180),
                _ => random.Next(30, 900),
            };
            var quantity = (decimal)onHand;
            // A low item shows a fraction of its reorder level instead of the on-hand roll. For
            // example, CELL-21700-LFP with reorder level 20000 and a draw of 10 gives 20000 × 0.35
            // = 7000.
            var available = lowStock ? decimal.Round(item.ReorderLevel * (decimal)(0.25 + random.Next(45) / 100.0), 0) : quantity;
            // Packs sit in finished goods and everything else in the raw material store; WIP and
            // QA rows are only added below.
            var location = item.Category is ItemCategory.FinishedPack ? "WH-FG" : "WH-RM";
            // The unit cost spreads around standard cost. For example, 148 with a draw of 6 gives
            // 148 × 1.00 = 148.00, and a draw of 0 gives 139.12.
            var unitCost = decimal.Round(item.StandardCost * (decimal)(0.94 + random.Next(13) / 100.0), 2);
            balances.Add(new StockBalance(item.Code, location, available, decimal.Round(available * unitCost, 2)));

            // part of the stock sits in work-in-progress or on QA hold, never as a negative balance
            if (random.Next(100) < 45)
            {
                // WIP is a whole-number share of the available quantity. With 10 available and a
                // draw of 3, 10 × 0.03 = 0.3 rounds to 0 and no WIP row is added.
                var wip = decimal.Round(available * (decimal)(random.Next(3, 14) / 100.0), 0);
                if (wip > 0) balances.Add(new StockBalance(item.Code, "WH-WIP", wip, decimal.Round(wip * unitCost, 2)));
            }

            if (random.Next(100) < 30)
            {
                // The quarantine share is taken from the same available figure as WIP, not from
                // what is left after WIP.
                var quarantine = decimal.Round(available * (decimal)(random.Next(2, 9) / 100.0), 0);
                if (quarantine > 0) balances.Add(new StockBalance(item.Code, "WH-QA", quarantine, decimal.Round(quarantine * unitCost, 2)));
            }
        }

        return balances.ToArray();
    }

    private static StockMovement[] BuildMovements(DeterministicRandom random, IReadOnlyList<Item> items)
    {
        var movements = new List<StockMovement>();
        // Movement dates are offset forward from this point by Next(0, 121) days.
        var earliest = AsAt.AddDays(-120);
        for (var i = 0; i < 900; i++)
        {
            var item = random.Pick(items);
            // The kind is chosen after the item because the allowed kinds depend on its category.
            var kind = PickMovement(random, item);
            var magnitude = item.Category switch
            {
                ItemCategory.Cell => random.Next(200, 6000),
                ItemCategory.Bms => random.Next(10, 220),
                ItemCategory.FinishedPack => random.Next(1, 40),
                _ => random.Next(5, 260),
            };
            var quantity = (decimal)magnitude;
            // Issue, Scrap and Dispatch store a negative quantity, but the value is always
            // computed from the unsigned quantity at standard cost. The reference is drawn last,
            // after the date.
            movements.Add(new StockMovement(earliest.AddDays(random.Next(0, 121)), item.Code, WarehouseFor(kind), kind, kind is MovementKind.Issue or MovementKind.Scrap or MovementKind.Dispatch ? -quantity : quantity, decimal.Round(quantity * item.StandardCost, 2), ReferenceFor(random, kind)));
        }

        // The list is returned newest first. Movements on the same date keep their generation
        // order because the sort is stable.
        return movements.OrderByDescending(movement => movement.Date).ToArray();
    }

    /// <summary>
    /// Finished packs only get Completion, Dispatch, Transfer or Adjustment, and other items never
    /// get those first two. For example, a roll of 90 on a cell falls past 82 but under 92, so it
    /// gives Adjustment.
    /// </summary>
    private static MovementKind PickMovement(DeterministicRandom random, Item item)
    {
        var roll = random.Next(100);
        if (item.Category is ItemCategory.FinishedPack)
            return roll < 45 ? MovementKind.Completion : roll < 88 ? MovementKind.Dispatch : roll < 95 ? MovementKind.Transfer : MovementKind.Adjustment;
        return roll < 34 ? MovementKind.Receipt : roll < 72 ? MovementKind.Issue : roll < 82 ? MovementKind.Transfer : roll < 92 ? MovementKind.Adjustment : MovementKind.Scrap;
    }

    /// <summary>
    /// Transfer and Adjustment fall through to the raw material store.
    /// </summary>
    private static string WarehouseFor(MovementKind kind) => kind switch
    {
        MovementKind.Receipt => "WH-RM",
        MovementKind.Issue => "WH-WIP",
        MovementKind.Completion => "WH-FG",
        MovementKind.Dispatch => "WH-FG",
        MovementKind.Scrap => "WH-QA",
        _ => "WH-RM",
    };

    /// <summary>
    /// Each kind consumes one draw for its zero-padded number. For example, a Receipt drawing 7
    /// gives GRN-2026-0007.
    /// </summary>
    private static string ReferenceFor(DeterministicRandom random, MovementKind kind) => kind switch
    {
        MovementKind.Receipt => $"GRN-2026-{random.Next(1, 900):D4}",
        MovementKind.Issue or MovementKind.Completion => $"WO-2026-{random.Next(1, 400):D4}",
        MovementKind.Dispatch => $"DC-2026-{random.Next(1, 700):D4}",
        MovementKind.Transfer => $"ST-2026-{random.Next(1, 300):D4}",
        MovementKind.Scrap => $"NCR-2026-{random.Next(1, 160):D4}",
        _ => $"ADJ-2026-{random.Next(1, 200):D4}",
    };

    private static WorkOrder[] BuildWorkOrders(DeterministicRandom random, IReadOnlyList<Item> items)
    {
        // Only the three finished-pack items can be produced on a work order.
        var packs = items.Where(item => item.Category is ItemCategory.FinishedPack).ToArray();
        var orders = new List<WorkOrder>();
        for (var i = 1; i <= 64; i++)
        {
            var item = random.Pick(packs);
            var planned = (decimal)random.Next(4, 61);
            // a completed order is fully produced; an in-flight one has some work done; a held
            // one usually has partial output before QA stopped it
            var percent = random.Next(100);
            // Status rolls of 0–51 give Completed, 52–75 InProgress, 76–89 Planned, and 90 and
            // above Held.
            var status = percent < 52 ? WorkOrderStatus.Completed : percent < 76 ? WorkOrderStatus.InProgress : percent < 90 ? WorkOrderStatus.Planned : WorkOrderStatus.Held;
            // Scheduled dates run from 70 days before AsAt to a few weeks after it.
            var scheduled = AsAt.AddDays(random.Next(-70, 22));
            // For example, an InProgress order planned at 40 with a draw of 25 produces 40 × 0.40
            // = 16. A Held order can round down to 0.
            var produced = status switch
            {
                WorkOrderStatus.Completed => planned,
                WorkOrderStatus.InProgress => decimal.Round(planned * (decimal)(0.15 + random.Next(70) / 100.0), 0),
                WorkOrderStatus.Held => decimal.Round(planned * (decimal)(random.Next(55) / 100.0), 0),
                _ => 0m,
            };
            // No scrap draw is consumed when nothing was produced, which also changes the draws
            // that follow.
            var scrapped = produced == 0 ? 0 : decimal.Round(produced * (decimal)(random.Next(0, 9) / 100.0), 0);
            // Arguments are evaluated left to right, so the draws happen in this order: revision
            // letter (A–D), start offset (skipped for Planned orders), completion offset
            // (Completed only), line, supervisor, then hold reason (Held only).
            orders.Add(new WorkOrder($"WO-2026-{i:D4}", item.Code, $"rev {(char)('A' + random.Next(4))}", planned, produced, scrapped, scheduled, status is not WorkOrderStatus.Planned ? scheduled.AddDays(-random.Next(0, 4)) : null, status is WorkOrderStatus.Completed ? scheduled.AddDays(random.Next(0, 6)) : null, status, random.Pick(Lines), random.Pick(Supervisors), status is WorkOrderStatus.Held ? random.Pick(HoldReasons) : null));
        }

        return orders.OrderByDescending(order => order.ScheduledFor).ToArray();
    }

    private static SalesInvoice[] BuildInvoices(DeterministicRandom random, IReadOnlyList<Item> items, IReadOnlyList<Party> parties)
    {
        var customers = parties.Where(party => party.Kind == PartyKind.Customer).ToArray();
        // Sellable items are the two BMS boards and the three packs.
        var sellable = items.Where(item => item.SellingPrice > 0).ToArray();
        var invoices = new List<SalesInvoice>();
        for (var i = 1; i <= 78; i++)
        {
            var issued = AsAt.AddDays(-random.Next(0, 150));
            var lineCount = random.Next(1, 5);
            var lines = new List<SalesInvoiceLine>();
            for (var number = 1; number <= lineCount; number++)
            {
                var item = random.Pick(sellable);
                // Each line takes the item's selling price and a fixed rate of 18.
                lines.Add(new SalesInvoiceLine(number, item.Code, item.Name, item.HsnCode, (decimal)random.Next(1, 26), item.Uom, item.SellingPrice, 18m));
            }

            // The subtotal is the sum of each line's Total, however that record defines it.
            var subtotal = lines.Sum(line => line.Total);
            // posted invoices may not be fully paid yet, so the customer is exposed to some
            // receivables rather than every invoice being fully settled
            var roll = random.Next(100);
            // Status rolls of 0–87 give Posted, 88–95 Draft, and the rest Cancelled.
            var status = roll < 88 ? DocumentStatus.Posted : roll < 96 ? DocumentStatus.Draft : DocumentStatus.Cancelled;
            var paidRoll = status != DocumentStatus.Posted ? 0 : random.Next(100);
            // Only Posted invoices draw a payment roll. Below 58 the invoice is fully paid, below
            // 74 it is partly paid, and otherwise unpaid. For example, a subtotal of 10000 with a
            // part draw of 50 gives 5000.00 paid.
            var paid = status != DocumentStatus.Posted ? 0m : paidRoll < 58 ? subtotal : paidRoll < 74 ? decimal.Round(subtotal * (decimal)(random.Next(20, 80) / 100.0), 2) : 0m;
            var irnRoll = status == DocumentStatus.Draft || status == DocumentStatus.Cancelled ? 0 : random.Next(100);
            // Drafts have no IRN, and cancelled invoices count as registered. Posted invoices
            // split between Registered, Pending and Failed on a separate roll.
            var irn = status == DocumentStatus.Draft ? IrnState.NotApplicable
                : status == DocumentStatus.Cancelled ? IrnState.Registered
                : irnRoll < 86 ? IrnState.Registered
                : irnRoll < 94 ? IrnState.Pending : IrnState.Failed;
            // The number is left empty here. After the loop, invoices are numbered by issue date,
            // with ties kept in generation order, so the earliest becomes PRINOVIO/26-27/1; the
            // list is then returned newest first. A term of 30 days appears twice, so it is picked
            // twice as often.
            invoices.Add(new SalesInvoice(string.Empty, issued, issued.AddDays(random.Pick([15, 30, 30, 45, 60])), random.Pick(customers).Code, status, irn, paid, lines));
        }

        // invoice numbers follow issue order
        return invoices.Select((invoice, index) => (invoice, index)).OrderBy(pair => pair.invoice.IssuedOn).ThenBy(pair => pair.index).Select((pair, sequence) => pair.invoice with { Number = $"PRINOVIO/26-27/{sequence + 1}" }).OrderByDescending(invoice => invoice.IssuedOn).ToArray();
    }

    private static TenantDocument[] BuildDocuments(DeterministicRandom random, IReadOnlyList<SalesInvoice> invoices, IReadOnlyList<WorkOrder> workOrders)
    {
        // a daily-active tenant scans clean; a small, fixed share is held for quarantine rather
        // than every one being clean, so a demo shows nonzero quarantined evidence
        var scans = Deal(random, 120, (ScanState.Quarantined, 3), (ScanState.Pending, 5), (ScanState.Clean, 0));
        // Exactly 5 of the 120 documents carry the current-consent flag, at shuffled positions.
        var currentConsent = DealFlags(random, 120, 5);
        var documents = new List<TenantDocument>();
        for (var i = 1; i <= 120; i++)
        {
            // Any value of the enum can be picked, and kinds not named in the switches below fall
            // to their default branches.
            var kind = random.Pick(Enum.GetValues<DocumentKind>());
            // evidence runs from today back over a few months, with a small tail of older files
            var uploaded = random.Next(100) >= 17
                ? AsAt.AddDays(-random.Next(0, 200))
                : AsAt.AddDays(-random.Next(1150, 2600));
            // Test reports and photographs link to a work order, statutory documents and safety
            // data sheets to an invoice, and everything else to a generated lot number.
            var linkedTo = kind switch
            {
                DocumentKind.TestReport or DocumentKind.Photograph => random.Pick(workOrders).Number,
                DocumentKind.StatutoryDocument or DocumentKind.SafetyDataSheet => random.Pick(invoices).Number,
                _ => $"LOT-2026-{random.Next(1, 480):D4}",
            };
            // The size is a whole number of KiB in bytes. The last date is eight years after
            // upload for statutory documents and three years otherwise. The scan state and consent
            // flag come from the pre-dealt arrays by position.
            documents.Add(new TenantDocument($"DOC-{i:D5}", NameFor(random, kind, linkedTo), kind, random.Next(48, 14_000) * 1024L, uploaded, random.Pick(Supervisors), linkedTo, scans[i - 1], Hash(random), uploaded.AddYears(kind == DocumentKind.StatutoryDocument ? 8 : 3), currentConsent[i - 1]));
        }

        // Documents are returned newest upload first, so the DOC numbers are not in order in the
        // result.
        return documents.OrderByDescending(document => document.UploadedOn).ToArray();
    }

    private static string NameFor(DeterministicRandom random, DocumentKind kind, string linkedTo)
    {
        // Only test reports draw a random value here, to choose csv or pdf, so other kinds consume
        // no draw.
        var extension = kind switch
        {
            DocumentKind.Photograph => "jpg",
            DocumentKind.StatutoryDocument => "pdf",
            DocumentKind.TestReport => random.Next(2) == 0 ? "csv" : "pdf",
            _ => "pdf",
        };
        var slug = kind switch
        {
            DocumentKind.CertificateOfAnalysis => "coa",
            DocumentKind.SafetyDataSheet => "sds",
            DocumentKind.TestReport => "eol-test",
            DocumentKind.Photograph => "goods-in",
            DocumentKind.StatutoryDocument => "tax-invoice",
            _ => "pod",
        };
        // Invoice numbers contain '/', which is replaced so the result can be used as a file name.
        // For example, PRINOVIO/26-27/5 becomes tax-invoice-PRINOVIO-26-27-5.pdf.
        return $"{slug}-{linkedTo.Replace('/', '-')}.{extension}";
    }

    /// <summary>
    /// Builds an exact distribution so rare quarantine cannot vanish by chance; shuffled after
    /// dealing so position in the list is not predictable from the label.
    /// </summary>
    private static T[] Deal<T>(DeterministicRandom random, int count, params (T Value, int Quota)[] quotas)
    {
        // Values are placed quota by quota from the front, and placement stops once count is
        // reached even if a quota is unfinished.
        var values = new T[count];
        var next = 0;
        foreach (var (value, quota) in quotas)
        {
            for (var placed = 0; placed < quota && next < count; placed++) values[next++] = value;
        }

        // The last tuple's value fills every unplaced slot whatever its own quota is, so at least
        // one tuple is required or this index throws.
        var remainder = quotas[^1].Value;
        while (next < count) values[next++] = remainder;
        // Shuffling spreads the dealt values across positions; without it the rare states would
        // always come first.
        Shuffle(random, values);
        return values;
    }

    private static bool[] DealFlags(DeterministicRandom random, int count, int trueCount)
    {
        var values = new bool[count];
        // The first trueCount slots are set, capped at count, and the shuffle then scatters them.
        for (var i = 0; i < trueCount && i < count; i++) values[i] = true;
        Shuffle(random, values);
        return values;
    }

    private static void Shuffle<T>(DeterministicRandom random, T[] values)
    {
        // This is a Fisher–Yates shuffle. It walks down from the end and swaps each slot with one
        // at or before it, using Length − 1 draws.
        for (var i = values.Length - 1; i > 0; i--)
        {
            var index = random.Next(i + 1);
            (values[i], values[index]) = (values[index], values[i]);
        }
    }

    private static string Hash(DeterministicRandom random)
    {
        var characters = new char[64];
        // The result is 64 random hex characters, the shape of a SHA-256 digest, but it is not
        // computed from any content.
        for (var i = 0; i < characters.Length; i++) characters[i] = "0123456789abcdef"[random.Next(16)];
        return new string(characters);
    }
}
