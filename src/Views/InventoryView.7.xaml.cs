/*
 * Turns the store keeper's open form into one write. WithWritesLockedAsync checks the selection
 * and inputs, builds a NewMovement for the chosen form and has movementAttempt prepare it, and
 * then PostPreparedAsync sends it. Undo and reorder-level forms branch off to their own methods,
 * which post directly and do not use the kept attempt. A writeBusy flag is set before each write
 * and cleared after it, so two writes never overlap. After a success the form closes and Load
 * rereads the screen; after a failure the form stays open with its text.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Runtime;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The store keeper's screen.
///
/// From here stock is received, issued, moved between stores, released from inspection, counted and scrapped,
/// a mistaken movement is reversed and an item's reorder level is set.
/// </summary>
public partial class InventoryView : UserControl
{
    /// <summary>Records what the open form says; nothing happens while another write is still running.</summary>
    private async void WithWritesLockedAsync()
    {
        // Returns without any message when there is no reader, no selected stock line, a line
        // without an item id, or a write already running.
        if (reader == null || ItemList.SelectedItem is not StockLine line || line.ItemId is not Guid itemId || writeBusy)
        {
            return;
        }

        // Set only after the guard and cleared in the finally, so the flag is released on every
        // return and on an exception.
        SetWriteBusy(true);
        try
        {
            // A movement tries again using the very same movement, request number and all, which is what makes
            // losing this answer safe.
            if (movementAttempt.Pending is { } repeat)
            {
                // A kept movement takes priority over the form as it now stands, so edited fields
                // are ignored until that movement gets a definite answer.
                await PostPreparedAsync(reader, line, repeat);
                return;
            }

            // Undo and reorder level need neither a store nor a quantity from these inputs, so
            // they branch off before those checks.
            if (form == StockForm.Undo)
            {
                await UndoAsync(reader, line);
                return;
            }

            if (form == StockForm.ReorderLevel)
            {
                await SetReorderLevelAsync(reader, line, itemId);
                return;
            }

            if (StoreInput.SelectedItem is not StoreChoice store)
            {
                ShowWriteResult("Choose a store.", true);
                return;
            }

            // Parsed in the current culture, so separators follow the machine's settings;
            // NumberStyles.Number also accepts a leading sign.
            if (!decimal.TryParse(QuantityInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity))
            {
                ShowWriteResult(form == StockForm.Count ? "Enter the quantity you counted." : "Enter a quantity.", true);
                return;
            }

            // An optional field counts only while its row is visible, so text left in a hidden row
            // from an earlier form is not sent; a blank lot becomes null.
            var lot = LotRow.Visibility == Visibility.Visible && LotInput.Text.Trim().Length > 0
                ? LotInput.Text.Trim() : null;
            var serials = SerialsRow.Visibility == Visibility.Visible ? SerialLines(SerialsInput.Text) : null;
            var reference = ReferenceRow.Visibility == Visibility.Visible ? ReferenceInput.Text.Trim() : null;
            var reason = ReasonRow.Visibility == Visibility.Visible ? ReasonInput.Text.Trim() : null;
            // Read for every form, but only release and scrap use it.
            var fromStatus = FromStatusInput.SelectedItem as StatusChoice;

            NewMovement movement;
            switch (form)
            {
                case StockForm.Receive:
                    decimal? cost = null;
                    if (CostInput.Text.Trim().Length > 0)
                    {
                        if (!decimal.TryParse(CostInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var rupees) || rupees < 0)
                        {
                            ShowWriteResult("Enter the cost in rupees, or leave it blank.", true);
                            return;
                        }

                        // The rupee amount is multiplied by 100 and rounded to four places before
                        // it is sent; for example, 12.345 becomes 1234.5.
                        cost = decimal.Round(rupees * 100, 4);
                    }

                    movement = new NewMovement(
                        Guid.CreateVersion7(), "receipt", store.Id, itemId, quantity, null, cost, lot, serials, null, null,
                        null, null, "challan", reference);
                    break;
                case StockForm.Issue:
                    movement = new NewMovement(
                        Guid.CreateVersion7(), "issue", store.Id, itemId, quantity, null, null, lot, serials, null, null,
                        null, null, "work-order", reference);
                    break;
                case StockForm.Transfer:
                    // A transfer needs a destination that differs from the source store.
                    if (ToStoreInput.SelectedItem is not StoreChoice destination || destination.Id == store.Id)
                    {
                        ShowWriteResult("Choose a different store to move it to.", true);
                        return;
                    }

                    movement = new NewMovement(
                        Guid.CreateVersion7(), "transfer", store.Id, itemId, quantity, null, null, lot, serials, null, null,
                        destination.Id, null, null, reference);
                    break;
                case StockForm.Release:
                    // A release needs both statuses chosen, and they must differ.
                    if (fromStatus == null || ToStatusInput.SelectedItem is not StatusChoice releaseTo || releaseTo.Key == fromStatus.Key)
                    {
                        ShowWriteResult("Choose where the quantity moves to.", true);
                        return;
                    }

                    movement = new NewMovement(
                        Guid.CreateVersion7(), "release", store.Id, itemId, quantity, null, null, lot, serials, fromStatus.Key,
                        releaseTo.Key, null, null, "iqc", reference);
                    break;
                case StockForm.Count:
                    // A blank lot would match only stock without a lot, so a lot-tracked item must
                    // be counted one lot at a time.
                    if (line.Data.TrackingMode == "lot" && lot == null)
                    {
                        ShowWriteResult("Enter the lot you counted. Count each lot separately.", true);
                        return;
                    }

                    // The ledger is read fresh for the count instead of taken from the list, and a
                    // failed read stops before anything is posted.
                    var read = await reader.ListLocationsAsync(entity.LegalEntityId, itemId);
                    if (!read.Ok)
                    {
                        ShowWriteResult("The current stock could not be read. Nothing was changed; try again.", true, read.Failure.Code);
                        return;
                    }

                    // Only locations in this store with the same lot are summed, and a null lot
                    // matches a null lot; OnHand of 4 and 6 in two matching locations gives 10.
                    var recorded = read.Value
                        .Where(location => location.StoreId == store.Id && location.Lot == lot)
                        .Sum(location => location.OnHand);
                    // Compare returns the quantity to post and, when the count cannot be accepted,
                    // a message that stops the write.
                    var (difference, count) = StockCount.Compare(quantity, recorded, line.Data.TrackingMode == "serial", serials, reason);
                    if (count != null)
                    {
                        ShowWriteResult(count, true);
                        return;
                    }

                    if (difference == 0)
                    {
                        ShowWriteResult($"The count matches the ledger: {StockLine.Quantity(recorded, line.Uom)} in {store.Code}. Nothing to record.", false);
                        CloseForm();
                        return;
                    }

                    // The adjustment posts the difference from Compare, not the counted quantity.
                    movement = new NewMovement(
                        Guid.CreateVersion7(), "adjustment", store.Id, itemId, difference, null, null, lot, serials, null, null,
                        null, null, "count", null, reason);
                    break;
                default:
                    // Any form not matched above is posted as scrap, with the from status when one
                    // is chosen.
                    movement = new NewMovement(
                        Guid.CreateVersion7(), "scrap", store.Id, itemId, quantity, null, null, lot, serials,
                        fromStatus?.Key, null, null, null, null, null, reason);
                    break;
            }

            // Prepare returns either the movement to send or a message; when there is a message,
            // nothing is posted.
            var (prepared, mistake) = movementAttempt.Prepare(movement);
            if (mistake != null)
            {
                ShowWriteResult(mistake, true);
                return;
            }

            await PostPreparedAsync(reader, line, prepared);
        }
        finally
        {
            SetWriteBusy(false);
        }
    }

    /// <summary>Sends the prepared movement and closes the form on an answer; on any other, shows why and keeps it.</summary>
    private async Task PostPreparedAsync(IInventoryReader stock, StockLine line, NewMovement movement)
    {
        // The store is looked up only for its code in the messages.
        var store = stores.First(s => s.Id == movement.StoreId);
        var posted = await stock.PostMovementAsync(movement, CancellationToken.None);

        if (!posted.Ok)
        {
            var failure = posted.Failure;

            // No answer, a 5xx or an unreadable body all leave the outcome unconfirmed: the movement may have
            // landed. It is kept, so the next write sends the same one and the request number answers for it.
            // Every other refusal means nothing was recorded, and trying the same words again cannot alter that.
            var unconfirmed = failure.Status == 0 || failure.Status >= 500
                || failure.Code is "empty_body" or "unreadable_body";
            // Passing true keeps the movement, so the next submit resends it through the Pending
            // branch; for example, a status of 0 or 503 keeps it and a 409 does not.
            movementAttempt.Answer(unconfirmed);

            var answer = unconfirmed
                ? "The server's answer could not be confirmed. Your details are kept. Retry this action; it uses the " +
                    "same request number and cannot record it twice."
                : InventoryWords.Describe(failure, line.Uom, store.Code);

            // Only for a stock shortfall is the quantity from the last read added to the message.
            if (failure.Code == "inventory_insufficient_stock")
            {
                // Sums the line's last-read quantities for the same store and lot and, when
                // serials were given, only locations holding one of them, so the figure can differ
                // from the server's.
                var standing = line.Data.Locations.Where(location => location.StoreId == movement.StoreId
                    && location.Lot == movement.Lot
                    && (movement.Serials == null || (location.Serial != null && movement.Serials.Contains(location.Serial))))
                    .Sum(location => location.Quantity);
                // A standing quantity of exactly 1 reads "is"; any other amount, zero included,
                // reads "are".
                answer += $" {StockLine.Quantity(standing, line.Uom)} {(standing == 1 ? "is" : "are")} there in the last read.";
            }

            ShowWriteResult(answer, true, failure.Code);
            return;
        }

        // A confirmed success passes false, so the next write builds a new movement from the form.
        movementAttempt.Answer(false);
        var recorded = await stock.GetMovementAsync(posted.Value.MovementId);
        // The movement is read back to word the result; if that read fails, the write still counts
        // as done and only "Recorded." is shown.
        ShowWriteResult(recorded.Ok ? Worded(recorded.Value, line) : "Recorded.", false);
        CloseForm();
        // Rereads the screen so the changed stock shows.
        Load();
    }

    /// <summary>Sets the level at which the store is short of the item, from today.</summary>
    private async Task SetReorderLevelAsync(IInventoryReader stock, StockLine line, Guid itemId)
    {
        // Without an entity, nothing is shown; a level that fails to parse or is below zero gets a
        // message, and zero is allowed.
        if (entity == null || !decimal.TryParse(QuantityInput.Text, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.CurrentCulture, out var level) || level < 0)
        {
            if (entity != null)
            {
                ShowWriteResult("Enter the level as a quantity, zero or more.", true);
            }

            return;
        }

        // The submit button stays disabled for the call; the caller's writeBusy guard is already
        // held.
        FormSubmit.IsEnabled = false;
        try
        {
            var created = await stock.SetReorderLevelAsync(entity.LegalEntityId, itemId, level);
            if (!created.Ok)
            {
                // The code inventory_value_invalid is worded as a second change on the same day;
                // any other failure goes through InventoryWords.
                ShowWriteResult(created.Failure.Code == "inventory_value_invalid"
                    ? "The level was already changed today; a level changes at most once a day."
                    : InventoryWords.Describe(created.Failure, line.Uom, "the store"), true, created.Failure.Code);
                return;
            }

            ShowWriteResult($"Reorder level for {line.Name} set to {StockLine.Quantity(level, line.Uom)} from today.", false);
            CloseForm();
            Load();
        }
        finally
        {
            FormSubmit.IsEnabled = true;
        }
    }

    /// <summary>Reverses the chosen movement on this item in whole.</summary>
    private async Task UndoAsync(Domain.Inventory.IInventoryReader stock, StockLine line)
    {
        // The movement to reverse comes from the selected search result, not from the item list.
        var chosen = (SearchResults.SelectedItem as IS)?.Row;
        // A reversal cannot itself be reversed here, and the movement must be among the selected
        // line's recent movements, so an undo stays on this item.
        if (chosen is not MovementLine movement || movement.Code == "reversal" || !line.Data.RecentMovements.Contains(movement))
        {
            ShowWriteResult("Choose the movement on this item that was mistaken.", true);
            return;
        }

        // The reversal copies the store and quantity of the original and carries its movement id,
        // with lot and serials left null; ItemId is non-null because the caller checked it, and
        // the reason is optional.
        var reversal = new NewMovement(Guid.CreateVersion7(), "reversal", movement.Store.Id, line.ItemId!.Value,
            movement.Quantity, movement.MovementId, null, null, null, null, null, null, null,
            "mistake", null, ReasonInput.Text.Trim().Length > 0 ? ReasonInput.Text.Trim() : null);

        // Posted directly rather than through movementAttempt, so each submit builds a new
        // reversal with a fresh id.
        var posted = await stock.PostMovementAsync(reversal);
        if (!posted.Ok)
        {
            ShowWriteResult(InventoryWords.Describe(posted.Failure, line.Uom, movement.Store.Code), true, posted.Failure.Code);
            return;
        }

        ShowWriteResult("Recorded.", false);
        CloseForm();
        Load();
    }
}
