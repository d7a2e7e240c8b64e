/*
 * Builds each raw print payload through GatePrinter and checks its framing bytes and laid-out
 * text. It then checks the text helpers those layouts rely on: rupee amounts in words and
 * fixed-width wrapping. The ESC/P and ESC/POS checks strip out or locate control sequences so only
 * printed columns are compared, and the ZPL check reads the label as text.
 */
using System.Text;
using Dalvodor.Windows.ClientGate.Printing;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Printing;

/// <summary>The bytes each Devices job sends to a raw queue, and the text rules under them.</summary>
public sealed class RawPrintPayloadTests
{
    /// <summary>The printable lines of a payload: control sequences dropped, split on CR LF.</summary>
    private static string[] Lines(byte[] payload, params byte[][] controls)
    {
        // Each byte below 0x80 decodes to one char, so a control sequence can be removed as a
        // plain substring.
        var text = Encoding.ASCII.GetString(payload);
        // Longer sequences go first, so removing a short one cannot cut into a longer sequence
        // that begins with it and leave stray bytes.
        foreach (var control in controls.OrderByDescending(control => control.Length))
            text = text.Replace(Encoding.ASCII.GetString(control), string.Empty);
        return text.Split("\r\n");
    }

    [Fact]
    public void TheDotMatrixInvoiceIsEightyColumnsBetweenResetAndFormFeed()
    {
        var payload = GatePrinter.BuildPayload(PrintTargetKind.DotMatrixEscP);

        Assert.Equal([0x1B, 0x40], payload[..2]);
        Assert.Equal(0x0C, payload[^1]);
        // The closing form feed is sliced off first, and the listed ESC/P codes are stripped so
        // each line's length counts printed characters only.
        var lines = Lines(payload[..^1], [0x1B, 0x40], [0x1B, 0x78, 0x00], [0x1B, 0x78, 0x01], [0x1B, 0x50],
            [0x1B, 0x45], [0x1B, 0x46], [0x1B, 0x57, 0x01], [0x1B, 0x57, 0x00], [0x1B, 0x32]);
        // Every printed line must fit within EscPInvoice.Columns.
        Assert.All(lines, line => Assert.True(line.Length <= EscPInvoice.Columns, line));
        Assert.Contains(" 1 Pack 48V 30Ah LFP, model TKS-P4830 85076000    12 nos   18400.00   220800.00", lines);
        // Right alignment: 57 spaces plus the 23-character label and amount make exactly 80
        // columns.
        Assert.Contains(new string(' ', 57) + "TOTAL (Rs.)   503506.00", lines);
        Assert.Contains("        Unit 12, Lakeview Lane, Mysuru 570016", lines);
    }

    [Fact]
    public void TheDispatchNoteLinesUpItsAmountsAndEndsWithTheSerialBarcodeAndACut()
    {
        var payload = GatePrinter.BuildPayload(PrintTargetKind.ThermalReceiptEscPos);
        var serial = "TKS-P4830-26090400317";

        var barcode = EscPosDispatchNote.Code128(serial);
        // GS k 0x49 comes first, then a length byte: the 21-character serial plus two more bytes
        // gives 23.
        Assert.Equal(new byte[] { 0x1D, 0x6B, 0x49, (byte)(serial.Length + 2) }, barcode[..4]);
        // Comparing hex strings checks that the whole barcode appears byte for byte inside the
        // payload.
        Assert.Contains(Convert.ToHexString(barcode), Convert.ToHexString(payload));
        // The payload ends with GS V 0x42 0x00, the ESC/POS feed-and-cut command.
        Assert.Equal([0x1D, 0x56, 0x42, 0x00], payload[^4..]);
        var text = Encoding.ASCII.GetString(payload);
        // Label, 30 spaces and amount fill 48 characters, and receipt lines end with a bare LF
        // rather than CR LF.
        Assert.Contains("TOTAL Rs." + new string(' ', 30) + "503506.00\n", text);
    }

    [Fact]
    public void ThePackLabelIsOneZplFormatWhoseFieldsCannotBreakIt()
    {
        var zpl = Encoding.UTF8.GetString(GatePrinter.BuildPayload(PrintTargetKind.ThermalLabelZpl));
        Assert.StartsWith("^XA", zpl);
        Assert.EndsWith("^PQ1^XZ", zpl);
        Assert.Contains("^BCN,110,Y,N,N^FDTKS-P4830-26090400317^FS", zpl);

        var label = new PackLabel
        {
            Serial = "A^XZ~1", ProductModel = "M", Revision = "C", Chemistry = "LFP", NominalVolts = 48m,
            CapacityAmpHours = 30m, BuiltOn = new DateOnly(2026, 9, 4), WorkOrder = "WO-1",
        };
        // Caret and tilde, ZPL's command prefixes, are dropped from field data, so a serial cannot
        // close the format early.
        Assert.Contains("^FDAXZ1^FS", Encoding.UTF8.GetString(ZplPackLabel.Build(label)));
    }

    /// <summary>
    /// Amounts are in paise: 10050 is 100 rupees 50 paise, 123456700 is 12,34,567 rupees and
    /// 100000000000 is 100 crore. Zero still reads as Zero, and a negative amount gains a Minus
    /// prefix.
    /// </summary>
    [Theory]
    [InlineData(0L, "Rupees Zero Only")]
    [InlineData(10050L, "Rupees One Hundred and Fifty Paise Only")]
    [InlineData(123456700L, "Rupees Twelve Lakh Thirty-Four Thousand Five Hundred Sixty-Seven Only")]
    [InlineData(50350600L, "Rupees Five Lakh Three Thousand Five Hundred Six Only")]
    [InlineData(100000000000L, "Rupees One Hundred Crore Only")]
    [InlineData(-100L, "Minus Rupees One Only")]
    public void AmountsReadInLakhsAndCrores(long paise, string words) =>
        Assert.Equal(words, IndianWords.Rupees(paise));

    /// <summary>
    /// A space is the preferred break, a word longer than the width is cut at the width, and
    /// whitespace-only text yields one empty line.
    /// </summary>
    [Theory]
    [InlineData("abcde fg", 5, new[] { "abcde", "fg" })]
    [InlineData("abcdefgh", 3, new[] { "abc", "def", "gh" })]
    [InlineData("  ", 4, new[] { "" })]
    public void WrappingBreaksAtSpacesAndCutsAWordTooLongForTheLine(string text, int width, string[] lines) =>
        Assert.Equal(lines, FixedWidthText.Wrap(text, width));
}
