using System.IO;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Draws the invoice in plain text with Epson Standard ESC/P control codes, so it can
/// be spooled raw to a dot-matrix printer.
/// </summary>
/// <remarks>
/// The printer runs at 10 characters per inch, 80 columns to the line. The seller's
/// name is printed double width with ESC W, so it is centred in half of those columns.
/// </remarks>
internal static class EscPInvoice
{
    /// <summary>The carriage width in 10-pitch columns.</summary>
    public const int Columns = 80;

    /// <summary>The line number, "21".</summary>
    private const int NumberWidth = 2;

    /// <summary>The description, "Pack 48V 30Ah LFP, model TKS-P4830".</summary>
    private const int DescriptionWidth = 34;

    /// <summary>The tariff heading, "85076000".</summary>
    private const int HsnWidth = 8;

    /// <summary>The quantity.</summary>
    private const int QuantityWidth = 5;

    /// <summary>The unit.</summary>
    private const int UnitWidth = 3;

    /// <summary>The rate.</summary>
    private const int RateWidth = 10;

    /// <summary>The extended amount.</summary>
    private const int AmountWidth = 11;

    /// <summary>Renders the invoice as a raw ESC/P print job.</summary>
    public static byte[] Build(Invoice invoice)
    {
        ArgumentNullException.ThrowIfNull(invoice);

        using MemoryStream stream = new();

        // Initialise first: the printer keeps the type and pitch of the last job.
        Write(stream, Initialise);
        // Pitch and line spacing are set explicitly after the reset, because Columns holds only at
        // 10 characters per inch.
        Write(stream, DraftQuality);
        Write(stream, TenCharactersPerInch);
        Write(stream, SixLinesPerInch);

        Write(stream, BoldOn);
        Write(stream, DoubleWidthOn);
        // Centre never returns more than its width, so a seller name longer than 40 characters is
        // cut.
        WriteLine(stream, FixedWidthText.Centre(invoice.SellerName, Columns / 2));
        Write(stream, DoubleWidthOff);
        Write(stream, BoldOff);
        WriteLine(stream, FixedWidthText.Centre(invoice.SellerAddress, Columns));
        WriteLine(stream, FixedWidthText.Centre($"GSTIN {invoice.SellerGstin}", Columns));

        WriteLine(stream, FixedWidthText.Rule('=', Columns));

        Write(stream, BoldOn);
        // The three fields take 24, 32 and 24 columns, which exactly fills the 80-column line.
        WriteLine(
            stream,
            FixedWidthText.Left("TAX INVOICE", 24)
            + FixedWidthText.Left($"No. {invoice.Number}", 32)
            + FixedWidthText.Left($"Date {GateDocuments.Date(invoice.IssuedOn)}", 24));
        Write(stream, BoldOff);

        WriteLine(stream, FixedWidthText.Rule('-', Columns));
        WriteLine(stream, $"Buyer : {invoice.BuyerName}");
        // Continuation lines use an 8-column indent that lines up with the text after "Buyer : ",
        // so they wrap at 72.
        foreach (string continuation in FixedWidthText.Wrap(invoice.BuyerAddress, Columns - 8))
        {
            WriteLine(stream, $"        {continuation}");
        }

        WriteLine(stream, $"        GSTIN {invoice.BuyerGstin}");

        WriteLine(stream, FixedWidthText.Rule('-', Columns));

        Write(stream, BoldOn);
        WriteLine(stream, Row("#", "Description", "HSN", "Qty", "U", "Rate", "Amount"));
        Write(stream, BoldOff);
        WriteLine(stream, FixedWidthText.Rule('-', Columns));

        foreach (InvoiceLine line in invoice.Lines)
        {
            // Wrap always returns at least one line, even for an empty description, so
            // description[0] exists.
            IReadOnlyList<string> description = FixedWidthText.Wrap(line.Description, DescriptionWidth);
            WriteLine(
                stream,
                Row(
                    line.LineNumber.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    description[0],
                    line.HsnCode,
                    GateDocuments.Quantity(line.Quantity),
                    line.Unit,
                    GateDocuments.Money(line.UnitPrice),
                    GateDocuments.Money(line.LineTotal)));

            // Further description lines print with every other column blank, so they stay under
            // the Description heading.
            for (int index = 1; index < description.Count; index++)
            {
                WriteLine(stream, Row(string.Empty, description[index], string.Empty, string.Empty, string.Empty, string.Empty, string.Empty));
            }
        }

        WriteLine(stream, FixedWidthText.Rule('-', Columns));
        WriteLine(stream, TotalRow("Taxable value", invoice.Subtotal));
        WriteLine(stream, TotalRow("GST", invoice.TaxTotal));
        // Only the grand total prints in letter quality. Draft is restored before the closing rule
        // so the rest of the page keeps one style.
        Write(stream, LetterQuality);
        Write(stream, BoldOn);
        WriteLine(stream, TotalRow("TOTAL (Rs.)", invoice.GrandTotal));
        Write(stream, BoldOff);
        Write(stream, DraftQuality);
        WriteLine(stream, FixedWidthText.Rule('=', Columns));

        WriteLine(stream, string.Empty);
        WriteLine(stream, FixedWidthText.Right($"for {invoice.SellerName}", Columns));
        WriteLine(stream, string.Empty);
        WriteLine(stream, string.Empty);
        WriteLine(stream, FixedWidthText.Right("Authorised signatory", Columns));

        // The form feed ejects to the top of the next form, so the next job starts on a fresh
        // page.
        Write(stream, FormFeed);

        return stream.ToArray();
    }

    private static string Row(
        string number,
        string description,
        string hsn,
        string quantity,
        string unit,
        string rate,
        string amount)
    {
        // The widths 2+34+8+5+3+10+11 = 73, plus six single-space separators, give a 79-column
        // row. Values wider than their column are cut by Left or Right.
        return
            $"{FixedWidthText.Right(number, NumberWidth)} "
            + $"{FixedWidthText.Left(description, DescriptionWidth)} "
            + $"{FixedWidthText.Left(hsn, HsnWidth)} "
            + $"{FixedWidthText.Right(quantity, QuantityWidth)} "
            + $"{FixedWidthText.Left(unit, UnitWidth)} "
            + $"{FixedWidthText.Right(rate, RateWidth)} "
            + $"{FixedWidthText.Right(amount, AmountWidth)}";
    }

    private static string TotalRow(string caption, decimal amount)
    {
        // The 68 caption columns, one space and the 11-column amount fill all 80 columns.
        return $"{FixedWidthText.Right(caption, Columns - 12)} {FixedWidthText.Right(GateDocuments.Money(amount), AmountWidth)}";
    }

    private static void Write(Stream stream, byte[] bytes)
    {
        stream.Write(bytes, 0, bytes.Length);
    }

    private static void WriteLine(Stream stream, string text)
    {
        // Encoding.ASCII replaces any character outside ASCII with '?', so a rupee sign or an
        // accented name prints as '?'.
        byte[] payload = System.Text.Encoding.ASCII.GetBytes(text);
        stream.Write(payload, 0, payload.Length);
        // Each line ends with CR then LF, which returns the carriage as well as advancing the
        // paper.
        stream.WriteByte(0x0D);
        stream.WriteByte(0x0A);
    }

    private static readonly byte[] Initialise = [0x1B, 0x40];
    private static readonly byte[] DraftQuality = [0x1B, 0x78, 0x00];
    private static readonly byte[] LetterQuality = [0x1B, 0x78, 0x01];

    // ESC P selects 10 characters per inch; double width is switched on and off
    // with ESC W around the heading.
    private static readonly byte[] TenCharactersPerInch = [0x1B, 0x50];
    private static readonly byte[] BoldOn = [0x1B, 0x45];
    private static readonly byte[] BoldOff = [0x1B, 0x46];
    private static readonly byte[] DoubleWidthOn = [0x1B, 0x57, 0x01];
    private static readonly byte[] DoubleWidthOff = [0x1B, 0x57, 0x00];
    private static readonly byte[] SixLinesPerInch = [0x1B, 0x32];
    private static readonly byte[] FormFeed = [0x0C];
}
