using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Ledger > Sales. The sales forms, with the lines of an invoice read off the
/// screen and checked, and a preview of what the invoice is worth while it is
/// being entered.
/// </summary>
public partial class SalesView : UserControl
{
    /// <summary>
    /// Picking an item on a line fills in its stock, when the line moves
    /// stock, and prices the invoice.
    /// </summary>
    private async void OnLineItemChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is not ComboBox box)
        {
            return;
        }

        // An item on a line that may not choose one is left as it is, and no pricing follows.
        if (box.DataContext is not SalesLineDraft draft || !draft.CanChooseItem)
        {
            return;
        }

        if (draft.Item is null)
        {
            return;
        }

        // Only a line that moves stock gets its stock filled in before pricing.
        if (draft.Dispatches)
        {
            await FillStockAsync(draft, true, null);
        }

        await RefreshInvoicePreviewAsync();
    }

    /// <summary>
    /// Arriving at an item by keyboard, say by pressing Tab, does not go through
    /// SelectionChanged, because writing by keyboard moves the highlighted
    /// suggestion and does not choose anything. So we check on leaving: if the
    /// line is now typed, the invoice is priced, exactly as if it had been
    /// picked.
    /// </summary>
    private async void OnLineItemLeft(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not ComboBox box || box.DataContext is not SalesLineDraft { AllowsTyping: true } draft)
        {
            return;
        }

        // First give the box a moment to settle on what it holds.
        await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.Background);
        // Focus still inside the box means the dropdown or the text part still holds it, so the
        // user has not left yet. An untyped line is priced through OnLineItemChanged instead.
        if (box.IsKeyboardFocusWithin || !draft.IsTyped)
        {
            return;
        }

        await RefreshInvoicePreviewAsync();
    }

    private async void OnLineGstChanged(object sender, SelectionChangedEventArgs e) =>
        await RefreshInvoicePreviewAsync();

    private async void OnLineTextChanged(object sender, TextChangedEventArgs e) =>
        await RefreshInvoicePreviewAsync();

    private async void OnDateChanged(object sender, TextChangedEventArgs e) =>
        await RefreshInvoicePreviewAsync();

    /// <summary>
    /// One blank line, at the preset GST rate.
    /// </summary>
    private async void OnAddLineClicked(object sender, RoutedEventArgs e)
    {
        // A rate of 1800 basis points is 18%.
        lineDrafts.Add(NewLine(null, true, null, rateBp: 1800, form == SalesForm.Invoice));
        await RefreshInvoicePreviewAsync();
    }

    /// <summary>
    /// Leaves one line out of the invoice, or, if it is the last, empties that
    /// line rather than leaving the invoice with none.
    /// </summary>
    private async void OnRemoveLineClicked(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: SalesLineDraft draft })
        {
            lineDrafts.Remove(draft);
        }

        // The blank line is put back only while lines can be added on this form. Otherwise the
        // list is left empty.
        if (lineDrafts.Count == 0 && AddLineButton.Visibility == Visibility.Visible)
        {
            lineDrafts.Add(NewLine(null, true, null, rateBp: 1800, form == SalesForm.Invoice));
        }

        await RefreshInvoicePreviewAsync();
    }

    /// <summary>
    /// Reads the lines off the screen, and says which ones to correct when some
    /// will not do. A line against an order may leave its rate to the order
    /// line it names.
    /// </summary>
    private bool TryCollectLines(bool againstOrder, bool quiet, out List<InvoiceLineInput> lines, out string? problem)
    {
        lines = [];
        problem = null;
        var containsReturn = false;
        if (lineDrafts.Count == 0)
        {
            problem = "Add at least one line.";
            return false;
        }

        foreach (var draft in lineDrafts)
        {
            // A wholly blank line is skipped without complaint, so a spare empty row never blocks
            // the invoice.
            if (draft.Item is null && !draft.IsTyped
                && draft.Quantity.Trim().Length == 0 && draft.Rate.Trim().Length == 0)
            {
                continue;
            }

            if (draft.IsTyped)
            {
                if (!TryTypedLine(draft, out var typed, out problem))
                {
                    return false;
                }

                lines.Add(typed);
                continue;
            }

            var item = draft.Item;
            if (item is null)
            {
                if (quiet)
                {
                    continue;
                }

                problem = "Choose the item on every line.";
                return false;
            }

            if (draft.IsComingBack)
            {
                // A coming-back line is taken to hold a readable quantity, and it is a minus one.
                // For -3, back is 3, and the sources in BackFrom must have at least 3 available
                // between them.
                var asked = LineNumbers.Read(draft.Quantity)!.Value;
                var back = -asked;
                // While quiet, an over-return is not refused, so the preview can still be priced
                // as the user types.
                if (!quiet && draft.BackFrom.Sum(from => from.Quantity) < back)
                {
                    problem = draft.Hint.Length > 0 ? draft.Hint : $"{item.Name} was not invoiced to this customer, so it cannot come back on this invoice.";
                    return false;
                }

                // Returned lines are not added to lines. An invoice made only of returns ends with
                // no lines, and the message further down then explains this.
                containsReturn = true;
            }
            else
            {
                // Serials count only on a line that dispatches a serial-tracked item. Anywhere
                // else they are ignored.
                var serials = draft.Dispatches && item.TrackingMode == "serial"
                    ? SplitLines(draft.Serials)
                    : null;
                decimal quantity;
                // With four serials and a blank quantity, the quantity is 4. A quantity that is
                // typed is used as it stands.
                if (serials is { Count: > 0 } && draft.Quantity.Trim().Length == 0)
                {
                    quantity = serials.Count;
                }
                else if (!decimal.TryParse(draft.Quantity, NumberStyles.Number, CultureInfo.CurrentCulture, out quantity) || quantity <= 0)
                {
                    problem = $"Enter the quantity of {item.Name}, in {item.Unit}.";
                    return false;
                }

                // A blank rate is allowed only on a line that names its order
                // line, which carries the rate.
                decimal? paise = null;
                if (draft.Rate.Trim().Length > 0)
                {
                    if (!TryRupees(draft.Rate, out var value) || value < 0)
                    {
                        problem = $"Enter the rate of {item.Name} in rupees per {item.Unit}, before GST.";
                        return false;
                    }

                    paise = value;
                }
                else if (!againstOrder || draft.OrderLineNo is null)
                {
                    problem = $"Enter the rate of {item.Name} in rupees per {item.Unit}, before GST.";
                    return false;
                }

                if (draft.Gst is not { } choice)
                {
                    problem = $"Choose the GST rate for {item.Name}.";
                    return false;
                }

                // A line that moves stock has to say why it carries no GST.
                if (draft.Dispatches && choice.RateBp == 0 && draft.ZeroReason is null)
                {
                    problem = $"Say why {item.Name} carries no GST.";
                    return false;
                }
                var lot = draft.Dispatches && item.TrackingMode is "lot" or "serial" && draft.Lot.Trim().Length > 0
                    ? draft.Lot.Trim()
                    : null;
                // The zero-GST reason is sent only at a 0% rate. A reason left over from an
                // earlier choice of 0% is dropped once another rate is picked.
                lines.Add(new InvoiceLineInput(draft.OrderLineNo, item.Id, quantity, null, paise, choice.RateBp, choice.RateBp == 0 ? draft.ZeroReason?.Key : null, lot, serials is { Count: > 0 } ? serials : null, null, null));
            }
        }

        if (lines.Count == 0)
        {
            problem = containsReturn
                ? "This invoice sells nothing. To take goods back on their own, open the invoice they left on and choose Take back."
                : "Add at least one line.";
            return false;
        }

        // At each GST rate, the minus lines must not take off more than the
        // goods at that rate come to.
        foreach (var band in lines.Where(line => line.TaxRateBp != null).GroupBy(line => line.TaxRateBp))
        {
            // Goods of 1,000 at 18% with a typed line of -1,200 at 18% come to -200, which is
            // refused. The same discount is not set against goods at 5%.
            if (band.Sum(line => line.LineAmountPaise) < 0)
            {
                problem =
                    $"The minus lines at {band.Key.GetValueOrDefault() / 100m:0.##}% GST take off more than the goods at {band.Key.GetValueOrDefault() / 100m:0.##}% come to. A discount comes off goods at its own GST rate.";
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reads one typed line: a name with no item behind it, such as a charge,
    /// or, with a minus quantity, money taken off.
    /// </summary>
    private static bool TryTypedLine(SalesLineDraft draft, [NotNullWhen(true)] out InvoiceLineInput? line, out string? problem)
    {
        line = null;
        problem = null;
        var name = draft.TypedName.Trim();
        if (name.Length > 200)
        {
            problem = "Keep what a typed line says to 200 characters.";
            return false;
        }

        // Zero is refused for a typed line, but a minus quantity is allowed here.
        if (!decimal.TryParse(draft.Quantity, NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity) || quantity == 0)
        {
            problem = $"Enter how many of \"{name}\". A minus number takes money off.";
            return false;
        }

        if (draft.Rate.Trim().Length == 0 || !TryRupees(draft.Rate, out var paise))
        {
            problem = $"Enter the rate of \"{name}\" in rupees, before GST.";
            return false;
        }

        if (draft.Gst is not { } choice)
        {
            problem = $"Choose the GST rate for \"{name}\".";
            return false;
        }

        // Unlike item lines, a typed line always needs a reason for 0% GST, whether or not it
        // moves stock.
        if (choice.RateBp == 0 && draft.ZeroReason is null)
        {
            problem = $"Say why \"{name}\" carries no GST.";
            return false;
        }

        var hsn = draft.Hsn.Trim();
        hsn = hsn.Length > 0 ? hsn : null;
        // The && binds before the ||. An HSN that is present must be 4, 6 or 8 characters and all
        // ASCII digits. A blank HSN becomes null and passes, because the ?. gives null, which is
        // not false.
        if (hsn is not null && hsn.Length is not (4 or 6 or 8) || hsn?.All(char.IsAsciiDigit) is false)
        {
            problem = $"The HSN or SAC of \"{name}\" is 4, 6 or 8 digits; leave it blank if you do not know it.";
            return false;
        }

        // The sign moves from the quantity onto the rate. A quantity of -2 at 150 is sent as
        // quantity 2 at -150, so the quantity is always positive.
        line = new(null, null, Math.Abs(quantity), null, Math.Sign(quantity) * paise, choice.RateBp,
            choice.RateBp == 0 ? draft.ZeroReason?.Key : null, null, null, name, hsn);
        return true;
    }

    /// <summary>
    /// What the lines on the screen amount to, as a new invoice.
    /// <paramref name="quiet"/> is for every keystroke: a line that is not
    /// finished yet asks for nothing and prices nothing.
    /// </summary>
    private NewSalesInvoice? InvoiceAsTyped(bool quiet, out string? problem)
    {
        problem = null;
        if (CustomerInput.SelectedItem is not CustomerChoice customer)
        {
            problem = "Choose the customer.";
            return null;
        }

        if (StoreInput.SelectedItem is not StoreChoice store)
        {
            problem = "Choose the store the goods leave from.";
            return null;
        }

        DateOnly? date = null;
        if (Date1Input.Text.Trim().Length > 0)
        {
            if (!TryDate(Date1Input.Text, out var parsed))
            {
                problem = "Enter the invoice date as day, month and year, or leave it blank for today.";
                return null;
            }

            date = parsed;
        }

        var order = (OrderInput.SelectedItem as SalesOrderChoice)?.Order;
        // A blank rate is accepted only when an order is picked.
        if (!TryCollectLines(order is not null, quiet, out var lines, out problem))
        {
            return null;
        }

        // Each call makes a new version-7 id, so every preview is sent as a fresh invoice.
        return new(
            Guid.CreateVersion7(),
            entity!.LegalEntityId,
            customer.Id,
            order?.OrderId,
            store.Id,
            date,
            NotesInput.Text,
            lines);
    }

    /// <summary>
    /// The panel at the foot of the sales invoice: what the invoice is worth, as
    /// the server works it out. A brief wait while characters arrive, and an
    /// unfinished invoice, leave the panel showing what is still missing.
    /// </summary>
    private async Task RefreshInvoicePreviewAsync()
    {
        if (form != SalesForm.Invoice || reader is not { } sales || entity is null)
        {
            return;
        }

        // Each refresh takes the next generation number. After every await below, a refresh that a
        // newer one has overtaken stops, so a slow answer never overwrites a fresher one.
        var generation = ++previewGeneration;
        // The old preview is dropped at once, so nothing reads figures for lines that have since
        // changed.
        preview = null;
        // This runs before the lines are read, because the return check in TryCollectLines reads
        // draft.BackFrom.
        await FillReturnAsync();
        // The form may have been switched away from Invoice during the await. Then the preview is
        // left alone.
        if (generation != previewGeneration || form != SalesForm.Invoice)
        {
            return;
        }

        // Quiet reading means an unfinished line prices nothing and raises no complaint.
        var invoice = InvoiceAsTyped(quiet: true, out var problem);
        if (invoice is null)
        {
            // Nothing is wrong; the invoice just is not finished yet.
            RenderInvoicePreview(problem, refused: null);
            return;
        }

        // A burst of keystrokes asks once.
        await Task.Delay(250);
        if (generation != previewGeneration)
        {
            return;
        }

        var previewed = await WithNumberingAsync(() => sales.PreviewInvoiceAsync(invoice), invoice.InvoiceDate);
        // The server call can take a while, so both the generation and the form are checked again
        // before anything is shown.
        if (generation != previewGeneration || form != SalesForm.Invoice)
        {
            return;
        }

        // A failed preview leaves no figures behind, only the failure.
        preview = previewed.Ok ? previewed.Value : null;
        RenderInvoicePreview(null, previewed.Ok ? null : previewed.Failure);
        RenderPayments();
    }
}
