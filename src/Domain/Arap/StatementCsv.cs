/*
 * Renders a party statement as CSV text. The rows are party and period, then the opening balance,
 * one row per statement line, and finally the closing and unallocated totals, each row ending in
 * CRLF. Text fields pass through RegisterCsv.Field, while dates and amounts are written directly.
 */
using System.Globalization;
using System.Text;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>Portable snapshot of the cell's own statement — totals are copied
/// as the cell computed them, so the file agrees with the screen.</summary>
public static class StatementCsv
{
    public static string Write(PartyStatement statement)
    {
        ArgumentNullException.ThrowIfNull(statement);
        var sb = new StringBuilder();
        // Falls back to the party code when the party name is null.
        sb.Append("Party,").Append(RegisterCsv.Field(statement.PartyName ?? statement.PartyCode)).Append("\r\n");
        sb.Append("From,").Append(statement.From.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
          .Append(",To,").Append(statement.To.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append("\r\n");
        sb.Append("Opening,").Append(Money(statement.OpeningMinor)).Append("\r\n");
        sb.Append("Date,Kind,Number,Added,TakenOff,Balance,Moved,Reason\r\n");
        // A line with no MovedMinor leaves that cell empty instead of writing 0.00.
        foreach (var line in statement.Lines)
            sb.Append(line.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)).Append(',')
              .Append(RegisterCsv.Field(line.Kind)).Append(',')
              .Append(RegisterCsv.Field(line.Number ?? string.Empty)).Append(',')
              .Append(Money(line.AddedMinor)).Append(',').Append(Money(line.TakenOffMinor)).Append(',')
              .Append(Money(line.BalanceMinor)).Append(',')
              .Append(line.MovedMinor is { } moved ? Money(moved) : string.Empty).Append(',')
              .Append(RegisterCsv.Field(line.Note ?? string.Empty)).Append("\r\n");
        return sb
            .Append("Closing,").Append(Money(statement.ClosingMinor)).Append("\r\n")
            .Append("Unallocated,").Append(Money(statement.UnallocatedMinor)).Append("\r\n")
            .ToString();
    }

    /// <summary>
    /// F2 with invariant culture gives no currency sign and no digit grouping, so an amount never
    /// contains a comma. For example, 123456 becomes 1234.56.
    /// </summary>
    private static string Money(long minor) => (minor / 100m).ToString("F2", CultureInfo.InvariantCulture);
}
