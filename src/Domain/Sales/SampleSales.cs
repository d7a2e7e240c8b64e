/*
 * Builds a repeatable sample sales book from a tenant snapshot. Non-posted invoices become sales
 * orders, posted invoices become sales invoices with GST split by supply type, and their settled
 * amounts become customer receipts. Derive walks invoices in issue-date order and collects pending
 * payments, then replays those payments in received-date order to number receipts and append
 * settlements to the invoice details. Every id, payment delay, mode and reference comes from
 * SHA-256 of fixed text, so the same snapshot always yields the same output. Finally the lists are
 * flipped to newest first, and customer balances and summary totals are measured against the
 * snapshot's AsAt date.
 */
using System.Security.Cryptography;
using System.Text;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Domain.Sales;

/// <summary>
/// Sample selling history derived from the same deterministic tenant snapshot as purchases.
/// </summary>
public sealed class SampleSales
{
    /// <summary>
    /// Compared with the first two characters of each customer GSTIN to choose intra- or
    /// inter-state supply.
    /// </summary>
    public const string SiteStateCode = "29";
    /// <summary>
    /// Indexed by Hash(invoice number) % 6; listing bank_transfer and upi twice makes them twice as
    /// likely as cheque or cash.
    /// </summary>
    private static readonly string[] Modes = ["bank_transfer", "upi", "bank_transfer", "cheque", "upi", "cash"];
    private const string SellerGstin = "29AABCT1332L1ZT";
    private const string Subject = "tenant:oidc-sha256:0000000000000000000000000000000000000000000000000000000000000000";
    private const string Store = "WH-FG";

    private SampleSales(
        SalesBook book,
        IReadOnlyDictionary<Guid, SalesOrderDetail> orders,
        IReadOnlyDictionary<Guid, SalesInvoiceDetail> invoices)
    {
        Book = book;
        OrderDetails = orders;
        InvoiceDetails = invoices;
    }

    /// <summary>
    /// Reuses the purchases entity id, so sales and purchase samples belong to the same entity.
    /// </summary>
    public static Guid EntityId => SamplePurchases.EntityId;
    public SalesBook Book { get; }
    public IReadOnlyDictionary<Guid, SalesOrderDetail> OrderDetails { get; }
    public IReadOnlyDictionary<Guid, SalesInvoiceDetail> InvoiceDetails { get; }

    /// <summary>
    /// A null tenant throws. Duplicate customer or item codes make ToDictionary throw, and an
    /// invoice whose party is not a customer throws KeyNotFoundException at the lookup below.
    /// </summary>
    public static SampleSales Derive(TenantSnapshot tenant)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        var asAt = tenant.AsAt;
        var parties = tenant.Parties.Where(party => party.Kind == PartyKind.Customer)
            .ToDictionary(party => party.Code, StringComparer.Ordinal);
        var items = tenant.Items.ToDictionary(item => item.Code, StringComparer.Ordinal);
        var entityId = EntityId;
        var warehouse = Id("warehouse", Store);
        var invoiceRows = new List<SalesInvoiceSummary>();
        var invoiceDetails = new Dictionary<Guid, SalesInvoiceDetail>();
        var orderRows = new List<SalesOrderSummary>();
        var orderDetails = new Dictionary<Guid, SalesOrderDetail>();
        var payments = new List<(DateOnly On, Guid CustomerId, Guid InvoiceId, long Amount, string Number)>();
        // Counts only non-posted invoices, so order numbers follow issue date and have no gaps.
        var orderNumber = 0;

        foreach (var invoice in tenant.Invoices.OrderBy(invoice => invoice.IssuedOn).ThenBy(
                     invoice => invoice.Number, StringComparer.Ordinal))
        {
            var party = parties[invoice.PartyCode];
            var customerId = Id("customer", party.Code);
            // Assumes a GSTIN of at least two characters; a shorter one makes the range throw.
            var stateCode = party.Gstin[..2];
            var supplyType = stateCode == SiteStateCode ? "intra" : "inter";

            if (invoice.Status != DocumentStatus.Posted)
            {
                orderNumber++;
                var orderId = Id("order", invoice.Number);
                // For example, the third non-posted invoice gives "SO/26-27/0003".
                var number = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"SO/26-27/{orderNumber:D4}");
                // Any status other than Draft or Posted is treated as cancelled.
                var state = invoice.Status == DocumentStatus.Draft
                    ? "quoted" : "cancelled";
                // Unit price is scaled to paise without rounding, and tax percent becomes
                // truncated hundredths, so 18% gives 1800 and 2.5% gives 250.
                var lines = invoice.Lines.Select(line => new SalesOrderLine(
                    line.LineNumber, Id("item", line.ItemCode), line.ItemCode, line.Description,
                    line.Quantity, line.Uom, line.UnitPrice * 100m, (int)(line.TaxPercent * 100m),
                    0m)).ToList();
                // Orders carry the invoice's taxable amount and record zero tax.
                var taxable = Paise(invoice.Taxable);
                orderRows.Add(new SalesOrderSummary(orderId, number, entityId, customerId,
                    party.Code, party.Name, invoice.IssuedOn, invoice.DueOn, state, lines.Count,
                    taxable, 0, Stamp(invoice.IssuedOn)));
                orderDetails[orderId] = new SalesOrderDetail(orderId, number, entityId, customerId,
                    party.Code, party.Name, null, null, invoice.IssuedOn, invoice.DueOn, state,
                    null, state == "cancelled" ? "Customer withdrew" : null, taxable, 0,
                    Subject, Stamp(invoice.IssuedOn), lines);
                continue;
            }

            var invoiceId = Id("invoice", invoice.Number);
            var detailLines = new List<SalesInvoiceLine>();
            long subtotal = 0, igst = 0, cgst = 0, sgst = 0;
            foreach (var line in invoice.Lines)
            {
                var taxable = Paise(line.Taxable);
                var tax = Paise(line.Tax);
                // For intra-state supply the tax is halved with integer division and SGST takes
                // the remainder, so 1801 paise gives CGST 900 and SGST 901. For inter-state supply
                // all of it goes to IGST.
                var lineCgst = supplyType == "intra" ? tax / 2 : 0;
                var lineSgst = supplyType == "intra" ? tax - lineCgst : 0;
                var lineIgst = supplyType == "inter" ? tax : 0;
                subtotal += taxable;
                cgst += lineCgst;
                sgst += lineSgst;
                igst += lineIgst;
                // Uses the item master name when the code is known and falls back to the line
                // description otherwise.
                var name = items.TryGetValue(line.ItemCode, out var item) ? item.Name : line.Description;
                detailLines.Add(new SalesInvoiceLine(line.LineNumber, null, Id("item", line.ItemCode),
                    line.ItemCode, name, line.HsnCode, line.Quantity, line.Uom,
                    line.UnitPrice * 100m, taxable, (int)(line.TaxPercent * 100m), lineCgst,
                    lineSgst, lineIgst, null, null, Array.Empty<string>(),
                    Id("movement", invoice.Number + ":" + line.LineNumber.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)), 0m));
            }

            var total = subtotal + cgst + sgst + igst;
            // Capping at the total stops an overpaid snapshot from driving the outstanding amount
            // below zero.
            var settled = Math.Min(Paise(invoice.Settled), total);
            if (settled > 0)
            {
                // Delay is 3 to 22 days; a hash remainder of 7 gives 10 days after issue. A date
                // past AsAt is pulled back to AsAt.
                var delay = 3 + (int)(Hash(invoice.Number) % 20);
                var receivedOn = invoice.IssuedOn.AddDays(delay) > asAt ? asAt : invoice.IssuedOn.AddDays(delay);
                payments.Add((receivedOn, customerId, invoiceId, settled, invoice.Number));
            }

            invoiceRows.Add(new SalesInvoiceSummary(invoiceId, invoice.Number, entityId, customerId,
                party.Code, party.Name, party.Gstin, null, null, warehouse, Store, invoice.IssuedOn,
                invoice.DueOn, stateCode,
                supplyType, subtotal, cgst + sgst + igst, total, settled, total - settled, false,
                Id("voucher", invoice.Number), Stamp(invoice.IssuedOn)));
            invoiceDetails[invoiceId] = new SalesInvoiceDetail(invoiceId, invoice.Number, entityId,
                SellerGstin, customerId, party.Code, party.Name, party.Gstin, null, null, warehouse,
                Store, SiteStateCode, stateCode, null,
                stateCode, supplyType, invoice.IssuedOn, invoice.DueOn,
                subtotal, cgst, sgst, igst, 0, total, settled, total - settled, "dispatched",
                Id("voucher", invoice.Number), null, Subject, Stamp(invoice.IssuedOn), detailLines,
                Array.Empty<InvoiceSettlement>(), null, null, null);
        }

        var receiptRows = new List<CustomerReceipt>();
        var receiptNumber = 0;
        // Sorting by received date, with ties broken by ordinal invoice number, makes receipt
        // numbers rise with date.
        foreach (var payment in payments.OrderBy(payment => payment.On).ThenBy(payment => payment.Number, StringComparer.Ordinal))
        {
            receiptNumber++;
            var receiptId = Id("receipt", payment.Number);
            var voucherId = Id("receipt-voucher", payment.Number);
            // The summary row supplies the customer code and name for the receipt.
            var invoice = invoiceRows.First(row => row.InvoiceId == payment.InvoiceId);
            var mode = Modes[(int)(Hash(payment.Number) % (uint)Modes.Length)];
            // Bank and UPI payments get "UTR" plus nine hash digits, cheques get "CHQ " plus six,
            // and cash has no reference.
            var reference = mode switch
            {
                "bank_transfer" or "upi" => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"UTR{Hash(payment.Number + ":utr") % 1000000000:D9}"),
                "cheque" => string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"CHQ {Hash(payment.Number + ":chq") % 1000000:D6}"),
                _ => null
            };
            // Cash posts to account code 1010 and every other mode to 1210; the account id is
            // derived from that same code.
            receiptRows.Add(new CustomerReceipt(receiptId, entityId, payment.CustomerId,
                invoice.CustomerCode, invoice.CustomerName, voucherId, receiptNumber, "RCT",
                payment.On, Id("account", mode == "cash" ? "1010" : "1210"),
                mode == "cash" ? "1010" : "1210", payment.Amount, payment.Amount, mode,
                reference, null, Stamp(payment.On)));
            // Records are immutable, so the detail is replaced by a copy whose settlement array
            // has this receipt appended.
            invoiceDetails[payment.InvoiceId] = invoiceDetails[payment.InvoiceId] with
            {
                Settlements = invoiceDetails[payment.InvoiceId].Settlements.Concat(
                    [new InvoiceSettlement(voucherId, "receipt", payment.On, payment.Amount,
                        reference)]).ToArray()
            };
        }
        // Rows were built in ascending date order and are reversed here so each list reads newest
        // first.
        receiptRows.Reverse();
        invoiceRows.Reverse();
        orderRows.Reverse();
        // monthStart bounds the month-to-date invoice and receipt totals. weekOut bounds invoices
        // due from AsAt through seven days later, inclusive.
        var monthStart = new DateOnly(asAt.Year, asAt.Month, 1);
        var weekOut = asAt.AddDays(7);
        var open = invoiceRows.Where(invoice => invoice.OutstandingMinor > 0).ToList();
        // Lists only customers that have at least one invoice or order, sorted by code. Each gets
        // a count of quoted or open orders, its total outstanding, and the part of it already past
        // due.
        var receivables = tenant.Parties.Where(party => party.Kind == PartyKind.Customer)
            .Select(party => (Party: party, Id: Id("customer", party.Code)))
            .Where(pair => invoiceRows.Any(invoice => invoice.CustomerId == pair.Id)
                || orderRows.Any(order => order.CustomerId == pair.Id))
            .OrderBy(pair => pair.Party.Code, StringComparer.Ordinal)
            .Select(pair => new CustomerAccount(pair.Id, pair.Party.Code, pair.Party.Name,
                orderRows.Count(order => order.CustomerId == pair.Id
                    && order.State is "quoted" or "open" or "partly_invoiced"),
                invoiceRows.Where(invoice => invoice.CustomerId == pair.Id)
                    .Sum(invoice => invoice.OutstandingMinor),
                invoiceRows.Where(invoice => invoice.CustomerId == pair.Id && invoice.DueOn < asAt)
                    .Sum(invoice => invoice.OutstandingMinor), 0, null, 30))
            .ToList();
        // Open-order counts check "open" and "partly_invoiced", but this builder only emits
        // "quoted" and "cancelled", so those counts come out zero here.
        return new SampleSales(new SalesBook(
            new SalesSummary(entityId, orderRows.Count(order => order.State == "quoted"),
                orderRows.Count(order => order.State is "open" or "partly_invoiced"), 0,
                invoiceRows.Where(invoice => invoice.InvoiceDate >= monthStart)
                    .Sum(invoice => invoice.TotalMinor), open.Count,
                open.Sum(invoice => invoice.OutstandingMinor),
                open.Where(invoice => invoice.DueOn >= asAt && invoice.DueOn <= weekOut)
                    .Sum(invoice => invoice.OutstandingMinor),
                open.Where(invoice => invoice.DueOn < asAt).Sum(invoice => invoice.OutstandingMinor),
                receiptRows.Where(receipt => receipt.ReceivedOn >= monthStart)
                    .Sum(receipt => receipt.AmountMinor), 0),
            orderRows, invoiceRows, receiptRows, [], receivables), orderDetails, invoiceDetails);
    }

    /// <summary>
    /// The GUID is the first 16 bytes of SHA-256 over a prefixed kind and key, so equal pairs
    /// always map to the same id and different kinds do not collide on the same key.
    /// </summary>
    public static Guid Id(string kind, string key)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes("dalvodor-sample-sales:" + kind + ":" + key))[..16]);

    /// <summary>
    /// Rounds half away from zero, so 12.345 rupees becomes 1235 paise; values too large for long
    /// throw on the cast.
    /// </summary>
    private static long Paise(decimal rupees) => (long)decimal.Round(
        rupees * 100m, 0, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Reads the first four digest bytes as an unsigned integer in the machine's byte order.
    /// </summary>
    private static uint Hash(string text)
        => BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(text)), 0);
    /// <summary>
    /// Every timestamp is set to 10:30 at a fixed UTC+05:30 offset on the given day.
    /// </summary>
    private static DateTimeOffset Stamp(DateOnly on) => new(on.ToDateTime(new TimeOnly(10, 30)),
        TimeSpan.FromHours(5.5));
}
