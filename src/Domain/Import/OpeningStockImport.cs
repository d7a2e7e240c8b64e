using System.Globalization;
using System.Security.Cryptography;
using Dalvodor.Windows.ClientGate.Domain.Masters;

namespace Dalvodor.Windows.ClientGate.Domain.Import;

/// <summary>One opening stock line, exactly as it would be posted.</summary>
public sealed record OpeningLine(
	int RowNo,
	ItemSummary Item,
	StockTarget Store,
	decimal Quantity,
	decimal? UnitCostMinor,
	string? Lot,
	Guid MovementId);

/// <summary>
/// The rules a row of the stock take file has to pass before it may be posted.
/// </summary>
public static class OpeningStockImport
{
	/// <summary>Checks every row and says what happens to it.</summary>
	/// <remarks>
	/// A serial-tracked item is never taken from this file: its opening stock is
	/// recorded on the Stock screen, one serial at a time. A lot-tracked item
	/// needs its lot or batch written on the line.
	/// </remarks>
	public static (IReadOnlyList<OpeningLine> Lines, IReadOnlyList<ImportRowState> Rows) Check(
		Guid tenantId, Guid legalEntityId,
		IReadOnlyList<ImportRow> rows, IReadOnlyList<ItemSummary> items,
		IReadOnlyList<StockTarget> stores)
	{
		ArgumentNullException.ThrowIfNull(rows);
		ArgumentNullException.ThrowIfNull(items);
		ArgumentNullException.ThrowIfNull(stores);

		var active = new Dictionary<string, ItemSummary>(StringComparer.OrdinalIgnoreCase);
		// TryAdd keeps the first active item when codes differ only in case. Items in any other
		// state count as unknown.
		foreach (var item in items.Where(item => item.State == "active")) active.TryAdd(item.ItemCode, item);

		var occurrence = new Dictionary<string, int>(StringComparer.Ordinal);
		var lines = new List<OpeningLine>();
		var states = new List<ImportRowState>(rows.Count);

		foreach (var row in rows)
		{
			var itemText = row.Value("itemCode");
			var storeText = row.Value("storeCode");
			var summary = string.Join("  ·  ", new[] { itemText, storeText, row.Value("quantity") }.Where(part => part is not null));

			ImportRowState Fix(string sentence) =>
				new(row.RowNo, summary, RowTone.Fix, sentence);

			// The example row is skipped before any rule runs. Otherwise, each row reports only
			// the first rule it fails.
			if (row.IsExample)
			{
				states.Add(new ImportRowState(row.RowNo, summary, RowTone.Skipped,
					"The sample file's example row. Delete it or replace it with your own."));
				continue;
			}

			if (itemText is null || storeText is null || row.Value("quantity") is null)
			{
				states.Add(Fix("Each line needs an item code, a store and a quantity."));
				continue;
			}

			if (!active.TryGetValue(itemText, out var item))
			{
				states.Add(Fix($"There is no item with the code {itemText}. Import or add the item first."));
				continue;
			}
			if (item.TrackingMode == "serial")
			{
				states.Add(Fix($"{item.ItemCode} is tracked by serial number. Record its opening stock on the Stock screen, one serial at a time."));
				continue;
			}

			var matches = FindStore(storeText, stores);
			if (matches.Length != 1)
			{
				states.Add(Fix(matches.Length == 0
					? $"There is no store called {storeText} in this company."
					: $"More than one site has a store called {storeText}. Write it as SITE/STORE, such as {matches[0].SiteCode}/{matches[0].Code}."));
				continue;
			}

			if (!TryNumber(row.Value("quantity"), out var quantity) || quantity <= 0m)
			{
				states.Add(Fix("The quantity must be a number more than zero, such as 100 or 2.5."));
				continue;
			}

			decimal? unitCost = null;
			var cost = row.Value("unitCost");
			if (cost is not null)
			{
				if (!TryNumber(cost, out var rupees) || rupees < 0m)
				{
					states.Add(Fix("The unit cost must be an amount in rupees, such as 185.50, or left blank."));
					continue;
				}
				// Stores minor units, so 185.50 becomes 18550 and 185.505 becomes 18550.5.
				// Banker's rounding is applied at four places.
				unitCost = decimal.Round(rupees * 100m, 4, MidpointRounding.ToEven);
			}

			var lot = row.Value("lotCode");
			if (item.TrackingMode == "lot" && lot is null)
			{
				states.Add(Fix($"{item.ItemCode} is tracked by lot. Write the lot or batch in the Lot column."));
				continue;
			}

			// A counter per identical line: two lines of the same item in the same
			// store are two movements, not one, and a retry of the same file is the
			// same movements while its words have not been changed.
			var stable = string.Join(US, tenantId.ToString("D"), legalEntityId.ToString("D"),
				item.ItemCode.ToUpperInvariant(), matches[0].WarehouseId.ToString("D"),
				quantity.ToString(CultureInfo.InvariantCulture),
				unitCost?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
				lot?.ToUpperInvariant() ?? string.Empty);
			// Counts identical lines in file order, so the first copy gets 1 and the second gets
			// 2. The row number is left out, so moving rows keeps the same identities. Overflow
			// past int.MaxValue throws instead of wrapping.
			var copyNumber = checked(occurrence.GetValueOrDefault(stable) + 1);
			occurrence[stable] = copyNumber;
			var identity = stable + US + copyNumber.ToString(CultureInfo.InvariantCulture);

			lines.Add(new OpeningLine(row.RowNo, item, matches[0], quantity, unitCost, lot, MovementId(identity)));

			var rateText = unitCost is { } paise ? $" at ₹{paise / 100m:N2}" : string.Empty;
			states.Add(new ImportRowState(row.RowNo, $"{item.ItemCode}  ·  {item.Name}", RowTone.Ready,
				$"{quantity:0.####} {item.UqcCode ?? string.Empty} into {matches[0].Name}{rateText}{(lot is null ? string.Empty : $", lot {lot}")}"));
		}

		return (lines, states);
	}

	/// <summary>
	/// Derives the movement identity from the words of the line.
	/// </summary>
	/// <remarks>
	/// The identity is the retry key: while an answer is unknown the client posts
	/// the identical command again, and a fresh random identity every time would
	/// post it twice. Deriving it from what the row says makes a reopened file —
	/// or the same file opened a second time — addressed the same way.
	/// </remarks>
	public static Guid MovementId(string identity)
	{
		ArgumentNullException.ThrowIfNull(identity);
		// The fixed prefix keeps these identities apart from any other hash of the same text. Only
		// the first 16 of the 32 SHA-256 bytes are kept.
		var bytes = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("dalvodor-opening-import" + US + identity))[..16];
		// Sets the version nibble to 8 and the variant bits to 10, so the hash bytes form a
		// well-formed RFC 9562 version-8 UUID. The other 122 bits stay as hashed.
		bytes[6] = (byte)((bytes[6] & 0x0F) | 0x80);
		bytes[8] = (byte)((bytes[8] & 0x3F) | 0x80);
		// With big-endian order, the Guid's text form shows the bytes in hash order.
		return new Guid(bytes, bigEndian: true);
	}

	/// <summary>Reads a number the way a person writes one; a leading rupee sign is not part of it.</summary>
	public static bool TryNumber(string? text, out decimal value)
	{
		var cleaned = new string((text ?? string.Empty)
			.Where(character => character is not (' ' or ',' or '\u00A0' or '₹')).ToArray());
		// "Rs." is tested before "Rs" so the dot never remains. Spaces and commas are removed
		// anywhere, so 1,00,000 reads as 100000.
		if (cleaned.StartsWith("Rs.", StringComparison.OrdinalIgnoreCase)) cleaned = cleaned[3..];
		else if (cleaned.StartsWith("Rs", StringComparison.OrdinalIgnoreCase)) cleaned = cleaned[2..];
		// Only '.' is a decimal point. A sign is allowed here, and callers reject negatives
		// themselves.
		return decimal.TryParse(cleaned, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
			CultureInfo.InvariantCulture, out value);
	}

	/// <summary>
	/// Finds a store by its name, or by <c>SITE/STORE</c> when the company keeps
	/// a store at more than one site.
	/// </summary>
	private static StockTarget[] FindStore(string written, IReadOnlyList<StockTarget> stores)
	{
		// The text splits at the first slash only, so "A/B/C" means site "A" and store "B/C".
		var parts = written.Split('/', 2, StringSplitOptions.TrimEntries);
		return parts.Length == 2
			? stores.Where(store =>
				string.Equals(store.SiteCode, parts[0], StringComparison.OrdinalIgnoreCase)
				&& string.Equals(store.Code, parts[1], StringComparison.OrdinalIgnoreCase)).ToArray()
			: stores.Where(store =>
				string.Equals(store.Code, written, StringComparison.OrdinalIgnoreCase)
				|| string.Equals(store.Name, written, StringComparison.OrdinalIgnoreCase)).ToArray();
	}

	/// <summary>The unit separator, so no two fields can run into one another.</summary>
	private const string US = "\u001F";
}
