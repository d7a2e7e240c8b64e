using System.IO;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Draws the dispatch note and the pack barcode for an ESC/POS receipt printer.
/// </summary>
/// <remarks>
/// Receipt printers are driven byte by byte rather than through a driver. ESC @
/// initialises the printer, ESC a sets justification, GS ! 17 doubles height and
/// width for the heading, and GS k 73 prints a CODE128 barcode. GS k 73 carries its
/// payload length in the byte immediately after the 73. A wide receipt roll is 80 mm,
/// which leaves 48 columns for text.
/// </remarks>
internal static class EscPosDispatchNote
{
    /// <summary>The carriage width of an 80 mm ESC/POS receipt roll.</summary>
    public const int Columns = 48;

    /// <summary>Renders the dispatch note as a raw ESC/POS print job.</summary>
    public static byte[] Build(Invoice invoice, PackLabel label)
    {
        ArgumentNullException.ThrowIfNull(invoice);
        ArgumentNullException.ThrowIfNull(label);

        using MemoryStream stream = new();

        Write(stream, Initialise);
        Write(stream, AlignCentre);
        // At double width only 24 characters fit across the 48-column roll.
        Write(stream, DoubleHeightAndWidth);
        Write(stream, EmphasisOn);
        WriteLine(stream, "DALVODOR ENERGY");
        Write(stream, EmphasisOff);
        // Size and emphasis persist until changed, so both are turned off before the body.
        Write(stream, NormalSize);

        WriteLine(stream, "DISPATCH NOTE");
        WriteLine(stream, FixedWidthText.Rule('-', Columns));

        // Justification also persists, so the centring set for the heading applies up to here.
        Write(stream, AlignLeft);
        WriteLine(stream, TwoColumn("Invoice", invoice.Number));
        WriteLine(stream, TwoColumn("Date", GateDocuments.Date(invoice.IssuedOn)));
        WriteLine(stream, TwoColumn("Work order", label.WorkOrder));
        WriteLine(stream, FixedWidthText.Rule('-', Columns));

        WriteLine(stream, invoice.BuyerName);
        // There is no indent here, so the address wraps at the full 48 columns.
        foreach (string address in FixedWidthText.Wrap(invoice.BuyerAddress, Columns))
        {
            WriteLine(stream, address);
        }

        WriteLine(stream, FixedWidthText.Rule('-', Columns));

        foreach (InvoiceLine line in invoice.Lines)
        {
            foreach (string part in FixedWidthText.Wrap(line.Description, Columns))
            {
                WriteLine(stream, part);
            }

            WriteLine(
                stream,
                TwoColumn(
                    $"  {GateDocuments.Quantity(line.Quantity)} {line.Unit} x {GateDocuments.Money(line.UnitPrice)}",
                    GateDocuments.Money(line.LineTotal)));
        }

        WriteLine(stream, FixedWidthText.Rule('-', Columns));
        WriteLine(stream, TwoColumn("Taxable value", GateDocuments.Money(invoice.Subtotal)));
        WriteLine(stream, TwoColumn("GST", GateDocuments.Money(invoice.TaxTotal)));
        Write(stream, EmphasisOn);
        WriteLine(stream, TwoColumn("TOTAL Rs.", GateDocuments.Money(invoice.GrandTotal)));
        Write(stream, EmphasisOff);

        WriteLine(stream, string.Empty);
        Write(stream, AlignCentre);
        WriteLine(stream, "Lead pack serial");
        // Height, module width and text position must be sent before GS k, because they apply to
        // the barcode that follows.
        Write(stream, BarcodeHeight);
        Write(stream, BarcodeModuleWidth);
        Write(stream, BarcodeTextBelow);
        Write(stream, Code128(label.Serial));
        WriteLine(stream, string.Empty);

        // Feeding six lines before the cut moves the barcode and its text clear of the cutter.
        Write(stream, FeedSixLines);
        Write(stream, PartialCut);

        return stream.ToArray();
    }

    /// <summary>GS k 73 — print a CODE128 barcode.</summary>
    /// <remarks>
    /// Byte 73 selects CODE128. The byte after it is the payload length, up to 255,
    /// and <c>{B</c> selects code set B, which covers the printable ASCII characters
    /// a serial such as <c>TKS-P4830-26090400317</c> uses.
    /// </remarks>
    internal static byte[] Code128(string data)
    {
        ArgumentException.ThrowIfNullOrEmpty(data);

        // The "{B" prefix counts toward the length byte, so data can be at most 253 ASCII bytes,
        // and characters outside ASCII become '?'. The 21-character sample serial gives a 23-byte
        // payload and a 27-byte command.
        byte[] payload = System.Text.Encoding.ASCII.GetBytes("{B" + data);

        if (payload.Length > byte.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(data), "CODE128 payload exceeds the 255-byte length byte.");
        }

        byte[] command = new byte[4 + payload.Length];
        command[0] = 0x1D;
        command[1] = 0x6B;
        command[2] = 0x49;
        // The check above guarantees that the length fits in this byte.
        command[3] = (byte)payload.Length;
        payload.CopyTo(command, 4);

        return command;
    }

    private static string TwoColumn(string left, string right)
    {
        // The right text keeps its full width and the left is padded or cut to fill the rest, so
        // each row is exactly 48 columns. For example, a 9-character amount leaves 38 columns for
        // the caption. When the right text is 47 characters or more, the caption is dropped and
        // Right keeps only the last 48 characters.
        int gap = Columns - right.Length - 1;
        return gap > 0
            ? $"{FixedWidthText.Left(left, gap)} {right}"
            : FixedWidthText.Right(right, Columns);
    }

    private static void Write(Stream stream, byte[] bytes)
    {
        stream.Write(bytes, 0, bytes.Length);
    }

    private static void WriteLine(Stream stream, string text)
    {
        byte[] payload = System.Text.Encoding.ASCII.GetBytes(text);
        stream.Write(payload, 0, payload.Length);
        // On ESC/POS a bare LF prints the line and advances the paper; no CR is sent.
        stream.WriteByte(0x0A);
    }

    private static readonly byte[] Initialise = [0x1B, 0x40];
    private static readonly byte[] AlignLeft = [0x1B, 0x61, 0x00];
    private static readonly byte[] AlignCentre = [0x1B, 0x61, 0x01];
    private static readonly byte[] EmphasisOn = [0x1B, 0x45, 0x01];
    private static readonly byte[] EmphasisOff = [0x1B, 0x45, 0x00];
    private static readonly byte[] DoubleHeightAndWidth = [0x1D, 0x21, 0x11];
    private static readonly byte[] NormalSize = [0x1D, 0x21, 0x00];
    private static readonly byte[] BarcodeHeight = [0x1D, 0x68, 0x50];
    private static readonly byte[] BarcodeModuleWidth = [0x1D, 0x77, 0x02];
    private static readonly byte[] BarcodeTextBelow = [0x1D, 0x48, 0x02];
    private static readonly byte[] FeedSixLines = [0x1B, 0x64, 0x06];
    private static readonly byte[] PartialCut = [0x1D, 0x56, 0x42, 0x00];
}
