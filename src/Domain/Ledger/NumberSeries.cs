using System.Globalization;
using System.Text.RegularExpressions;

namespace Dalvodor.Windows.ClientGate.Domain.Ledger;

/// <summary>
/// Document numbering by financial year: each document class has a code of up to four letters or
/// digits, and its series for a year is the code, the year tag and a running number, as in
/// <c>INV/26-27/1</c>. A year runs from 1 April, so every year starts again at 1.
/// </summary>
public static partial class NumberSeries
{
    /// <summary>The document classes that are numbered, with their default codes.</summary>
    public static IReadOnlyList<(string Type, string Code)> Classes { get; } =
        [("invoice", "INV"), ("receipt", "RCT"), ("credit_note", "CN"), ("debit_note", "DN")];

    /// <summary>The financial year a date falls in, by the year it starts: 2026 for 4 Sep 2026,
    /// 2025 for 4 Mar 2026.</summary>
    public static int YearOf(DateOnly date) => date.Month >= 4 ? date.Year : date.Year - 1;

    /// <summary>The year as numbers print it: 2026 gives "26-27".</summary>
    public static string YearTag(int year) =>
        string.Create(CultureInfo.InvariantCulture, $"{year % 100:D2}-{(year + 1) % 100:D2}");

    /// <summary>The series prefix of a code for a year: "INV" in 2026 gives "INV/26-27/".</summary>
    public static string Prefix(string code, int year) => $"{code}/{YearTag(year)}/";

    /// <summary>The code a prefix was made from: "INV/26-27/" gives "INV"; a bare code is its own.</summary>
    public static string CodeOf(string prefix) => prefix.Split('/')[0];

    /// <summary>One to four letters or digits.</summary>
    public static bool IsCode(string code) => code.Length is >= 1 and <= 4 && code.All(char.IsAsciiLetterOrDigit);

    /// <summary>The shape of a GSTIN: state code, PAN, entity number, Z and a check character.</summary>
    public static bool IsGstin(string gstin) => GstinShape().IsMatch(gstin);

    /// <summary>A document's number: the prefix followed by its number in the series.</summary>
    public static string Numbered(string prefix, long number) =>
        prefix + number.ToString(CultureInfo.CurrentCulture);

    /// <summary>A document's number in the series of the year its date falls in.</summary>
    public static string Numbered(string prefix, DateOnly on, long number) =>
        Numbered(Prefix(CodeOf(prefix), YearOf(on)), number);

    /// <summary>
    /// The numbering in force: the GSTIN and the code of each class in the latest year that has a
    /// series, a class without one taking its default code. Null when nothing is numbered yet.
    /// </summary>
    public static (string Gstin, Dictionary<string, string> Prices)? Current(IReadOnlyList<LedgerSeries> series)
    {
        if (series.Count == 0) return null;
        var year = series.Max(item => item.FiscalYearStartYear);
        var latest = series.Where(item => item.FiscalYearStartYear == year).ToList();
        return (latest[0].Gstin, Classes.ToDictionary(
            kind => kind.Type,
            kind => latest.FirstOrDefault(item => item.DocumentClass == kind.Type) is { } found ? CodeOf(found.SeriesPrefix) : kind.Code));
    }

    /// <summary>
    /// Opens a year's numbering: creates the series of each class the codes name that the year does
    /// not have yet. Stops at the first refusal, or when the caller no longer wants the result.
    /// </summary>
    public static async Task<(int Opened, CellFailure? Failure)> OpenYearAsync(
        ILedgerReader ledger, Guid legalEntityId, int year, string gstin, IReadOnlyDictionary<string, string> codes,
        Func<bool>? stillWanted = null, CancellationToken cancellationToken = default)
    {
        var listed = await ledger.ListSeriesAsync(legalEntityId, cancellationToken);
        if (!listed.Ok) return (0, listed.Failure);
        var opened = 0;
        foreach (var (type, _) in Classes)
        {
            if (!codes.TryGetValue(type, out var code)) continue;
            var prefix = Prefix(code, year);
            if (listed.Value!.Any(item => item.DocumentClass == type && item.FiscalYearStartYear == year && item.SeriesPrefix == prefix)) continue;
            if (stillWanted?.Invoke() == false) break;
            var created = await ledger.CreateSeriesAsync(Guid.NewGuid(), legalEntityId, type, prefix, gstin, year, cancellationToken);
            if (!created.Ok) return (opened, created.Failure);
            opened++;
        }
        return (opened, null);
    }

    [GeneratedRegex("^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$")]
    private static partial Regex GstinShape();
}
