using System.Globalization;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// A tax invoice, as the printers render it.
/// </summary>
internal sealed class Invoice
{
    /// <summary>The statutory series number, for example <c>TKS/2026-27/000418</c>.</summary>
    public required string Number { get; init; }

    /// <summary>The date of issue.</summary>
    public required DateOnly IssuedOn { get; init; }

    public required string SellerName { get; init; }

    public required string SellerGstin { get; init; }

    public required string SellerAddress { get; init; }

    public required string BuyerName { get; init; }

    public required string BuyerGstin { get; init; }

    public required string BuyerAddress { get; init; }

    public required IReadOnlyList<InvoiceLine> Lines { get; init; }

    /// <summary>Goods before tax, to the paise.</summary>
    public decimal Subtotal
    {
        // This sums the already-rounded line totals, is recomputed on every read, and is zero when
        // there are no lines.
        get { return Lines.Sum(line => line.LineTotal); }
    }

    /// <summary>The GST charged, rounded per line and summed.</summary>
    public decimal TaxTotal
    {
        // Tax rounded per line can differ by a few paise from tax worked out on the subtotal.
        get { return Lines.Sum(line => line.TaxAmount); }
    }

    /// <summary>What the buyer pays.</summary>
    public decimal GrandTotal
    {
        // Both parts are already at two decimal places, so the printed subtotal and tax add up
        // exactly to the printed total. For the sample invoice, 426700.00 + 76806.00 = 503506.00,
        // and that nine-character figure fits the 11-column amount.
        get { return Subtotal + TaxTotal; }
    }
}

/// <summary>
/// One line of an invoice.
/// </summary>
/// <param name="Quantity">Full precision; only the printed form is rounded.</param>
/// <param name="UnitPrice">Rupees per <paramref name="Unit"/>, pre-tax.</param>
/// <param name="TaxPercent">For example <c>18</c> for 18 %.</param>
internal sealed record InvoiceLine(
    int LineNumber,
    string Description,
    string HsnCode,
    decimal Quantity,
    string Unit,
    decimal UnitPrice,
    decimal TaxPercent)
{
    /// <summary>Goods before tax, rounded to the paise.</summary>
    public decimal LineTotal
    {
        // Rounding is away from zero, so an exact half paise rounds up: 2.5 × 3.05 = 7.625 gives
        // 7.63, where the default banker's rounding would give 7.62.
        get { return decimal.Round(Quantity * UnitPrice, 2, MidpointRounding.AwayFromZero); }
    }

    /// <summary>GST on the line, rounded to the paise.</summary>
    public decimal TaxAmount
    {
        // This rounds tax on the already-rounded line total: 7.63 at 18 gives 1.3734, which
        // becomes 1.37.
        get { return decimal.Round(LineTotal * TaxPercent / 100m, 2, MidpointRounding.AwayFromZero); }
    }
}

/// <summary>
/// What a pack carries on its label, and what the dispatch note repeats.
/// </summary>
internal sealed class PackLabel
{
    /// <summary>
    /// The dispatch note prints this as a CODE128 barcode, so it must be 1 to 253 ASCII characters.
    /// </summary>
    public required string Serial { get; init; }

    public required string ProductModel { get; init; }

    public required string Revision { get; init; }

    public required string Chemistry { get; init; }

    public required decimal NominalVolts { get; init; }

    public required decimal CapacityAmpHours { get; init; }

    public required DateOnly BuiltOn { get; init; }

    public required string WorkOrder { get; init; }
}

/// <summary>
/// Renderings shared by both printer drivers.
/// </summary>
internal static class GateDocuments
{
    /// <summary>Two decimal places, invariant culture.</summary>
    public static string Money(decimal amount)
    {
        // Invariant culture keeps '.' as the decimal point on any machine, and a negative amount
        // prints with a leading '-'.
        return amount.ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>Up to three decimal places, without trailing zeros, invariant culture.</summary>
    public static string Quantity(decimal quantity)
    {
        // 12 prints as "12" and 0.25 as "0.25". Any fourth decimal is dropped only in the printed
        // form.
        return quantity.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>Day, month and year of a <see cref="DateOnly"/>, dash-separated.</summary>
    public static string Date(DateOnly date)
    {
        return date.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A plausible invoice for bench-testing a printer driver.
    /// </summary>
    public static Invoice SampleInvoice { get; } = new Invoice
    {
        Number = "TKS/2026-27/000418",
        IssuedOn = new DateOnly(2026, 9, 4),
        SellerName = "Dalvodor Energy Systems Private Limited",
        SellerGstin = "29ABCDE1234F1Z5",
        SellerAddress = "Block 5, Harbour Road Estate, Hubballi 580030",
        BuyerName = "Riverside Cycle Traders Co.",
        BuyerGstin = "29PQRSX5678K1Z2",
        BuyerAddress = "Unit 12, Lakeview Lane, Mysuru 570016",
        Lines =
        [
            new InvoiceLine(1, "Pack 48V 30Ah LFP, model TKS-P4830", "85076000", 12m, "nos", 18400.00m, 18m),
            new InvoiceLine(2, "Pack 51.2V 50Ah LFP, model TKS-P5150", "85076000", 4m, "nos", 31250.00m, 18m),
            new InvoiceLine(3, "BMS 16S 100A, model TKS-B16100", "85044090", 16m, "nos", 2150.00m, 18m),
            new InvoiceLine(4, "Nickel strip 0.2 x 8 mm, pure", "75052200", 25m, "kg", 1480.00m, 18m),
            new InvoiceLine(5, "Commissioning and on-site handover", "998719", 1m, "job", 9500.00m, 18m),
        ],
    };

    /// <summary>A pack label for bench-testing a printer driver.</summary>
    public static PackLabel SamplePackLabel { get; } = new PackLabel
    {
        Serial = "TKS-P4830-26090400317",
        ProductModel = "TKS-P4830",
        Revision = "C",
        Chemistry = "LFP",
        NominalVolts = 48.0m,
        CapacityAmpHours = 30.0m,
        BuiltOn = new DateOnly(2026, 9, 4),
        WorkOrder = "WO-2026-1184",
    };
}
