using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView
{
    // Reading an invoice needs the lines and their tax, so it is read once and kept.
    private async Task<SalesInvoiceDetail?> CachedInvoiceAsync(Guid invoiceId)
    {
        if (invoiceCache.TryGetValue(invoiceId, out var detail))
        {
            return detail;
        }

        var read = await ReadInvoiceAsync(invoiceId);
        if (read != null)
        {
            // A failed read is not cached, so the next call tries to read again.
            invoiceCache[invoiceId] = read;
        }

        return read;
    }

    // The confirmation and the two closings share this screen; only the closings ask for a
    // reason.
    private void PrepareOrderChange(SalesForm kind)
    {
        // With no row selected, the title reads "Confirm this" and so on.
        var number = (DocumentList.SelectedItem as SalesRow)?.Number ?? "this";
        var (title, body, action) = kind switch
        {
            SalesForm.Confirm => ($"Confirm {number}", "The customer has agreed to it. It becomes an order, ready to invoice as the goods go.", "Confirm it"),
            SalesForm.CloseOrder => ($"Close {number}", "Nothing more will be invoiced against it; what has been invoiced stays. Say why, if you like.", "Close it"),
            _ => ($"Cancel {number}", "It is withdrawn before anything was invoiced. The number stays. Say why, if you like.", "Cancel it"),
        };
        FormTitle.Text = title;
        FormNote.Text = body;
        FormSubmit.Content = action;
        // Only the closings go on to show the reason row. Confirming puts focus on the submit
        // button.
        if (kind == SalesForm.Confirm)
        {
            FormSubmit.Focus();
            return;
        }

        Show(ReasonRow);
        ReasonLabel.Text = "Reason";
        ReasonInput.Focus();
    }

    // The settings are one row of accounts the sales post to. The choice is offered instead
    // of a text box, so the account that catches the tax is not one to guess at.
    private void PrepareSettings()
    {
        FormNote.Text = string.Empty;
        Show(SettingsRows);

        foreach (var box in new[]
        {
            SalesAccountInput, CgstAccountInput, SgstAccountInput, IgstAccountInput,
            ReceivablesAccountInput, ReceiptAccountInput,
        })
        {
            box.ItemsSource = accounts;
        }

        // Whatever is already set wins over whatever the name suggests, because the suggestion
        // is only there to save picking by hand, and a choice already made is one to keep.
        var current = settings;
        SalesAccountInput.SelectedItem = Account(current?.SalesAccountId) ?? GuessAccount("sales");
        // The more specific name is tried first, so an "output" tax account is picked over any
        // other account whose name only mentions the tax.
        CgstAccountInput.SelectedItem = Account(current?.OutputCgstAccountId) ?? GuessAccount("output cgst") ?? GuessAccount("cgst");
        SgstAccountInput.SelectedItem = Account(current?.OutputSgstAccountId) ?? GuessAccount("output sgst") ?? GuessAccount("sgst");
        IgstAccountInput.SelectedItem = Account(current?.OutputIgstAccountId) ?? GuessAccount("output igst") ?? GuessAccount("igst");
        ReceivablesAccountInput.SelectedItem = Account(current?.ReceivablesAccountId) ?? GuessAccount("receivable");
        ReceiptAccountInput.SelectedItem = Account(current?.ReceiptAccountId) ?? GuessAccount("bank");
        // Thirty days is used when no settings exist yet.
        CreditDaysInput.Text = (current?.CreditDays ?? 30).ToString(CultureInfo.CurrentCulture);

        // Without settings the numbering opens with the usual letters.
        InvoicePrefixInput.Text = current == null ? "INV" : NumberSeries.CodeOf(current.InvoiceSeriesPrefix);
        ReceiptPrefixInput.Text = current == null ? "RCT" : NumberSeries.CodeOf(current.ReceiptSeriesPrefix);
        NotePrefixInput.Text = current == null ? "CN" : NumberSeries.CodeOf(current.CreditNoteSeriesPrefix);
        DebitCodeInput.Text = "DN";
        GstinInput.Text = string.Empty;
        // This is started without being awaited, so the form shows the default "DN" and an empty
        // GSTIN until the books answer. FillNumberingAsync checks the form again before writing
        // into it.
        FillNumberingAsync();
        EInvoicingInput.ItemsSource = EInvoicingChoices;
        // This stays unselected when there are no settings or no choice matches the stored key.
        EInvoicingInput.SelectedItem = current == null ? null : Array.Find(EInvoicingChoices, choice => choice.Key == current.EInvoicing);
        RoundInput.IsChecked = current?.RoundToRupee ?? false;
        FormSubmit.Content = "Save";
        SalesAccountInput.Focus();
    }

    // The GSTIN and the debit-note letters are not part of the posting settings, so they come
    // from the books' own numbering; they are filled in only while the settings are still open.
    private async Task FillNumberingAsync()
    {
        if (ledger == null || entity == null)
        {
            RenderNumbering();
            return;
        }

        var found = await ledger.ListSeriesAsync(entity.LegalEntityId, CancellationToken.None);
        if (found == null || !found.Ok || found.Value == null)
        {
            RenderNumbering();
            return;
        }

        var letters = NumberSeries.Current(found.Value);
        // The form may have been closed or changed while the series were being read. In that case
        // the fields are not overwritten, and the stored series are not replaced either.
        if (letters is not { } current || form != SalesForm.Settings)
        {
            RenderNumbering();
            return;
        }

        numbering = found.Value;
        // Item1 is what is passed to OpenYearAsync alongside the letters in OpenNumberingAsync;
        // here it fills the GSTIN box.
        GstinInput.Text = current.Item1;
        // This indexer reads the "debit_note" key without checking it first, so it relies on the
        // current letters always holding that key.
        DebitCodeInput.Text = current.Item2["debit_note"];
        RenderNumbering();
    }

    private void OnNumberingChanged(object sender, TextChangedEventArgs e) => RenderNumbering();

    // A series that has never been opened comes back as a failure rather than the number,
    // so when that is all that is in the way the series is opened and the call is tried again.
    private async Task<CellResult<T>> WithNumberingAsync<T>(Func<Task<CellResult<T>>> call, DateOnly? on)
        where T : class
    {
        var result = await call();
        // The retry happens at most once. If the second call also fails, that result is returned
        // as it stands. A missing date falls back to the screen's as-at date.
        if (!result.Ok && await OpenNumberingAsync(result.Failure!, on ?? asAt))
        {
            return await call();
        }

        return result;
    }

    private async Task<bool> OpenNumberingAsync(CellFailure failure, DateOnly on)
    {
        // Only the two "series unavailable" codes lead to opening a year. Any other failure is
        // passed back untouched.
        if (failure.Code is not ("sales_series_unavailable" or "posting_series_unavailable")
            || ledger is not { } books || entity is not { } scope)
        {
            return false;
        }

        var year = NumberSeries.YearOf(on);

        // A year is opened at most once; one that still fails after being opened has a cause
        // of its own, and opening it again would not change that.
        if (!numberingTried.Add((scope.LegalEntityId, year)))
        {
            return false;
        }

        var found = await books.ListSeriesAsync(scope.LegalEntityId, CancellationToken.None);
        if (found == null || !found.Ok || found.Value == null)
        {
            return false;
        }

        if (NumberSeries.Current(found.Value) is not { } current)
        {
            return false;
        }

        // The letters the settings hold win over the ones the books last used.
        if (settings is { } set)
        {
            // The books' letters are overwritten in place, so the year opens with the prefixes the
            // settings hold. "debit_note" keeps the value the books hold.
            current.Item2["invoice"] = NumberSeries.CodeOf(set.InvoiceSeriesPrefix);
            current.Item2["receipt"] = NumberSeries.CodeOf(set.ReceiptSeriesPrefix);
            current.Item2["credit_note"] = NumberSeries.CodeOf(set.CreditNoteSeriesPrefix);
        }

        var (opened, openFailure) = await NumberSeries.OpenYearAsync(books, scope.LegalEntityId, year, current.Item1, current.Item2, CancellationToken.None);
        // Counts as opened only when the call did not fail and at least one series came back
        // opened. Otherwise the caller does not retry.
        return openFailure == null && opened > 0;
    }

    private void RenderNumbering()
    {
        var year = NumberSeries.YearOf(asAt);
        // A code that fails the check shows a dash rather than a number that could never be
        // issued.
        string Example(string documentClass, string code) => NumberSeries.IsCode(code)
            ? NextNumber(numbering, documentClass, NumberSeries.Prefix(code, year), year)
            : "—";
        NumberingNote.Text =
            $"Up to four letters each. The next invoice is {Example("invoice", InvoicePrefixInput.Text.Trim())}, " +
            $"receipt {Example("receipt", ReceiptPrefixInput.Text.Trim())}, " +
            $"credit note {Example("credit_note", NotePrefixInput.Text.Trim())}, " +
            $"debit note {Example("debit_note", DebitCodeInput.Text.Trim())}. " +
            $"Each new year from 1 April starts again at 1 by itself.";
    }

    // The next number a series would give, or 1 for a year that has not been opened yet.
    private static string NextNumber(
        IReadOnlyList<LedgerSeries>? series, string documentClass, string prefix, int year)
    {
        // A series matches only on all three of class, full prefix and fiscal start year. A year
        // that has not been opened falls through to 1.
        var next = series?.FirstOrDefault(item =>
            item.DocumentClass == documentClass && item.SeriesPrefix == prefix && item.FiscalYearStartYear == year);
        return prefix + (next?.NextNumber ?? 1).ToString(CultureInfo.CurrentCulture);
    }

    private AccountChoice? Account(Guid? accountId) =>
        accountId == null ? null : accounts.Find(account => account.Id == accountId);

    private AccountChoice? GuessAccount(string word) =>
        accounts.Find(account => account.Name.Contains(word, StringComparison.OrdinalIgnoreCase));

    private async void OnFormSubmit(object sender, RoutedEventArgs e)
    {
        if (reader is not { } sales || entity is not { } scope)
        {
            return;
        }

        // The button is off until the cell answers, which is what stops it being written
        // twice over.
        FormSubmit.IsEnabled = false;
        try
        {
            switch (form)
            {
                case SalesForm.Quotation:
                    await SubmitQuotationAsync(sales, scope);
                    break;
                case SalesForm.Invoice:
                    await SubmitInvoiceAsync(sales);
                    break;
                case SalesForm.Receive:
                    await SubmitReceiptAsync(sales, scope);
                    break;
                case SalesForm.Return:
                    await SubmitReturnAsync(sales);
                    break;
                case SalesForm.Settings:
                    await SubmitSettingsAsync(sales, scope);
                    break;
                // A form with no case here does nothing, but the button is still disabled and then
                // re-enabled.
                case SalesForm.Confirm or SalesForm.CloseOrder or SalesForm.CancelOrder:
                    await SubmitOrderChangeAsync(sales);
                    break;
            }
        }
        finally
        {
            // This is re-enabled in finally, so the button comes back even when a submit throws.
            FormSubmit.IsEnabled = true;
        }
    }

    private long BackValueMinor() => lineDrafts
        .Where(draft => draft.IsComingBack)
        .Sum(draft => draft.BackFrom.Sum(source => source.ValueMinor));

    private PaymentDraft NewPayment(WordChoice mode) => new(ModeChoices, accounts, mode, AccountFor(mode));

    // Cash goes to a cash account; anything else lands on the receipt account the settings
    // name, or else a bank account.
    private AccountChoice? AccountFor(WordChoice mode)
    {
        // Only the cash mode looks for a cash account. If none is found it falls through to the
        // same order as other modes, and finally to the first account, which is null when the list
        // is empty.
        var found = mode.Key == "cash"
            ? accounts.Find(item => item.Name.Contains("cash", StringComparison.OrdinalIgnoreCase))
            : null;
        return found
            ?? accounts.Find(item => item.Id == settings?.ReceiptAccountId)
            ?? accounts.Find(item => item.Name.Contains("bank", StringComparison.OrdinalIgnoreCase))
            ?? accounts.FirstOrDefault();
    }

    private void OnAddPaymentClicked(object sender, RoutedEventArgs e)
    {
        // The first mode the invoice has no row for yet, so repeat clicks do not all fill
        // in with the same one.
        var next = ModeChoices.FirstOrDefault(mode =>
            payments.All(payment => payment.Mode?.Key != mode.Key)) ?? ModeChoices[0];
        payments.Add(NewPayment(next));
        RenderPayments();
    }

    private void OnRemovePaymentClicked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PaymentDraft payment })
        {
            payments.Remove(payment);
        }

        // A screen is never left without a row to type into.
        if (payments.Count == 0)
        {
            payments.Add(NewPayment(ModeChoices[0]));
        }
        RenderPayments();
    }

    private void OnPaymentModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PaymentDraft payment } && payment.Mode is { } mode)
        {
            payment.Account = AccountFor(mode);
        }
    }

    private void OnPaymentAmountChanged(object sender, TextChangedEventArgs e) => RenderPayments();

    // What is still owed once the paid rows are counted; a row that is blank or not a
    // positive amount is left out.
    private void RenderPayments()
    {
        if (form != SalesForm.Invoice || PaymentsRow.Visibility != Visibility.Visible)
        {
            return;
        }

        // Only positive amounts are summed, so a negative entry cannot reduce the total paid; a
        // blank or unreadable row counts as zero.
        var paying = payments.Sum(payment => TryRupees(payment.Amount, out var minor) && minor > 0 ? minor : 0L);
        if (preview == null)
        {
            PaymentsNote.Text = paying > 0 ? $"{SalesWords.Rupees(paying)} paid now." : string.Empty;
            return;
        }

        var coveredBack = BackValueMinor();
        if (coveredBack > 0)
        {
            // What comes back covers part of the bill; the person is told how much of the
            // rest is on credit rather than paid.
            var outstanding = Math.Max(0L, preview.TotalMinor - coveredBack);
            PaymentsNote.Text =
                $"{SalesWords.Rupees(Math.Min(coveredBack, preview.TotalMinor))} covered by the goods coming back  ·  " +
                $"{(paying > 0 ? SalesWords.Rupees(paying) + " paid now  ·  " : string.Empty)}" +
                $"{(outstanding - paying > 0 ? SalesWords.Rupees(outstanding - paying) + " on credit, due " + preview.DueOn.ToString("dd MMM", CultureInfo.CurrentCulture) : "nothing left to pay")}.";
            return;
        }
        // This can go negative when more is paid than the total. The third branch shows the
        // surplus as staying on account rather than treating it as an error.
        var onAccount = preview.TotalMinor - paying;
        PaymentsNote.Text = paying > 0
            ? (onAccount > 0
                ? $"{SalesWords.Rupees(paying)} paid now  ·  {SalesWords.Rupees(onAccount)} on credit, due {preview.DueOn:dd MMM}."
                : onAccount == 0
                    ? "Paid in full."
                    : $"Paid in full; {SalesWords.Rupees(-onAccount)} more stays on account with the customer.")
            : $"All {SalesWords.Rupees(preview.TotalMinor)} on credit, due {preview.DueOn:dd MMM}.";
    }
}
