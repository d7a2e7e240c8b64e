namespace Dalvodor.Windows.ClientGate.Domain.Import;

/// <summary>
/// One column of an import template, with a help hint shown beneath its caption.
/// </summary>
public sealed record ImportColumn(
    string Heading,
    string Key,
    bool Required,
    string Help);

/// <summary>
/// An import template: its kind, the names it is shown under, the file name,
/// its columns and example rows.
/// </summary>
public sealed record ImportTemplate(
    ImportKind Kind,
    string WireKind,
    string Title,
    string Noun,
    string Plural,
    string FileName,
    IReadOnlyList<ImportColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Examples)
{
    /// <summary>
    /// The column whose value keys each row: the first column.
    /// </summary>
    public ImportColumn CodeColumn => Columns[0];
}

/// <summary>
/// A data row of an import file. The row number is 1-based.
/// </summary>
public sealed record ImportRow(
    int RowNo,
    IReadOnlyDictionary<string, string> Original,
    IReadOnlyDictionary<string, string> Values,
    bool IsExample)
{
    /// <summary>
    /// The trimmed value for the key, or null when it is absent or blank.
    /// </summary>
    public string? Value(string key) =>
        Values.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value.Trim()
            : null;
}

/// <summary>
/// A detected file: its headings, its rows and any problem found reading it.
/// </summary>
public sealed record ImportFile(
    IReadOnlyList<string> Headings,
    IReadOnlyList<ImportRow> Rows,
    string Problem);

/// <summary>
/// The state of one import row: a summary, its tone and a sentence.
/// </summary>
public sealed record ImportRowState(
    int RowNo,
    string Summary,
    RowTone Tone,
    string Sentence);
