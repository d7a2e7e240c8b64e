using System.Globalization;
using System.Text;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Builds the raw ZPL II stream that prints one cell pack label on a Zebra at 203 dpi.
/// </summary>
/// <remarks>
/// The stream is the pack-label contract: header, model and revision, chemistry with nominal
/// voltage and capacity, build date and work order, a rule, then a Code 128 line of the serial.
/// Every hardware setting is pinned explicitly so the same bytes are sent to any attached Zebra
/// instead of riding on whatever the driver happened to select last.
/// </remarks>
internal static class ZplPackLabel
{
    /// <summary>Print resolution of the head, in dots per inch.</summary>
    public const int DotsPerInch = 203;

    /// <summary>Label width, 4 in at 203 dpi.</summary>
    public const int LabelWidthDots = 800;

    /// <summary>Label height, 2 in at 203 dpi.</summary>
    public const int LabelHeightDots = 400;

    /// <summary>
    /// Builds the ZPL bytes for one label.
    /// </summary>
    /// <param name="label">The pack being labelled.</param>
    /// <returns>A complete job, <c>^XA</c> to <c>^XZ</c>, as UTF-8 bytes ready to transmit verbatim.</returns>
    public static byte[] Build(PackLabel label)
    {
        ArgumentNullException.ThrowIfNull(label);

        var invariant = CultureInfo.InvariantCulture;
        var zpl = new StringBuilder();

        zpl.Append("^XA");
        zpl.Append("^CI28"); // UTF-8 interpretation so non-ASCII text survives transmission.
        zpl.Append(invariant, $"^PW{LabelWidthDots}");
        zpl.Append(invariant, $"^LL{LabelHeightDots}");
        zpl.Append("^LH0,0");
        zpl.Append("^MTT"); // Thermal transfer media.
        zpl.Append("^MD10"); // Darkness pinned rather than left to the printer's persisted value.

        zpl.Append(invariant, $"^FO20,18^A0N,44,44^FDTEKSUS^FS");
        zpl.Append(invariant, $"^FO20,68^A0N,30,30^FD{Escape(label.ProductModel)} rev {Escape(label.Revision)}^FS");
        // Invariant "0.#" keeps a dot as the decimal separator and drops a trailing zero: 3.7
        // prints "3.7" and 50.0 prints "50".
        zpl.Append(invariant, $"^FO20,104^A0N,26,26^FD{Escape(label.Chemistry)}  {label.NominalVolts.ToString("0.#", invariant)}V  {label.CapacityAmpHours.ToString("0.#", invariant)}Ah^FS");
        zpl.Append(invariant, $"^FO20,136^A0N,24,24^FDBuilt {GateDocuments.Date(label.BuiltOn)}   {Escape(label.WorkOrder)}^FS");
        zpl.Append("^FO20,170^GB760,2,2^FS");
        zpl.Append("^BY3,2.5,110");
        // Code 128 with the serial printed as text beneath it. The preceding ^BY sets a 3-dot
        // module and a 110-dot bar height for this barcode.
        zpl.Append(invariant, $"^FO20,190^BCN,110,Y,N,N^FD{Escape(label.Serial)}^FS");
        zpl.Append("^PQ1");
        zpl.Append("^XZ");

        // UTF-8 bytes match the ^CI28 set above; changing one without the other garbles non-ASCII
        // text.
        return Encoding.UTF8.GetBytes(zpl.ToString());
    }

    /// <summary>
    /// Removes ZPL control characters so free text cannot switch the printer into field-data mode.
    /// </summary>
    /// <remarks>
    /// ZPL has no escape syntax for its control characters, so stripping them is the only safe
    /// option: a device owner name or a note pasted into a work-order field must not be able to
    /// issue the printer's own commands. <c>~</c> introduces device-control commands
    /// (for example <c>~JA</c> cancels the current format) and <c>^</c> opens every field.
    /// </remarks>
    internal static string Escape(string value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Characters are removed, not replaced, so "A^B~C" becomes "ABC". An empty string stays
        // empty, and a value made only of ^ and ~ prints as an empty field.
        return value
            .Replace("^", string.Empty, StringComparison.Ordinal)
            .Replace("~", string.Empty, StringComparison.Ordinal);
    }
}
