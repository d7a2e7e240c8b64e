/*
 * Builds the text notes for the invoice preview and prepares the receive-payment, sales-return and
 * order-change forms that share one form panel. For an invoice, a refusal, a waiting message or
 * the current preview becomes two notes: what the invoice comes to, and where the customer stands
 * against their credit limit. For a receipt, the customer is chosen first, then that customer's
 * open invoices become tick boxes, ordered by due date. RenderAllocation reruns on every tick or
 * amount change and spreads the amount over the ticked invoices through Allocate. The return form
 * loads invoice detail through a cache keyed by invoice id, and drops the result if the form or
 * the reference generation moved on during the await.
 */
using System;
using System.Linq;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
{
    /// <summary>
    /// Does nothing outside the invoice form. A refusal outranks any preview, and the waiting text
    /// is shown only while no preview exists.
    /// </summary>
    private void RenderInvoicePreview(
        string? waiting,
        global::Dalvodor.Windows.ClientGate.Domain.CellFailure? refused)
    {
        if (form != SalesForm.Invoice)
        {
            return;
        }

        PreviewNote.Visibility = System.Windows.Visibility.Visible;

        if (refused is not null)
        {
            PreviewNote.Text = global::Dalvodor.Windows.ClientGate.Domain.Sales.SalesWords.Describe(refused);
            PositionNote.Visibility = System.Windows.Visibility.Collapsed;
            // The hint to open the posting settings appears only for these two refusal codes, and
            // only when canSell is true; other refusals show just the described failure.
            if (refused.Code is "sales_settings_unset" or "sales_e_invoicing_required" &&
                canSell)
            {
                PositionNote.Visibility = System.Windows.Visibility.Visible;
                PositionNote.Text =
                    "Open \"Where sales post\" above to set it, then come back to this invoice.";
            }

            return;
        }

        if (preview is not { } p)
        {
            PreviewNote.Text = waiting ?? "Choose the items and quantities to see what the invoice comes to.";
            PositionNote.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        // An "intra" split shows CGST plus SGST. Any other split shows IGST when it is positive,
        // and "no GST" when IGST is zero.
        var gst = p.TaxSplit == "intra"
            ? $"CGST {SalesWords.Rupees(p.CgstMinor)} + SGST {SalesWords.Rupees(p.SgstMinor)}"
            : p.IgstMinor > 0
                ? $"IGST {SalesWords.Rupees(p.IgstMinor)}"
                : "no GST";
        var place = p.TaxSplit == "intra"
            ? $"within {SalesWords.StateName(p.PlaceOfSupply)}"
            : $"to {SalesWords.StateName(p.PlaceOfSupply)}, another state";
        var body = $"Comes to {SalesWords.Rupees(p.TotalMinor)}: goods {SalesWords.Rupees(p.TaxableMinor)} + {gst}, {place}";
        if (p.RoundOffMinor != 0)
        {
            // The format's two sections give a leading plus or minus sign, e.g. -30 becomes
            // "−0.30" and 45 becomes "+0.45".
            body += $", rounded by {p.RoundOffMinor / 100m:+0.00;−0.00}";
        }

        body += $". Numbered {p.SeriesPrefix}… under {p.SellerGstin}; due {p.DueOn:dd MMM yyyy}.";
        // When goods are coming back, the amount left to pay is floored at zero. For example, a
        // total of 10000 with 12000 coming back shows ₹0 left.
        var back = BackValueMinor();
        if (back > 0)
        {
            body +=
                $" Goods coming back are worth {SalesWords.Rupees(back)} with GST, as credit notes for approval: {SalesWords.Rupees(Math.Max(0L, p.TotalMinor - back))} left to pay.";
        }

        PreviewNote.Text = body;
        // The overdue part is appended only when OverdueMinor is positive, and nothing owed is
        // reported for zero or a negative outstanding balance.
        var owes = p.OutstandingMinor <= 0
            ? "The customer owes nothing now"
            : $"The customer owes {SalesWords.Rupees(p.OutstandingMinor)}{(p.OverdueMinor > 0 ? ", " + SalesWords.Rupees(p.OverdueMinor) + " of it overdue" : string.Empty)}";
        var onAccount = p.OnAccountMinor <= 0
            ? string.Empty
            : $" and has {SalesWords.Rupees(p.OnAccountMinor)} on account";
        // With no cap set, the limit sentence says so. Any positive OverLimitMinor warns that the
        // invoice will be refused, and the same test picks the "Crit" brush below instead of
        // "Muted".
        var limit = p.CreditLimitMinor is not { } cap
            ? ". No credit limit is set for them."
            : p.OverLimitMinor > 0
                ? $". With this invoice it comes to {SalesWords.Rupees(p.ExposureAfterMinor)}, {SalesWords.Rupees(p.OverLimitMinor)} over their limit of {SalesWords.Rupees(cap)}: it will be refused. Collect a payment first, or raise the limit in Master data."
                : $". With this invoice it comes to {SalesWords.Rupees(p.ExposureAfterMinor)}, within their limit of {SalesWords.Rupees(cap)}.";
        PositionNote.Visibility = System.Windows.Visibility.Visible;
        PositionNote.Text = owes + onAccount + limit;
        PositionNote.SetResourceReference(
            System.Windows.Controls.TextBlock.ForegroundProperty,
            p.OverLimitMinor > 0 ? "Crit" : "Muted");
    }

    private void PrepareReceive()
    {
        FormNote.Text = string.Empty;
        Show(CustomerRow, ChecksRow, AmountRow, ModeRow, AccountRow, DatesRow, Text1Row, NotesRow);
        // Null when no target is set, when book is null, or when the target is not in its invoice
        // list.
        var invoice = formTarget is { } invoiceId
            ? book?.Invoices.FirstOrDefault(summary => summary.InvoiceId == invoiceId)
            : null;
        CustomerInput.ItemsSource = customers;
        // The invoice's own customer wins. Otherwise the customer of the selected row is used,
        // then the first customer.
        CustomerInput.SelectedItem = invoice is not null
                ? customers.Find(customer => customer.Id == invoice.CustomerId)
                : (SelectedRowCustomer() ?? customers.FirstOrDefault());
        ChecksLabel.Text = "Invoices this pays";
        ModeInput.ItemsSource = ModeChoices;
        ModeInput.SelectedItem = ModeChoices[0];
        AccountInput.ItemsSource = accounts;
        // Falls back from the receipt account in settings, to the first account whose name
        // contains "bank" in any case, to the first account.
        var account = accounts.Find(account => account.Id == settings?.ReceiptAccountId) ??
            accounts.Find(account => account.Name.Contains("bank", StringComparison.OrdinalIgnoreCase)) ??
            accounts.FirstOrDefault();
        AccountInput.SelectedItem = account;
        AmountLabel.Text = "Amount received (₹)";
        Date1Label.Text = "Received on";
        Date1Input.Text = Day(asAt);
        Date2Row.Visibility = System.Windows.Visibility.Collapsed;
        Text1Label.Text = "Reference (UTR, cheque no.)";
        // Must run after the customer is selected, because the checks are read from CustomerInput.
        // A target invoice ticks only itself, while null ticks every open invoice.
        RebuildInvoiceChecks(invoice?.InvoiceId);
        // Fills the amount with the total owed on the ticked invoices.
        RenderAllocation(defaultAmount: true);
        FormSubmit.Content = "Record payment";
        AmountInput.Focus();
    }

    private void RebuildInvoiceChecks(Guid? checkedId)
    {
        var customerId = (CustomerInput.SelectedItem as CustomerChoice)?.Id;
        // With no customer selected, the list is empty. Only invoices with a positive outstanding
        // balance are kept, with the earliest due first, so Allocate pays the oldest dues first.
        checks = (book?.Invoices ?? [])
            .Where(invoice => customerId is { } id && invoice.CustomerId == id && invoice.OutstandingMinor > 0)
            .OrderBy(invoice => invoice.DueOn)
            .Select(invoice => new DocumentCheck(
                invoice.InvoiceId,
                $"{invoice.Number}  ·  {SalesWords.Rupees(invoice.OutstandingMinor)} owed  ·  due {invoice.DueOn:dd MMM}",
                invoice.OutstandingMinor,
                checkedId is not { } id || invoice.InvoiceId == id))
            .ToList();
        ChecksHost.ItemsSource = checks;
        ChecksNote.Text = checks.Count == 0
            ? "Nothing is owed by this customer. A payment now stays on account."
            : string.Empty;
    }

    /// <summary>
    /// A tick change resets the amount to the new ticked total.
    /// </summary>
    private void OnCheckChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (form == SalesForm.Receive)
        {
            RenderAllocation(defaultAmount: true);
        }
    }

    /// <summary>
    /// Typing never overwrites the amount; it only refreshes the hint.
    /// </summary>
    private void OnAmountChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (form == SalesForm.Receive)
        {
            RenderAllocation(defaultAmount: false);
        }
    }

    /// <summary>
    /// Greedy in list order, so earliest due first. An amount of 15000 over ticked checks of 10000
    /// and 8000 gives 10000 and 5000. A zero or negative amount gives an empty list, and unticked
    /// invoices get nothing.
    /// </summary>
    private System.Collections.Generic.List<global::Dalvodor.Windows.ClientGate.Domain.Sales.ReceiptAllocation>
        Allocate(long amount)
    {
        var rows = new System.Collections.Generic.List<global::Dalvodor.Windows.ClientGate.Domain.Sales.ReceiptAllocation>();
        var remaining = amount;
        foreach (var check in checks.Where(check => check.Checked))
        {
            if (remaining <= 0)
            {
                break;
            }

            var take = Math.Min(check.AmountMinor, remaining);
            rows.Add(new global::Dalvodor.Windows.ClientGate.Domain.Sales.ReceiptAllocation(check.Id, take));
            remaining -= take;
        }

        return rows;
    }

    private void RenderAllocation(bool defaultAmount)
    {
        if (form != SalesForm.Receive)
        {
            return;
        }

        var owed = checks.Where(check => check.Checked).Sum(check => check.AmountMinor);
        if (defaultAmount)
        {
            // Minor units are shown with up to two decimals: 12345 becomes "123.45" and 10000
            // becomes "100".
            AmountInput.Text = owed <= 0
                ? string.Empty
                : (owed / 100m).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }

        // When the text does not parse or is not positive, the hint only states what is owed on
        // the ticked invoices.
        if (!TryRupees(AmountInput.Text, out var amount) || amount <= 0)
        {
            AmountHint.Text = owed <= 0
                ? string.Empty
                : $"{SalesWords.Rupees(owed)} is owed on the ticked invoices.";
            return;
        }

        var allocations = Allocate(amount);
        var set = allocations.Sum(allocation => allocation.AmountMinor);
        var against = allocations.Count switch
        {
            <= 0 => "nothing set against an invoice",
            1 => $"set against {InvoiceNumber(allocations[0].InvoiceId)}",
            _ => $"set against {allocations.Count} invoices"
        };
        // Any excess over the allocated sum stays on account. For example, an amount of 15000 with
        // 12000 set against invoices leaves 3000 on account.
        AmountHint.Text = amount <= set
            ? $"{SalesWords.Rupees(set)} {against}."
            : $"{SalesWords.Rupees(set)} {against}; {SalesWords.Rupees(amount - set)} stays on account with the customer.";
    }

    /// <summary>
    /// Falls back to a generic phrase when the invoice is not in the book.
    /// </summary>
    private string InvoiceNumber(Guid invoiceId) =>
        (book?.Invoices ?? []).FirstOrDefault(invoice => invoice.InvoiceId == invoiceId)?.Number
        ?? "the invoice";

    private async System.Threading.Tasks.Task PrepareReturnAsync()
    {
        // The read token lets the code after the await tell whether another form has been opened
        // meanwhile.
        var read = CaptureFormRead();
        if (read is null)
        {
            return;
        }

        FormNote.Text = string.Empty;
        Show(ReturnLinesRow, DatesRow, ReasonRow);
        Date1Label.Text = "Came back on";
        Date1Input.Text = Day(asAt);
        Date2Row.Visibility = System.Windows.Visibility.Collapsed;
        ReasonLabel.Text = "Why it came back";
        FormSubmit.Content = "Take back";
        // Lines are cleared before the await, so lines from an earlier invoice never show while
        // the detail loads.
        returnLines = new System.Collections.Generic.List<SalesReturnLineDraft>();
        ReturnLinesHost.ItemsSource = returnLines;
        var detail = formTarget is { } invoiceId
            ? await CachedInvoiceAsync(invoiceId)
            : null;
        // A stale read or a switch to another form discards the loaded detail without touching the
        // panel.
        if (!IsCurrent(read) || form != SalesForm.Return)
        {
            return;
        }

        if (detail is null)
        {
            FormNote.Text = "The invoice could not be read from the cell. Try again in a moment.";
            return;
        }

        // Only lines with quantity still out are kept, and each draft starts on the first return
        // status.
        returnLines = detail.Lines
            .Where(line => line.ReturnedQuantity < line.Quantity)
            .Select(line => new SalesReturnLineDraft(line, ReturnStatuses, ReturnStatuses[0]))
            .ToList();
        ReturnLinesHost.ItemsSource = returnLines;
        if (returnLines.Count == 0)
        {
            FormNote.Text = "Everything on this invoice has already come back.";
        }

        ReasonInput.Focus();
    }

    private async System.Threading.Tasks.Task<global::Dalvodor.Windows.ClientGate.Domain.Sales.SalesInvoiceDetail?>
        CachedInvoiceAsync(Guid invoiceId)
    {
        // The generation is captured before the fetch. If it changes during the await, the result
        // is neither cached nor returned.
        var generation = referenceGeneration;
        // A cache hit returns without any fetch. A null detail is never cached, so a later call
        // fetches again.
        if (invoiceCache.TryGetValue(invoiceId, out var cached))
        {
            return cached;
        }

        var detail = await ShowInvoiceAsync(invoiceId);
        if (generation != referenceGeneration)
        {
            return null;
        }

        if (detail is not null)
        {
            invoiceCache[invoiceId] = detail;
        }

        return detail;
    }

    private void PrepareOrderChange(SalesForm kind)
    {
        // Falls back to "this" when no row is selected.
        var who = (DocumentList.SelectedItem as SalesRow)?.Number ?? "this";
        var (title, description, submit) = kind switch
        {
            SalesForm.Confirm => ($"Confirm {who}", "The customer has agreed to it. It becomes an order, ready to invoice as the goods go.", "Confirm it"),
            SalesForm.CloseOrder => ($"Close {who}", "Nothing more will be invoiced against it; what has been invoiced stays. Say why, if you like.", "Close it"),
            _ => ($"Cancel {who}", "It is withdrawn before anything was invoiced. The number stays. Say why, if you like.", "Cancel it")
        };
        FormTitle.Text = title;
        FormNote.Text = description;
        FormSubmit.Content = submit;
        // Close and cancel take an optional reason, so the reason row is shown and focused.
        // Confirm has no reason and focuses the submit button.
        if (kind != SalesForm.Confirm)
        {
            Show(ReasonRow);
            ReasonLabel.Text = "Reason";
            ReasonInput.Focus();
            return;
        }

        FormSubmit.Focus();
    }
}
