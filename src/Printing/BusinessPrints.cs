/*
 * Turns sales, purchase, inventory and accounts records into PrintedDocument values, each built
 * from a letterhead, party blocks, label–value header pairs, column definitions, rows of
 * preformatted string cells, totals, notes and a list of copies. Most builders first await
 * Letterheads for the entity's letterhead and the party's block, then format every figure through
 * the shared private helpers. Amounts travel as long paise and are formatted under one fixed en-IN
 * culture. The invoice prints its stored totals, while orders, receipts and returns sum their own
 * lines after rounding each line to whole paise. Sums of paise are checked, so an overflow throws
 * instead of printing a wrapped figure.
 */
using System.Globalization;
using Dalvodor.Windows.ClientGate.Domain.Arap;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Builds the day-to-day business papers — invoices, orders, receipts, vouchers, returns, statements,
/// stock lists and challans — as a <see cref="PrintedDocument"/> on the entity's letterhead.
/// </summary>
public static class BusinessPrints
{
	/// <summary>
	/// Every number and date here is formatted with this culture, so the printout reads the same
	/// whatever culture the machine runs under, including en-IN's lakh grouping of digits.
	/// </summary>
	private static readonly CultureInfo India = CultureInfo.GetCultureInfo("en-IN");

	/// <summary>The three copies of a delivery challan.</summary>
	public static IReadOnlyList<string> ChallanCopies { get; } = ["Original for consignee", "Duplicate for transporter", "Triplicate for consignor"];

	/// <summary>Money to a voucher, with its sign where it has one.</summary>
	public static string Money(long paise)
		=> (paise < 0 ? "−" : string.Empty) + "₹" + (Math.Abs(paise) / 100m).ToString("N2", India);

	/// <summary>A rate: paise in, rupees out, rounded to two places.</summary>
	public static string Rate(decimal paise)
		=> (paise < 0 ? "−" : string.Empty) + "₹" + decimal.Round(Math.Abs(paise) / 100m, 2, MidpointRounding.AwayFromZero).ToString("N2", India);

	/// <summary>
	/// The format keeps up to six decimal places and drops trailing zeros, so 2.500 with unit "kg"
	/// prints as "2.5 kg" and 12 prints as "12 kg".
	/// </summary>
	private static string Quantity(decimal quantity, string unit)
		=> quantity.ToString("0.######", India) + " " + unit;

	/// <summary>
	/// Printed dates take the form of two-digit day, abbreviated month and four-digit year, with
	/// the month abbreviation taken from the en-IN culture.
	/// </summary>
	private static string Day(DateOnly day) => day.ToString("dd MMM yyyy", India);

	/// <summary>
	/// The rate arrives in basis points, so 1800 prints as "18%" and 250 as "2.5%". No more than
	/// two decimal places print, which is exact for any whole number of basis points.
	/// </summary>
	private static string Percent(int basisPoints) => (basisPoints / 100m).ToString("0.##", India) + "%";

	/// <summary>
	/// A prefix that already ends in a slash or hyphen is joined straight to the number, and any
	/// other prefix gets a space. So "INV/" and 42 give "INV/42", while "PAY" and 42 give "PAY 42".
	/// The number is written without digit grouping.
	/// </summary>
	private static string Numbered(string prefix, long number)
		=> prefix.EndsWith('/') || prefix.EndsWith('-')
			? prefix + number.ToString(India)
			: prefix + " " + number.ToString(India);

	/// <summary>
	/// These two columns are shared by the payment and receipt vouchers. As in every table here,
	/// the text column is given NaN as its width, and the amount column passes true as its third
	/// argument, like the other money columns.
	/// </summary>
	private static readonly IReadOnlyList<PrintedColumn> VoucherColumns =
	[
		new("Particulars", double.NaN, false),
		new("Amount", 130, true),
	];

	/// <summary>A sales invoice on its way to the customer.</summary>
	public static async Task<PrintedDocument> InvoiceAsync(SalesInvoiceDetail invoice, string companyName)
	{
		// A null invoice throws at once. The awaits below run one after another, and this order
		// matters: the store's site lookup must finish before the letterhead is read for that
		// site.
		ArgumentNullException.ThrowIfNull(invoice);
		// The letterhead is read for the site of the store the invoice was raised from, and is
		// given the invoice's own seller GSTIN.
		var legal = await Letterheads.SiteOfStoreAsync(invoice.WarehouseId);
		var body = await Letterheads.ReadAsync(invoice.LegalEntityId, legal, invoice.SellerGstin, companyName);
		// The customer's name falls back in three steps: the party's current legal name first,
		// then the name stored on the invoice, then the customer code.
		var customer = await Letterheads.PartyAsync(invoice.CustomerId);
		var customerName = customer?.CurrentRevision?.LegalName ?? invoice.CustomerName ?? invoice.CustomerCode;

		// The addresses the invoice names, found on the party; the default address stands in when the
		// billed-to one is not found.
		var billTo = customer?.Addresses.FirstOrDefault(a => a.AddressId == invoice.BillToAddressId)
			?? customer?.Addresses.FirstOrDefault(a => a.IsDefault);
		// The ship-to address has no fallback. If it is not among the party's addresses, no
		// "Shipped to" block prints at all.
		var shipTo = customer?.Addresses.FirstOrDefault(a => a.AddressId == invoice.ShipToAddressId);

		// When neither the billed-to nor the default address is found, the block shrinks to one
		// line with the state name and code. That line uses the bill-to state code, or the place
		// of supply when the code is null.
		var customerLines = billTo is not null ? Letterheads.AddressLines(billTo).ToList() : new List<string> { $"{SalesWords.StateName(invoice.BillToStateCode ?? invoice.PlaceOfSupply)} ({invoice.BillToStateCode ?? invoice.PlaceOfSupply})" };
		// A null customer GSTIN prints the word "Unregistered" in its place.
		customerLines.Add(invoice.CustomerGstin is { } gstin ? $"GSTIN {gstin}" : "Unregistered");

		var parties = new List<PrintedParty> { new("Billed to", customerName, customerLines) };
		// A second block prints only when the ship-to address exists and differs from the
		// billed-to one. When no billed-to address was found, billTo?.AddressId is null, so any
		// ship-to address found still prints.
		if (shipTo is not null && shipTo.AddressId != billTo?.AddressId)
			parties.Add(new PrintedParty("Shipped to", customerName, Letterheads.AddressLines(shipTo)));

		// The reverse-charge entry is printed as "No" whatever the invoice holds.
		var meta = new List<(string Label, string Value)>
		{
			("Invoice date", Day(invoice.InvoiceDate)),
			("Due on", Day(invoice.DueOn)),
			("Place of supply", $"{SalesWords.StateName(invoice.PlaceOfSupply)} ({invoice.PlaceOfSupply})"),
			("Reverse charge", "No"),
		};
		if (invoice.OrderNumber is { } order)
			meta.Add(("Against order", order));

		// Item lines and free-typed lines are merged into one table, in LineNo order. OrderBy is a
		// stable sort, so when two lines share a number, the item line stays ahead of the typed
		// line. Each Amount cell adds the taxable value and tax in checked arithmetic, so an
		// overflow throws OverflowException.
		var rows = invoice.Lines.Select(line => (
			LineNo: line.LineNo,
			Cells: (IReadOnlyList<string>)
		[
			line.LineNo.ToString(India),
			(line.ItemName ?? line.ItemCode) + "\n" + line.ItemCode + (line.LotCode is { Length: > 0 } lot ? "  ·  lot " + lot : string.Empty) + (line.Serials.Count > 0 ? "  ·  " + string.Join(", ", line.Serials) : string.Empty),
			line.HsnSacCode ?? string.Empty,
			Quantity(line.Quantity, line.UqcCode),
			Rate(line.RateMinor),
			Money(line.TaxableMinor),
			Percent(line.TaxRateBp) + "\n" + Money(line.TaxMinor),
			Money(checked(line.TaxableMinor + line.TaxMinor)),
		]
		)).Concat(invoice.TypedLines.Select(line => (
			LineNo: line.LineNo,
			Cells: (IReadOnlyList<string>)
		[
			line.LineNo.ToString(India),
			line.Description,
			line.HsnSacCode ?? string.Empty,
			Quantity(line.Quantity, line.UqcCode),
			Rate(line.RateMinor),
			Money(line.TaxableMinor),
			Percent(line.TaxRateBp) + "\n" + Money(line.TaxMinor),
			Money(checked(line.TaxableMinor + line.TaxMinor)),
		]
		))).OrderBy(row => row.LineNo).Select(row => row.Cells).ToList();

		// Unlike the table rows, the totals are taken straight from the figures stored on the
		// invoice. They are not recomputed from the lines.
		var totalLines = new List<PrintedTotal>
		{
			new("Taxable value", Money(invoice.TaxableMinor), false),
		};
		// Only the exact value "intra" prints CGST and SGST. Any other value, null included,
		// prints one IGST line.
		if (invoice.TaxSplit == "intra")
		{
			totalLines.Add(new("CGST", Money(invoice.CgstMinor), false));
			totalLines.Add(new("SGST", Money(invoice.SgstMinor), false));
		}
		else
		{
			totalLines.Add(new("IGST", Money(invoice.IgstMinor), false));
		}
		// A round-off line prints only when it is not zero. A negative round-off prints with the
		// minus sign.
		if (invoice.RoundOffMinor != 0) totalLines.Add(new("Rounded off", Money(invoice.RoundOffMinor), false));
		totalLines.Add(new("Total", Money(invoice.TotalMinor), true));

		var footer = new List<string>();
		if (invoice.Notes is { Length: > 0 } notes) footer.Add(notes);

		// The invoice is the only builder here that passes true before the copies and that prints
		// PrintedDocument.InvoiceCopies. It also prints the letterhead's invoice terms.
		return new PrintedDocument(
			"Tax Invoice", invoice.Number, body, parties, meta,
			[
				new PrintedColumn("#", 24, true),
				new PrintedColumn("Description", double.NaN, false),
				new PrintedColumn("HSN/SAC", 62, false),
				new PrintedColumn("Qty", 62, true),
				new PrintedColumn("Rate", 74, true),
				new PrintedColumn("Taxable", 82, true),
				new PrintedColumn("GST", 70, true),
				new PrintedColumn("Amount", 86, true),
			],
			rows, totalLines, IndianWords.Rupees(invoice.TotalMinor), footer, body.InvoiceTerms, true, PrintedDocument.InvoiceCopies);
	}

	/// <summary>A sales order, or a quotation while the order is still quoted.</summary>
	public static async Task<PrintedDocument> SalesOrderAsync(SalesOrderDetail order, string companyName)
	{
		ArgumentNullException.ThrowIfNull(order);
		// Here the letterhead is read for the entity alone, with no site and no seller GSTIN,
		// unlike the invoice.
		var body = await Letterheads.ReadAsync(order.LegalEntityId, companyName: companyName);
		var customer = await Letterheads.PartyAsync(order.CustomerId);
		var customerName = customer?.CurrentRevision?.LegalName ?? order.CustomerName ?? order.CustomerCode;
		// The address falls back from the billed-to address to the party's default one. When
		// neither is found, the block lists no address lines.
		var address = customer?.Addresses.FirstOrDefault(a => a.AddressId == order.BillToAddressId)
			?? customer?.Addresses.FirstOrDefault(a => a.IsDefault);
		var customerLines = address is not null ? Letterheads.AddressLines(address).ToList() : new List<string>();
		// Only the first registration whose status is exactly "active" is printed. A party with
		// none prints no GSTIN line at all, not "Unregistered".
		var registration = customer?.Registrations.FirstOrDefault(r => r.Status == "active");
		if (registration is not null) customerLines.Add("GSTIN " + registration.Gstin);

		// Only the exact state "quoted" turns the paper into a quotation. That choice changes the
		// title, the party label and both date labels.
		var quotation = order.State == "quoted";
		var meta = new List<(string Label, string Value)> { (quotation ? "Quoted on" : "Ordered on", Day(order.OrderedOn)) };
		if (order.ExpectedOn is { } wanted) meta.Add((quotation ? "Valid to" : "Wanted by", Day(wanted)));

		// The totals are built up from the lines below, not read from the order, so the total
		// always agrees with the rows as printed.
		long goods = 0, tax = 0;
		var rows = new List<IReadOnlyList<string>>();
		foreach (var line in order.Lines)
		{
			// Each line's value is quantity times rate, rounded to whole paise with halves going
			// away from zero. For example, 3 × 3333.5 = 10000.5, which becomes 10001. A result
			// outside long's range makes the cast throw.
			var lineValue = (long)decimal.Round(line.Quantity * line.RateMinor, 0, MidpointRounding.AwayFromZero);
			// The GST is the rounded value times the basis points, divided by 10,000 and rounded
			// again. Continuing the example, 10001 × 1800 / 10000 = 1800.18, which rounds to 1800
			// paise.
			var lineTax = (long)decimal.Round(checked(lineValue * line.TaxRateBp) / 10_000m, 0, MidpointRounding.AwayFromZero);
			goods = checked(goods + lineValue);
			tax = checked(tax + lineTax);
			rows.Add(
			[
				line.LineNo.ToString(India),
				(line.ItemName ?? line.ItemCode) + "\n" + line.ItemCode,
				Quantity(line.Quantity, line.UqcCode),
				Rate(line.RateMinor),
				Money(lineValue),
				Percent(line.TaxRateBp) + "\n" + Money(lineTax),
				Money(checked(lineValue + lineTax)),
			]);
		}

		var totals = new List<PrintedTotal>
		{
			new("Value before GST", Money(goods), false),
			new("GST", Money(tax), false),
			new("Total", Money(checked(goods + tax)), true),
		};

		// This note always prints, because an order states one GST figure per line and the
		// CGST/SGST or IGST split is only fixed at invoicing.
		var notes = new List<string>
		{
			"GST is split as CGST and SGST, or as IGST, by the place of supply on the invoice.",
		};
		if (!string.IsNullOrWhiteSpace(order.Notes)) notes.Add(order.Notes);
		// The amount in words uses the same checked goods-plus-tax sum as the Total line. The
		// paper prints one copy with an empty label.
		return new PrintedDocument(
			quotation ? "Quotation" : "Sales Order", order.Number, body,
			[new PrintedParty(quotation ? "Quoted to" : "Ordered by", customerName, customerLines)],
			meta,
			[
				new PrintedColumn("#", 24, true),
				new PrintedColumn("Description", double.NaN, false),
				new PrintedColumn("Qty", 70, true),
				new PrintedColumn("Rate", 80, true),
				new PrintedColumn("Value", 90, true),
				new PrintedColumn("GST", 80, true),
				new PrintedColumn("Amount", 92, true),
			],
			rows, totals, IndianWords.Rupees(checked(goods + tax)), notes, body.InvoiceTerms, false, [string.Empty]);
	}

	/// <summary>
	/// A goods receipt note: what came in, into which store, against whose order, and at what value.
	/// It prints no GST.
	/// </summary>
	public static async Task<PrintedDocument> GoodsReceiptAsync(GoodsReceiptDetail receipt, string companyName)
	{
		ArgumentNullException.ThrowIfNull(receipt);
		// The letterhead takes the receiving store's site but no seller GSTIN, since no tax prints
		// on a goods receipt.
		var legal = await Letterheads.SiteOfStoreAsync(receipt.WarehouseId);
		var body = await Letterheads.ReadAsync(receipt.LegalEntityId, legal, null, companyName);
		var supplier = await Letterheads.PartyBlockAsync("Supplier", receipt.SupplierId, receipt.SupplierName ?? receipt.SupplierCode);

		var meta = new List<(string Label, string Value)>
		{
			("Received on", Day(receipt.ReceivedOn)),
			("Into store", receipt.WarehouseCode),
			("Supplier's challan", $"{receipt.ChallanNumber} of {Day(receipt.ChallanDate)}"),
		};
		// The order number is added only when one is present. Transporter, vehicle and e-way bill
		// follow only when they hold text, and always in that order.
		if (receipt.OrderNumber is { } order) meta.Add(("Against order", order));
		foreach (var (label, value) in new[]
		{
			("Transporter", receipt.Transporter),
			("Vehicle", receipt.VehicleNumber),
			("E-way bill", receipt.EwayBillNumber),
		})
			if (value is { Length: > 0 }) meta.Add((label, value));

		long goods = 0;
		var rows = new List<IReadOnlyList<string>>();
		foreach (var line in receipt.Lines)
		{
			// A line's value is quantity times rate, rounded to whole paise with halves going away
			// from zero, and no tax is added.
			var value = (long)decimal.Round(line.Quantity * line.RateMinor, 0, MidpointRounding.AwayFromZero);
			goods = checked(goods + value);
			var detail = line.ItemCode
				+ (line.LotCode is { Length: > 0 } lot ? "  ·  lot " + lot : string.Empty)
				+ (line.Serials.Count > 0 ? "  ·  " + string.Join(", ", line.Serials) : string.Empty);
			rows.Add(
			[
				line.LineNo.ToString(India),
				(line.ItemName ?? line.ItemCode) + "\n" + detail,
				Quantity(line.Quantity, line.UqcCode),
				Rate(line.RateMinor),
				Money(value),
			]);
		}

		var totals = new List<PrintedTotal> { new("Goods value", Money(goods), false) };
		// Freight and charges print as a line only when they are not zero, but they are always
		// added into the received value below.
		if (receipt.ChargesMinor != 0) totals.Add(new("Freight and charges", Money(receipt.ChargesMinor), false));
		totals.Add(new("Received value", Money(checked(goods + receipt.ChargesMinor)), true));

		var notes = new List<string>();
		// The reversal note prints only for the exact state "reversed". A null reason simply
		// leaves the sentence empty after the colon.
		if (receipt.State == "reversed") notes.Add("This receipt has been undone: " + receipt.ReversalReason);
		if (!string.IsNullOrWhiteSpace(receipt.Notes)) notes.Add(receipt.Notes);

		// No amount in words and no terms are passed, so this paper carries neither.
		return new PrintedDocument(
			"Goods Receipt Note", receipt.Number, body,
			[supplier],
			meta,
			[
				new PrintedColumn("#", 24, true),
				new PrintedColumn("Item", double.NaN, false),
				new PrintedColumn("Qty", 80, true),
				new PrintedColumn("Rate", 96, true),
				new PrintedColumn("Value", 106, true),
			],
			rows, totals, null, notes, null, false, [string.Empty]);
	}

	/// <summary>A purchase order on its way to the supplier: what is wanted, where, by when and at what rates.</summary>
	public static async Task<PrintedDocument> PurchaseOrderAsync(PurchaseOrderDetail order, string companyName)
	{
		ArgumentNullException.ThrowIfNull(order);
		// The letterhead uses a site only when the order names a store to deliver to. Otherwise it
		// is read with no site.
		var legal = order.DeliverToWarehouseId is { } store ? await Letterheads.SiteOfStoreAsync(store) : null;
		var body = await Letterheads.ReadAsync(order.LegalEntityId, legal, null, companyName);
		var supplier = await Letterheads.PartyBlockAsync("Ordered from", order.SupplierId, order.SupplierName ?? order.SupplierCode);

		var meta = new List<(string Label, string Value)> { ("Ordered on", Day(order.OrderedOn)) };
		if (order.ExpectedOn is { } expected) meta.Add(("Wanted by", Day(expected)));
		if (order.DeliverToWarehouseCode is { Length: > 0 } deliverTo) meta.Add(("Deliver to", deliverTo));
		if (order.SupplierReference is { Length: > 0 } quotation) meta.Add(("Your quotation", quotation));

		// Line values and their GST are rounded to whole paise line by line, as on a sales order. A
		// line whose GST the order does not state carries none.
		long goods = 0, tax = 0;
		var rows = new List<IReadOnlyList<string>>();
		// The value comes from RateMinor, while the Rate cell shows the list rate when one is
		// present. For example, a list rate of 10000 with a discount of 1000 basis points prints
		// "₹100.00" and then "less 10%". The value is still quantity times RateMinor.
		foreach (var line in order.Lines)
		{
			var lineValue = (long)decimal.Round(line.Quantity * line.RateMinor, 0, MidpointRounding.AwayFromZero);
			// A null tax rate gives zero GST for the line, and its GST cell prints a dash.
			var lineTax = line.TaxRateBp is { } rate ? (long)decimal.Round(checked(lineValue * rate) / 10_000m, 0, MidpointRounding.AwayFromZero) : 0;
			goods = checked(goods + lineValue);
			tax = checked(tax + lineTax);
			rows.Add(
			[
				line.LineNo.ToString(India),
				(line.ItemName ?? line.ItemCode) + "\n" + line.ItemCode + (line.HsnCode is { Length: > 0 } hsn ? "  ·  HSN " + hsn : string.Empty),
				Quantity(line.Quantity, line.UqcCode),
				Rate(line.ListRateMinor ?? line.RateMinor) + (line.DiscountBp > 0 ? "\nless " + Percent(line.DiscountBp) : string.Empty),
				Money(lineValue),
				line.TaxRateBp is { } shown ? Percent(shown) + "\n" + Money(lineTax) : "—",
				Money(checked(lineValue + lineTax)),
			]);
		}

		var totals = new List<PrintedTotal>
		{
			new("Value before GST", Money(goods), false),
			new("GST", Money(tax), false),
			new("Total", Money(checked(goods + tax)), true),
		};
		var notes = new List<string>();
		if (!string.IsNullOrWhiteSpace(order.Notes)) notes.Add(order.Notes);
		// The letterhead's purchase terms print here, where the sales papers print invoice terms.
		return new PrintedDocument(
			"Purchase Order", order.Number, body,
			[supplier],
			meta,
			[
				new PrintedColumn("#", 24, true),
				new PrintedColumn("Description", double.NaN, false),
				new PrintedColumn("Qty", 70, true),
				new PrintedColumn("Rate", 80, true),
				new PrintedColumn("Value", 90, true),
				new PrintedColumn("GST", 80, true),
				new PrintedColumn("Amount", 92, true),
			],
			rows, totals, IndianWords.Rupees(checked(goods + tax)), notes, body.PurchaseTerms, false, [string.Empty]);
	}

	/// <summary>
	/// A payment voucher for money paid to a supplier, with what was set against bills and what was
	/// paid in advance.
	/// </summary>
	public static async Task<PrintedDocument> PaymentVoucherAsync(SupplierPayment payment, string companyName)
	{
		ArgumentNullException.ThrowIfNull(payment);
		var body = await Letterheads.ReadAsync(payment.LegalEntityId, companyName: companyName);
		var supplier = await Letterheads.PartyBlockAsync("Paid to", payment.SupplierId, payment.SupplierName ?? payment.SupplierCode);

		var meta = new List<(string Label, string Value)>
		{
			("Paid on", Day(payment.PaidOn)),
			("From", payment.FromAccountCode),
		};
		// The reference is added only when it holds text.
		if (payment.Reference is { Length: > 0 }) meta.Add(("Reference", payment.Reference));

		var rows = new List<IReadOnlyList<string>>
		{
			new[] { $"Paid to {supplier.Name}", Money(payment.AmountMinor) },
		};
		// The table always shows the full amount. The allocated part follows when positive, and
		// the rest when the amount exceeds it. For example, paying 50000 paise with 30000
		// allocated prints a third row of 20000 as an advance.
		if (payment.AllocatedMinor > 0) rows.Add(new[] { "Set against bills", Money(payment.AllocatedMinor) });
		if (payment.AmountMinor > payment.AllocatedMinor) rows.Add(new[] { "Paid in advance, on account", Money(checked(payment.AmountMinor - payment.AllocatedMinor)) });

		// A fiscal number prints with its series prefix, or "PAY" when the prefix is null. With no
		// fiscal number, the title falls back to "PAY" plus the payment date. The reversal
		// sentence and the notes each print only when not blank.
		return new PrintedDocument(
			"Payment Voucher", payment.FiscalNumber is { } number ? Numbered(payment.SeriesPrefix ?? "PAY", number) : "PAY " + Day(payment.PaidOn), body,
			[supplier],
			meta,
			VoucherColumns, rows,
			[new PrintedTotal("Amount paid", Money(payment.AmountMinor), true)],
			IndianWords.Rupees(payment.AmountMinor),
			new[] { payment.Reversed ? "This payment has since been reversed." : null, payment.Notes }.Where(note => !string.IsNullOrWhiteSpace(note)).ToList(),
			null, false, [string.Empty]);
	}

	/// <summary>
	/// A receipt voucher for money received from a customer, with what was set against invoices and
	/// what is held on account.
	/// </summary>
	public static async Task<PrintedDocument> ReceiptVoucherAsync(CustomerReceipt receipt, string companyName)
	{
		ArgumentNullException.ThrowIfNull(receipt);
		var body = await Letterheads.ReadAsync(receipt.LegalEntityId, companyName: companyName);
		var customer = await Letterheads.PartyBlockAsync("Received from", receipt.CustomerId, receipt.CustomerName ?? receipt.CustomerCode);

		var meta = new List<(string Label, string Value)>
		{
			("Received on", Day(receipt.ReceivedOn)),
			("How it was paid", SalesWords.ModeLabel(receipt.Mode)),
			("Into", receipt.IntoAccountCode),
		};
		// The reference is added only when it holds text. The payment mode goes through
		// SalesWords.ModeLabel instead of printing raw.
		if (receipt.Reference is { Length: > 0 }) meta.Add(("Reference", receipt.Reference));

		var rows = new List<IReadOnlyList<string>>
		{
			new[] { $"Received from {customer.Name}", Money(receipt.AmountMinor) },
		};
		// This follows the payment voucher: the allocated part shows when positive, and any
		// remainder above it shows as held on account.
		if (receipt.AllocatedMinor > 0) rows.Add(new[] { "Set against invoices", Money(receipt.AllocatedMinor) });
		if (receipt.AmountMinor > receipt.AllocatedMinor) rows.Add(new[] { "Held on account", Money(checked(receipt.AmountMinor - receipt.AllocatedMinor)) });

		// The number follows the same rule as the payment voucher, with "RCT" as the default
		// prefix and as the date-based fallback.
		return new PrintedDocument(
			"Receipt Voucher", receipt.FiscalNumber is { } number ? Numbered(receipt.SeriesPrefix ?? "RCT", number) : "RCT " + Day(receipt.ReceivedOn), body,
			[customer],
			meta,
			VoucherColumns, rows,
			[new PrintedTotal("Amount received", Money(receipt.AmountMinor), true)],
			IndianWords.Rupees(receipt.AmountMinor),
			receipt.Notes is { Length: > 0 } note ? new[] { note } : [],
			null, false, [string.Empty]);
	}

	/// <summary>
	/// A purchase return: goods sent back to a supplier. Once its debit note is posted it prints as that
	/// debit note, with the GST reversed.
	/// </summary>
	public static async Task<PrintedDocument> PurchaseReturnAsync(PurchaseReturn purchaseReturn, string companyName)
	{
		ArgumentNullException.ThrowIfNull(purchaseReturn);
		var body = await Letterheads.ReadAsync(purchaseReturn.LegalEntityId, companyName: companyName);
		var supplier = await Letterheads.PartyBlockAsync("Returned to", purchaseReturn.SupplierId, purchaseReturn.SupplierName ?? purchaseReturn.SupplierCode);

		// A posted debit note is looked up only when the return has a note draft. The lookup also
		// passes the note kind and the return date.
		var posted = purchaseReturn.NoteDraftId is { } draft
			? await Letterheads.PostedNoteAsync(purchaseReturn.LegalEntityId, draft, "debit_note", purchaseReturn.ReturnedOn)
			: null;

		long goods = 0;
		var rows = new List<IReadOnlyList<string>>();
		foreach (var line in purchaseReturn.Lines)
		{
			// Values are rounded per line to whole paise, with halves going away from zero.
			var value = (long)decimal.Round(line.Quantity * line.RateMinor, 0, MidpointRounding.AwayFromZero);
			goods = checked(goods + value);
			rows.Add(
			[
				line.LineNo.ToString(India),
				(line.ItemName ?? line.ItemCode) + "\n" + line.ItemCode,
				Quantity(line.Quantity, line.UqcCode),
				Rate(line.RateMinor),
				Money(value),
			]);
		}

		// With a posted debit note that carries an amount, the GST reversed and the debit print under
		// the value; otherwise the value only.
		var debit = posted?.CrossReferenceMinor is { } amount && amount > 0 ? amount : (long?)null;
		// Only a positive cross-reference amount on the posted note counts as the debit. When
		// there is none, the goods value is the closing line and takes the true flag itself.
		var totals = new List<PrintedTotal> { new("Value before GST", Money(goods), debit is null) };
		// The GST reversed is not looked up anywhere. It is the debit minus the goods value, so a
		// debit of 11800 against goods of 10000 prints 1800.
		if (debit is { } total)
		{
			totals.Add(new("GST reversed", Money(checked(total - goods)), false));
			totals.Add(new("Debit", Money(total), true));
		}

		var meta = new List<(string Label, string Value)>();
		// The debit-note date leads the header only once the note is posted. The return's own
		// number and date, and the receipt it came from, always print.
		if (posted is not null) meta.Add(("Debit note date", Day(posted.Value.Date)));
		meta.Add(("Goods returned", $"{purchaseReturn.Number} on {Day(purchaseReturn.ReturnedOn)}"));
		meta.Add(("Received as", purchaseReturn.ReceiptNumber));

		// Once a note is posted, the title and number become the debit note's, using "DN" when its
		// series has no prefix. The amount in words uses the debit when there is one, otherwise
		// the goods value.
		return new PrintedDocument(
			posted is null ? "Purchase Return" : "Debit Note",
			posted is { } document ? Numbered(document.SeriesPrefix ?? "DN", document.Number) : purchaseReturn.Number,
			body,
			[supplier],
			meta,
			[
				new PrintedColumn("#", 24, true),
				new PrintedColumn("Item", double.NaN, false),
				new PrintedColumn("Qty", 80, true),
				new PrintedColumn("Rate", 96, true),
				new PrintedColumn("Value", 106, true),
			],
			rows, totals, IndianWords.Rupees(debit ?? goods),
			new[]
			{
				"Reason: " + purchaseReturn.Reason,
				posted is null
					? purchaseReturn.NoteDraftId is null
						? "No debit note was raised for this return."
						: "The debit note for this return awaits approval; once it is posted, this prints as the debit note."
					: null,
			}.Where(line => line is not null).ToList(),
			null, false, [string.Empty]);
	}

	/// <summary>
	/// A sales return: the customer's goods, back into the store, priced line by line as invoiced. Once
	/// its credit note is posted it prints as that credit note.
	/// </summary>
	public static async Task<PrintedDocument> SalesReturnAsync(SalesReturn salesReturn, SalesInvoiceDetail? invoice, string companyName)
	{
		ArgumentNullException.ThrowIfNull(salesReturn);
		// The letterhead takes the invoice's store site and seller GSTIN only when the invoice is
		// passed in. Otherwise it is read for the entity alone.
		var legal = invoice is null ? null : await Letterheads.SiteOfStoreAsync(invoice.WarehouseId);
		var body = await Letterheads.ReadAsync(salesReturn.LegalEntityId, legal, invoice?.SellerGstin, companyName);
		var customer = await Letterheads.PartyBlockAsync("Customer", salesReturn.CustomerId, salesReturn.CustomerName ?? salesReturn.CustomerCode);

		// A posted credit note is looked up only when the return has a note draft.
		var posted = salesReturn.NoteDraftId is { } draft
			? await Letterheads.PostedNoteAsync(salesReturn.LegalEntityId, draft, "credit_note", salesReturn.ReturnedOn)
			: null;

		var meta = new List<(string Label, string Value)>();
		if (posted is not null) meta.Add(("Credit note date", Day(posted.Value.Date)));
		// With the invoice at hand, its number and date print. Without it, only the invoice number
		// stored on the return prints, and the place of supply is left out.
		meta.Add(("Against invoice", invoice is { } raised ? $"{raised.Number} of {Day(raised.InvoiceDate)}" : salesReturn.InvoiceNumber));
		if (invoice is { } place) meta.Add(("Place of supply", $"{SalesWords.StateName(place.PlaceOfSupply)} ({place.PlaceOfSupply})"));
		meta.Add(("Goods back", $"{salesReturn.Number} on {Day(salesReturn.ReturnedOn)}"));

		// The return's totals are summed from its lines, which carry the taxable value and tax as
		// invoiced. Enumerable.Sum over long throws on overflow.
		var taxable = salesReturn.Lines.Sum(line => line.TaxableMinor);
		var tax = salesReturn.Lines.Sum(line => line.TaxMinor);
		var totals = new List<PrintedTotal> { new("Taxable value", Money(taxable), false) };
		// On an intra-state invoice the tax is halved, and any odd paisa goes to SGST. For
		// example, 1001 paise splits into 500 CGST and 501 SGST.
		if (invoice?.TaxSplit == "intra")
		{
			totals.Add(new("CGST", Money(tax / 2), false));
			totals.Add(new("SGST", Money(tax - tax / 2), false));
		}
		else
		{
			// Without the invoice the split cannot be known, so the tax prints under the plain
			// label "GST".
			totals.Add(new(invoice is null ? "GST" : "IGST", Money(tax), false));
		}
		// Unlike the purchase return, the credit figure is always the return's own taxable value
		// plus tax, whether or not the note is posted. Only the label changes.
		totals.Add(new(posted is null ? "Credit to come" : "Credit", Money(checked(taxable + tax)), true));

		var notes = new List<string> { "Reason: " + salesReturn.Reason };
		// Unlike the purchase return, this note prints whenever no posted note is found, even when
		// the return has no note draft.
		if (posted is null) notes.Add("The credit note for this return awaits approval; once it is posted, this prints as the credit note.");

		return new PrintedDocument(
			posted is null ? "Sales Return" : "Credit Note",
			posted is { } document ? Numbered(document.SeriesPrefix ?? "CN", document.Number) : salesReturn.Number,
			body,
			[customer],
			meta,
			[
				new PrintedColumn("#", 24, true),
				new PrintedColumn("Item", double.NaN, false),
				new PrintedColumn("Qty", 76, true),
				new PrintedColumn("Taxable", 96, true),
				new PrintedColumn("GST", 90, true),
				new PrintedColumn("Amount", 96, true),
			],
			salesReturn.Lines.Select(line => (IReadOnlyList<string>)new[]
			{
				line.LineNo.ToString(India),
				(line.ItemName ?? line.ItemCode) + "\n" + line.ItemCode + "  ·  " + line.Status,
				Quantity(line.Quantity, line.UqcCode),
				Money(line.TaxableMinor),
				Money(line.TaxMinor),
				Money(checked(line.TaxableMinor + line.TaxMinor)),
			}).ToList(),
			totals, IndianWords.Rupees(checked(taxable + tax)), notes, null, false, [string.Empty]);
	}

	/// <summary>A statement of account for a customer or a supplier over a period, with its balance.</summary>
	public static async Task<PrintedDocument> StatementAsync(PartyStatement statement, string companyName)
	{
		ArgumentNullException.ThrowIfNull(statement);
		var body = await Letterheads.ReadAsync(statement.LegalEntityId, companyName: companyName);
		// The party's default address is used only when it is also active. Otherwise no address
		// lines print.
		var party = await Letterheads.PartyAsync(statement.PartyId);
		var partyName = party?.CurrentRevision?.LegalName ?? statement.PartyName ?? statement.PartyCode;
		var address = party?.Addresses.FirstOrDefault(a => a.IsDefault && a.State == "active");
		// Every side other than the exact value "payable" is treated as receivable, null included.
		// This choice sets the party label, the column headings and the total labels.
		var receivable = statement.Side != "payable";

		// The table opens with a balance row dated at the start of the period, with its three
		// middle cells left empty.
		var rows = new List<IReadOnlyList<string>>
		{
			new[] { Day(statement.From), "Opening balance", string.Empty, string.Empty, string.Empty, Money(statement.OpeningMinor) },
		};
		long billed = 0, received = 0;
		foreach (var line in statement.Lines)
		{
			// The period's billed and received figures are summed from the lines in checked
			// arithmetic. The balance cell, however, is printed as each line carries it, not
			// recomputed.
			billed = checked(billed + line.AddedMinor);
			received = checked(received + line.TakenOffMinor);
			// The kind is turned into words by capitalising its first letter and replacing
			// underscores with spaces, so "credit_note" becomes "Credit note". An empty kind
			// throws, because its first character is read directly.
			var what = char.ToUpper(line.Kind[0], India) + line.Kind.Substring(1).Replace('_', ' ') + (line.Note is { Length: > 0 } note ? "\n" + note : string.Empty);
			rows.Add(
			[
				Day(line.Date),
				what,
				line.Number ?? string.Empty,
				line.AddedMinor != 0 ? Money(line.AddedMinor) : string.Empty,
				line.TakenOffMinor != 0 ? Money(line.TakenOffMinor) : string.Empty,
				Money(line.BalanceMinor),
			]);
		}

		// The party code stands as the document number. The flag before the copies is true only
		// for a receivable with a positive closing balance.
		return new PrintedDocument(
			"Statement of Account",
			statement.PartyCode,
			body,
			[new PrintedParty(receivable ? "Customer" : "Supplier", partyName, address is null ? Array.Empty<string>() : Letterheads.AddressLines(address))],
			new[]
			{
				("From", Day(statement.From)),
				("To", Day(statement.To)),
				("Opening", Money(statement.OpeningMinor)),
				("Closing", Money(statement.ClosingMinor)),
			},
			[
				new PrintedColumn("Date", 78, false),
				new PrintedColumn("Particulars", double.NaN, false),
				new PrintedColumn("Number", 104, false),
				new PrintedColumn(receivable ? "Billed" : "Billed to us", 88, true),
				new PrintedColumn(receivable ? "Received" : "Paid", 88, true),
				new PrintedColumn("Balance", 92, true),
			],
			rows,
			[
				new PrintedTotal("Opening balance", Money(statement.OpeningMinor), false),
				new PrintedTotal(receivable ? "Billed in the period" : "Billed to us in the period", Money(billed), false),
				new PrintedTotal(receivable ? "Received in the period" : "Paid in the period", Money(received), false),
				new PrintedTotal(receivable ? "Balance owed" : "Balance we owe", Money(statement.ClosingMinor), true),
			],
			IndianWords.Rupees(statement.ClosingMinor),
			statement.UnallocatedMinor == 0 ? Array.Empty<string>() : new[] { $"{Money(statement.UnallocatedMinor)} received is not yet set against an invoice." },
			null, receivable && statement.ClosingMinor > 0, [string.Empty]);
	}

	/// <summary>
	/// The stock on hand, item by item, valued at the ledger's moving-average cost. Items with nothing
	/// on hand are left out and counted in a note.
	/// </summary>
	public static async Task<PrintedDocument> StockListAsync(IReadOnlyList<ValuationRow> rows, Guid? legalEntityId, string companyName, DateTimeOffset takenAt)
	{
		ArgumentNullException.ThrowIfNull(rows);
		// With no entity given, a bare letterhead is built from the company name alone.
		var body = legalEntityId is { } holder
			? await Letterheads.ReadAsync(holder, companyName: companyName)
			: new Letterhead(companyName, Array.Empty<string>(), null, null, null, null, Array.Empty<string>(), null, null);

		// The stock value sums every row, including those with nothing on hand, while only rows
		// with a non-zero quantity are listed. They are ordered by value with the largest first,
		// and ties are broken by item code in ordinal order.
		var value = rows.Sum(row => row.ValueRupees);
		var onHand = rows.Where(row => row.OnHand != 0).OrderByDescending(row => row.ValueRupees).ThenBy(row => row.ItemCode, StringComparer.Ordinal).ToList();
		var empty = rows.Count - onHand.Count;

		// The number slot carries the local time the list was taken, in en-IN date and time
		// format.
		return new PrintedDocument(
			"Stock List",
			takenAt.ToLocalTime().ToString("dd MMM yyyy, HH:mm", India),
			body,
			[],
			new (string Label, string Value)[]
			{
				("Items", rows.Count.ToString("N0", India)),
				("Below reorder level", rows.Count(row => row.BelowReorder).ToString("N0", India)),
				("Stock value", Money((long)decimal.Round(value * 100))),
			},
			[
				new PrintedColumn("Item", double.NaN, false),
				new PrintedColumn("On hand", 78, true),
				new PrintedColumn("Available", 78, true),
				new PrintedColumn("Held", 64, true),
				new PrintedColumn("Avg cost", 84, true),
				new PrintedColumn("Value", 100, true),
			],
			onHand.Select(row => (IReadOnlyList<string>)
			[
				row.Name + "\n" + row.ItemCode + "  ·  " + row.Category + (row.BelowReorder ? "  ·  below reorder level" : string.Empty),
				Quantity(row.OnHand, row.Unit),
				row.Available.ToString("0.######", India),
				(row.Quarantined + row.OnHold + row.Rejected).ToString("0.######", India),
				row.AverageCostRupees is { } average ? Money((long)decimal.Round(average * 100)) : "—",
				Money((long)decimal.Round(row.ValueRupees * 100)),
			]).ToList(),
			[new PrintedTotal("Stock value at moving average", Money((long)decimal.Round(value * 100)), true)],
			null,
			new[]
			{
				empty > 0 ? $"{empty.ToString("N0", India)} items with nothing on hand are not listed." : null,
				"Held is what is in quarantine, on hold or rejected. Values are the ledger's moving average at the moment printed.",
			}.Where(note => note is not null).ToList(),
			null, false, [string.Empty]);
	}

	/// <summary>
	/// A delivery challan for goods moved between this entity's own stores. Not a supply, so no tax is
	/// charged and no tax block prints; the paper says so.
	/// </summary>
	public static async Task<PrintedDocument> DeliveryChallanAsync(MovementDetail movement, Guid legalEntityId, string? hsn, decimal? averageCostRupees, string companyName)
	{
		// The source store is looked up first, because its site is used to read the letterhead. A
		// missing destination code skips the second lookup.
		ArgumentNullException.ThrowIfNull(movement);
		var from = await Letterheads.StoreAsync(movement.WarehouseCode);
		var to = movement.ToWarehouseCode is { } toCode ? await Letterheads.StoreAsync(toCode) : null;
		var legal = await Letterheads.ReadAsync(legalEntityId, from?.Site?.SiteId, companyName: companyName);

		// Each store block lists its site's lines only when the store and its site were found. A
		// missing destination prints as "Store —".
		var parties = new List<PrintedParty>(2)
		{
			new("From", "Store " + movement.WarehouseCode, from?.Site is null ? Array.Empty<string>() : Letterheads.SiteLines(from.Value.Site)),
			new("To", "Store " + (movement.ToWarehouseCode ?? "—"), to?.Site is null ? Array.Empty<string>() : Letterheads.SiteLines(to.Value.Site)),
		};

		// The value of the goods moved: the movement's own value, else the average cost passed in,
		// else nothing.
		var detail = movement.ItemCode + (movement.LotCode is { Length: > 0 } lot ? "  ·  lot " + lot : string.Empty)
			+ (movement.Serials.Count > 0 ? "  ·  " + string.Join(", ", movement.Serials) : string.Empty);
		// A non-zero movement value is used with its sign dropped. Otherwise the value is quantity
		// times the average cost, converted to paise and rounded away from zero. For example, a
		// quantity of −5 at ₹12.345 gives 6172.5, which becomes 6173 paise.
		var value = movement.ValueMinor != 0
			? Math.Abs(movement.ValueMinor)
			: averageCostRupees is { } average
				? (long)decimal.Round(Math.Abs(movement.EnteredQuantity) * average * 100, 0, MidpointRounding.AwayFromZero)
				: 0;

		// The number is "DC/" followed by the first eight hex digits of the movement's GUID in
		// upper case, so it is stable across reprints. The challan has a single row, and its
		// quantity likewise drops the sign. It prints the three ChallanCopies.
		return new PrintedDocument(
			"Delivery Challan", "DC/" + movement.MovementId.ToString("N")[..8].ToUpperInvariant(), legal, parties,
			[
				("Date", Day(movement.BusinessDate)),
				("Reason", "Transfer between own stores"),
				("Reference", movement.SourceReference ?? movement.Reason ?? "—"),
			],
			[
				new PrintedColumn("#", 24, true),
				new PrintedColumn("Item", double.NaN, false),
				new PrintedColumn("HSN", 70, false),
				new PrintedColumn("Qty", 90, true),
				new PrintedColumn("Value", 110, true),
			],
			[
				new[] { "1", (movement.ItemName ?? movement.ItemCode) + "\n" + detail, hsn ?? string.Empty, Quantity(Math.Abs(movement.EnteredQuantity), movement.EnteredUqc), Money(value) },
			],
			[new PrintedTotal("Value of goods", Money(value), true)],
			IndianWords.Rupees(value),
			["Not a supply: goods moved between the company's own premises. No tax is charged on this challan."],
			null, false, ChallanCopies);
	}
}
