/*
 * Lays out a register snapshot as fixed A4 portrait pages for WPF printing, building each page's
 * visuals only when GetPage asks for it. Pagination is plain arithmetic: RowsPerPage turns the
 * page constants into a row capacity, and PagesFor and RowsOnPage turn a row count into a page
 * count and a per-page slice. PageCount, GetPage and the footer all use that same arithmetic, so
 * they agree. Each page stacks a header, a column-title row and its slice of rows, then pins a
 * footer to the bottom margin. One shared column table sets widths and alignment for both the
 * title row and every data row.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// A fixed A4 portrait document of the current register, paginated at a known rows-per-page so the
/// page count is exact before pagination rather than estimated after it.
/// </summary>
/// <remarks>
/// This paginator does not implement <see cref="IDocumentPaginatorSource"/>; its <see cref="Source"/> is null.
/// </remarks>
internal sealed class RegisterReport : DocumentPaginator
{
	/// <summary>Upper bound on rows rendered into page visuals.</summary>
	public const int MaximumRows = 2000;

	/// <summary>
	/// Page geometry is in device-independent units. RowsPerPage subtracts both margins, the
	/// header, the column header and the footer from the height, so changing any of these changes
	/// how many rows fit on a page.
	/// </summary>
	private const double PageWidth = 793.7;   // A4 at 96 DPI, portrait.
	private const double PageHeight = 1122.5;
	private const double Margin = 42;
	private const double HeaderHeight = 74;
	private const double ColumnHeaderHeight = 18;
	private const double FooterHeight = 26;

	/// <summary>Fixed row height so pagination is arithmetic rather than a measure per page.</summary>
	private const double RowHeight = 15.5;

	private static readonly FontFamily BodyFont = new("Segoe UI");
	private static readonly FontFamily MonoFont = new("Consolas, Courier New");
	private static readonly SolidColorBrush Ink = new(Color.FromRgb(0x14, 0x18, 0x21));
	private static readonly SolidColorBrush Faint = new(Color.FromRgb(0x6B, 0x72, 0x80));
	private static readonly SolidColorBrush RuleBrush = new(Color.FromRgb(0xC8, 0xCE, 0xD6));

	/// <summary>
	/// The widths sum to 682, inside the 709.7 content width (793.7 minus two margins of 42). Row
	/// builds its values in this same order and count and reads this table by position, so adding
	/// or reordering a column means changing both together.
	/// </summary>
	private static readonly (string Title, double Width, bool Right, bool Mono)[] Columns =
	[
		("Serial", 112, false, true),
		("Supplier", 46, false, false),
		("Material lot", 96, false, true),
		("Chem", 50, false, false),
		("Grade", 34, false, false),
		("State", 68, false, false),
		("OCV V", 38, true, false),
		("IR mΩ", 38, true, false),
		("Cap mAh", 44, true, false),
		("Location", 100, false, true),
		("Match group", 56, false, true),
	];

	/// <summary>
	/// The list is held by reference. PageCount and GetPage read rows.Count each time they run.
	/// </summary>
	private readonly IReadOnlyList<CellUnitRow> rows;
	private readonly string filterDescription;
	private readonly DateTimeOffset takenAt;

	public RegisterReport(IReadOnlyList<CellUnitRow> rows, string filterDescription, DateTimeOffset takenAt)
	{
		ArgumentNullException.ThrowIfNull(rows);
		ArgumentNullException.ThrowIfNull(filterDescription);

		this.rows = rows;
		this.filterDescription = filterDescription;
		this.takenAt = takenAt;
	}

	/// <summary>Rows that fit beneath the header and above the footer at 96 DPI.</summary>
	public static int RowsPerPage() => (int)Math.Floor(
		(PageHeight - (2 * Margin) - HeaderHeight - ColumnHeaderHeight - FooterHeight) / RowHeight);

	/// <summary>Page count for <paramref name="rowCount"/> rows, never fewer than one.</summary>
	/// <param name="rowCount">Rows to print, zero to <see cref="MaximumRows"/>.</param>
	public static int PagesFor(int rowCount)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(rowCount);
		// Zero rows still yields one page, so the empty-filter notice has a page to print on.
		// Example: 59 rows fit per page (floor of 920.5 / 15.5), so 120 rows give ceiling 2.03,
		// which is three pages.
		return rowCount == 0 ? 1 : (int)Math.Ceiling(rowCount / (double)RowsPerPage());
	}

	/// <summary>The slice of the register a given page carries, as an offset and a length.</summary>
	/// <param name="pageNumber">Zero-based page.</param>
	/// <param name="rowCount">Total rows in the register.</param>
	public static (int Offset, int Count) RowsOnPage(int pageNumber, int rowCount)
	{
		ArgumentOutOfRangeException.ThrowIfNegative(pageNumber);
		ArgumentOutOfRangeException.ThrowIfNegative(rowCount);

		int perPage = RowsPerPage();
		// Clamping the offset to rowCount keeps pages past the end from going negative. For 120
		// rows, page 2 gives offset 118 and count 2, while page 3 gives offset 120 and count 0.
		int offset = Math.Min(pageNumber * perPage, rowCount);
		return (offset, Math.Min(perPage, rowCount - offset));
	}

	/// <summary>
	/// The count follows from rows.Count alone, so it is reported as final without paginating
	/// first.
	/// </summary>
	public override bool IsPageCountValid => true;

	public override int PageCount => PagesFor(rows.Count);

	public override Size PageSize
	{
		get => new(PageWidth, PageHeight);
		// Assigned sizes are ignored, so every page stays A4 portrait.
		set { }
	}

	public override IDocumentPaginatorSource? Source => null;

	public override DocumentPage GetPage(int pageNumber)
	{
		var content = new StackPanel { Width = PageWidth - (2 * Margin) };
		content.Children.Add(Header(pageNumber));
		content.Children.Add(HeaderRow());

		(int offset, int count) = RowsOnPage(pageNumber, rows.Count);
		for (int index = offset; index < offset + count; index++)
		{
			content.Children.Add(Row(rows[index]));
		}

		// With no rows, RowsOnPage returns an empty slice, so this notice stands in for the data
		// rows on the single page.
		if (rows.Count == 0)
		{
			content.Children.Add(Text("No cells matched this filter.", 9, Faint));
		}

		var page = new Canvas { Width = PageWidth, Height = PageHeight, Background = Brushes.White };
		Canvas.SetLeft(content, Margin);
		Canvas.SetTop(content, Margin);
		page.Children.Add(content);

		UIElement footer = Footer(pageNumber);
		Canvas.SetLeft(footer, Margin);
		// The footer's top sits at 1054.5 (1122.5 minus 42 minus 26), on the bottom margin however
		// many rows the page carries.
		Canvas.SetTop(footer, PageHeight - Margin - FooterHeight);
		page.Children.Add(footer);

		// The canvas is in no visual tree, so it is measured, arranged and updated here. Without
		// this step its children would have no layout when the page is rendered.
		page.Measure(new Size(PageWidth, PageHeight));
		page.Arrange(new Rect(new Point(0, 0), new Size(PageWidth, PageHeight)));
		page.UpdateLayout();

		return new DocumentPage(page);
	}

	private StackPanel Header(int pageNumber)
	{
		// The fixed height keeps the data rows starting at the offset RowsPerPage assumes.
		var header = new StackPanel { Height = HeaderHeight };
		header.Children.Add(Text("Cell unit register", 15, Ink, FontWeights.SemiBold));
		header.Children.Add(Text(filterDescription, 9.5, Faint));
		header.Children.Add(Text(
			string.Create(CultureInfo.InvariantCulture, $"{rows.Count:N0} cell units  ·  taken {takenAt:yyyy-MM-dd HH:mm}  ·  Dalvodor Energy Systems, Site 01"),
			9.5,
			Faint));

		var rule = new Border
		{
			Height = 1,
			Background = RuleBrush,
			Margin = new Thickness(0, 8, 0, 0),
		};
		header.Children.Add(rule);

		return header;
	}

	private static Border HeaderRow()
	{
		var row = new Grid { Height = ColumnHeaderHeight };
		Define(row);

		for (int column = 0; column < Columns.Length; column++)
		{
			var cell = Text(Columns[column].Title, 8, Faint, FontWeights.SemiBold);
			cell.TextAlignment = Columns[column].Right ? TextAlignment.Right : TextAlignment.Left;
			cell.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(cell, column);
			row.Children.Add(cell);
		}

		// Only a bottom rule is drawn, separating the column titles from the data rows.
		return new Border { Child = row, BorderBrush = RuleBrush, BorderThickness = new Thickness(0, 0, 0, 0.8) };
	}

	private static Grid Row(CellUnitRow source)
	{
		var row = new Grid { Height = RowHeight };
		Define(row);

		string[] values =
		[
			source.Serial,
			source.SupplierCode,
			source.MaterialLot,
			source.Chemistry,
			source.Grade,
			source.State,
			source.OpenCircuitVolts.ToString("F3", CultureInfo.InvariantCulture),
			source.InternalResistanceMilliOhms.ToString("F2", CultureInfo.InvariantCulture),
			source.CapacityMilliampHours.ToString("N0", CultureInfo.InvariantCulture),
			source.Location,
			source.MatchGroup,
		];

		for (int column = 0; column < values.Length; column++)
		{
			(_, _, bool right, bool mono) = Columns[column];
			var cell = Text(values[column], 8, Ink);
			cell.FontFamily = mono ? MonoFont : BodyFont;
			cell.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
			// Cells have fixed widths, so overlong values end in an ellipsis instead of wrapping.
			// This keeps each row at RowHeight and the pagination arithmetic true.
			cell.TextTrimming = TextTrimming.CharacterEllipsis;
			cell.VerticalAlignment = VerticalAlignment.Center;
			Grid.SetColumn(cell, column);
			row.Children.Add(cell);
		}

		return row;
	}

	private Border Footer(int pageNumber)
	{
		var footer = new Grid { Width = PageWidth - (2 * Margin) };
		footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var left = Text("Generated sample data — not tenant data. Dalvodor CLIENT-DESIGN-01 prototype.", 8, Faint);
		Grid.SetColumn(left, 0);
		footer.Children.Add(left);

		// PageCount is recomputed from rows.Count, so this total matches the count the paginator
		// reports.
		var page = Text(string.Create(CultureInfo.InvariantCulture, $"Page {pageNumber + 1} of {PageCount}"), 8, Faint);
		page.TextAlignment = TextAlignment.Right;
		Grid.SetColumn(page, 1);
		footer.Children.Add(page);

		return new Border
		{
			Child = footer,
			BorderBrush = RuleBrush,
			BorderThickness = new Thickness(0, 0.8, 0, 0),
			Padding = new Thickness(0, 5, 0, 0),
		};
	}

	/// <summary>
	/// The title row and the data rows share these column definitions, so their cells line up.
	/// </summary>
	private static void Define(Grid row)
	{
		foreach ((_, double width, _, _) in Columns)
		{
			row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });
		}
	}

	/// <summary>
	/// Every text starts in the body font. Row switches to the monospace font for columns flagged
	/// Mono.
	/// </summary>
	private static TextBlock Text(string value, double size, Brush brush, FontWeight? weight = null)
	{
		return new TextBlock
		{
			Text = value,
			FontFamily = BodyFont,
			FontSize = size,
			FontWeight = weight ?? FontWeights.Normal,
			Foreground = brush,
		};
	}
}
