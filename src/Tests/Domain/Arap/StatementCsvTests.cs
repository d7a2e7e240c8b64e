using Dalvodor.Windows.ClientGate.Domain.Arap;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Domain.Arap;

/// <summary>The statement saved as CSV: the cell's own figures as plain numbers, each text field quoted where it must be.</summary>
public sealed class StatementCsvTests
{
    private static PartyStatement Statement(string? name, params StatementLine[] lines) =>
        new(Guid.Empty, Guid.Empty, "C-001", name!, "receivable", new(2026, 4, 1), new(2026, 5, 5),
            -1234567_89, lines, 118000, 500, []);

    [Fact]
    public void WritesTheHeaderLinesAndTotalsAsPlainNumbers()
    {
        var csv = StatementCsv.Write(Statement("Shree Traders, Pune",
            new StatementLine(new(2026, 4, 10), "invoice", "INV/0001", Guid.Empty, null, 118000, 0, 118000, null, "")));

        Assert.Equal(
            "Party,\"Shree Traders, Pune\"\r\n" +
            "From,2026-04-01,To,2026-05-05\r\n" +
            "Opening,-1234567.89\r\n" +
            "Date,Kind,Number,Added,TakenOff,Balance,Moved,Reason\r\n" +
            "2026-04-10,invoice,INV/0001,1180.00,0.00,1180.00,,\r\n" +
            "Closing,1180.00\r\n" +
            "Unallocated,5.00\r\n", csv);
    }

    /// <summary>A note that would start a formula is defused, a quote doubled, and a nameless party goes by its code.</summary>
    [Fact]
    public void QuotesNotesAndFallsBackToThePartyCode()
    {
        var csv = StatementCsv.Write(Statement(null,
            new StatementLine(new(2026, 4, 12), "receipt", "RCT \"7\"", Guid.Empty, null, 0, 5000, -5000, 2500, "=SUM(A1)")));

        Assert.StartsWith("Party,C-001\r\n", csv);
        Assert.Contains("2026-04-12,receipt,\"RCT \"\"7\"\"\",0.00,50.00,-50.00,25.00,'=SUM(A1)\r\n", csv);
    }
}
