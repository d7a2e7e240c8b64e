using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// Which universe of columns a delimited feed's headings name — the item master's,
/// the party master's or the opening stock's. A kind the system has no columns of its
/// own for reads as items.
/// </summary>
public static class ImportColumns
{
    /// <summary>
    /// Keys are stored already squashed, because lookups squash the heading first; a key with a
    /// space, capital or underscore would never match. The same heading can differ per kind: "code"
    /// is itemCode here, partyCode for parties.
    /// </summary>
    private static readonly Dictionary<string, string> Items = new(StringComparer.Ordinal)
    {
        ["itemcode"] = "itemCode",
        ["code"] = "itemCode",
        ["sku"] = "itemCode",
        ["item"] = "itemCode",
        ["name"] = "name",
        ["itemname"] = "name",
        ["description"] = "name",
        ["category"] = "categoryKey",
        ["categorykey"] = "categoryKey",
        ["unit"] = "uqcCode",
        ["uqc"] = "uqcCode",
        ["uqccode"] = "uqcCode",
        ["uom"] = "uqcCode",
        ["hsn"] = "hsnSacCode",
        ["hsnsac"] = "hsnSacCode",
        ["hsnsaccode"] = "hsnSacCode",
        ["hsncode"] = "hsnSacCode",
        ["sac"] = "hsnSacCode",
        ["brand"] = "brandCode",
        ["brandcode"] = "brandCode",
        ["alias"] = "alias",
        ["alsoknownas"] = "alias",
        ["oemcode"] = "alias",

        // The source spreadsheet's own headings. "Items" is the category, and the
        // item's own name is therefore the sheet's "Description for DALVODOR and Other".
        ["teksusorothermodelno"] = "itemCode",
        ["modelno"] = "itemCode",
        ["teksusmodelno"] = "itemCode",
        ["oemmodel"] = "alias",
        ["oemmodelno"] = "alias",
        ["items"] = "categoryKey",
        ["descriptionforteksusother"] = "name",
        ["descriptionforteksusandother"] = "name",
    };

    private static readonly Dictionary<string, string> Parties = new(StringComparer.Ordinal)
    {
        ["partycode"] = "partyCode",
        ["code"] = "partyCode",
        ["legalname"] = "legalName",
        ["name"] = "legalName",
        ["businessname"] = "legalName",
        ["tradename"] = "tradeName",
        ["role"] = "role",
        ["type"] = "role",
        ["customerorsupplier"] = "role",
        ["gstin"] = "gstin",
        ["gst"] = "gstin",
        ["gstno"] = "gstin",
        ["gstnumber"] = "gstin",
    };

    private static readonly Dictionary<string, string> OpeningStock = new(StringComparer.Ordinal)
    {
        ["itemcode"] = "itemCode",
        ["code"] = "itemCode",
        ["item"] = "itemCode",
        ["sku"] = "itemCode",
        ["store"] = "storeCode",
        ["storecode"] = "storeCode",
        ["warehouse"] = "storeCode",
        ["location"] = "storeCode",
        ["godown"] = "storeCode",
        ["quantity"] = "quantity",
        ["qty"] = "quantity",
        ["openingquantity"] = "quantity",
        ["openingstock"] = "quantity",
        ["unitcost"] = "unitCost",
        ["unitcostrs"] = "unitCost",
        ["cost"] = "unitCost",
        ["rate"] = "unitCost",
        ["costperunit"] = "unitCost",
        ["lot"] = "lotCode",
        ["lotno"] = "lotCode",
        ["lotcode"] = "lotCode",
        ["batch"] = "lotCode",
        ["batchno"] = "lotCode",
    };

    /// <summary>
    /// The canonical key a clerk's own heading stands for in <paramref name="kind"/>'s feed, or
    /// null when no known column answers it. Compared by letters and digits alone, so
    /// "Item code" and "item_code" answer the same way as "ItemCode".
    /// </summary>
    public static string? KeyFor(string kind, string heading)
    {
        // Only the heading is checked; a null or unknown kind falls to the item columns.
        ArgumentNullException.ThrowIfNull(heading);

        var columns = kind switch
        {
            "parties" => Parties,
            "opening" => OpeningStock,
            _ => Items,
        };

        var squashed = Squash(heading);
        if (columns.TryGetValue(squashed, out var key))
        {
            return key;
        }

        // Failing the aliases, a heading that squashes to a canonical key's squashed form answers
        // to that key. The description fallback needs kind to be exactly "items": "Description
        // (long)" squashes to "descriptionlong" and becomes "name" there, but null for an unknown
        // kind.
        return columns.Values.FirstOrDefault(value => string.Equals(Squash(value), squashed, StringComparison.Ordinal)) is { } canonical
            ? canonical
            : kind == "items" && squashed.StartsWith("description", StringComparison.Ordinal)
                // A source spreadsheet's description column is an item's name,
                // whatever its longer form — "Description for DALVODOR and Other" still
                // answering to its own exact key above.
                ? "name"
                : null;
    }

    /// <summary>
    /// The columns for <paramref name="kind"/>, in a stable order, for the template the client
    /// offers — the clerk fills the file in from its own master.
    /// </summary>
    public static IReadOnlyList<string> Headings(string kind) => kind switch
    {
        "parties" => ["Code", "Legal name", "Trade name", "Role", "GSTIN"],
        _ => ["Item code", "Name", "Category", "Unit", "HSN", "Brand", "Alias"],
    };

    /// <summary>
    /// <paramref name="rows"/> re-keyed to the canonical column names <paramref name="kind"/>'s
    /// importer reads — whatever spellings the clerk's own file used. A heading with no known
    /// column is left as it was.
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> Canonical(
        string kind,
        IReadOnlyList<IReadOnlyDictionary<string, string>> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // "parties" and "opening" switch columns; every other kind is re-keyed with the item
        // columns.
        var columns = kind == "parties" ? Parties : kind == "opening" ? OpeningStock : Items;
        var canonical = new List<IReadOnlyDictionary<string, string>>(rows.Count);
        foreach (var row in rows)
        {
            var renamed = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in row)
            {
                // If two headings in a row land on one key, TryAdd keeps the first enumerated and
                // drops the rest. An unknown heading keeps its original, unsquashed spelling.
                renamed.TryAdd(columns.GetValueOrDefault(Squash(pair.Key), pair.Key), pair.Value);
            }

            canonical.Add(renamed);
        }

        return canonical;
    }

    /// <summary>
    /// Keeps char.IsLetterOrDigit characters, lowered invariantly: "HSN/SAC Code" becomes
    /// "hsnsaccode".
    /// </summary>
    private static string Squash(string heading) =>
        new(heading.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
}

/// <summary>
/// Parses a pasted grid into rows — the same delimited shape the bulk-import wire format posts,
/// a header of key columns and one row per line. Spreadsheet cells pasted into the client
/// arrive tab-separated; a feed saved as CSV arrives comma-separated, with cells carrying
/// commas or quotes held between double quotation marks, quotes doubled within them. The
/// delimiter is taken from the first line: a tab there means tabs, otherwise commas.
/// </summary>
public static class DelimitedRows
{
    /// <summary>
    /// <paramref name="text"/> as rows of column → cell value, keys in the header's own
    /// spelling (trimmed): what the client submits as the import's <c>rows</c>, straight out
    /// of the clerk's paste or the file picker. Empty when there are fewer than two non-blank
    /// lines.
    /// </summary>
    public static IReadOnlyList<IReadOnlyDictionary<string, string>> Read(string text)
    {
        // Null text reads as empty. Lines break at "\n" once CRLF is folded, so a quoted cell
        // cannot span lines; blank or whitespace-only lines are dropped wherever they fall.
        var lines = (text ?? string.Empty)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n')
            .Where(line => line.Trim().Length > 0)
            .ToArray();
        // A header with no data lines yields no rows.
        if (lines.Length < 2)
        {
            return [];
        }

        // Decided from the header alone: a tab anywhere in it, even inside quotes, makes every
        // line tab-split.
        var delimiter = lines[0].Contains('\t') ? '\t' : ',';
        // Headings are trimmed; cell values keep their surrounding spaces.
        var headings = Split(lines[0], delimiter).Select(column => column.Trim()).ToArray();
        var rows = new List<IReadOnlyDictionary<string, string>>(lines.Length - 1);
        foreach (var line in lines.Skip(1))
        {
            var cells = Split(line, delimiter).ToArray();
            var row = new Dictionary<string, string>(StringComparer.Ordinal);
            // Cells past the last heading are ignored; a short line leaves its missing columns as
            // null despite the non-nullable type.
            for (var column = 0; column < headings.Length; column++)
            {
                // Blank-headed columns are skipped; a repeated heading takes the later column's
                // cell.
                if (headings[column].Length == 0)
                {
                    continue;
                }

                row[headings[column]] = column < cells.Length ? cells[column] : null!;
            }

            rows.Add(row);
        }

        return rows;
    }

    /// <summary>
    /// One line's cells under the family's quoting rules: delimiters inside a quoted cell do
    /// not split, a doubled quote inside one is a literal quote, and a quote mark outside a
    /// quoted stretch opens one, even mid-field.
    /// </summary>
    private static IEnumerable<string> Split(string line, char delimiter)
    {
        // Always yields at least one field, and a trailing delimiter yields a trailing "".
        // Example: a,"b,""c""",d gives a / b,"c" / d; ab"c,d"e gives abc,de. An unclosed quote
        // takes the rest of the line.
        var field = new StringBuilder();
        var quoted = false;
        for (var index = 0; index < line.Length; index++)
        {
            var character = line[index];
            if (quoted)
            {
                if (character == '"')
                {
                    if (index + 1 < line.Length && line[index + 1] == '"')
                    {
                        field.Append('"');
                        index++;
                    }
                    else
                    {
                        quoted = false;
                    }
                }
                else
                {
                    field.Append(character);
                }
            }
            else if (character == '"')
            {
                quoted = true;
            }
            else if (character == delimiter)
            {
                yield return field.ToString();
                field.Clear();
            }
            else
            {
                field.Append(character);
            }
        }

        yield return field.ToString();
    }
}
