/*
 * Builds the detail card for the stock line selected in ItemList and runs the card's two write
 * actions. RenderDetail clears DetailHost and rebuilds it from the selected StockLine in a fixed
 * order: identity, PositionSummary, per-store locations, policy and valuation facts, RenderSerials
 * for live serial-tracked items, then recent movements. UndoAsync and SetReorderLevelAsync call
 * the reader, report through ShowWriteResult or the reorder note, and call LoadAsync only when the
 * write succeeds. A transport failure and a StockReadException both become a refused banner
 * instead of escaping the handler. Worded turns one movement into a sentence.
 */
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain.Inventory;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Inventory for non-stock-keepers: stock on hand with its position,
/// tracking mode and where each unit is.
/// </summary>
public partial class InventoryView : UserControl
{
    /// <summary>
    /// Reverses the movement held in line.RejectedMovementId with a fixed reason text. Only
    /// HttpRequestException and StockReadException are caught, so any other failure leaves this
    /// method.
    /// </summary>
    async Task UndoAsync(IInventoryReader stock, StockLine line)
    {
        try
        {
            await stock.ReverseMovement(line.RejectedMovementId, "Undone from the client gate wrongly refused");
            // The success banner is shown before the reload, and is shown only if ReverseMovement
            // returned without throwing.
            ShowWriteResult("Movement undone. The stock balance is back as it was.", false, null);
            // Reached only after the reversal succeeded, so a refused undo leaves the displayed
            // data as it was.
            await LoadAsync();
        }
        catch (HttpRequestException)
        {
            ShowWriteResult("Not delivered — the cell is unreachable.", true, null);
        }
        catch (StockReadException error)
        {
            // The exception's Reference goes through as the code, so it becomes the banner's
            // tooltip.
            ShowWriteResult(error.Message, true, error.Reference);
        }
    }

    /// <summary>
    /// Sends line.ReorderLevelToSend for itemId. Success is reported in reorderNote, not the
    /// WriteResult banner. Failures still use the banner.
    /// </summary>
    async Task SetReorderLevelAsync(IInventoryReader stock, StockLine line, Guid itemId)
    {
        try
        {
            await stock.SetReorderLevel(itemId, line.ReorderLevelToSend);
            // WasSet picks the verb: true gives "Reorder level updated to …", false gives "Reorder
            // level set to …", each followed by line.ReorderLabel.
            string action = line.WasSet ? "updated" : "set";
            // Ties the note to this item through resultItemId, which ShowWriteResult also writes.
            resultItemId = itemId;
            reorderNote.Text = $"Reorder level {action} to {line.ReorderLabel}.";
            reorderNote.Foreground = (Brush)FindResource("Ok");
            reorderNote.Visibility = Visibility.Visible;
            // Refreshes the list's view so its rows are evaluated again before the reload starts.
            ItemList.Items.Refresh();
            await LoadAsync();
        }
        catch (HttpRequestException)
        {
            ShowWriteResult("Not delivered — the cell is unreachable.", true, null);
        }
        catch (StockReadException error)
        {
            ShowWriteResult(error.Message, true, error.Reference);
        }
    }

    /// <summary>
    /// The amount uses the absolute value of QuantityBase, so the verb carries the direction. An
    /// issue of −5 reads "Issued 5 …", not "−5".
    /// </summary>
    static string Worded(MovementDetail detail, StockLine line)
    {
        var moved = StockLine.Quantity(Math.Abs(detail.QuantityBase), line.Uom);
        // A null or empty lot code adds no lot phrase.
        var lot = string.IsNullOrEmpty(detail.LotCode) ? string.Empty : $" of lot {detail.LotCode}";
        // Adjustment keeps the sign through a two-section format. 12.5 gives "+12.5", −1234 gives
        // "−1,234" with a Unicode minus, and 0 falls in the first section as "+0". Release falls
        // back to Status when ToStatus is null. Any other kind uses KindLabel and leaves out the
        // lot.
        return detail.Kind switch
        {
            "receipt" => $"Received {moved} of {line.Name}{lot} into {detail.WarehouseCode}, {InventoryWords.StatusLabel(detail.Status)}.",
            "issue" => $"Issued {moved} of {line.Name}{lot} from {detail.WarehouseCode}.",
            "transfer" => $"Moved {moved} of {line.Name}{lot} from {detail.WarehouseCode} to {detail.ToWarehouseCode}.",
            "release" => $"Released {moved} of {line.Name}{lot} at {detail.WarehouseCode}: {InventoryWords.StatusLabel(detail.Status)} → {InventoryWords.StatusLabel(detail.ToStatus ?? detail.Status)}.",
            "adjustment" => $"Count recorded: {detail.WarehouseCode} adjusted by {detail.QuantityBase:+#,##0.###;−#,##0.###} {line.Uom} of {line.Name}{lot}.",
            "scrap" => $"Scrapped {moved} of {line.Name}{lot} from {detail.WarehouseCode}.",
            _ => $"{InventoryWords.KindLabel(detail.Kind)} recorded: {moved} of {line.Name}.",
        };
    }

    /// <summary>A write result at the top of the card; the cell's code
    /// as its tooltip.</summary>
    void ShowWriteResult(string message, bool refused, string? code)
    {
        // Ties the banner to the selected item, or to null when nothing is selected.
        resultItemId = (ItemList.SelectedItem as StockLine)?.ItemId;
        // A new request's outcome belongs at the top of the card, not
        // below wherever the user had scrolled to.
        DetailScroller.ScrollToTop();
        WriteResult.Visibility = Visibility.Visible;
        // refused chooses both tones: WarnSoft with Warn, or OkSoft with Ok.
        WriteResult.Background = ChartPrimitives.Token(this, refused ? "WarnSoft" : "OkSoft");
        WriteResultText.Text = message;
        WriteResultText.Foreground = ChartPrimitives.Token(this, refused ? "Warn" : "Ok");
        // With no code the tooltip is cleared, so a tooltip from an earlier refusal does not stay
        // on a later result.
        WriteResult.ToolTip = code is null ? null : string.Create(System.Globalization.CultureInfo.CurrentCulture, $"The cell's code: {code}");
    }

    /// <summary>One serial per line.</summary>
    static List<string> SerialLines(string text) =>
        text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    /// <summary>
    /// Rebuilds the card from scratch on each call. The Clear must come first or the sections would
    /// pile up under the old ones.
    /// </summary>
    void RenderDetail()
    {
        DetailHost.Children.Clear();
        // Cleared together with the children it pointed into. It stays null on the no-selection
        // path and is set again at the movements heading.
        movementsAnchor = null;
        if (ItemList.SelectedItem is not StockLine line)
        {
            // With no selection there are three cases. When live and the list is empty, "Reading
            // the cell…" shows while loading and the empty-stock hint shows otherwise. In every
            // other case the user is asked to pick an item.
            PaneFacts.Note(this, DetailHost, live && lines.Count == 0 ? loading ? "Reading the cell…" : "Nothing in stock yet. Receive the first delivery to begin." : "Select an item to see where it is, its position and what moved.");
            return;
        }

        var title = ChartPrimitives.Text(this, line.Name, "CardTitle");
        title.FontSize = 17;
        title.TextWrapping = TextWrapping.Wrap;
        DetailHost.Children.Add(title);
        // The HSN suffix appears only for a non-empty HSN.
        var hsn = line.Data.Hsn is { Length: > 0 } ? $"  ·  HSN {line.Data.Hsn}" : string.Empty;
        var codeLine = ChartPrimitives.Text(this, $"{line.Code}{hsn}", "MonoCell");
        codeLine.TextWrapping = TextWrapping.Wrap;
        codeLine.FontSize = 12;
        codeLine.Margin = new Thickness(0, 4, 0, 0);
        DetailHost.Children.Add(codeLine);
        var category = ChartPrimitives.Text(this, $"{line.CategoryLabel} · {line.TrackingLabel}", "CardSecondary");
        category.TextWrapping = TextWrapping.Wrap;
        DetailHost.Children.Add(category);

        DetailHost.Children.Add(PositionSummary(line));

        PaneFacts.Heading(this, DetailHost, "Where it is");
        // Zero-quantity locations are skipped. A negative quantity is still listed.
        foreach (var location in line.Data.Locations.Where(location => location.Quantity != 0))
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var code = ChartPrimitives.Text(this, location.WarehouseCode, "MonoCell");
            code.FontWeight = FontWeights.SemiBold;
            code.FontSize = 12;
            code.TextWrapping = TextWrapping.Wrap;
            code.Margin = new Thickness(0, 0, 8, 0);
            grid.Children.Add(code);
            var name = ChartPrimitives.Text(this, location.WarehouseName, "CardSecondary");
            name.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(name, 1);
            Grid.SetColumnSpan(name, 2);
            grid.Children.Add(name);
            var quantity = ChartPrimitives.Text(this, StockLine.Quantity(location.Quantity, line.Uom), "Figure");
            quantity.FontSize = 13;
            quantity.FontWeight = FontWeights.SemiBold;
            quantity.VerticalAlignment = VerticalAlignment.Center;
            quantity.TextAlignment = TextAlignment.Right;
            Grid.SetColumn(quantity, 1);
            grid.Children.Add(quantity);
            var badges = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var pill = new Border { Style = (Style)FindResource("StatusPill") };
            // Status colour: "available" is Ok, "rejected" is Crit, and any other status is Warn.
            // SetResourceReference keeps the pill tracking the resource, so a theme change
            // recolours it.
            pill.SetResourceReference(Border.BackgroundProperty, location.Status == "available" ? "OkSoft" : location.Status == "rejected" ? "CritSoft" : "WarnSoft");
            pill.SetResourceReference(Border.BorderBrushProperty, location.Status == "available" ? "OkLine" : location.Status == "rejected" ? "CritLine" : "WarnLine");
            var pillText = ChartPrimitives.Text(this, InventoryWords.StatusLabel(location.Status), "StatusPillText");
            pillText.SetResourceReference(TextBlock.ForegroundProperty, location.Status == "available" ? "Ok" : location.Status == "rejected" ? "Crit" : "Warn");
            pill.Child = pillText;
            badges.Children.Add(pill);
            if (location.LotCode is { Length: > 0 } lot)
            {
                var lotText = ChartPrimitives.Text(this, $"Lot {lot}", "CardSecondary");
                lotText.TextWrapping = TextWrapping.Wrap;
                lotText.Margin = new Thickness(8, 2, 0, 0);
                badges.Children.Add(lotText);
            }
            Grid.SetRow(badges, 2);
            Grid.SetColumnSpan(badges, 2);
            grid.Children.Add(badges);
            // Each location sits above a bottom rule, padded and spaced 9 units from the next.
            var rule = new Border { Child = grid, BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 0, 0, 9), Margin = new Thickness(0, 0, 0, 9) };
            rule.SetResourceReference(Border.BorderBrushProperty, "Line");
            DetailHost.Children.Add(rule);
        }
        // Covers both an empty Locations list and one that holds only zero quantities.
        if (!line.Data.Locations.Any(location => location.Quantity != 0))
        {
            PaneFacts.Note(this, DetailHost, "Nothing on hand in any store.");
        }

        PaneFacts.Heading(this, DetailHost, "Stock policy & valuation");
        // Each of the three blocked quantities is shown only when positive.
        if (line.Data.Quarantined > 0)
        {
            PaneFacts.PillFact(this, DetailHost, "In quarantine", StockLine.Quantity(line.Data.Quarantined, line.Uom), TileTone.Warning);
        }
        if (line.Data.OnHold > 0)
        {
            PaneFacts.PillFact(this, DetailHost, "On hold", StockLine.Quantity(line.Data.OnHold, line.Uom), TileTone.Warning);
        }
        if (line.Data.Rejected > 0)
        {
            PaneFacts.PillFact(this, DetailHost, "Rejected", StockLine.Quantity(line.Data.Rejected, line.Uom), TileTone.Critical);
        }
        // A reorder level of 0 means none is set.
        PaneFacts.Fact(this, DetailHost, "Reorder level", line.Data.ReorderLevel == 0 ? "none set" : StockLine.Quantity(line.Data.ReorderLevel, line.Uom));
        // Tone: no level gives Neutral, below reorder gives Critical, and Coverage of 2 or more
        // gives Ok. Anything else, such as 1.5 and not below, is Neutral.
        PaneFacts.PillFact(this, DetailHost, "Reorder coverage", line.Data.ReorderLevel == 0 ? "No target set" : line.IsBelowReorder ? $"{line.CoverageLabel} target · below reorder" : $"{line.CoverageLabel} target", line.Data.ReorderLevel == 0 ? TileTone.Neutral : line.IsBelowReorder ? TileTone.Critical : line.Coverage >= 2 ? TileTone.Ok : TileTone.Neutral);
        if (line.Data.AverageCost is { } cost)
        {
            // The label reads "Average cost" when live and "Standard cost" otherwise. The figure
            // is shown only when AverageCost has a value.
            PaneFacts.Fact(this, DetailHost, live ? "Average cost" : "Standard cost", $"₹{cost:N2} per {line.Uom}");
        }
        PaneFacts.Fact(this, DetailHost, "Last 30 days", line.MovedLabel);

        // Serials need live data, serial tracking and a non-null ItemId. The serial section is
        // inserted before the movements.
        if (live && line.Data.TrackingMode == "serial" && line.ItemId is { } serialItem)
        {
            RenderSerials(serialItem);
        }

        // Kept so other code can reach the movements heading in the current card.
        movementsAnchor = PaneFacts.Heading(this, DetailHost, "Recent movements");
        var movements = line.Data.Movements;
        // The early return is the last step, so nothing else must be added after this point.
        if (movements.Count == 0)
        {
            PaneFacts.Note(this, DetailHost, "No movement recorded for this item.");
            return;
        }

        // Only the first twelve movements, in list order, are bound.
        var history = new ItemsControl
        {
            ItemsSource = movements.Take(12).ToList(),
            ItemTemplate = (DataTemplate)FindResource("MovementRowTemplate"),
            IsTabStop = false
        };
        DetailHost.Children.Add(history);
        // For example, 15 movements give "3 earlier movements not shown."
        if (movements.Count > 12)
        {
            PaneFacts.Note(this, DetailHost, string.Create(System.Globalization.CultureInfo.CurrentCulture, $"{movements.Count - 12:N0} earlier movements not shown."));
        }
    }

    /// <summary>
    /// Two figures and the stock value line: on hand and available.
    /// On hand includes the quarantined, held and rejected units;
    /// available is the part issue and transfer can actually take.
    /// </summary>
    Border PositionSummary(StockLine line)
    {
        // Two equal columns. The figures sit in row 0 and the value line in row 2.
        var figures = new Grid();
        figures.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        figures.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        figures.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        figures.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        figures.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Local helper that stacks a label over a figure in row 0 of the given column.
        void cell(string label, string figure, int column)
        {
            var stack = new StackPanel();
            stack.Children.Add(ChartPrimitives.Text(this, label, "RegisterLabel"));
            stack.Children.Add(ChartPrimitives.Text(this, figure, "Figure"));
            Grid.SetColumn(stack, column);
            figures.Children.Add(stack);
        }
        // On hand uses the line's own label. Available is formatted here from Data.Available in
        // the line's unit.
        cell("On hand", line.OnHandLabel, 0);
        cell("Available", StockLine.Quantity(line.Data.Available, line.Uom), 1);

        var value = new Grid();
        value.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        value.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var quiet = ChartPrimitives.Text(this, "Stock value", "RegisterLabel");
        quiet.VerticalAlignment = VerticalAlignment.Center;
        value.Children.Add(quiet);
        var strong = ChartPrimitives.Text(this, line.ValueLabel, "StatValue");
        strong.FontSize = 17;
        Grid.SetColumn(strong, 1);
        value.Children.Add(strong);
        // The value line spans both columns under a top rule.
        var rule = new Border { Child = value, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(0, 9, 0, 0), BorderThickness = new Thickness(0, 1, 0, 0) };
        rule.SetResourceReference(Border.BorderBrushProperty, "Line");
        Grid.SetRow(rule, 2);
        Grid.SetColumnSpan(rule, 2);
        figures.Children.Add(rule);

        // The tooltip repeats the difference between on hand and available for anyone hovering the
        // figures.
        var frame = new Border { Child = figures, CornerRadius = new CornerRadius(6), Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 0), ToolTip = "On hand includes quarantined, held and rejected units. Available stock can be issued or transferred." };
        frame.SetResourceReference(Border.BackgroundProperty, "Surface2");
        return frame;
    }

    /// <summary>
    /// The individual serials of a serial tracked item: whether each is
    /// still in stock, and where.
    /// </summary>
    void RenderSerials(Guid itemId)
    {
        // Captured in a local so the lambdas and RenderResults keep this reader. When there is
        // none, the section is left out entirely, heading included.
        var stock = reader;
        if (stock is null)
        {
            return;
        }

        PaneFacts.Heading(this, DetailHost, "Individual serials");
        var host = new StackPanel();
        // The host is added before it is filled, so the serials stay at this spot in the card.
        DetailHost.Children.Add(host);
        // A search box above the results, because an item can carry
        // thousands of serials and the list grows without a ceiling:
        // accessible name, a Find button beside it, Enter as well.
        var search = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var find = new Button { Content = "Find", Margin = new Thickness(8, 0, 0, 0), Style = (Style)FindResource("QuietButton") };
        DockPanel.SetDock(find, Dock.Right);
        search.Children.Add(find);
        var box = new TextBox { Style = (Style)FindResource("SearchBox"), ToolTip = "Find by part of a serial, brand or model" };
        AutomationProperties.SetName(box, "Find individual serial");
        search.Children.Add(box);
        PaneFacts.Note(this, host, "Search by serial, brand or model. Leave blank to show all.");
        host.Children.Add(search);
        var output = new TextBox
        {
            Style = (Style)FindResource("FormBox"),
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 96,
            MaxHeight = 280,
            Padding = new Thickness(8),
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Text = "Reading serials…"
        };
        // A resource reference, so the output follows the "Mono" font resource.
        output.SetResourceReference(FontFamilyProperty, "Mono");
        AutomationProperties.SetName(output, "Individual serials and locations");
        host.Children.Add(output);
        var count = new TextBlock { Style = (Style)FindResource("CardSecondary"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10) };
        host.Children.Add(count);
        // The Find button and the Enter key run the same search with the current box text.
        find.Click += (_, _) => RenderResults();
        box.KeyDown += (_, arguments) =>
        {
            if (arguments.Key == Key.Enter)
            {
                // Marks Enter as handled so the box does not process it further.
                arguments.Handled = true;
                RenderResults();
            }
        };
        // The first call runs with an empty box, so it loads the unfiltered first page.
        RenderResults();

        // An async void handler, so its try block is where its failures are handled. Only the two
        // exception types below are caught.
        async void RenderResults()
        {
            try
            {
                // A scrolling register pays its 64 rows up front; give
                // 160 where a search can narrow the rest.
                var page = await stock.GetSerialUnits(itemId, box.Text, box.Text.Length == 0 ? 64 : 160);
                // A serial with a location reads "serial — at store" or "serial — at store /
                // location". One without a location shows its status instead.
                output.Text = page.Serials.Count == 0 ? "No serials match" : string.Join("\r\n", page.Serials.Select(serial => serial.Location is { } location ? $"{serial.SerialNumber} — at {location.WarehouseCode}{(location.LocationCode is { Length: > 0 } locationCode ? $" / {locationCode}" : string.Empty)}" : $"{serial.SerialNumber} — {StockLine.Status(serial.Status)}"));
                // For example, 200 in stock with 160 returned gives "200 in stock, showing 160". A
                // total of 0 gives "No serials recorded for this item".
                count.Text = page.Serials.Count < page.Total ? $"{page.Total} in stock, showing {page.Serials.Count}" : page.Total == 0 ? "No serials recorded for this item" : $"{page.Total} in stock";
            }
            catch (HttpRequestException)
            {
                // The count is cleared so it does not describe the previous result.
                output.Text = "Not delivered · the cell is unreachable";
                count.Text = null;
            }
            catch (StockReadException error)
            {
                // The exception's message replaces the list. Its reference is not shown here.
                output.Text = error.Message;
                count.Text = null;
            }
        }
    }
}
