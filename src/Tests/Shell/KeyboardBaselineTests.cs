/*
 * Keeps the keyboard page's shortcuts unique: across the proposed and not-yet-proposed rows, no
 * key text may repeat, ignoring case.
 */
using Dalvodor.Windows.ClientGate.Shell;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Shell;

/// <summary>The shortcut list the keyboard page shows.</summary>
public sealed class KeyboardBaselineTests
{
    [Fact]
    public void EachShortcutStandsOnceAcrossTheProposedAndTheNotYetProposed()
    {
        var keys = KeyboardBaseline.Proposed.Concat(KeyboardBaseline.NotYetProposed).Select(row => row.Keys).ToList();

        Assert.Equal(keys.Count, keys.Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }
}
