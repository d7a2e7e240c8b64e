using Dalvodor.Windows.ClientGate.Register;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Register;

/// <summary>The generated register the Register and Overview screens show.</summary>
public sealed class SampleRegisterTests
{
    [Fact]
    public void TheSameSeedGivesTheSameRowsAtTheAskedForCount()
    {
        var rows = SampleRegister.Generate(1_000, seed: 20260904);

        Assert.Equal(RegisterCsv.Write(rows), RegisterCsv.Write(SampleRegister.Generate(1_000, seed: 20260904)));
        Assert.NotEqual(RegisterCsv.Write(rows), RegisterCsv.Write(SampleRegister.Generate(1_000, seed: 7)));
        Assert.Equal(Enumerable.Range(1, 1_000), rows.Select(row => row.RowNumber));
        // The overview's "Ready to match" tile drills by the graded state, so the two must count the same rows.
        Assert.Equal(RegisterInsights.Summarise(rows).ReadyToMatch, rows.Count(row => row.State == "graded"));
    }
}
