using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Inventory;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class InventoryView : UserControl
{
    /// <summary>
    /// Open one of the stock record forms for the selected item.
    /// </summary>
    private void OpenForm(StockForm kind)
    {
        // A write already under way must settle before another form opens.
        if (writeBusy)
        {
            return;
        }

        // A movement awaiting confirmation is exactly what that retries:
        // recording the same issue again under a new number would double it.
        if (movementAttempt.Unconfirmed)
        {
            ShowWriteResult("Retry the unconfirmed movement with its original details before starting another action.", warning: true);
            return;
        }

        if (!live || reader is null || entity is null)
        {
            ActionNote.Text = "This screen shows sample data. Sign in to a tenant on the Session screen to record stock.";
            return;
        }

        if (ItemList.SelectedItem is not StockLine line || line.ItemId is null)
        {
            ActionNote.Text = "Select an item first.";
            return;
        }

        // Counting, undoing, reorder levels and scrapping change stock without a document, so they
        // are checked against canAdjust; every other form needs only canWrite.
        var adjustment = kind is StockForm.Count or StockForm.Undo or StockForm.ReorderLevel or StockForm.Scrap;
        if (adjustment ? !canAdjust : !canWrite)
        {
            ActionNote.Text = adjustment
                ? "Counting, scrapping, undoing and reorder levels change stock without a document, so they need the stores supervisor role."
                : "Recording stock needs the stores operator role.";
            return;
        }

        // Receiving a delivery against a purchase order is a cross-module
        // action: it fills a goods receipt that the Purchases slice then
        // prices. It needs permission to view Purchases, and if it is not
        // permitted the control must not offer it. The local stock receipt
        // below is unaffected.
        if (kind == StockForm.Receive && ReceiveRequested is { } handler)
        {
            if (!canViewPurchases)
            {
                ActionNote.Text = "Receiving a delivery from stock needs permission to view Purchases. Ask your company administrator.";
                return;
            }

            // The warehouse holding most of the line's stock is the default
            // destination; the operator can retarget before the draft is created.
            var destination = line.Data.Locations
                .Where(location => location.WarehouseId is not null)
                .GroupBy(location => location.WarehouseId)
                .OrderByDescending(group => group.Sum(location => location.Quantity))
                .Select(group => group.First())
                .FirstOrDefault();
            // The form closes before the event is raised, so no local form is left open alongside
            // the purchasing draft.
            CloseForm();
            handler(this, new ReceiveGoodsRequestedEventArgs(
                line.ItemId.Value, line.Code, line.Name, line.Uom, line.Data.TrackingMode, destination?.WarehouseId));
            return;
        }

        // The movement to undo is resolved before any form state changes. A null result stops here
        // and leaves the current form untouched.
        var undone = kind == StockForm.Undo ? Undoable(line) : null;
        if (kind == StockForm.Undo && undone is null)
        {
            ActionNote.Text = "Nothing of this item can be undone: its last movement is already undone, or was itself an undo.";
            return;
        }

        // From here on the form belongs to this item and kind. The change handlers below read form
        // to decide whether to react.
        form = kind;
        formItemId = line.ItemId;
        WriteResult.Visibility = Visibility.Collapsed;
        ActionNote.Text = string.Empty;

        var tracked = line.Data.TrackingMode is "lot" or "serial";
        var serial = line.Data.TrackingMode == "serial";
        (FormTitle.Text, FormNote.Text) = kind switch
        {
            StockForm.Receive => ($"Receive {line.Name}", string.Empty),
            StockForm.Issue => ($"Issue {line.Name}", string.Empty),
            StockForm.Transfer => ($"Transfer {line.Name}", string.Empty),
            StockForm.Release => ($"Release {line.Name}", string.Empty),
            StockForm.Count => ($"Count {line.Name}", string.Empty),
            StockForm.Undo => ($"Undo the last movement of {line.Name}",
                $"The {undone!.Kind.ToLower(CultureInfo.CurrentCulture)} of {undone.QuantityLabel} {line.Uom} on {undone.Date:dd MMM} ({undone.Reference}) is reversed exactly; the stock goes back to what it was before it. Say why."),
            StockForm.ReorderLevel => ($"Reorder level for {line.Name}", string.Empty),
            _ => ($"Scrap {line.Name}", string.Empty),
        };
        // Undo and reorder level apply to the item as a whole, so every store, lot, serial and
        // quantity-per-store control is hidden for them.
        var itemLevel = kind is StockForm.Undo or StockForm.ReorderLevel;
        StoreLabel.Text = kind == StockForm.Receive ? "Into store" : kind == StockForm.Transfer ? "From store" : "Store";
        StoreInput.ItemsSource = stores;
        ToStoreInput.ItemsSource = stores;

        // Releasing or scrapping moves stock out of a status. Default to a
        // status that holds stock and to the warehouse holding most of it;
        // the operator can change both, so this is a default, not a restriction.
        var fromStatus = kind == StockForm.Scrap ? (line.Data.Rejected > 0 ? "rejected" : "available") :
            kind == StockForm.Release ? (line.Data.Quarantined > 0 ? "quarantined" : line.Data.OnHold > 0 ? "on_hold" : "rejected") : "available";
        // Locations are totalled per warehouse code, and the largest total wins. A code with no
        // matching entry in stores is skipped, not chosen.
        var preferred = line.Data.Locations
            .Where(location => location.Status == fromStatus)
            .GroupBy(location => location.WarehouseCode)
            .OrderByDescending(group => group.Sum(location => location.Quantity))
            .Select(group => stores.FirstOrDefault(store => store.Code == group.Key))
            .FirstOrDefault(store => store is not null);
        StoreInput.SelectedItem = preferred ?? stores.FirstOrDefault();
        // The transfer destination defaults to the first store that differs from the source. With
        // a single store it is null.
        ToStoreInput.SelectedItem = stores.FirstOrDefault(store => store.Code != (StoreInput.SelectedItem as StoreChoice)?.Code);
        // With only one store there is nothing to pick, so the row is hidden. Transfers still show
        // it because a source must be named.
        StoreRow.Visibility = itemLevel || stores.Count == 1 && kind != StockForm.Transfer
            ? Visibility.Collapsed : Visibility.Visible;
        ToStoreRow.Visibility = kind == StockForm.Transfer ? Visibility.Visible : Visibility.Collapsed;
        LotRow.Visibility = tracked && !itemLevel ? Visibility.Visible : Visibility.Collapsed;
        LotLabel.Text = serial ? "Lot (optional)" : "Lot";
        LotInput.Text = string.Empty;
        SerialsRow.Visibility = serial && !itemLevel ? Visibility.Visible : Visibility.Collapsed;
        SerialsInput.Text = string.Empty;
        StatusRow.Visibility = kind is StockForm.Release or StockForm.Scrap ? Visibility.Visible : Visibility.Collapsed;
        ToStatusRow.Visibility = kind == StockForm.Release ? Visibility.Visible : Visibility.Collapsed;
        // fromStatus must be one of the Statuses keys, because First has no fallback.
        FromStatusInput.SelectedItem = Statuses.First(status => status.Key == fromStatus);
        ToStatusInput.SelectedItem = Statuses[0];
        QuantityRow.Visibility = kind == StockForm.Undo ? Visibility.Collapsed : Visibility.Visible;
        QuantityLabel.Text = kind switch
        {
            StockForm.Count => $"Counted quantity ({line.Uom})",
            StockForm.ReorderLevel => $"Reorder level ({line.Uom})",
            _ => $"Quantity ({line.Uom})",
        };
        QuantityInput.Text = kind == StockForm.ReorderLevel && line.Data.ReorderLevel > 0
            ? line.Data.ReorderLevel.ToString("0.######", CultureInfo.CurrentCulture) : string.Empty;
        // For serial items the quantity is derived from the serial lines, so the box is read-only
        // and starts at 0. A count is the exception: there the quantity is the physical total, and
        // the serials list only discrepancies.
        QuantityInput.IsReadOnly = serial && !itemLevel && kind != StockForm.Count;
        if (serial && !itemLevel && kind != StockForm.Count)
        {
            QuantityInput.Text = "0";
        }
        SerialsLabel.Text = kind == StockForm.Count ? "Missing or newly found serials, one per line" : "Serials, one per line";
        SerialsHint.Text = kind == StockForm.Count
            ? "Enter the physical counted quantity. List only the batteries missing from the ledger, or newly found above it — not every battery counted."
            : "List each individual battery once. Quantity follows the number of lines.";
        CostRow.Visibility = kind == StockForm.Receive ? Visibility.Visible : Visibility.Collapsed;
        CostLabel.Text = $"Cost per {line.Uom} (₹)";
        CostInput.Text = string.Empty;
        // Adjustments have no document behind them, so they take no reference. Count, scrap and
        // undo ask for a reason instead.
        ReferenceRow.Visibility = adjustment ? Visibility.Collapsed : Visibility.Visible;
        ReferenceLabel.Text = kind switch
        {
            StockForm.Receive => "Challan or invoice number",
            StockForm.Issue => "Work order",
            StockForm.Release => "Inspection reference",
            _ => "Reference",
        };
        ReferenceInput.Text = string.Empty;
        ReasonRow.Visibility = kind is StockForm.Count or StockForm.Scrap or StockForm.Undo ? Visibility.Visible : Visibility.Collapsed;
        ReasonInput.Text = string.Empty;
        FormSubmit.Content = kind switch
        {
            StockForm.Receive => "Record receipt",
            StockForm.Issue => "Record issue",
            StockForm.Transfer => "Record transfer",
            StockForm.Release => "Record release",
            StockForm.Count => "Record count",
            StockForm.Undo => "Undo it",
            StockForm.ReorderLevel => "Set level",
            _ => "Record scrap",
        };
        QuantityHint.Text = string.Empty;
        // Hints describe stock at a store and lot, which item-level forms do not have.
        if (!itemLevel)
        {
            RenderHints(line);
        }
        if (!itemLevel && stores.Count == 0)
        {
            FormNote.Text = "Add a warehouse in Company → Warehouses before recording stock.";
        }
        else if (kind == StockForm.Transfer && stores.Count < 2)
        {
            FormNote.Text = "A transfer needs a different destination warehouse. Add it in Company → Warehouses.";
        }
        else if (!itemLevel)
        {
            FormNote.Text = $"{line.Code} · {line.Name}" +
                (stores.Count == 1 ? $" · warehouse {(StoreInput.SelectedItem as StoreChoice)?.Label}" : string.Empty) +
                (serial
                    ? (kind == StockForm.Count
                        ? ". Count the available units in this warehouse and lot."
                        : ". Quantity is calculated from the individual serials you enter.") : string.Empty);
        }
        // Item-level forms can always submit. Others need a store, and a transfer needs two.
        FormSubmit.IsEnabled = itemLevel || stores.Count > 0 && (kind != StockForm.Transfer || stores.Count > 1);
        FormCard.Visibility = Visibility.Visible;
        FormCard.BringIntoView();
        if (kind == StockForm.Undo)
        {
            // Justifying the reversal is the whole point of undoing it, so
            // focus goes to the reason rather than the quantity field,
            // which is hidden here.
            ReasonInput.Focus();
        }
        else
        {
            QuantityInput.Focus();
        }
    }

    private void OnStoreChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes also fire while the form is closed and during OpenForm's own setup.
        // They are ignored unless a form is open for a selected line.
        if (form == StockForm.None || ItemList.SelectedItem is not StockLine line)
        {
            return;
        }

        // Lot options belong to warehouses: clear the lot when the source
        // warehouse changes.
        if (sender == StoreInput)
        {
            LotInput.Clear();
        }

        RenderHints(line);
    }

    private void OnLotChanged(object sender, TextChangedEventArgs e)
    {
        if (form == StockForm.None || ItemList.SelectedItem is not StockLine line)
        {
            return;
        }

        RenderHints(line);
    }

    private void OnSerialsChanged(object sender, TextChangedEventArgs e)
    {
        // In a count the serials are only the differences, so their number must not overwrite the
        // counted quantity.
        if (SerialsRow.Visibility == Visibility.Visible && form != StockForm.Count)
        {
            QuantityInput.Text = SerialLines(SerialsInput.Text).Count.ToString(CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Shows, for the line and the warehouse picked in the form, the balance
    /// on hand there and the existing lots as lot field choices. Hints only
    /// help the operator pick scope — they are not allocation rules.
    /// </summary>
    private void RenderHints(StockLine line)
    {
        var store = StoreInput.SelectedItem as StoreChoice;
        // Only release and scrap move stock out of a chosen status. Every other form reads
        // available stock.
        var status = (form is StockForm.Release or StockForm.Scrap ? FromStatusInput.SelectedItem as StatusChoice : null)?.Key ?? "available";
        IReadOnlyList<StockLocationLine> atStore = store is null
            ? []
            : [
                .. line.Data.Locations.Where(location =>
                    location.WarehouseCode == store.Code && location.Status == status),
            ];

        // When the store holds stock in exactly one lot, that lot is filled
        // in as the default scope if the field is still empty.
        if (form != StockForm.Receive && atStore.Count == 1 && atStore[0].LotCode is { } singleLot && LotInput.Text.Length == 0)
        {
            LotInput.Text = singleLot;
        }

        // A blank lot, or a hidden lot row, gives null.
        var selectedLot = LotRow.Visibility == Visibility.Visible && LotInput.Text.Trim().Length > 0 ? LotInput.Text.Trim() : null;
        // A null lot sums only unlotted locations. For example, rows with lots A (5) and B (3)
        // plus an unlotted 2 give 2 when the lot is blank.
        var selectedAvailable = atStore.Where(location => location.LotCode == selectedLot).Sum(location => location.Quantity);
        if (form == StockForm.Receive)
        {
            // The average is offered only while stock is on hand. With nothing on hand the cost
            // must be entered.
            QuantityHint.Text = line.Data.AverageCost is { } average && line.OnHand > 0
                ? $"Leave the cost blank to use the average so far, ₹{average:N2} per {line.Uom}."
                : $"Nothing is on hand yet, so the cost per {line.Uom} is needed.";
        }
        else
        {
            var warehouse = store is null ? "the store" : store.Code;
            var stage = status == "available" ? string.Empty : " " + Dalvodor.Windows.ClientGate.Domain.Inventory.InventoryWords.StatusLabel(status);
            var lotPart = selectedLot is null ? string.Empty : " · lot " + selectedLot;
            // A lot-tracked item with no lot chosen gets no total, so quantities of different lots
            // are never added together.
            QuantityHint.Text = line.Data.TrackingMode == "lot" && selectedLot is null
                ? "Choose the lot to see its quantity. Count and move each lot separately."
                : $"On hand{stage} in {warehouse}{lotPart}: {StockLine.Quantity(selectedAvailable, line.Uom)}.";
        }

        if (LotRow.Visibility == Visibility.Visible)
        {
            var lots = atStore
                .Where(location => location.LotCode is { Length: > 0 })
                .Select(location => $"{location.LotCode} ({location.Quantity:#,##0.###})")
                .ToArray();
            LotHint.Text = form == StockForm.Receive
                ? "The supplier's lot number. A new one is registered as it arrives."
                : lots.Length == 0
                    ? (line.Data.TrackingMode == "serial" ? "Enter the lot for these serials, or leave blank for units without a lot." : "No lot has stock here.")
                    : "Lots here: " + string.Join(", ", lots);
        }
    }

    private void OnFormCancel(object sender, RoutedEventArgs e)
    {
        if (writeBusy)
        {
            return;
        }
        if (movementAttempt.Unconfirmed)
        {
            ShowWriteResult("The result is still unconfirmed. Retry the original details; its request number stays the same.", warning: true);
            return;
        }
        CloseForm();
    }

    /// <summary>Close the form without clearing the outcome of the last record.</summary>
    private void CloseForm()
    {
        form = StockForm.None;
        formItemId = null;
        // Closing answers the pending movement attempt with false. OpenForm's hand-off path and
        // Cancel rely on this.
        movementAttempt.Answer(false);
        FormCard.Visibility = Visibility.Collapsed;
    }

    private async void OnFormSubmit(object sender, RoutedEventArgs e)
    {
        if (live && reader is InventoryReader stock && entity is { } tenant)
        {
            await SubmitFormAsync(stock, tenant.Id);
        }
    }

    /// <summary>Posts a prepared movement and settles its outcome.</summary>
    private async Task PostPreparedAsync(IInventoryReader stock, StockLine line, NewMovement movement)
    {
        // An undo posts with no quantity or status; the movement itself carries what is reversed.
        if (form == StockForm.Undo && line.ItemId is { } item)
        {
            await settleWrite(stock, entity!.Id, item, (decimal?)null, null, movement);
            return;
        }
        // Other movements are settled against their source quantity, with the status defaulting to
        // available.
        await settleWrite(stock, entity!.Id, line.ItemId!.Value, movement.FromQty, movement.FromStatus ?? "available", movement);
    }

    /// <summary>Lock or enable the form controls for the length of a write.</summary>
    private void SetWriteBusy(bool busy)
    {
        writeBusy = busy;
        // While a movement is unconfirmed the controls stay locked even after the write ends. Only
        // the submit path stays open, so the same details are retried.
        var allowed = !busy && !movementAttempt.Unconfirmed;
        // The card stays visible so the outcome of the write has somewhere to
        // appear; the controls that could start another write, or hide this
        // one, are locked. Cancel stays disabled until the outcome itself is
        // resolved so the uncertain retry state cannot be hidden.
        FormCard.IsEnabled = !busy;
        FormCancel.IsEnabled = allowed;
        StoreRow.IsEnabled = ToStoreRow.IsEnabled = LotRow.IsEnabled = SerialsRow.IsEnabled = allowed;
        StatusRow.IsEnabled = ToStatusRow.IsEnabled = QuantityRow.IsEnabled = CostRow.IsEnabled = ReferenceRow.IsEnabled = ReasonRow.IsEnabled = allowed;
        ItemList.IsEnabled = ViewList.IsEnabled = FindBox.IsEnabled = SortBox.IsEnabled = allowed;
        RefreshButton.IsEnabled = allowed;
        RecordActions.IsEnabled = allowed;
        StockControls.IsEnabled = allowed;
        // Recording also needs receive permission and a selected line.
        RecordButton.IsEnabled = allowed && CanReceiveStock && ItemList.SelectedItem is StockLine;
        if (!busy)
        {
            FormSubmit.IsEnabled = true;
        }
    }
}
