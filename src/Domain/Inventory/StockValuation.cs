using System.Globalization;
using System.Text;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>One line of the stock valuation report: what an item is worth on the shelf, and where.</summary>
public sealed record ValuationRow(
    string ItemCode,
    string Name,
    string Category,
    string Unit,
    decimal OnHand,
    decimal Available,
    decimal Quarantined,
    decimal OnHold,
    decimal Rejected,
    decimal? AverageCostRupees,
    decimal ValueRupees,
    decimal ReorderLevel,
    bool BelowReorder);

/// <summary>Writes the valuation report as CSV.</summary>
public static class StockValuationCsv
{
    /// <summary>
    /// The column order here must match the order in which each row's fields are appended below.
    /// </summary>
    public const string Header = "ItemCode,Name,Category,Unit,OnHand,Available,Quarantined,OnHold,Rejected,AverageCostRupees,ValueRupees,ReorderLevel,BelowReorder";

    public static string Write(string entityName, DateTimeOffset asAt, IReadOnlyList<ValuationRow> rows)
    {
        ArgumentNullException.ThrowIfNull(entityName);
        ArgumentNullException.ThrowIfNull(rows);
        var text = new StringBuilder();
        // The title line starts with "#" so it is told apart from the header. Entity names go
        // through the same field writer as the text columns. The time uses the invariant culture
        // so its form does not depend on the machine's settings.
        text.Append("# Stock valuation of ").Append(RegisterCsv.Field(entityName))
            .Append(" as at ").Append(asAt.ToString("yyyy-MM-dd HH:mm zzz", CultureInfo.InvariantCulture))
            .Append(" at the moving weighted average, in rupees").Append("\r\n");
        // Every line ends in "\r\n", including the last.
        text.Append(Header).Append("\r\n");
        foreach (var row in rows)
        {
            text.Append(RegisterCsv.Field(row.ItemCode)).Append(',');
            text.Append(RegisterCsv.Field(row.Name)).Append(',');
            text.Append(RegisterCsv.Field(row.Category)).Append(',');
            text.Append(RegisterCsv.Field(row.Unit)).Append(',');
            // Numbers are written in the invariant culture so the decimal mark is always "." and
            // never clashes with the comma separator.
            text.Append(Quantity(row.OnHand)).Append(',');
            text.Append(Quantity(row.Available)).Append(',');
            text.Append(Quantity(row.Quarantined)).Append(',');
            text.Append(Quantity(row.OnHold)).Append(',');
            text.Append(Quantity(row.Rejected)).Append(',');
            // Nothing to value against is left empty, never written as zero, because zero would
            // read as a costless item rather than an item with no purchase cost on record.
            text.Append(row.AverageCostRupees?.ToString("F2", CultureInfo.InvariantCulture) ?? string.Empty).Append(',');
            // The value is always written to two places, even on a row whose average cost was left
            // empty.
            text.Append(row.ValueRupees.ToString("F2", CultureInfo.InvariantCulture)).Append(',');
            text.Append(Quantity(row.ReorderLevel)).Append(',');
            text.Append(row.BelowReorder ? "yes" : "no");
            text.Append("\r\n");
        }
        // The total is stated so the clerk need not add up the column.
        text.Append("# Total value,").Append(rows.Sum(row => row.ValueRupees).ToString("F2", CultureInfo.InvariantCulture)).Append("\r\n");
        return text.ToString();
    }

    /// <summary>A file name to offer the clerk, made from the entity's name and the time.</summary>
    public static string SuggestedFileName(string entityName, DateTimeOffset asAt)
    {
        ArgumentNullException.ThrowIfNull(entityName);
        // Anything that is not a letter or digit becomes "-", and runs of dashes are then
        // collapsed and trimmed. For example, "North Store (Main)" gives "north-store-main". A
        // name with no letters or digits leaves "--" in the file name.
        var slug = new string(entityName.Select(character => char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : '-').ToArray());
        while (slug.Contains("--", StringComparison.Ordinal))
        {
            slug = slug.Replace("--", "-", StringComparison.Ordinal);
        }
        // The time is taken to the minute, so two exports in the same minute suggest the same
        // name.
        return $"stock-valuation-{slug.Trim('-')}-{asAt.ToString("yyyy-MM-dd-HHmm", CultureInfo.InvariantCulture)}.csv";
    }

    /// <summary>
    /// Quantities are written with up to six decimals and no trailing zeros, so 12.500 gives "12.5"
    /// and 3 gives "3". Anything finer is rounded to six places.
    /// </summary>
    private static string Quantity(decimal value) => value.ToString("0.######", CultureInfo.InvariantCulture);
}
