using System.Globalization;
using System.Text;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// What the Devices preview shows of a raw payload: its length, then every byte as a hex dump,
/// sixteen to a line, with the printable ASCII beside it and a dot for each control byte.
/// </summary>
internal static class PayloadFormatter
{
    private const int BytesPerLine = 16;

    public static string Describe(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var text = new StringBuilder();
        text.Append(CultureInfo.InvariantCulture, $"{payload.Length:N0} bytes").AppendLine().AppendLine();

        for (var offset = 0; offset < payload.Length; offset += BytesPerLine)
        {
            var line = payload.AsSpan(offset, Math.Min(BytesPerLine, payload.Length - offset));
            text.Append(CultureInfo.InvariantCulture, $"{offset:X6}  ");
            for (var index = 0; index < BytesPerLine; index++)
            {
                // A short last line is padded, so its text column lines up with the lines above.
                text.Append(index < line.Length ? line[index].ToString("X2", CultureInfo.InvariantCulture) + " " : "   ");
            }

            text.Append(' ');
            foreach (var value in line)
            {
                text.Append(value is >= 0x20 and < 0x7F ? (char)value : '.');
            }

            text.AppendLine();
        }

        return text.ToString();
    }
}
