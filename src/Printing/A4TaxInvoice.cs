/*
 * Lays the gate's sample invoice out as an A4 fixed document by filling a PrintedDocument with six
 * columns, three totals and the invoice copies. It then hands that document to DocumentLayout with
 * the current time.
 */
using System.Windows.Documents;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>The gate's sample tax invoice laid out on A4, for the queue's own driver to print.</summary>
internal static class A4TaxInvoice
{
    public static FixedDocument Build(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        // The letterhead carries only the seller's name, one address line and GSTIN, and the
        // buyer's GSTIN prints as an address line. Notes, terms and the payment block are left
        // out. The amount in words is the grand total in paise: 1234.567 becomes 123456 because
        // the long cast truncates.
        return DocumentLayout.Build(new PrintedDocument(
            "Tax Invoice", invoice.Number,
            new Letterhead(invoice.SellerName, [invoice.SellerAddress], invoice.SellerGstin, null, null, null, [], null, null),
            [new PrintedParty("Billed to", invoice.BuyerName, [invoice.BuyerAddress, "GSTIN " + invoice.BuyerGstin])],
            [("Invoice date", GateDocuments.Date(invoice.IssuedOn))],
            [
                new PrintedColumn("#", 24, true),
                new PrintedColumn("Description", double.NaN, false),
                new PrintedColumn("HSN/SAC", 62, false),
                new PrintedColumn("Qty", 62, true),
                new PrintedColumn("Rate", 74, true),
                new PrintedColumn("Amount", 86, true),
            ],
            invoice.Lines.Select(line => (IReadOnlyList<string>)
            [
                line.LineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), line.Description, line.HsnCode,
                GateDocuments.Quantity(line.Quantity) + " " + line.Unit, GateDocuments.Money(line.UnitPrice), GateDocuments.Money(line.LineTotal),
            ]).ToList(),
            [
                new PrintedTotal("Taxable value", GateDocuments.Money(invoice.Subtotal), false),
                new PrintedTotal("GST", GateDocuments.Money(invoice.TaxTotal), false),
                new PrintedTotal("Total", GateDocuments.Money(invoice.GrandTotal), true),
            ],
            IndianWords.Rupees((long)(invoice.GrandTotal * 100m)), [], null, false, PrintedDocument.InvoiceCopies),
            PrintedDocument.InvoiceCopies, DateTimeOffset.Now);
    }
}
