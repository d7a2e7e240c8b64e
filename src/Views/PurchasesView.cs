/*
 * Sets up the receive-delivery and supplier-bill forms of the purchases view and keeps them in
 * step as the user changes supplier, items, ticked documents, tax or amount. PrepareReceive and
 * PrepareBill reuse one set of form rows, relabel them and seed defaults from the order or receipt
 * in formTarget, the selected row and earlier bills. Supplier changes rebuild the order choices or
 * document checks, and line, check, tax and amount events re-render or re-fetch the bill preview.
 * Work that awaits the reader bumps a counter (serialModelReadGeneration, previewGeneration,
 * referenceGeneration) first and drops its result if the counter moved meanwhile, so a slower,
 * older read never overwrites a newer one.
 */
namespace Dalvodor.Windows.ClientGate.Views
{
    using System.Windows;
    using System.Windows.Controls;

    using Dalvodor.Windows.ClientGate.Domain;
    using Dalvodor.Windows.ClientGate.Domain.Inventory;
    using Dalvodor.Windows.ClientGate.Domain.Ledger;
    using Dalvodor.Windows.ClientGate.Domain.Masters;
    using Dalvodor.Windows.ClientGate.Domain.Purchase;

    /// <summary>Buying: record the order, the delivery against it, the supplier's bill for it, and the payment.</summary>
    public partial class PurchasesView : UserControl
    {
        private void PrepareReceive()
        {
            // A new version 7 Guid is taken every time the form is prepared, so each opening of
            // the receive form carries its own receiptCommandId.
            this.receiptCommandId = Guid.CreateVersion7();

            this.FormNote.Text = string.Empty;
            Show(
                this.SupplierRow,
                this.OrderRow,
                this.StoreRow,
                this.DatesRow,
                this.Text1Row,
                this.AmountRow,
                this.TransporterRow,
                this.VehicleRow,
                this.EwayRow,
                this.LinesRow,
                this.NotesRow);
            this.UseLineTemplate(false);

            this.SupplierInput.ItemsSource = this.suppliers;
            // formTarget is treated as an order id here; if it is not a Guid, the book is null or
            // no order matches, the form falls back to receiving without an order.
            PurchaseOrderSummary? order = this.formTarget is Guid orderId
                ? this.book?.Orders.FirstOrDefault(a => a.OrderId == orderId)
                : null;
            // An order's own supplier wins; otherwise the selected row's supplier, then the first
            // supplier. Find yields null if the order's supplier is not in the list.
            this.SupplierInput.SelectedItem = order is null
                ? this.SelectedRowSupplier() ?? this.suppliers.FirstOrDefault()
                : this.suppliers.Find(supplier => supplier.Id == order.SupplierId);

            this.StoreInput.ItemsSource = this.stores;
            // A pending store overrides the supplier's usual store; if neither matches a known
            // store, the first store is taken.
            Guid? usual = this.pendingStore ?? this.UsualStore(order?.SupplierId);
            this.StoreInput.SelectedItem = this.stores.Find(store => store.Id == usual)
                ?? this.stores.FirstOrDefault();
            // With exactly one store there is nothing to choose, so the row is hidden while the
            // store is still set.
            this.StoreRow.Visibility = this.stores.Count == 1 ? Visibility.Collapsed : Visibility.Visible;

            this.Date1Label.Text = "Challan date";
            this.Date1Input.Text = Day(this.asAt);
            this.Date2Label.Text = "Received on";
            this.Date2Input.Text = Day(this.asAt);
            this.Text1Label.Text = "Challan number";

            this.AmountLabel.Text = "Freight and other charges (₹), if any";
            this.AmountHint.Text = "Spread into the stock's cost by value.";

            // Cleared before rebinding so lines from the previously shown form do not carry into
            // this one.
            this.lineDrafts.Clear();
            this.LinesHost.ItemsSource = this.lineDrafts;

            // A starting line is seeded only when no order was found.
            if (order is null)
            {
                // The pending item is matched by Id so the selection is the instance held in
                // items; if it is not there, the pending item itself is used.
                LineDraft line = new(
                    this.items,
                    this.pendingItem is null
                        ? null
                        : this.items.Find(item => item.Id == this.pendingItem.Id) ?? this.pendingItem,
                    canChooseItem: true,
                    orderLineNo: null,
                    tracked: true);
                if (line.Item is not null)
                {
                    line.Hint = TrackingHint(line.Item);
                }

                this.lineDrafts.Add(line);
                // Not awaited; the call returns at once unless this line holds a battery in the
                // receive form.
                _ = this.LoadSerialModelsAsync(line);
            }

            // The order choices come after the seeded line, so choosing "no order" keeps it
            // rather than adding a blank line beside it.
            this.RebuildOrderChoices(order?.OrderId);
            this.FormSubmit.Content = "Record delivery";
            this.Text1Input.Focus();
        }

        /// <summary>
        /// The first choice is always the null "no order" entry. Only the selected supplier's
        /// orders in state open or partly_received follow, oldest first; with no supplier selected
        /// none are added.
        /// </summary>
        private void RebuildOrderChoices(Guid? chosen)
        {
            Guid? supplierId = (this.SupplierInput.SelectedItem as SupplierChoice)?.Id;
            List<OrderChoice> choices = [new(null, "No order  ·  receive as it comes")];
            foreach (PurchaseOrderSummary order in (this.book?.Orders ?? [])
                .Where(order => supplierId is Guid id && order.SupplierId == id && order.State is "open" or "partly_received")
                .OrderBy(order => order.OrderedOn))
            {
                // The amount still to come is TotalMinor minus ReceivedMinor, computed checked so
                // an overflow throws instead of wrapping.
                choices.Add(new OrderChoice(
                    order,
                    string.Create(
                        System.Globalization.CultureInfo.CurrentCulture,
                        $"{order.Number}  ·  {order.OrderedOn:dd MMM}  ·  {PurchaseWords.Rupees(checked(order.TotalMinor - order.ReceivedMinor))} to come")));
            }

            this.OrderInput.ItemsSource = choices;
            // A chosen id that is null or no longer offered falls back to the "no order" entry.
            this.OrderInput.SelectedItem = choices.Find(choice => choice.OrderId == chosen) ?? choices[0];
        }

        /// <summary>
        /// Dispatches on the current form. Passing null drops any earlier selection: for a bill,
        /// every unbilled receipt of the new supplier comes up ticked.
        /// </summary>
        private async void OnSupplierChanged(object sender, SelectionChangedEventArgs e)
        {
            switch (this.form)
            {
                case PurchaseForm.NewOrder:
                    await this.RenderOrderBarAsync();
                    break;

                case PurchaseForm.Receive:
                    this.RebuildOrderChoices(null);
                    break;

                case PurchaseForm.Bill:
                    this.RebuildReceiptChecks(null);
                    await this.RefreshBillPreviewAsync();
                    break;

                case PurchaseForm.Pay:
                    this.RebuildBillChecks(null);
                    this.RenderAllocation(defaultAmount: true);
                    break;
            }
        }

        private async void OnLineItemChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores events from anything but a line's item box, and selections cleared to no
            // item.
            if (sender is not ComboBox { DataContext: LineDraft draft } || draft.Item is not ItemChoice item)
            {
                return;
            }

            // Tracked lines get the tracking hint; untracked lines on a new order show the HSN or
            // a reminder to record one; any other case clears the hint.
            draft.Hint = draft.Tracked
                ? TrackingHint(item)
                : this.form == PurchaseForm.NewOrder
                    ? item.Hsn is { Length: > 0 } hsn
                        ? "HSN " + hsn
                        : "No HSN recorded for this item yet; add it in Master data for the GST papers."
                    : string.Empty;
            await this.LoadSerialModelsAsync(draft);
        }

        private async Task LoadSerialModelsAsync(LineDraft draft)
        {
            // Serial models are read only for battery items in the receive form, with masters
            // available and the line still on the form.
            if (this.form != PurchaseForm.Receive
                || this.masters is null
                || draft.Item is not ItemChoice item
                || item.CategoryKey != "battery"
                || !this.lineDrafts.Contains(draft))
            {
                return;
            }

            // Each read takes a new number stored against its line. Example: the item is changed
            // twice quickly, giving reads 5 and 6; if read 5 returns last it finds 6 stored and is
            // dropped.
            int generation = ++this.serialModelReadGeneration;
            this.serialModelReads[draft] = generation;
            CellResult<Domain.Masters.Item> result = await this.masters.GetItemAsync(item.Id);
            // After the await the form, the line and its item may all have changed, so each is
            // checked again before applying.
            if (this.form != PurchaseForm.Receive || !this.lineDrafts.Contains(draft)
                || draft.Item?.Id != item.Id
                || !this.serialModelReads.TryGetValue(draft, out int current) || current != generation)
            {
                return;
            }

            // On a failed read the item choice's tracking mode is used, no models are offered and
            // the message is shown on the line.
            draft.SetSerialModels(
                result.Value?.TrackingMode ?? item.TrackingMode,
                result.Ok ? BatterySerials.Models(result.Value!) : [],
                result.Ok ? null : "The battery's brand and model could not be read. Refresh and try again.");
        }

        /// <summary>
        /// Lot, serial for batteries, and serial for other items each get their own hint; any other
        /// tracking mode gets none.
        /// </summary>
        private static string TrackingHint(ItemChoice item) => item.TrackingMode switch
        {
            "lot" => "Tracked by lot: enter the lot code from the challan.",

            "serial" => item.CategoryKey == "battery"
                ? "Each battery gets an individual serial. Generate it from the brand and model, or enter its existing serial."
                : "Tracked by serial: enter the serials, one per line; the quantity follows.",

            _ => string.Empty
        };

        /// <summary>
        /// New-order lines come from NewOrderLine; every other form adds a blank, trackable line
        /// whose item can be chosen.
        /// </summary>
        private void OnAddLineClicked(object sender, System.Windows.RoutedEventArgs e) =>
            this.lineDrafts.Add(this.form == PurchaseForm.NewOrder
                ? NewOrderLine()
                : new LineDraft(this.items, null, canChooseItem: true, orderLineNo: null, tracked: true));

        private void OnRemoveLineClicked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is Button { DataContext: LineDraft draft })
            {
                this.lineDrafts.Remove(draft);
            }

            // When the last line goes and lines can still be added, a blank one replaces it so the
            // form is never left without a line.
            if (this.lineDrafts.Count == 0 && this.AddLineButton.Visibility == Visibility.Visible)
            {
                this.lineDrafts.Add(this.form == PurchaseForm.NewOrder
                    ? NewOrderLine()
                    : new LineDraft(this.items, null, canChooseItem: true, orderLineNo: null, tracked: true));
            }

            this.RenderOrderPreview();
        }

        private void PrepareBill()
        {
            this.FormNote.Text = string.Empty;
            this.DueOnInput.Clear();
            // The due date is cleared each time the bill form opens, so no earlier due date
            // carries over.
            Show(this.DueOnRow);

            Show(this.SupplierRow, this.ChecksRow, this.Text1Row, this.DatesRow, this.TaxRow, this.AmountRow, this.NotesRow);

            this.SupplierInput.ItemsSource = this.suppliers;
            // formTarget is treated as a receipt id here; an unmatched id behaves as no receipt.
            GoodsReceiptSummary? receipt = this.formTarget is Guid receiptId
                ? this.book?.Receipts.FirstOrDefault(a => a.ReceiptId == receiptId)
                : null;
            this.SupplierInput.SelectedItem = receipt is null
                ? this.SelectedRowSupplier() ?? this.suppliers.FirstOrDefault()
                : this.suppliers.Find(supplier => supplier.Id == receipt.SupplierId);

            this.ChecksLabel.Text = "Deliveries on this invoice";
            this.Text1Label.Text = "Supplier's invoice number";
            this.Date1Label.Text = "Invoice date";
            this.Date1Input.Text = Day(this.asAt);
            this.Date2Label.Text = "Bill date";
            this.Date2Input.Text = Day(this.asAt);
            this.AmountLabel.Text = "Invoice total (₹), as printed";
            this.AmountHint.Text = "Filled in with what the lines come to; correct it to the printed total, and a difference of up to a rupee is taken up as round-off.";
            // Defaults to the tax of the supplier's last posted bill, else the first tax choice.
            this.TaxInput.SelectedItem = this.LastTaxOf((this.SupplierInput.SelectedItem as SupplierChoice)?.Id) ?? TaxChoices[0];
            this.RebuildReceiptChecks(receipt?.ReceiptId);
            // With the remembered offer cleared, a later preview fills the total only when the
            // amount box is empty.
            this.previewTotalText = null;
            this.FormSubmit.Content = "Record bill";
            this.Text1Input.Focus();
            // Not awaited; the preview fills in when the read returns.
            _ = this.RefreshBillPreviewAsync();
        }

        // The rate and basis a supplier's bills have taken before, so a repeat bill is one confirmation rather than
        // three settings to recall: the basis and the rate are independent choices, but a supplier bills one way.
        private TaxChoice? LastTaxOf(Guid? supplierId)
        {
            SupplierBillSummary? last = (this.book?.Bills ?? [])
                .Where(bill => bill.SupplierId == supplierId && bill.State == "posted")
                .OrderByDescending(bill => bill.BillDate)
                .FirstOrDefault();
            // No earlier bill, or one with zero taxable value, gives no default; the zero check
            // also keeps the division below from failing.
            if (last is null || last.TaxableMinor == 0)
            {
                return null;
            }

            // The rate in basis points is rounded to a whole percent: tax 1799 on taxable 10000
            // gives 1799 bp, 17.99, rounds to 18, so 1800. decimal Math.Round rounds halves to
            // even, so 12.5 becomes 12.
            int rate = checked((int)Math.Round(last.TaxMinor * 10000m / last.TaxableMinor / 100) * 100);
            // Null unless a choice matches both the split and the rate.
            return Array.Find(TaxChoices, choice => choice.Split == last.TaxSplit && choice.RateBp == rate);
        }

        private void RebuildReceiptChecks(Guid? checkedId)
        {
            Guid? supplierId = (this.SupplierInput.SelectedItem as SupplierChoice)?.Id;
            // Offers the supplier's posted, unbilled receipts, oldest first. With no checkedId all
            // are ticked; with one, only that receipt.
            this.checks = (this.book?.Receipts ?? [])
                .Where(receipt => receipt.SupplierId == supplierId && receipt.State == "posted" && !receipt.Billed)
                .OrderBy(receipt => receipt.ReceivedOn)
                .Select(receipt => new DocumentCheck(
                    receipt.ReceiptId,
                    string.Create(
                        System.Globalization.CultureInfo.CurrentCulture,
                        $"{receipt.Number}  ·  {receipt.ChallanNumber}  ·  {receipt.ChallanDate:dd MMM}  ·  {PurchaseWords.Rupees(receipt.ValueMinor)}"),
                    receipt.ValueMinor,
                    checkedId is null || receipt.ReceiptId == checkedId))
                .ToList();

            this.ChecksHost.ItemsSource = this.checks;
            this.ChecksNote.Text = this.checks.Count == 0
                ? "Nothing from this supplier is waiting to be billed. Receive the goods first."
                : string.Empty;
        }

        private async void OnCheckChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            switch (this.form)
            {
                case PurchaseForm.Bill:
                    await this.RefreshBillPreviewAsync();
                    break;

                case PurchaseForm.Pay:
                    this.RenderAllocation(defaultAmount: true);
                    break;
            }
        }

        private async void OnTaxChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.form == PurchaseForm.Bill)
            {
                await this.RefreshBillPreviewAsync();
            }
        }

        /// <summary>
        /// Typing in the amount re-renders the bill preview without a new read; for a payment it
        /// reallocates while keeping the typed amount.
        /// </summary>
        private void OnAmountChanged(object sender, TextChangedEventArgs e)
        {
            switch (this.form)
            {
                case PurchaseForm.Bill:
                    this.RenderBillPreview();
                    break;

                case PurchaseForm.Pay:
                    this.RenderAllocation(defaultAmount: false);
                    break;
            }
        }

        private async Task<PurchaseOrderDetail?> CachedOrderAsync(Guid orderId)
        {
            // The generation is captured before the lookup; if reference data is reset during the
            // read, the result is neither cached nor returned. A null read is not cached, so it is
            // tried again next time.
            int generation = this.referenceGeneration;
            if (this.orderCache.TryGetValue(orderId, out PurchaseOrderDetail? cached))
            {
                return cached;
            }

            PurchaseOrderDetail? read = await this.ReadOrderAsync(orderId);
            if (generation != this.referenceGeneration)
            {
                return null;
            }

            if (read is not null)
            {
                this.orderCache[orderId] = read;
            }

            return read;
        }

        private async Task<GoodsReceiptDetail?> CachedReceiptAsync(Guid receiptId)
        {
            // Same rule as CachedOrderAsync, for receipt details.
            int generation = this.referenceGeneration;
            if (this.receiptCache.TryGetValue(receiptId, out GoodsReceiptDetail? cached))
            {
                return cached;
            }

            GoodsReceiptDetail? read = await this.ReadReceiptAsync(receiptId);
            if (generation != this.referenceGeneration)
            {
                return null;
            }

            if (read is not null)
            {
                this.receiptCache[receiptId] = read;
            }

            return read;
        }

        private async Task RefreshBillPreviewAsync()
        {
            if (this.form != PurchaseForm.Bill || this.reader is not IPurchaseReader purchases || this.entity is not LegalEntity scope)
            {
                return;
            }

            // Bumping the generation and clearing the old preview first means any read still in
            // flight is ignored when it returns.
            int generation = ++this.previewGeneration;
            this.preview = null;
            // Without a supplier or tax choice there is nothing to preview; the render shows the
            // cleared state.
            if (this.SupplierInput.SelectedItem is not SupplierChoice supplier || this.TaxInput.SelectedItem is not TaxChoice tax)
            {
                this.RenderBillPreview();
                return;
            }

            // The bill's lines come from the ticked receipts; the generation is checked after this
            // await and again after the preview read.
            List<BillLineInput>? lines = await this.ReceiptLinesToBillAsync();
            if (generation != this.previewGeneration)
            {
                return;
            }

            if (lines is null || lines.Count == 0)
            {
                this.RenderBillPreview();
                return;
            }

            CellResult<BillPreview> result = await purchases.PreviewBillAsync(
                new BillPreviewRequest(scope.LegalEntityId, supplier.Id, tax.Split, null, lines));
            if (generation != this.previewGeneration)
            {
                return;
            }

            this.preview = result.Ok ? result.Value : null;
            // On failure the note is shown and the method returns before RenderBillPreview is
            // called.
            if (!result.Ok && result.Failure is CellFailure failure)
            {
                this.PreviewNote.Visibility = Visibility.Visible;
                this.PreviewNote.Text = PurchaseWords.Describe(failure);
                return;
            }

            // Offered only while the total has not been typed over: a correction to a printed figure is the one
            // thing the preview may not argue with. The printed total is also what the round-off rule is measured from.
            if (this.preview is { } offered && (this.AmountInput.Text.Trim().Length == 0 || this.AmountInput.Text == this.previewTotalText))
            {
                // Minor units become rupees: 123450 gives "1234.5". The text is remembered so a
                // later refresh can tell an offered total from a typed one.
                this.previewTotalText = (offered.TotalMinor / 100m).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                this.AmountInput.Text = this.previewTotalText;
            }

            this.RenderBillPreview();
        }
    }
}
