using System.Text;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Domain.Import;

// Inside the namespace, so Masters' types are found before the snapshot's types of the same name.
using Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>The import templates: their columns and sample files, and reading what people filled in.</summary>
public static class ImportTemplates
{
    /// <summary>Where an example row's code starts. Every sample file names its fictional rows this way, and a row whose code starts the same way is marked as an example.</summary>
    public const string ExamplePrefix = "EXAMPLE";

    /// <summary>Items come first: the other two refer to them, by the code the import gives each one.</summary>
    public static readonly ImportTemplate Items = new(
        ImportKind.Items,
        WireKind: "items",
        Title: "Items",
        Noun: "item",
        Plural: "items",
        FileName: "dalvodor-items-sample.csv",
        Columns:
        [
            new ImportColumn("Item code", "itemCode", Required: true, "Your own short code for the item, unique in the company. Letters, digits and dashes."),
            new ImportColumn("Name", "name", Required: true, "What the item is called on screens and documents."),
            new ImportColumn("Category", "categoryKey", Required: true, "One of your company's categories, by its name or key (listed on the right)."),
            new ImportColumn("Unit", "uqcCode", Required: false, "The unit it is counted in: NOS, PCS, KGS, MTR, SET… (listed on the right). Leave blank for NOS, numbers."),
            new ImportColumn("HSN", "hsnSacCode", Required: false, "The HSN or SAC code: four, six or eight digits."),
            new ImportColumn("Brand", "brandCode", Required: false, "One of your brands, by name or code, if the item carries one."),
            new ImportColumn("Alias", "alias", Required: false, "Another name the item is known by, such as a supplier's part number.")],
        Examples:
        [
            ["EXAMPLE-CELL-21700", "21700 cell 5000 mAh (example - replace this row)", "cell", "NOS", "8507", "", ""],
            ["EXAMPLE-BMS-16S", "16S BMS board 100 A (example - replace this row)", "pcba", "NOS", "8537", "", ""]]);

    public static readonly ImportTemplate Parties = new(
        ImportKind.Parties,
        WireKind: "parties",
        Title: "Customers & suppliers",
        Noun: "customer or supplier",
        Plural: "customers and suppliers",
        FileName: "dalvodor-customers-suppliers-sample.csv",
        Columns:
        [
            new ImportColumn("Code", "partyCode", Required: true, "Your own short code for the business, unique in the company."),
            new ImportColumn("Legal name", "legalName", Required: true, "The registered name, as on their GST certificate."),
            new ImportColumn("Trade name", "tradeName", Required: false, "The name they trade under, if different."),
            new ImportColumn("Role", "role", Required: true, "customer, supplier or both."),
            new ImportColumn("GSTIN", "gstin", Required: false, "Their fifteen-character GSTIN, if they are registered.")],
        Examples:
        [
            ["EXAMPLE-SUPPLIER", "Example Cells Private Limited (example - replace this row)", "Example Cells", "supplier", ""],
            ["EXAMPLE-CUSTOMER", "Example Motors LLP (example - replace this row)", "", "customer", ""]]);

    public static readonly ImportTemplate OpeningStock = new(
        ImportKind.OpeningStock,
        WireKind: "opening",
        Title: "Opening stock",
        Noun: "stock line",
        Plural: "stock lines",
        FileName: "dalvodor-opening-stock-sample.csv",
        Columns:
        [
            new ImportColumn("Item code", "itemCode", Required: true, "The code of an item already in Dalvodor. Import items first."),
            new ImportColumn("Store", "storeCode", Required: true, "The store's code (listed on the right). If two sites share a store code, write SITE/STORE."),
            new ImportColumn("Quantity", "quantity", Required: true, "How many you hold now, in the item's unit. More than zero."),
            new ImportColumn("Unit cost", "unitCost", Required: false, "What one unit cost you, in rupees, such as 185.50. Leave blank if you do not know."),
            new ImportColumn("Lot", "lotCode", Required: false, "The lot or batch, for items you track by lot.")],
        Examples: [["EXAMPLE-CELL-21700", "MAIN", "100", "185.50", "LOT-2026-01"]]);

    /// <summary>The files, in the order people fill them.</summary>
    public static IReadOnlyList<ImportTemplate> All { get; } = [Items, Parties, OpeningStock];

    /// <summary>What the given kind imports.</summary>
    public static ImportTemplate For(ImportKind kind) => kind switch
    {
        ImportKind.Parties => Parties,
        ImportKind.OpeningStock => OpeningStock,
        _ => Items,
    };

    /// <summary>The file people start from: the template's headings, then examples that say what belongs under them. People replace the example rows; the program leaves them out.</summary>
    public static string SampleCsv(ImportTemplate template)
    {
        ArgumentNullException.ThrowIfNull(template);
        StringBuilder builder = new();
        // The sample writes CRLF line ends. Read folds those back to LF.
        builder.AppendJoin(',', template.Columns.Select(column => RegisterCsv.Field(column.Heading))).Append("\r\n");
        foreach (IReadOnlyList<string> example in template.Examples)
        {
            builder.AppendJoin(',', example.Select(RegisterCsv.Field)).Append("\r\n");
        }
        return builder.ToString();
    }

    /// <summary>Reads the rows people filled, matching each heading to a column. Rows that start with the example prefix are kept and marked.</summary>
    public static ImportFile Read(ImportTemplate template, string text)
    {
        ArgumentNullException.ThrowIfNull(template);
        // Lines are split on LF after CRLF is folded. Lines holding only commas, tabs or spaces
        // are dropped, as spreadsheets leave them under a table.
        string[] lines = (text ?? string.Empty).Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n')
            .Where(line => line.Trim().Trim(',', '\t').Length > 0).ToArray();

        // A pasted table may have a few lines above its headings: the company's name, the date, a note. The first of the first ten lines that names every required column is taken as the headings.
        int start = Array.FindIndex(lines, 0, Math.Min(lines.Length, 10), line => NamesEveryRequired(template, line));
        // A start of -1 means no early line named every required column. The whole text is then
        // read from its first line, and the missing-column check below reports what is absent.
        string[] rows = start > 0 ? lines[start..] : lines;

        IReadOnlyList<IReadOnlyDictionary<string, string>> values = DelimitedRows.Read(string.Join('\n', rows));
        string first = rows.FirstOrDefault() ?? string.Empty;
        string[] headings = Headings(first);
        Dictionary<string, string> keyOf = new(StringComparer.Ordinal);  // The name the writer used, whatever its case, to the key every import looks for.
        foreach (string heading in headings.Where(heading => heading.Length > 0))
        {
            string? key = ImportColumns.KeyFor(template.WireKind, heading);
            // The first heading that maps to a key wins. A second heading for the same key is
            // ignored, and its cells never reach the row's values.
            if (key != null && !keyOf.ContainsValue(key))
            {
                keyOf[heading] = key;
            }
        }

        // This is checked before missing columns, so an empty file is not reported as lacking
        // columns.
        if (values.Count == 0)
        {
            // An empty file and one with only its headings are told apart.
            string lead = headings.Length == 0 || first.Length == 0 ? "The file is empty. Start from the sample file and add your rows under its first line." : "The file has its headings but no rows under them.";
            return new ImportFile(headings, [], lead);
        }

        // Any missing required column rejects the whole file with no rows.
        ImportColumn[] missing = template.Columns.Where(column => column.Required && !keyOf.ContainsValue(column.Key)).ToArray();
        if (missing.Length != 0)
        {
            // Missing Name and Category reads "has no “Name” or “Category” column".
            return new ImportFile(headings, [], $"The file has no {Join(missing.Select(column => "“" + column.Heading + "”"))} column. Start from the sample file: its first line has the right headings.");
        }

        List<ImportRow> parsed = new(values.Count);
        foreach ((IReadOnlyDictionary<string, string> row, int index) in values.Select((row, index) => (row, index)))
        {
            Dictionary<string, string> byKey = new(StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> cell in row)
            {
                // Cells under headings that matched no key are left out of the values. They stay
                // in the original row for the problems file.
                if (keyOf.TryGetValue(cell.Key, out string? key))
                {
                    byKey[key] = cell.Value;
                }
            }
            byKey.TryGetValue(template.CodeColumn.Key, out string? code);
            // The code is trimmed and compared without case, so "example-x" is an example too. A
            // row with no code is never an example.
            bool example = code?.Trim().StartsWith(ExamplePrefix, StringComparison.OrdinalIgnoreCase) == true;
            // RowNo counts from one over the rows read here. Lines dropped above as blank do not
            // count.
            parsed.Add(new ImportRow(index + 1, row, byKey, example));
        }
        return new ImportFile(headings, parsed, null);
    }

    /// <summary>The form of a row that is ready to send: the row's code for its category and brand, and the unit defaulted to NOS when the row left it out, every other cell as the row says it.</summary>
    public static IReadOnlyDictionary<string, string> ForCell(ImportRow row, IReadOnlyList<ItemCategory> categories, IReadOnlyList<Brand> brands)
    {
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(categories);
        ArgumentNullException.ThrowIfNull(brands);
        // The row's own values are copied, so the row is left as read.
        Dictionary<string, string> value = new(row.Values, StringComparer.Ordinal);
        if (row.Value("uqcCode") is null)
        {
            value["uqcCode"] = "NOS";
        }
        // The category is rewritten only when the text matches a category's name but not that same
        // category's key. Text matching no name is sent as written and taken as a key.
        if (row.Value("categoryKey") is { } category
            && categories.FirstOrDefault(known => string.Equals(known.Name, category, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(known.CategoryKey, category, StringComparison.OrdinalIgnoreCase)) is { } named)
        {
            // A category written by its name is sent as its key.
            value["categoryKey"] = named.CategoryKey;
        }

        // A brand is looked up by the same two things, and saying there is no brand - Nil, None, All - is said as such rather than looked up, since someone writes it meaning the absence of one.
        if (row.Value("brandCode") is { } brand && NoBrand(brand))
        {
            // The no-brand word is sent as null rather than as the word.
            value["brandCode"] = null;
        }
        else if (row.Value("brandCode") is { } named2
            && brands.FirstOrDefault(known => string.Equals(known.Name, named2, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(known.BrandCode, named2, StringComparison.OrdinalIgnoreCase)) is { } brandMatch)
        {
            value["brandCode"] = brandMatch.BrandCode;
        }
        return value;
    }

    /// <summary>The words people write when an item carries no brand, whatever it is worded as - Nil, N/A, All mean none here.</summary>
    public static bool NoBrand(string value) => value.Trim().ToUpperInvariant() is "ALL" or "N/A" or "NIL" or "ANY" or "NA" or "-" or "NONE";

    /// <summary>The brands a file's rows name that Dalvodor does not know, once each, in the order they are met.</summary>
    public static IReadOnlyList<string> MissingBrands(IEnumerable<ImportRow> rows, IReadOnlyList<Brand> brands)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(brands);
        // Examples, blank brands, no-brand words and brands known by code or by name are skipped.
        // Distinct ignores case and keeps the first spelling met.
        return [.. (from row in rows where !row.IsExample select row.Value("brandCode") into brand where brand != null where !NoBrand(brand) where !brands.Any(known => string.Equals(known.BrandCode, brand, StringComparison.OrdinalIgnoreCase) || string.Equals(known.Name, brand, StringComparison.OrdinalIgnoreCase)) select brand).Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>A brand's own code, made from its name, for an import that names a brand Dalvodor does not know and so makes one: the name as the file writes it, trimmed, upper-cased, with a space between words becoming a dash and no other character a code cannot hold.</summary>
    public static string BrandCode(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // The text is upper-cased before filtering, so letters survive. Each space becomes its own
        // dash. " Li-ion Power Co. " gives "LI-ION-POWER-CO.", and "A  B" gives "A--B".
        string code = new([.. name.Trim().ToUpperInvariant().Replace(' ', '-')
            .Where(character => character is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or '-' or '_' or '.' or '/')]);
        // A code never starts with punctuation. It starts with a letter or digit, or ends up
        // empty.
        code = code.TrimStart('.', '_', '/', '-');
        // A name with nothing a code can hold falls back to "BRAND". Longer codes are cut to 64
        // characters.
        return code.Length == 0 ? "BRAND" : code[..Math.Min(code.Length, 64)];
    }

    /// <summary>The rows of a file that restate a code an earlier row used, once each: two rows with one code would have the second trample the first, so they are made to be changed and the rest sent. The earlier row's row number says what it is restated from.</summary>
    public static IReadOnlyDictionary<int, string> RepeatedCodes(ImportTemplate template, IEnumerable<ImportRow> rows)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(rows);
        // Codes are compared without case, so "abc" repeats "ABC".
        Dictionary<string, int> earlier = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<int, string> repeated = [];
        // Example rows are skipped, so the sample's own rows never count as repeats.
        foreach (ImportRow row in rows.Where(row => !row.IsExample))
        {
            // A row with no code has nothing to repeat.
            if (row.Value(template.CodeColumn.Key) is not { } code)
            {
                continue;
            }
            if (earlier.TryGetValue(code, out int first))
            {
                repeated[row.RowNo] = $"The code {code} is already used on row {first} of this file. Give each one its own code.";
            }
            else
            {
                // Only a code's first row is recorded, so every later repeat names that row. Rows
                // 2, 5 and 9 all coded A mark rows 5 and 9, each pointing at row 2.
                earlier[code] = row.RowNo;
            }
        }
        return repeated;
    }

    private static string[] Headings(string line)
    {
        // Any tab in the heading line makes the file tab-separated. Otherwise commas are assumed.
        char delimiter = line.Contains('\t', StringComparison.Ordinal) ? '\t' : ',';
        // Surrounding spaces and quotes are stripped, so a quoted heading matches its plain form.
        return line.Split(delimiter).Select(heading => heading.Trim().Trim('"').Trim()).ToArray();
    }

    private static bool NamesEveryRequired(ImportTemplate template, string line)
    {
        // OfType drops headings that map to no key.
        HashSet<string> keys = new(Headings(line).Where(heading => heading.Length > 0).Select(heading => ImportColumns.KeyFor(template.WireKind, heading)).OfType<string>());
        return template.Columns.Where(column => column.Required).All(column => keys.Contains(column.Key));
    }

    /// <summary>The file written when someone saves what Dalvodor could not import: every row that was given up, its own cells in every column the file carried, and the reason beside it. It has the same headings as the file, ready to fill in afresh and import again, and the cells are taken exactly as the file gave them.</summary>
    public static string ProblemsCsv(ImportFile file, IReadOnlyList<ImportRowState> states)
    {
        ArgumentNullException.ThrowIfNull(file);
        ArgumentNullException.ThrowIfNull(states);
        // Blank headings are left out, so cells under unnamed columns are not written back.
        string[] headings = file.Headings.Where(heading => heading.Length > 0).ToArray();
        StringBuilder builder = new();

        // Every cell is made safe, the Problem one too - an error that came out of the file is text a CSV feeder has no say in.
        builder.AppendJoin(',', headings.Append("Problem").Select(RegisterCsv.Field)).Append("\r\n");
        foreach (ImportRowState state in states.Where(state => state.Tone == RowTone.Fix))
        {
            // Every Fix state must name a row of this file. First throws otherwise.
            ImportRow row = file.Rows.First(e => e.RowNo == state.RowNo);
            // A cell the row lacks is written empty, so every line has as many fields as the
            // heading.
            builder.AppendJoin(',', headings.Select(heading => RegisterCsv.Field(row.Original.GetValueOrDefault(heading) ?? string.Empty))
                .Append(RegisterCsv.Field(state.Sentence ?? string.Empty))).Append("\r\n");
        }
        return builder.ToString();
    }

    private static string Join(IEnumerable<string> words)
    {
        string[] all = words.ToArray();
        return all.Length switch
        {
            0 => string.Empty,
            1 => all[0],
            _ => string.Join(", ", all[..^1]) + " or " + all[^1],
        };
    }

    /// <summary>Reads the text as UTF-8, dropping a byte-order mark; text that is not valid UTF-8 is read as Latin-1 instead.</summary>
    public static string ReadText(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        try
        {
            // The second argument makes invalid bytes throw, which is what sends the text to
            // Latin-1. GetString keeps a byte-order mark, so it is trimmed here.
            return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this never fails.
            return Encoding.Latin1.GetString(bytes);
        }
    }
}

/// <summary>A store as someone writes it: a warehouse's code, with the site it belongs to.</summary>
public sealed record StockTarget(Guid WarehouseId, string Code, string? SiteCode, string Name);
