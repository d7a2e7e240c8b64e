using System.Globalization;
using System.Text;

namespace Dalvodor.Windows.ClientGate.Register;

/// <summary>
/// CSV maintenance path for the material match register (the
/// SPREADSHEET-INTAKE VIEW door, <c>docs/216-csv-import.md</c> §7):
/// serialize register rows and name an offered export.
/// </summary>
public static class RegisterCsv
{
    public const string Header =
        "Serial,Supplier,MaterialLot,Chemistry,FormFactor,Grade,State,OpenCircuitVolts,InternalResistanceMilliOhms,CapacityMilliampHours,SelfDischargeMillivoltsPerDay,ReceivedOn,Location,MatchGroup";

    /// <summary>
    /// UTF-8 with a byte-order mark: Excel reads the file as UTF-8
    /// natively, where it would fall back to the regional ANSI code
    /// page and mangle anything outside it from a re-saved copy.
    /// </summary>
    public static System.Text.Encoding FileEncoding { get; } =
        new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);

    /// <summary>Serialize rows as the spreadsheet-safe register CSV.</summary>
    public static string Write(IReadOnlyList<CellUnitRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        var builder = new StringBuilder();
        // The header and every row end in CRLF, as RFC 4180 specifies. The column order in Header
        // must match the append order below, and RowNumber is not exported. No rows yields the
        // header line alone.
        builder.Append(Header).Append("\r\n");

        foreach (var row in rows)
        {
            builder.Append(Field(row.Serial)).Append(',');
            builder.Append(Field(row.SupplierCode)).Append(',');
            builder.Append(Field(row.MaterialLot)).Append(',');
            builder.Append(Field(row.Chemistry)).Append(',');
            builder.Append(Field(row.FormFactor)).Append(',');
            builder.Append(Field(row.Grade)).Append(',');
            builder.Append(Field(row.State)).Append(',');
            // Numbers and the date bypass Field. Invariant formatting always uses '.' and no group
            // separators, so these values never need quoting, and a negative value stays a number
            // instead of gaining an apostrophe. For example, 3.6m writes as 3.600.
            builder
                .Append(row.OpenCircuitVolts.ToString(
                    "F3",
                    CultureInfo.InvariantCulture))
                .Append(',');
            builder
                .Append(row.InternalResistanceMilliOhms.ToString(
                    "F2",
                    CultureInfo.InvariantCulture))
                .Append(',');
            builder
                .Append(row.CapacityMilliampHours.ToString(
                    CultureInfo.InvariantCulture))
                .Append(',');
            builder
                .Append(row.SelfDischargeMillivoltsPerDay.ToString(
                    "F3",
                    CultureInfo.InvariantCulture))
                .Append(',');
            builder
                .Append(row.ReceivedOn.ToString(
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture))
                .Append(',');
            builder.Append(Field(row.Location)).Append(',');
            builder.Append(Field(row.MatchGroup));
            builder.Append("\r\n");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Characters that make a spreadsheet evaluate a cell as a
    /// formula when read back or reopened: OWASP's CSV-injection
    /// set (<c>=</c>, <c>+</c>, <c>-</c>, <c>@</c>, tab, and
    /// carriage return).
    /// </summary>
    private static readonly char[] FormulaLeadingCharacters =
        ['=', '+', '-', '@', '\t', '\r'];

    /// <summary>
    /// Escape one field: prefix an apostrophe when the value starts
    /// a spreadsheet formula, double embedded quotes, and quote when
    /// the value holds a delimiter, a quote, a line break, or a
    /// leading or trailing space.
    /// </summary>
    public static string Field(string value)
    {
        // An empty value is written as an empty, unquoted field.
        ArgumentNullException.ThrowIfNull(value);

        // The apostrophe goes in before quoting so it ends up inside the quotes: =A1,B1 becomes
        // "'=A1,B1". A leading carriage return is prefixed too, and is then quoted.
        string escaped = value;

        // A leading "'" makes a spreadsheet read a value such as
        // "-evil" as a text literal instead of a formula.
        if (escaped.Length > 0
            && Array.IndexOf(FormulaLeadingCharacters, escaped[0]) >= 0)
        {
            escaped = "'" + escaped;
        }

        // Quotes are doubled, so a"b becomes a""b, and the remaining quote then forces the whole
        // field into quotes.
        if (escaped.Contains('"', StringComparison.Ordinal))
        {
            escaped = escaped.Replace(
                "\"",
                "\"\"",
                StringComparison.Ordinal);
        }

        return escaped.Contains(',', StringComparison.Ordinal)
            || escaped.Contains('"', StringComparison.Ordinal)
            || escaped.Contains('\n', StringComparison.Ordinal)
            || escaped.Contains('\r', StringComparison.Ordinal)
            || escaped.StartsWith(' ')
            || escaped.EndsWith(' ')
                ? "\"" + escaped + "\""
                : escaped;
    }

    /// <summary>
    /// Default file name for the offered export: lowercase, dashes,
    /// timestamped, ".csv". An empty filter description — the whole
    /// register — names "all".
    /// </summary>
    public static string SuggestedFileName(
        string filterDescription,
        DateTimeOffset takenAt)
    {
        ArgumentNullException.ThrowIfNull(filterDescription);

        // Every character that is not a letter or digit becomes a dash. Letters outside ASCII
        // still count as letters and are kept, lowercased.
        string lowered = new string(
            filterDescription
                .Select(
                    character => char.IsLetterOrDigit(character)
                        ? char.ToLowerInvariant(character)
                        : '-')
                .ToArray());

        // Runs of dashes fold to one: "Grade: B" becomes "grade--b", then "grade-b".
        while (lowered.Contains("--", StringComparison.Ordinal))
        {
            lowered = lowered.Replace(
                "--",
                "-",
                StringComparison.Ordinal);
        }

        // Dashes at either end are dropped, so a description made only of punctuation counts as
        // empty and is named "all".
        lowered = lowered.Trim('-');

        // takenAt is formatted in its own offset, not converted. "Lot A-2604" taken at 14:05 gives
        // cell-register-lot-a-2604-, then the date, then -1405.csv.
        return FormattableString.Invariant(
            $"cell-register-{(lowered.Length == 0 ? "all" : lowered)}-{takenAt:yyyyMMdd-HHmm}.csv");
    }

}
