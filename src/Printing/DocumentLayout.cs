/*
 * Lays out a PrintedDocument as WPF fixed pages of A4 size, producing one full page set for each
 * copy label. Build asks Paginate for a list of StackPanels, each holding one sheet's content,
 * then wraps each in a FixedPage and adds a centred footer with the copy label, title and number,
 * page position and print time. Paginate measures each block at the content width and starts a new
 * sheet when the next block would not fit, putting a "continued" line at the top and, within the
 * item table, a repeated table header. The block builders share the frozen static brushes and the
 * Text helper.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Arranges a printed document as an A4 fixed document laid out for paper: a masthead
/// with the letterhead, the legal identity, the item table that gets a repeated header
/// when it runs onto the next sheet, the totals and the place for a signature.
/// </summary>
public static class DocumentLayout {
	/// <summary>
	/// These are A4 (210 by 297 mm) in device-independent pixels at 96 to the inch, for example 210
	/// / 25.4 * 96 = 793.7.
	/// </summary>
	public const double PageWidth = 793.7;
	public const double PageHeight = 1122.5;

	/// <summary>
	/// A 40 margin on every side leaves 713.7 of width, and with the 26 footer band also taken off,
	/// 1016.5 of height for content on each sheet.
	/// </summary>
	private const double Margin = 40;
	private const double FooterHeight = 26;
	private const double ContentWidth = PageWidth - Margin * 2;
	private const double ContentHeight = PageHeight - Margin * 2 - FooterHeight;

	private static readonly FontFamily Body = new("Segoe UI");
	/// <summary>
	/// The brushes are static and shared by every call, so they are frozen: they can then no longer
	/// be changed and may be used from any thread.
	/// </summary>
	private static readonly Brush Ink = Frozen(0x14, 0x18, 0x1F);
	private static readonly Brush Faint = Frozen(0x5F, 0x67, 0x75);
	private static readonly Brush Accent = Frozen(0x30, 0x46, 0xC5);
	private static readonly Brush Tint = Frozen(0xF3, 0xF5, 0xFB);
	private static readonly Brush HeaderTint = Frozen(0xE8, 0xEC, 0xFA);
	private static readonly Brush Rule = Frozen(0xDD, 0xE2, 0xEC);

	/// <summary>Builds one page set per copy.</summary>
	public static FixedDocument Build(PrintedDocument document, IReadOnlyList<string> copies,
		DateTimeOffset printedAt) {
		ArgumentNullException.ThrowIfNull(document);
		ArgumentNullException.ThrowIfNull(copies);

		var fixedDocument = new FixedDocument();
		fixedDocument.DocumentPaginator.PageSize = new Size(PageWidth, PageHeight);
		// With no copy labels, one set is still built under an empty label, which later drops out
		// of both the footer and the masthead badge.
		foreach (var copy in copies.Count == 0 ? new[] { string.Empty } : copies) {
			// Pagination runs again for each copy because the masthead carries the copy badge, and
			// a WPF element can sit under only one parent.
			var pages = Paginate(document, copy);
			for (var index = 0; index < pages.Count; index++) {
				var page = new FixedPage { Width = PageWidth, Height = PageHeight, Background = Brushes.White };
				// The sheet content is positioned at the top-left margin; the footer is positioned
				// separately below it.
				FixedPage.SetLeft(pages[index], Margin);
				FixedPage.SetTop(pages[index], Margin);
				page.Children.Add(pages[index]);

				var parts = new[] {
					copy,
					string.Create(CultureInfo.CurrentCulture, $"{document.Title} {document.Number}"),
					string.Create(CultureInfo.CurrentCulture, $"Page {index + 1} of {pages.Count}"),
					string.Create(CultureInfo.CurrentCulture, $"Printed {printedAt.ToLocalTime():dd MMM yyyy, HH:mm}")
				};
				// Empty parts are dropped so that no separator is left hanging, e.g. with no copy
				// label the footer reads "Invoice 42 · Page 1 of 3 · Printed …".
				var footer = Text(string.Join("   ·   ", parts.Where(part => part.Length > 0)), 8.5, Faint);
				footer.Width = ContentWidth;
				footer.TextAlignment = TextAlignment.Center;
				FixedPage.SetLeft(footer, Margin);
				// The footer's top is 1122.5 - 40 - 26 + 14 = 1070.5, inside the band kept free
				// under the content area.
				FixedPage.SetTop(footer, PageHeight - Margin - FooterHeight + 14);
				page.Children.Add(footer);

				// PageContent takes its FixedPage through IAddChild; each PageContent is added to
				// the document in the order the pages should print.
				var content = new PageContent();
				((IAddChild)content).AddChild(page);
				fixedDocument.Pages.Add(content);
			}
		}
		return fixedDocument;
	}

	/// <summary>
	/// The blocks belonging on each sheet. A block is only ever placed on the sheet its
	/// height fits on: a row that would run past the foot is carried whole to the next
	/// one, with the table header that made it readable repeated above it.
	/// </summary>
	private static List<StackPanel> Paginate(PrintedDocument document, string copy) {
		var pages = new List<StackPanel>();
		StackPanel? current = null;
		// Running height of the blocks already on the current sheet, compared against
		// ContentHeight.
		var used = 0.0;

		// Starts an empty sheet and makes it the target of later Place calls, resetting the used
		// height.
		void NewPage() {
			current = new StackPanel { Width = ContentWidth };
			pages.Add(current);
			used = 0;
		}

		// Adds a block to the current sheet, or to a new one if it would run past the foot;
		// inTable says whether the table header must be repeated after the break.
		void Place(FrameworkElement block, bool inTable) {
			var height = Measure(block);
			// The used > 0 test lets a block taller than a whole sheet still land on an empty
			// sheet (and overflow) instead of breaking forever. Example: with 980 used, a 40-high
			// row gives 1020 > 1016.5, so it moves to the next sheet.
			if (used > 0 && used + height > ContentHeight) {
				NewPage();
				// These nested calls pass inTable as false, so on the new, nearly empty sheet they
				// only add a short line and never break again.
				Place(Continued(document), false);
				if (inTable) Place(TableHeader(document.Columns), false);
			}
			// The block's height was measured before the break and is added to the new sheet's
			// total below.
			current!.Children.Add(block);
			used += height;
		}

		// The blocks are placed in reading order; the parties and facts blocks appear only when
		// they have entries.
		NewPage();
		Place(Masthead(document, copy), false);
		if (document.Parties.Count > 0) Place(Parties(document.Parties), false);
		if (document.Facts.Count > 0) Place(Facts(document.Facts), false);
		// The header is placed with inTable false, so if the header itself breaks onto a new
		// sheet, only the continued line is added above it.
		Place(TableHeader(document.Columns), false);
		for (var index = 0; index < document.Rows.Count; index++)
			Place(Row(document.Columns, document.Rows[index], index % 2 == 1), true);
		// The totals and closing blocks are not table blocks, so a break before them gets the
		// continued line but no repeated header.
		Place(TotalsAndWords(document), false);
		Place(Closing(document), false);
		return pages;
	}

	private static double Measure(FrameworkElement block) {
		// The height is left unbounded so that wrapped text reports its full height, and the width
		// matches the sheet StackPanel so the measured wrapping is the printed wrapping.
		block.Measure(new Size(ContentWidth, double.PositiveInfinity));
		return block.DesiredSize.Height;
	}

	private static Grid Masthead(PrintedDocument document, string copy) {
		var header = new Grid { Margin = new Thickness(0, 0, 0, 10) };
		// The star column takes the letterhead and the auto column sizes to the title, number and
		// copy badge on the right.
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

		var letterhead = new StackPanel { Orientation = Orientation.Horizontal };
		var company = document.Company;
		if (company.Logo is { } logo)
			letterhead.Children.Add(new Image {
				Source = logo, MaxHeight = 60, MaxWidth = 130, Stretch = Stretch.Uniform,
				Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top
			});
		var block = new StackPanel { MaxWidth = 380 };
		block.Children.Add(Text(company.Name, 17, Ink, FontWeights.SemiBold));
		foreach (var line in company.Address)
			block.Children.Add(Text(line, 9.5, Faint));
		// Parts that are null are dropped, so with neither phone nor email the string is empty and
		// no contact line is added.
		var reachable = string.Join("   ", new[] { company.Phone is null ? null : "Phone " + company.Phone, company.Email }.Where(part => part is not null));
		if (reachable.Length > 0) block.Children.Add(Text(reachable, 9.5, Faint));
		if (company.Gstin is { } gstin)
			block.Children.Add(Text("GSTIN " + gstin, 10, Ink, FontWeights.SemiBold, new Thickness(0, 3, 0, 0)));
		letterhead.Children.Add(block);
		header.Children.Add(letterhead);

		var title = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
		var heading = Text(document.Title.ToUpper(CultureInfo.CurrentCulture), 20, Accent, FontWeights.Bold);
		heading.TextAlignment = TextAlignment.Right;
		title.Children.Add(heading);
		var number = Text(document.Number, 12, Ink, FontWeights.SemiBold);
		number.TextAlignment = TextAlignment.Right;
		title.Children.Add(number);
		if (copy.Length > 0) {
			var badge = new Border {
				Background = Tint, BorderBrush = Rule, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
				Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Right,
				Child = Text(copy, 9, Faint, FontWeights.SemiBold)
			};
			title.Children.Add(badge);
		}
		Grid.SetColumn(title, 1);
		header.Children.Add(title);

		// The accent rule is stacked under the two-column header so that it spans the full width.
		var rule = new StackPanel();
		rule.Children.Add(header);
		rule.Children.Add(new Border {
			Height = 3, Background = Accent, CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 0, 0, 12)
		});
		var page = new Grid();
		page.Children.Add(rule);
		return page;
	}

	private static Grid Parties(IReadOnlyList<PrintedParty> parties) {
		var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
		for (var index = 0; index < parties.Count; index++) {
			// Each party gets an equal star share of the width; all parties after the first are
			// spaced 14 from their neighbour.
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			var party = new StackPanel { Margin = new Thickness(index == 0 ? 0 : 14, 0, 0, 0) };
			party.Children.Add(Text(parties[index].Heading.ToUpper(CultureInfo.CurrentCulture), 8.5, Accent, FontWeights.Bold));
			party.Children.Add(Text(parties[index].Name, 11.5, Ink, FontWeights.SemiBold, new Thickness(0, 2, 0, 1)));
			foreach (var line in parties[index].Lines)
				party.Children.Add(Text(line, 9.5, Ink));
			Grid.SetColumn(party, index);
			grid.Children.Add(party);
		}
		return grid;
	}

	private static Border Facts(IReadOnlyList<(string Key, string Value)> facts) {
		// At most four columns are used; with fewer facts they spread across the full width, and
		// with more they wrap onto further rows. This is only called when facts exist, so the
		// column count is never zero.
		var columns = new UniformGrid { Columns = Math.Min(4, facts.Count) };
		foreach (var (key, value) in facts) {
			var cell = new StackPanel { Margin = new Thickness(0, 2, 10, 2) };
			cell.Children.Add(Text(key, 8.5, Faint));
			cell.Children.Add(Text(value, 10.5, Ink, FontWeights.SemiBold));
			columns.Children.Add(cell);
		}
		return new Border {
			Background = Tint, CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
			Margin = new Thickness(0, 0, 0, 12), Child = columns
		};
	}

	/// <summary>
	/// Both the header and every row build their grid here, so their columns line up; a NaN width
	/// means an equal star share and any other width is fixed.
	/// </summary>
	private static Grid Columns(IReadOnlyList<PrintedColumn> columns) {
		var grid = new Grid();
		foreach (var column in columns)
			grid.ColumnDefinitions.Add(new ColumnDefinition {
				Width = double.IsNaN(column.Width) ? new GridLength(1, GridUnitType.Star) : new GridLength(column.Width)
			});
		return grid;
	}

	private static Border TableHeader(IReadOnlyList<PrintedColumn> columns) {
		var grid = Columns(columns);
		for (var index = 0; index < columns.Count; index++) {
			var cell = Text(columns[index].Header.ToUpper(CultureInfo.CurrentCulture), 8, Ink, FontWeights.Bold);
			cell.TextAlignment = columns[index].Right ? TextAlignment.Right : TextAlignment.Left;
			cell.Margin = new Thickness(5, 0, 5, 0);
			Grid.SetColumn(cell, index);
			grid.Children.Add(cell);
		}
		return new Border { Background = HeaderTint, CornerRadius = new CornerRadius(4), Padding = new Thickness(0, 6, 0, 6), Child = grid };
	}

	private static Border Row(IReadOnlyList<PrintedColumn> columns, IReadOnlyList<string> cells, bool shaded) {
		var grid = Columns(columns);
		// Only as many cells as both lists allow are drawn, so missing cells stay blank and extra
		// cells are ignored.
		for (var index = 0; index < columns.Count && index < cells.Count; index++) {
			// Each newline in a cell starts a new line of text, styled by its position in the
			// cell.
			var lines = cells[index].Split('\n');
			var cell = new StackPanel { Margin = new Thickness(5, 0, 5, 0) };
			for (var line = 0; line < lines.Length; line++) {
				// The first line is the headline — the name of the thing on the line;
				// anything after it is detail that supports it rather than competing.
				var paragraph = line == 0 ? Text(lines[line], 9.5, Ink) : Text(lines[line], 8.5, Faint);
				paragraph.TextAlignment = columns[index].Right ? TextAlignment.Right : TextAlignment.Left;
				cell.Children.Add(paragraph);
			}
			Grid.SetColumn(cell, index);
			grid.Children.Add(cell);
		}
		return new Border {
			Background = shaded ? Tint : Brushes.White,
			BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, 1),
			Padding = new Thickness(0, 5, 0, 5), Child = grid
		};
	}

	private static Grid TotalsAndWords(PrintedDocument document) {
		var foot = new Grid { Margin = new Thickness(0, 12, 0, 0) };
		foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		// The totals sit in a fixed 270-wide right column; the amount in words and the notes take
		// the rest.
		foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });

		var left = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
		if (document.Words is { } words) {
			left.Children.Add(Text("AMOUNT IN WORDS", 8.5, Accent, FontWeights.Bold));
			left.Children.Add(Text(words, 10, Ink, FontWeights.SemiBold, new Thickness(0, 2, 0, 8)));
		}
		foreach (var note in document.Notes)
			left.Children.Add(Text(note, 9, Faint));
		foot.Children.Add(left);

		var right = new StackPanel();
		foreach (var total in document.Totals) {
			var line = new Grid();
			line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			// A Strong total is drawn as white text on an accent-coloured band with no bottom
			// rule, while the other totals are faint labels over a thin rule.
			var label = Text(total.Label, total.Strong ? 11 : 9.5, total.Strong ? Brushes.White : Faint,
				total.Strong ? FontWeights.SemiBold : FontWeights.Normal);
			var value = Text(total.Value, total.Strong ? 12 : 10, total.Strong ? Brushes.White : Ink, FontWeights.SemiBold);
			value.TextAlignment = TextAlignment.Right;
			Grid.SetColumn(value, 1);
			line.Children.Add(label);
			line.Children.Add(value);
			right.Children.Add(new Border {
				Background = total.Strong ? Accent : Brushes.Transparent, CornerRadius = new CornerRadius(total.Strong ? 5 : 0),
				BorderBrush = Rule, BorderThickness = new Thickness(0, 0, 0, total.Strong ? 0 : 1),
				Padding = new Thickness(10, total.Strong ? 7 : 4, 10, total.Strong ? 7 : 4),
				Margin = new Thickness(0, total.Strong ? 4 : 0, 0, 0), Child = line
			});
		}
		Grid.SetColumn(right, 1);
		foot.Children.Add(right);
		return foot;
	}

	/// <summary>The payment details, the terms and the place for the signatory.</summary>
	private static Grid Closing(PrintedDocument document) {
		var closing = new Grid { Margin = new Thickness(0, 16, 0, 0) };
		closing.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		closing.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) });

		var notes = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
		// Payment lines appear only when the document asks for them and the company has some; an
		// 8-high spacer separates them from the terms.
		if (document.ShowPayment && document.Company.Payment.Count > 0) {
			notes.Children.Add(Text("HOW TO PAY", 8.5, Accent, FontWeights.Bold));
			foreach (var line in document.Company.Payment)
				notes.Children.Add(Text(line, 9.5, Ink));
			notes.Children.Add(new Border { Height = 8 });
		}
		// Terms that are null or empty are skipped entirely.
		if (document.Terms is { Length: > 0 } terms) {
			notes.Children.Add(Text("TERMS", 8.5, Accent, FontWeights.Bold));
			notes.Children.Add(Text(terms, 9, Faint));
		}
		closing.Children.Add(notes);

		var signature = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
		var masthead = Text("For " + document.Company.Name, 10, Ink, FontWeights.SemiBold);
		masthead.TextAlignment = TextAlignment.Right;
		signature.Children.Add(masthead);
		// The blank space, 46 high, leaves room to sign above a 200-wide rule that is aligned to
		// the right.
		signature.Children.Add(new Border { Height = 46 });
		signature.Children.Add(new Border { Height = 1, Background = Rule, Width = 200, HorizontalAlignment = HorizontalAlignment.Right });
		var sign = Text("Authorised signatory", 9, Faint);
		sign.TextAlignment = TextAlignment.Right;
		signature.Children.Add(sign);
		Grid.SetColumn(signature, 1);
		closing.Children.Add(signature);
		return closing;
	}

	/// <summary>Marks, above a continued table, that the rows printed here carry on from the page before.</summary>
	private static TextBlock Continued(PrintedDocument document) =>
		Text(string.Create(CultureInfo.CurrentCulture, $"{document.Title} {document.Number}, continued"), 9.5, Faint, FontWeights.SemiBold,
			new Thickness(0, 0, 0, 8));

	// Sizes are given in points, the way a form author thinks of a font; WPF measures
	// in device-independent pixels, 96 to the inch, so each point is scaled up to match.
	private static TextBlock Text(string value, double size, Brush brush, FontWeight? weight = null, Thickness? margin = null) => new() {
		Text = value, FontFamily = Body, FontSize = size * 96.0 / 72.0, Foreground = brush,
		FontWeight = weight ?? FontWeights.Normal, TextWrapping = TextWrapping.Wrap, Margin = margin ?? default
	};

	/// <summary>
	/// Makes an opaque colour brush from RGB bytes and freezes it before returning it.
	/// </summary>
	private static SolidColorBrush Frozen(byte red, byte green, byte blue) {
		var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
		brush.Freeze();
		return brush;
	}
}
