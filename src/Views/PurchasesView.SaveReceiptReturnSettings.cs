/*
 * Handles saving the purchases view's goods-receipt, purchase-return and settings forms, and adds
 * a bar-width converter and the list of forms. Each save first takes a form-read token, then
 * checks the inputs in order and stops at the first problem with a message. It then builds a
 * command and awaits the purchase reader. After the await it drops the outcome if the token is no
 * longer current, shows a refusal on failure, and otherwise updates the receipt cache or the
 * stored settings and reports what was recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class PurchasesView : UserControl
{
    /// <summary>
    /// Records a goods receipt for the given legal entity from the receive form; supplier, store,
    /// challan number and both dates are required, while freight, order, vehicle, e-way bill and
    /// transporter are optional.
    /// </summary>
    private async Task SaveReceiptAsync(LegalEntity scope, IPurchaseReader purchases)
    {
        // A null token ends the save with no message; the same token is checked with IsCurrent
        // after the await so a late reply cannot act on a form that has since changed.
        var read = CaptureFormRead();
        if (read is null)
        {
            return;
        }

        if (SupplierInput.SelectedItem is not SupplierChoice supplier)
        {
            ShowWriteResult("Choose the supplier the goods came from.", true, null);
            return;
        }

        if (StoreInput.SelectedItem is not StoreChoice store)
        {
            ShowWriteResult("Choose the store the goods went into.", true, null);
            return;
        }

        var challan = Text1Input.Text.Trim();
        if (challan.Length == 0)
        {
            ShowWriteResult("Enter the challan number from the delivery paper.", true, null);
            return;
        }

        if (!TryDate(Date1Input.Text, out var challanDate))
        {
            ShowWriteResult("Enter the challan's date as day, month and year.", true, null);
            return;
        }

        if (!TryDate(Date2Input.Text, out var arrivedOn))
        {
            ShowWriteResult("Enter the day the goods arrived as day, month and year.", true, null);
            return;
        }

        // Freight stays null when the box is blank; otherwise TryRupees must give minor units of
        // zero or more, so "0" is accepted but a negative or unreadable amount is refused.
        long? freight = null;
        if (AmountInput.Text.Trim().Length > 0)
        {
            if (!TryRupees(AmountInput.Text, out var freightMinor) || freightMinor < 0)
            {
                ShowWriteResult("Enter the freight and other charges in rupees, or leave them blank.", true, null);
                return;
            }
            freight = freightMinor;
        }

        // Whether an order is chosen is passed to TryCollectLines, and the lines it yields are
        // read below by tuple position (Item1 to Item6).
        var order = (OrderInput.SelectedItem as OrderChoice)?.Order;
        if (!TryCollectLines(order is not null, out var lines, out var problem))
        {
            ShowWriteResult(problem, true, null);
            return;
        }

        // Spaces and dashes are stripped and letters upper-cased before checking, so "mh 12-ab
        // 1234" becomes "MH12AB1234", ten characters of A–Z and 0–9, and passes; a blank box is
        // allowed and later sent as null.
        var vehicle = string.Concat(VehicleInput.Text.Where(character => !char.IsWhiteSpace(character) && character != '-'))
            .ToUpperInvariant();
        if (vehicle.Length > 0
            && (vehicle.Length is < 4 or > 12
                || !vehicle.All(character => character is >= 'A' and <= 'Z' or >= '0' and <= '9')))
        {
            ShowWriteResult("Enter the vehicle number as on its number plate, such as MH 12 AB 1234, or leave it blank.", true, null);
            return;
        }

        // Spaces and dashes are stripped here too, so "1234 5678 9012" becomes twelve ASCII digits
        // and passes, while eleven or thirteen digits are refused.
        var eway = string.Concat(EwayInput.Text.Where(character => !char.IsWhiteSpace(character) && character != '-'));
        if (eway.Length > 0 && (eway.Length != 12 || !eway.All(char.IsAsciiDigit)))
        {
            ShowWriteResult("An e-way bill number has 12 digits. Check it against the paper, or leave it blank.", true, null);
            return;
        }

        var transporter = TransporterInput.Text.Trim();
        // Blank transporter, vehicle and e-way values go as null rather than empty strings; a
        // line's serial alias is sent only when its order line generates serials.
        var receipt = new NewGoodsReceipt(
            receiptCommandId,
            scope.LegalEntityId,
            supplier.Id,
            order?.OrderId,
            store.Id,
            challan,
            challanDate,
            arrivedOn,
            freight,
            NotesInput.Text,
            [.. lines.Select(line => new ReceiptLineInput(
                line.Item1.OrderLineNo,
                line.Item2.Id,
                line.Item3,
                null,
                line.Item4,
                line.Item5,
                line.Item6,
                line.Item1.GenerateSerials ? line.Item1.SerialModel?.AliasId : null))],
            transporter.Length > 0 ? transporter : null,
            vehicle.Length > 0 ? vehicle : null,
            eway.Length > 0 ? eway : null);

        var result = await purchases.ReceiveGoodsAsync(receipt);
        // The reply is ignored if the form was reloaded or changed while the call was running.
        if (!IsCurrent(read))
        {
            return;
        }

        if (!result.Ok)
        {
            Refused(result.Failure);
            return;
        }

        // Drops any cached copy under the new receipt's id, so a later read fetches it fresh.
        receiptCache.Remove(result.Value.Id);
        // One line is described by its quantity, unit and item name; two or more by a count only,
        // as in "3 lines".
        var what = lines.Count == 1
            ? string.Create(CultureInfo.CurrentCulture, $"{PurchaseWords.Quantity(lines[0].Item3, lines[0].Item2.Unit)} of {lines[0].Item2.Name}")
            : string.Create(CultureInfo.CurrentCulture, $"{lines.Count} lines");
        var against = order is not null
            ? string.Create(CultureInfo.CurrentCulture, $" against {order.Number}")
            : string.Empty;
        Recorded(
            string.Create(CultureInfo.CurrentCulture,
                $"Received {what} from {supplier.Name} into {store.Code}{against}, challan {challan}, as {result.Value.Number}. The stock is put away."),
            "receipt",
            result.Value.Id);
    }

    /// <summary>
    /// Records a return of goods against the receipt held in formTarget; if no receipt id is held,
    /// nothing is saved and no message is shown.
    /// </summary>
    private async Task SaveReturnAsync(IPurchaseReader purchases)
    {
        var read = CaptureFormRead();
        if (read is null)
        {
            return;
        }

        if (formTarget is not Guid receiptId)
        {
            return;
        }

        var reason = ReasonInput.Text.Trim();
        if (reason.Length == 0)
        {
            ShowWriteResult("Say why the goods are going back, in a few words.", true, null);
            return;
        }

        if (!TryDate(Date1Input.Text, out var returnedOn))
        {
            ShowWriteResult("Enter the day they went back as day, month and year.", true, null);
            return;
        }

        var inputs = new List<ReturnLineInput>();
        var sent = new List<(ReturnLineDraft Draft, decimal Quantity)>();
        // Blank quantity boxes skip their line; any other entry must parse in the current culture,
        // be above zero and not exceed the line's Remaining, so with 5 left an entry of 6 is
        // refused with "Only 5 … is left".
        foreach (var draft in returnLines)
        {
            if (draft.Quantity.Trim().Length == 0)
            {
                continue;
            }

            if (!decimal.TryParse(draft.Quantity, NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity) || quantity <= 0m)
            {
                ShowWriteResult(
                    string.Create(CultureInfo.CurrentCulture,
                        $"Enter how much of {draft.Line.ItemName ?? draft.Line.ItemCode} is going back, or leave it blank."),
                    true,
                    null);
                return;
            }

            if (quantity > draft.Remaining)
            {
                ShowWriteResult(
                    string.Create(CultureInfo.CurrentCulture,
                        $"Only {PurchaseWords.Quantity(draft.Remaining, draft.Line.UqcCode)} of {draft.Line.ItemName ?? draft.Line.ItemCode} is left to send back."),
                    true,
                    null);
                return;
            }

            // Serials are read only when the serials box is shown, and an empty list is sent as
            // null.
            var serials = draft.SerialsVisibility == Visibility.Visible ? Lines(draft.Serials) : null;
            inputs.Add(new ReturnLineInput(
                draft.Line.LineNo,
                quantity,
                draft.Status?.Key,
                serials is { Count: > 0 } ? serials : null));
            // Each accepted quantity is kept with its draft so the value and summary below use
            // exactly what was sent.
            sent.Add((draft, quantity));
        }

        // Every line left blank means there is nothing to return.
        if (inputs.Count == 0)
        {
            ShowWriteResult("Enter a quantity against at least one line.", true, null);
            return;
        }

        // A fresh version-7 Guid is created on each call as the return's id.
        var result = await purchases.ReturnGoodsAsync(
            new NewPurchaseReturn(Guid.CreateVersion7(), receiptId, returnedOn, reason, inputs));
        if (!IsCurrent(read))
        {
            return;
        }

        if (!result.Ok)
        {
            Refused(result.Failure);
            return;
        }

        // Drops the cached copy of the receipt the return was made against.
        receiptCache.Remove(receiptId);
        // The summary from the loaded book supplies the supplier's name; if the book or the
        // receipt is missing, "the supplier" is used.
        var receipt = book?.Receipts.FirstOrDefault(summary => summary.ReceiptId == receiptId);
        // Each line's quantity times rate is rounded to whole minor units before summing; with
        // decimal.Round's default to-even rule, 2.5 × 1999 = 4997.5 becomes 4998.
        var valueMinor = sent.Sum(line => (long)decimal.Round(line.Quantity * line.Draft.Line.RateMinor));
        var what = sent.Count == 1
            ? string.Create(CultureInfo.CurrentCulture,
                $"{PurchaseWords.Quantity(sent[0].Quantity, sent[0].Draft.Line.UqcCode)} of {sent[0].Draft.Line.ItemName ?? sent[0].Draft.Line.ItemCode}")
            : string.Create(CultureInfo.CurrentCulture, $"{sent.Count} lines");
        // The amount appears only when the reply carries a note draft id.
        var note = result.Value.NoteDraftId.HasValue
            ? string.Create(CultureInfo.CurrentCulture, $"A debit note for {PurchaseWords.Rupees(valueMinor)} awaits approval in the Ledger.")
            : "No debit note was raised.";
        Recorded(
            string.Create(CultureInfo.CurrentCulture,
                $"Sent back {what} to {receipt?.SupplierName ?? "the supplier"} as {result.Value.Number}. {note}"),
            "return",
            result.Value.ReturnId);
    }

    /// <summary>
    /// Saves the ledger accounts and due days that purchases post with; the five posting accounts
    /// are required and the payment account may be left unchosen.
    /// </summary>
    private async Task SaveSettingsAsync(IPurchaseReader purchases, LegalEntity scope)
    {
        var read = CaptureFormRead();
        if (read is null)
        {
            return;
        }

        var purchasesAccount = PurchasesAccountInput.SelectedItem as AccountChoice;
        var cgstAccount = CgstAccountInput.SelectedItem as AccountChoice;
        var sgstAccount = SgstAccountInput.SelectedItem as AccountChoice;
        var igstAccount = IgstAccountInput.SelectedItem as AccountChoice;
        var payablesAccount = PayablesAccountInput.SelectedItem as AccountChoice;
        var paymentAccount = PaymentAccountInput.SelectedItem as AccountChoice;
        if (purchasesAccount is null || cgstAccount is null || sgstAccount is null || igstAccount is null || payablesAccount is null)
        {
            ShowWriteResult("Choose all five accounts: purchases, the three input taxes and payables.", true, null);
            return;
        }

        // Due days must be a whole number from 0 to 365 inclusive, read in the current culture.
        if (!int.TryParse(DueDaysInput.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var dueDays) || dueDays < 0 || dueDays > 365)
        {
            ShowWriteResult("Enter the days a bill has to be paid, from 0 to 365.", true, null);
            return;
        }

        var result = await purchases.SetSettingsAsync(new PurchasePostingAccounts(
            scope.LegalEntityId,
            purchasesAccount.Id,
            cgstAccount.Id,
            sgstAccount.Id,
            igstAccount.Id,
            payablesAccount.Id,
            paymentAccount?.Id,
            dueDays));
        if (!IsCurrent(read))
        {
            return;
        }

        if (!result.Ok)
        {
            Refused(result.Failure);
            return;
        }

        // The returned settings replace the stored ones before the form is closed and the view is
        // redrawn.
        settings = result.Value;
        ShowWriteResult(
            string.Create(CultureInfo.CurrentCulture,
                $"Purchases post to {purchasesAccount.Code} {purchasesAccount.Name} and what is owed to {payablesAccount.Code} {payablesAccount.Name}; bills fall due {dueDays} days after their date."),
            false,
            null);
        CloseForm();
        RenderState();
    }

    /// <summary>
    /// The form that is open right now.
    /// </summary>
    private enum PurchaseForm
    {
        None,
        NewOrder,
        Receive,
        Bill,
        Pay,
        Return,
        UndoReceipt,
        UndoBill,
        CloseOrder,
        CancelOrder,
        Settings
    }
}

/// <summary>
/// Turns a figure into a bar width: its share of the range from Minimum to Maximum, times the track.
/// </summary>
internal sealed class RangeWidthConverter : IValueConverter
{
    public double Minimum { get; set; }
    public double Maximum { get; set; } = 1.0;

    /// <summary>
    /// So wide is the whole track: a figure at Maximum fills it.
    /// </summary>
    public double Track { get; set; } = 52.0;

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Accepts int, decimal or double; any other value, null included, counts as Minimum and so
        // gives a width of zero.
        var amount = value switch
        {
            int whole => whole,
            decimal money => (double)money,
            double figure => figure,
            _ => Minimum,
        };
        // An empty or inverted range gives zero. Otherwise the share is clamped to 0–1 before
        // scaling: with Minimum 0, Maximum 1 and Track 52, a value of 0.25 gives 13, and a value
        // of 2 gives the full 52.
        return Maximum <= Minimum
            ? 0.0
            : Math.Clamp((amount - Minimum) / (Maximum - Minimum), 0.0, 1.0) * Track;
    }

    /// <summary>
    /// Widths cannot be turned back into figures, so this converter only works in one-way bindings.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("The register is read-only.");
}
