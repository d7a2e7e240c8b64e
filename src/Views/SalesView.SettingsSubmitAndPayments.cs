/*
 * Drives the settings, submit and payment parts of the sales form. PrepareSettings fills the
 * posting-account pickers and numbering boxes from the saved settings, or from guesses by account
 * name, and RenderNumbering keeps a live example of each next document number. SubmitFormAsync
 * sends the click to the writer for the open form, with the button disabled until it ends.
 * WithNumberingAsync wraps a write so that a failure for want of a number series opens the year's
 * series once and tries again. The payment handlers keep at least one payment row and restate how
 * the invoice total is split between goods coming back, money paid now and credit.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Sales orders, invoices, receipts and settings for the selected firm.</summary>
public partial class SalesView : UserControl
{
    private void PrepareSettings()
    {
        FormNote.Text = string.Empty;
        // Every account picker shares the same accounts list, so each can offer any account.
        Show([SettingsRows]);
        foreach (var box in new[] { SalesAccountInput, CgstAccountInput, SgstAccountInput,
                     IgstAccountInput, ReceivablesAccountInput, ReceiptAccountInput })
        {
            box.ItemsSource = accounts;
        }

        var current = settings;
        // A saved account wins. Failing that, the first account whose name contains the word,
        // ignoring case, is used. If neither exists the picker stays empty.
        SalesAccountInput.SelectedItem = Account(current?.SalesAccountId) ?? GuessAccount("sales");
        // The longer "output cgst" is tried first, so an account named for output tax wins over
        // any other account containing "cgst".
        CgstAccountInput.SelectedItem = Account(current?.OutputCgstAccountId)
            ?? GuessAccount("output cgst") ?? GuessAccount("cgst");
        SgstAccountInput.SelectedItem = Account(current?.OutputSgstAccountId)
            ?? GuessAccount("output sgst") ?? GuessAccount("sgst");
        IgstAccountInput.SelectedItem = Account(current?.OutputIgstAccountId)
            ?? GuessAccount("output igst") ?? GuessAccount("igst");
        ReceivablesAccountInput.SelectedItem = Account(current?.ReceivablesAccountId) ?? GuessAccount("receivable");
        ReceiptAccountInput.SelectedItem = Account(current?.ReceiptAccountId) ?? GuessAccount("bank");
        // With no saved settings, the defaults are 30 credit days and the INV, RCT and CN codes.
        CreditDaysInput.Text = (current?.CreditDays ?? 30).ToString(CultureInfo.CurrentCulture);
        InvoicePrefixInput.Text = current is null ? "INV" : NumberSeries.CodeOf(current.InvoiceSeriesPrefix);
        ReceiptPrefixInput.Text = current is null ? "RCT" : NumberSeries.CodeOf(current.ReceiptSeriesPrefix);
        NotePrefixInput.Text = current is null ? "CN" : NumberSeries.CodeOf(current.CreditNoteSeriesPrefix);
        // These two defaults are set before FillNumbering so that values from an existing series,
        // when there is one, overwrite them.
        DebitCodeInput.Text = "DN";
        GstinInput.Text = string.Empty;
        FillNumbering();
        EInvoicingInput.ItemsSource = EInvoicingChoices;
        // With no saved settings, or no choice matching the saved key, nothing is selected.
        EInvoicingInput.SelectedItem = current is null
            ? null
            : Array.Find(EInvoicingChoices, choice => choice.Key == current.EInvoicing);
        RoundInput.IsChecked = current?.RoundToRupee ?? false;
        FormSubmit.Content = "Save";
        SalesAccountInput.Focus();
    }

    private void FillNumbering()
    {
        // Only the settings form copies the current series into the boxes. Other forms just
        // refresh the example text.
        if (NumberSeries.Current(numbering) is { } current && form == SalesForm.Settings)
        {
            GstinInput.Text = current.Item1;
            // The debit note code comes from the series, because the saved settings keep no debit
            // note prefix.
            DebitCodeInput.Text = current.Item2["debit_note"];
        }
        RenderNumbering();
    }

    private void OnNumberingChanged(object sender, TextChangedEventArgs e) => RenderNumbering();

    /// <summary>
    /// Runs a write and, when it failed for want of a number series, opens the year's
    /// series and runs it once more — as long as the form it was made for is still current.
    /// </summary>
    private async Task<CellResult<T>> WithNumberingAsync<T>(Func<Task<CellResult<T>>> call, DateOnly? on)
        where T : class
    {
        var read = CaptureFormRead();
        var result = await call();
        // A null read means there was no form to check against. A success, or a form that has
        // since changed, is returned as it is.
        if (read is null || !IsCurrent(read) || result.Ok)
        {
            return result;
        }
        // The retry happens only once, and only if the series opened and the same form is still
        // current. Otherwise the first failure is returned.
        return await OpenNumberingAsync(result.Failure, on ?? asAt) && IsCurrent(read)
            ? await call()
            : result;
    }

    private async Task<bool> OpenNumberingAsync(CellFailure failure, DateOnly on)
    {
        var read = CaptureFormRead();
        if (read is null)
        {
            return false;
        }

        // When the write carried no date, the caller passes asAt instead.
        var year = NumberSeries.YearOf(on);
        // Each (entity, year) pair is tried at most once, because numberingTried.Add returns false
        // for a repeat. Other failure codes, or a missing ledger or entity, never open a series.
        if (failure.Code is not ("sales_series_unavailable" or "posting_series_unavailable")
            || ledger is not { } books
            || entity is not { } scope
            || !numberingTried.Add((scope.LegalEntityId, year)))
        {
            return false;
        }

        var listed = await books.ListSeriesAsync(scope.LegalEntityId);
        // The existing series supplies the codes to copy into the new year. With no listing, or no
        // current series, there is nothing to open.
        if (listed is not { Ok: true, Value: { } series } || NumberSeries.Current(series) is not { } current)
        {
            return false;
        }
        if (!IsCurrent(read))
        {
            return false;
        }

        // Saved invoice, receipt and credit note prefixes override the series codes. The debit
        // note code keeps its value from the series.
        if (settings is { } saved)
        {
            current.Item2["invoice"] = NumberSeries.CodeOf(saved.InvoiceSeriesPrefix);
            current.Item2["receipt"] = NumberSeries.CodeOf(saved.ReceiptSeriesPrefix);
            current.Item2["credit_note"] = NumberSeries.CodeOf(saved.CreditNoteSeriesPrefix);
        }

        // The callback lets OpenYearAsync check whether the form is still current while it works.
        var (opened, problem) = await NumberSeries.OpenYearAsync(books, scope.LegalEntityId, year,
            current.Item1, current.Item2, () => IsCurrent(read));
        // Success needs the form still current, no problem reported and at least one series
        // opened.
        return IsCurrent(read) && problem is null && opened > 0;
    }

    /// <summary>
    /// Everything the numbering boxes mean right now, laid out in words and recomputed as
    /// the user types — so the four-character limit is never a surprise and every prefix
    /// resets itself by running year, per document class, with nothing to keep in step.
    /// </summary>
    private void RenderNumbering()
    {
        var year = NumberSeries.YearOf(asAt);
        // A code that fails NumberSeries.IsCode shows a dash instead of an example number.
        string Example(string documentClass, string code) => NumberSeries.IsCode(code)
            ? NextNumber(numbering, documentClass, NumberSeries.Prefix(code, year), year)
            : "—";

        NumberingNote.Text = string.Create(CultureInfo.CurrentCulture,
            $"Up to four letters each. The next invoice is {Example("invoice", InvoicePrefixInput.Text.Trim())}, receipt {Example("receipt", ReceiptPrefixInput.Text.Trim())}, credit note {Example("credit_note", NotePrefixInput.Text.Trim())}, debit note {Example("debit_note", DebitCodeInput.Text.Trim())}. Each new year from 1 April starts again at 1 by itself.");
    }

    private static string NextNumber(IReadOnlyList<LedgerSeries> series, string documentClass,
        string prefix, int year)
    {
        // The entry must match the class, prefix and fiscal year together. With no such entry the
        // example uses 1, giving the year's prefix followed by 1.
        var number = series
            .FirstOrDefault(item => item.DocumentClass == documentClass
                && item.SeriesPrefix == prefix && item.FiscalYearStartYear == year)?.NextNumber ?? 1;
        return prefix + number.ToString(CultureInfo.CurrentCulture);
    }

    private AccountChoice? Account(Guid? accountId)
        => accountId is { } id ? accounts.Find(account => account.Id == id) : null;

    private AccountChoice? GuessAccount(string word)
        => accounts.Find(account => account.Name.Contains(word, StringComparison.OrdinalIgnoreCase));

    // ---- submit ------------------------------------------------------------

    private async void OnFormSubmit(object sender, RoutedEventArgs e) => await SubmitFormAsync();

    private async Task SubmitFormAsync()
    {
        // Invoices and returns need dispatch rights and receipts need receive rights. Every other
        // form except None needs sell rights.
        var allowed = form switch
        {
            SalesForm.Invoice or SalesForm.Return => canDispatch,
            SalesForm.Receive => canReceive,
            SalesForm.None => false,
            _ => canSell,
        };
        // The button's enabled state doubles as a guard: while a submit is running the button is
        // disabled, so a second click returns here.
        if (!allowed || !FormSubmit.IsEnabled || reader is not { } sales || entity is not { } scope)
        {
            return;
        }

        // Both counters are captured before any await, so the finally block can tell whether the
        // form or its references changed during the write.
        var generation = formGeneration;
        var access = referenceGeneration;
        FormSubmit.IsEnabled = false;
        try
        {
            switch (form)
            {
                case SalesForm.Quotation:
                    // Quotation, Invoice, Receive, Return, Settings, Confirm, CloseOrder and
                    // CancelOrder have writers. Any other value does nothing and just re-enables
                    // the button.
                    await RecordOrderAsync(scope, sales);
                    break;
                case SalesForm.Invoice:
                    await RecordTypedInvoiceAsync(sales);
                    break;
                case SalesForm.Receive:
                    await RecordReceiptAsync(sales, scope);
                    break;
                case SalesForm.Return:
                    await ReturnGoodsAsync(sales);
                    break;
                case SalesForm.Settings:
                    await SaveSettingsAsync(sales, scope);
                    break;
                case SalesForm.Confirm:
                case SalesForm.CloseOrder:
                case SalesForm.CancelOrder:
                    await ChangeOrderStateAsync(sales);
                    break;
            }
        }
        finally
        {
            // Re-enable only when the same form, references, service and book are still
            // the ones this click started with.
            if (generation == formGeneration && access == referenceGeneration
                && ReferenceEquals(reader, sales)
                && entity?.LegalEntityId == scope.LegalEntityId)
            {
                FormSubmit.IsEnabled = true;
            }
        }
    }

    /// <summary>The value of the goods coming back on the invoice being drafted.</summary>
    private long BackValueMinor()
        => lineDrafts
            .Where(draft => draft.IsComingBack)
            .Sum(draft => draft.BackFrom.Sum(source => source.ValueMinor));

    // ---- payments ----------------------------------------------------------

    private PaymentDraft NewPayment(WordChoice mode)
        => new(ModeChoices, accounts, mode, AccountFor(mode));

    /// <summary>
    /// Cash goes to a cash account; everything else, and cash without one, to the receipt
    /// account from the settings, a bank account, or failing those the first account.
    /// </summary>
    private AccountChoice? AccountFor(WordChoice mode)
        => (mode.Key == "cash"
                ? accounts.Find(account => account.Name.Contains("cash", StringComparison.OrdinalIgnoreCase))
                : null)
            ?? accounts.Find(account => account.Id == settings?.ReceiptAccountId)
            ?? accounts.Find(account => account.Name.Contains("bank", StringComparison.OrdinalIgnoreCase))
            ?? accounts.FirstOrDefault();

    private void OnAddPaymentClicked(object sender, RoutedEventArgs e)
    {
        // The first mode not yet used by any payment is chosen. Once every mode is taken, the
        // first mode is added again.
        var next = ModeChoices.FirstOrDefault(mode => payments.All(payment => payment.Mode?.Key != mode.Key))
            ?? ModeChoices[0];
        payments.Add(NewPayment(next));
        RenderPayments();
    }

    /// <summary>
    /// Removing the last payment adds a fresh one in the first mode, so the list is never left
    /// empty.
    /// </summary>
    private void OnRemovePaymentClicked(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PaymentDraft payment })
        {
            payments.Remove(payment);
        }
        if (payments.Count == 0)
        {
            payments.Add(NewPayment(ModeChoices[0]));
        }
        RenderPayments();
    }

    private void OnPaymentModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: PaymentDraft { Mode: { } mode } payment })
        {
            // Changing the mode replaces any account the user picked with the default account for
            // the new mode.
            payment.Account = AccountFor(mode);
        }
    }

    private void OnPaymentAmountChanged(object sender, TextChangedEventArgs e) => RenderPayments();

    private void RenderPayments()
    {
        // Only a visible payments row on the invoice form is updated. Otherwise the note is left
        // untouched.
        if (form != SalesForm.Invoice || PaymentsRow.Visibility != Visibility.Visible)
        {
            return;
        }

        // Amounts that do not parse, or are zero or negative, count as nothing paid.
        var paid = payments.Sum(payment => TryRupees(payment.Amount, out var minor) && minor > 0 ? minor : 0L);
        if (preview is not { } invoice)
        {
            // Without a preview there is no total to compare against, so only the amount paid is
            // shown.
            PaymentsNote.Text = paid > 0 ? SalesWords.Rupees(paid) + " paid now." : string.Empty;
            return;
        }

        var back = BackValueMinor();
        if (back > 0)
        {
            // For example, with a total of 10000, goods coming back worth 3000 and 2000 paid, 7000
            // is owed and 5000 goes on credit. If the goods are worth more than the total, the
            // covered amount shown is capped at the total.
            var owed = Math.Max(0L, invoice.TotalMinor - back);
            PaymentsNote.Text = string.Create(CultureInfo.CurrentCulture,
                $"{SalesWords.Rupees(Math.Min(back, invoice.TotalMinor))} covered by the goods coming back  ·  {(paid > 0 ? SalesWords.Rupees(paid) + " paid now  ·  " : string.Empty)}{(owed - paid > 0 ? SalesWords.Rupees(owed - paid) + " on credit, due " + invoice.DueOn.ToString("dd MMM", CultureInfo.CurrentCulture) : "nothing left to pay")}.");
            return;
        }

        // For example, with a total of 5000 and 6000 paid, left is -1000, so 1000 is reported as
        // staying on account.
        var left = invoice.TotalMinor - paid;
        PaymentsNote.Text = paid == 0
            ? string.Create(CultureInfo.CurrentCulture,
                $"All {SalesWords.Rupees(invoice.TotalMinor)} on credit, due {invoice.DueOn:dd MMM}.")
            : left > 0
                ? string.Create(CultureInfo.CurrentCulture,
                    $"{SalesWords.Rupees(paid)} paid now  ·  {SalesWords.Rupees(left)} on credit, due {invoice.DueOn:dd MMM}.")
                : left == 0
                    ? "Paid in full."
                    : string.Create(CultureInfo.CurrentCulture,
                        $"Paid in full; {SalesWords.Rupees(-left)} more stays on account with the customer.");
    }

    // ---- outcomes ----------------------------------------------------------

    private void Refused(CellFailure problem, InvoicePreview? before = null)
    {
        // The credit-limit sentence is used only when the preview has a limit and a positive
        // overrun. Every other case uses the general description.
        var sentence = problem.Code == "sales_credit_limit_exceeded"
            && before is { CreditLimitMinor: { } limit, OverLimitMinor: > 0 }
            ? string.Create(CultureInfo.CurrentCulture,
                $"This invoice would take the customer {SalesWords.Rupees(before.OverLimitMinor)} past their credit limit of {SalesWords.Rupees(limit)}. Collect a payment first, or raise the limit in Master data.")
            : SalesWords.Describe(problem);
        ShowWriteResult(sentence, true, problem.Code);
        // The hint to fix the posting settings is shown only to users who can sell, since only
        // they can reach that form.
        if (problem.Code is "sales_settings_unset" or "sales_e_invoicing_required" && canSell)
        {
            ActionNote.Text = "Use \"Where sales post\" above, then record it again.";
        }
    }

    private void Recorded(string sentence, string kind, Guid id)
    {
        ShowWriteResult(sentence, false, null);
        CloseForm();
        formTarget = null;
        // The reload started by Load uses this to select the record that was just written.
        selectAfterLoad = (kind, id);
        Load();
    }

    /// <summary>
    /// Any mode not listed here, including an unknown one, is described as a bank transfer.
    /// </summary>
    private static string HowPaid(string mode) => mode switch
    {
        "cash" => "in cash",
        "upi" => "by UPI",
        "cheque" => "by cheque",
        "card" => "by card",
        _ => "by bank transfer",
    };

    private static string Day(DateOnly date) => date.ToString("dd MMM yyyy", CultureInfo.CurrentCulture);
}
