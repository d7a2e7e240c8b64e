/*
 * Checks the preview dump: a byte count, then sixteen-byte rows of offset, hex and text, with each
 * control byte shown as a dot.
 */
using Dalvodor.Windows.ClientGate.Printing;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Printing;

/// <summary>What the Devices preview shows of the bytes about to be sent.</summary>
public sealed class PayloadFormatterTests
{
    [Fact]
    public void EveryByteShowsInHexAndControlBytesShowAsDotsBesideTheText()
    {
        byte[] payload = [0x1B, 0x40, .. "Tax invoice"u8, 0x0D, 0x0A, 0x1B, 0x45, 0x0C];

        // The two-byte last row is padded with 44 spaces, three per missing byte plus the
        // two-space gap, so its text column lines up with the full row above.
        Assert.Equal(
            ("18 bytes\n\n" +
             "000000  1B 40 54 61 78 20 69 6E 76 6F 69 63 65 0D 0A 1B  .@Tax invoice...\n" +
             "000010  45 0C" + new string(' ', 44) + "E.\n").ReplaceLineEndings(),
            PayloadFormatter.Describe(payload));
    }
}
