using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Printing;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Views
{
    /// <summary>
    /// Inventory — a browsable stock list: one line per item with where it sits across the quality
    /// states, the weighted-average cost the plant carries it at and the value that follows, set against
    /// a chosen view and sort. The stock moves open as forms against the selected item.
    /// </summary>
    public partial class InventoryView
    {
        private void OnFindTextChanged(object sender, TextChangedEventArgs e)
        {
            this.FindPlaceholder.Visibility = this.FindBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            this.ApplyFilter();
        }

        private void ApplyFilter()
        {
            // Without a chosen view there is no rule to filter by, so the list is left as it
            // stands.
            if (this.ViewList.SelectedItem is not StockView view)
            {
                return;
            }

            var term = this.FindBox.Text.Trim();
            // The view's own rule narrows the list first; the search term then only narrows
            // further, matching code or name case-insensitively, and a blank or all-space term
            // adds no filter.
            IEnumerable<StockLineData> matched = this.lines.Where(view.Match);
            if (term.Length > 0)
            {
                matched = matched.Where(line =>
                    line.Code.Contains(term, StringComparison.OrdinalIgnoreCase)
                    || line.Name.Contains(term, StringComparison.OrdinalIgnoreCase));
            }

            // Each refresh remembers who was picked and settles the pick back onto that item (by id; by
            // code alone for an id-less row) wherever it sorts now, so reading the position left never
            // jumps the detail to the top.
            var keepId = (this.ItemList.SelectedItem as StockLine)?.ItemId;
            var keepCode = (this.ItemList.SelectedItem as StockLine)?.Code;
            IEnumerable<StockLine> dressed = matched.Select(Dress);
            IOrderedEnumerable<StockLine> arranged;
            switch (this.SortBox.SelectedIndex)
            {
                case 1:
                    arranged = dressed.OrderByDescending(row => row.Value).ThenBy(row => row.Name, StringComparer.CurrentCulture);
                    break;
                case 2:
                    // Movement is ranked by size regardless of direction: a line that moved -40
                    // ranks above one that moved +25.
                    arranged = dressed.OrderByDescending(row => System.Math.Abs(row.Moved)).ThenBy(row => row.Name, StringComparer.CurrentCulture);
                    break;
                case 3:
                    arranged = dressed.OrderBy(row => row.Name, StringComparer.CurrentCulture);
                    break;
                default:
                    // The default order puts items below their reorder level first (true sorts
                    // before false when descending), then the thinnest coverage, then name, so the
                    // most urgent shortfall heads the list.
                    arranged = dressed
                        .OrderByDescending(row => row.IsBelowReorder)
                        .ThenBy(row => row.Coverage)
                        .ThenBy(row => row.Name, StringComparer.CurrentCulture);
                    break;
            }

            this.visible = arranged.ToList();

            // Grouping is cleared on every refresh and added back only for a grouped view, so
            // switching from a grouped view to a flat one leaves no stale category headers.
            this.ItemList.Items.GroupDescriptions.Clear();
            if (view.Grouped)
            {
                this.ItemList.Items.GroupDescriptions.Add(new PropertyGroupDescription(nameof(StockLine.CategoryLabel)));
            }
            this.ItemList.ItemsSource = this.visible;
            this.ViewTitle.Text = view.Name;
            this.ViewNote.Text = $"{this.visible.Count:N0} {(this.visible.Count == 1 ? "item" : "items")}"
                + $"  ·  ₹{this.visible.Sum(row => row.Value):N0}";
            this.EmptyNote.Visibility = this.visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // "Reading the cell…" shows only in live mode, while a load is still running, nothing
            // has arrived and no failure is recorded; every other empty list means the filter left
            // nothing.
            this.EmptyNote.Text = this.live && this.lines.Count == 0 && this.failure == null && this.loading
                ? "Reading the cell…"
                : "No items match.";

            // The id match wins whenever the old pick had one; only an id-less row falls back to
            // matching by code, so two rows sharing a code never steal each other's selection.
            var reselect = this.visible.FirstOrDefault(row => keepId != null ? row.ItemId == keepId : row.Code == keepCode);
            if (reselect != null)
            {
                this.ItemList.SelectedItem = reselect;
            }
            else if (this.visible.Count > 0)
            {
                this.ItemList.SelectedIndex = 0;
            }
            else
            {
                // With nothing left to select there is no item for a write result, the detail or
                // an open form to speak for, so all three are cleared rather than left on the
                // vanished item.
                this.WriteResult.Visibility = Visibility.Collapsed;
                this.RenderDetail();
                if (this.form != StockForm.None)
                {
                    this.CloseForm();
                }
            }
        }

        private static (string Glyph, string Token, string Fill) Look(string categoryKey) => categoryKey switch
        {
            "cell" => ("\uE859", "Accent", "AccentSoft"),
            "pcba" => ("\uE770", "Series1", "SeriesTrack"),
            "battery" => ("\uE8F1", "Ok", "OkSoft"),
            "consumable" or "packaging" => ("\uE8EC", "Muted", "Surface2"),
            _ => ("\uE7B8", "Ink2", "Surface2"),
        };

        private StockLine Dress(StockLineData data)
        {
            var (glyph, token, fill) = Look(data.CategoryKey);
            return new StockLine(
                data,
                glyph,
                ChartPrimitives.Token(this, token),
                ChartPrimitives.Token(this, fill),
                ChartPrimitives.Token(this, data.IsBelowReorder ? "Crit" : "Series1"));
        }

        // ---------------------------------------------------------------
        // Selection — the detail, the actions and any open form all answer this one pick.
        // ---------------------------------------------------------------
        private void OnItemSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The outcome of the last write names the item it wrote to; selecting another item puts
            // the read back in charge of what it says.
            if (this.ItemList.SelectedItem is StockLine picked)
            {
                var id = picked.ItemId;
                // The write result stays on screen only while the selected item is the one it was
                // written to.
                if (id != this.resultItemId)
                {
                    this.WriteResult.Visibility = Visibility.Collapsed;
                }
            }

            this.RenderDetail();
            this.RenderActions();

            // A write form is addressed to the item it was opened against; a fresh selection under
            // it would carry the previous item into the new balance, so the pick closes the work
            // area rather than guessing.
            if (this.form != StockForm.None
                && this.ItemList.SelectedItem is StockLine picked2
                && picked2.ItemId != this.formItemId)
            {
                this.CloseForm();
            }
        }

        private void OnItemRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The right click opens the menu for the row under the pointer, not the last selection.
            if (ItemsControl.ContainerFromElement(this.ItemList, (DependencyObject)e.OriginalSource) is ListBoxItem container)
            {
                // Selecting and focusing the row before the context menu opens makes the menu's
                // actions apply to the row under the pointer.
                container.IsSelected = true;
                container.Focus();
            }
        }

        private void OnItemDoubleClick(object sender, MouseButtonEventArgs e) => this.ShowMovements();

        private void OnSeeMovementsClicked(object sender, RoutedEventArgs e) => this.ShowMovements();

        private void ShowMovements()
        {
            this.movementsAnchor?.BringIntoView();
            this.DetailScroller.Focus();
        }

        private void OnCopyCodeClicked(object sender, RoutedEventArgs e)
        {
            if (this.ItemList.SelectedItem is not StockLine line)
            {
                return;
            }

            try
            {
                // Another process holding the clipboard makes this throw an ExternalException, so
                // the failure is reported in the note rather than escaping the handler.
                Clipboard.SetText(line.Code);
                this.ActionNote.Text = $"{line.Code} copied to the clipboard.";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                this.ActionNote.Text = "The clipboard is busy; try again.";
            }
        }

        // ---------------------------------------------------------------
        // Work — the stock moves, each opened as a form against the selected item.
        // ---------------------------------------------------------------
        private void OnRecordClicked(object sender, RoutedEventArgs e) => this.OpenForm(StockForm.Receive);

        private void OnReceiveClicked(object sender, RoutedEventArgs e) => this.OpenForm(StockForm.Receive);

        private void OnIssueClicked(object sender, RoutedEventArgs e) => this.OpenForm(StockForm.Issue);

        private void OnTransferClicked(object sender, RoutedEventArgs e) => this.OpenForm(StockForm.Transfer);

        private void OnReleaseClicked(object sender, RoutedEventArgs e) => this.OpenForm(StockForm.Release);

        private void OnCountClicked(object sender, RoutedEventArgs e) => this.OpenForm(StockForm.Count);

        private void OnScrapClicked(object sender, RoutedEventArgs e) => this.OpenForm(StockForm.Scrap);

        private void OnUndoClicked(object sender, RoutedEventArgs e) => this.OpenForm(StockForm.Undo);

        private void OnReorderLevelClicked(object sender, RoutedEventArgs e) => this.OpenForm(StockForm.ReorderLevel);

        // ---------------------------------------------------------------
        // Stock list — a printable valuation of what the plant holds and what it is worth, every line
        // in code order.
        // ---------------------------------------------------------------
        private async void OnPrintStockClicked(object sender, RoutedEventArgs e)
        {
            // Outside live mode the print is titled as the sample tenant, and no legal entity is
            // passed below, so sample data never carries a real entity's identity.
            var title = this.live ? this.entity?.EntityName ?? "Stock" : "Sample tenant";
            // The valuation lists every loaded line in ordinal code order, ignoring the current
            // view, search and sort, so the paper is the same whatever the screen shows.
            var rows = this.lines
                .OrderBy(line => line.Code, StringComparer.Ordinal)
                .Select(line => new ValuationRow(
                    line.Code,
                    line.Name,
                    line.CategoryLabel,
                    line.Uom,
                    line.OnHand,
                    line.Available,
                    line.Quarantined,
                    line.OnHold,
                    line.Rejected,
                    line.AverageCost,
                    line.Value,
                    line.ReorderLevel,
                    line.IsBelowReorder))
                .ToList();
            var by = this.live ? this.entity?.LegalEntityId : null;
            PrintPreviewWindow.Show(await BusinessPrints.StockListAsync(rows, by, title, DateTimeOffset.Now), null);
        }

        // ---------------------------------------------------------------
        // Challan — one transfer, as the carrier's paper, printed from the saved transfer a journal row
        // names, so the paper is what the register wrote rather than the panel's live fields. The rate is
        // the selected item's average cost and the HSN code comes from its master.
        // ---------------------------------------------------------------
        private async void OnChallanClicked(object sender, RoutedEventArgs e)
        {
            // The challan needs the movement id on the clicked journal row, a reader and the
            // entity; if any is missing the click does nothing.
            if (sender is not FrameworkElement fe || fe.DataContext is not MovementLine movement || movement.MovementId is not { } movementId || this.reader == null || this.entity == null)
            {
                return;
            }

            this.ActionNote.Text = "Preparing the challan…";
            var read = await this.reader.GetMovementAsync(movementId);
            // A failed read, or a result that is not a movement detail, stops here so no challan
            // is printed from the panel's live fields.
            if (!read.Ok || read.Value is not MovementDetail line)
            {
                this.ActionNote.Text = "The transfer could not be read to print. Refresh and try again.";
                return;
            }

            string? hsn = null;
            // The rate is the selected item's average cost and may be null when no item is
            // selected; the HSN code stays null when the item has no id, masters are unavailable,
            // or the lookup fails.
            var rate = (this.ItemList.SelectedItem as StockLine)?.Data.AverageCost;
            if (this.ItemList.SelectedItem is StockLine { ItemId: { } itemId } && this.masters != null)
            {
                var item = await this.masters.GetItemAsync(itemId);
                if (item is { Ok: true, Value: Item master })
                {
                    hsn = master.CurrentRevision?.HsnSacCode;
                }
            }

            var document = await BusinessPrints.DeliveryChallanAsync(line, this.entity.LegalEntityId, hsn, rate, this.entity.EntityName);
            // The "Preparing" note is cleared only on success; on a failed read the error message
            // above replaces it.
            this.ActionNote.Text = string.Empty;
            PrintPreviewWindow.Show(document);
        }

        // ---------------------------------------------------------------
        // Export — every line in code order, to a CSV the plant keeps.
        // ---------------------------------------------------------------
        private void OnExportClicked(object sender, RoutedEventArgs e)
        {
            var exportedOn = DateTimeOffset.Now;
            var organisationName = this.live ? this.entity?.EntityName ?? "stock" : "sample tenant";
            var dialog = new SaveFileDialog
            {
                FileName = StockValuationCsv.SuggestedFileName(organisationName, exportedOn),
                Filter = "Comma-separated values|*.csv|All files|*.*",
                DefaultExt = ".csv",
            };

            // Cancelling the dialog writes nothing and leaves the note untouched.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true)
            {
                return;
            }

            // The export uses the same rows and code order as the printed valuation, so the file
            // and the paper agree line for line.
            var rows = this.lines
                .OrderBy(line => line.Code, StringComparer.Ordinal)
                .Select(line => new ValuationRow(
                    line.Code,
                    line.Name,
                    line.CategoryLabel,
                    line.Uom,
                    line.OnHand,
                    line.Available,
                    line.Quarantined,
                    line.OnHold,
                    line.Rejected,
                    line.AverageCost,
                    line.Value,
                    line.ReorderLevel,
                    line.IsBelowReorder))
                .ToList();

            // The file is written in the register's CSV encoding and overwrites whatever file the
            // dialog chose.
            try
            {
                System.IO.File.WriteAllText(
                    dialog.FileName,
                    StockValuationCsv.Write(organisationName, exportedOn, rows),
                    RegisterCsv.FileEncoding);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                this.ActionNote.Text = $"The valuation could not be written to {dialog.FileName}: {ex.Message}";
                return;
            }
            // The note totals ValueRupees across all exported rows, not only the visible ones, so
            // it can differ from the header total shown for a filtered view.
            this.ActionNote.Text = $"Valuation of {rows.Count:N0} items, ₹{rows.Sum(row => row.ValueRupees):N0}, exported to {dialog.FileName}.";
        }
    }
}
