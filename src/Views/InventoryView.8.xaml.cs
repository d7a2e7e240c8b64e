/*
 * Reverses one past stock movement of a line. SaveUndoAsync takes the movement Undoable finds for
 * the line and a typed reason, and sends both to the reader's ReverseMovementAsync. On success it
 * reports what was undone, closes the form and reloads; on failure it shows the described failure
 * with its code and leaves the form open.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Presentation;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class InventoryView : UserControl
{
    // Which stock form is open. None means that only the grid is shown.
    private enum StockForm
    {
        None,
        Receive,
        Issue,
        Transfer,
        Release,
        Count,
        Scrap,
        Undo,
        ReorderLevel
    }

    private async Task SaveUndoAsync(StockLine line, IInventoryReader stock)
    {
        var movement = Undoable(line);

        var reason = ReasonInput.Text.Trim();

        // Matches only a non-null movement with a non-null MovementId, binding it to id, and runs
        // before the reason check, so a line with nothing to undo is reported first.
        if (movement is not { MovementId: { } id })
        {
            ShowWriteResult("Nothing of this item can be undone.", true);

            return;
        }

        if (reason.Length == 0)
        {
            ShowWriteResult("Say why, in a few words.", true);

            return;
        }

        // Stays disabled while the reversal is awaited; the finally re-enables it even if the call
        // throws.
        FormSubmit.IsEnabled = false;

        try
        {
            var undone = await stock.ReverseMovementAsync(id, reason);

            // A movement that can no longer be undone comes back as a
            // failure that says so.
            if (!undone.Ok)
            {
                ShowWriteResult(InventoryWords.Describe(undone.Failure!, line.Uom, "the store"), true, undone.Failure!.Code);

                return;
            }

            ShowWriteResult(
                $"Undone the {movement.Kind.ToLower(CultureInfo.CurrentCulture)} of {movement.QuantityLabel} {line.Uom} " +
                $"on {movement.Date:dd MMM}. The stock of {line.Name} is as it was before it.",
                false);

            CloseForm();

            Load();
        }
        finally
        {
            FormSubmit.IsEnabled = true;
        }
    }
}
