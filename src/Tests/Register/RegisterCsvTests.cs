/*
 * Checks the register's CSV writer: the header and CRLF-ended rows with fixed decimals and ISO
 * dates, and how each field is quoted or defused.
 */
using Dalvodor.Windows.ClientGate.Register;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Register;

/// <summary>The register's CSV export.</summary>
public sealed class RegisterCsvTests
{
    [Fact]
    public void TheExportIsTheHeaderThenOneCrLfLinePerRowWithInvariantNumbers()
    {
        var row = new CellUnitRow
        {
            RowNumber = 7, Serial = "260412-0000007", SupplierCode = "TK-12", MaterialLot = "TK-2604-003",
            Chemistry = "NMC", FormFactor = "21700", ReceivedOn = new DateOnly(2026, 4, 12),
            OpenCircuitVolts = 3.6m, InternalResistanceMilliOhms = 12.5m, CapacityMilliampHours = 4012,
            SelfDischargeMillivoltsPerDay = 0.05m, Grade = "A", State = "allocated",
            Location = "WH-RM/R01, B02", MatchGroup = "MG-00001",
        };

        // RowNumber is not written. Volts and self-discharge take three decimals and resistance
        // two, and the location is quoted because of its comma.
        Assert.Equal(
            RegisterCsv.Header + "\r\n" +
            "260412-0000007,TK-12,TK-2604-003,NMC,21700,A,allocated,3.600,12.50,4012,0.050,2026-04-12,\"WH-RM/R01, B02\",MG-00001\r\n",
            RegisterCsv.Write([row]));
    }

    /// <summary>
    /// Quotes are doubled and a leading =, - or @ gets an apostrophe prefix; commas, newlines or a
    /// leading space force the field into quotes.
    /// </summary>
    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("a\"b", "\"a\"\"b\"")]
    [InlineData("=A1,B1", "\"'=A1,B1\"")]
    [InlineData("-evil", "'-evil")]
    [InlineData("@cmd", "'@cmd")]
    [InlineData("line\nbreak", "\"line\nbreak\"")]
    [InlineData(" padded", "\" padded\"")]
    public void AFieldIsQuotedAndAFormulaIsDefused(string value, string written) =>
        Assert.Equal(written, RegisterCsv.Field(value));
}
