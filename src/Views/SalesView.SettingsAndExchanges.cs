/*
 * Saves a legal entity's sales posting settings and records returns for goods taken back in an
 * exchange. Both methods capture a form read first and check IsCurrent after every await, so they
 * drop their work without showing anything once the form has moved on. SaveSettingsAsync checks
 * the inputs, saves through the sales reader and, when a ledger reader is present, opens this
 * year's numbering series, lists them again and builds one summary message. RecordReturnsAsync
 * groups the returned lines by original invoice, records one return per group and joins the
 * outcomes into a single sentence for the caller.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView : UserControl
{
    private enum SalesForm
    {
        None,
        Quotation,
        Invoice,
        Receive,
        Return,
        Confirm,
        CloseOrder,
        CancelOrder,
        Settings,   
    }

    /// <summary>
    /// Saves where sales post, the credit days and the document codes, then opens this year's
    /// numbering in the ledger when the reader allows it and reports the next invoice number.
    /// </summary>
    private async Task SaveSettingsAsync(ISalesReader sales, LegalEntity scope)
    {
        // A null capture ends the save without any message.
        FormRead? write = CaptureFormRead();
        if (write is null)
        {
            return;
        }
        AccountChoice? salesAccount = SalesAccountInput.SelectedItem as AccountChoice;
        AccountChoice? cgstAccount = CgstAccountInput.SelectedItem as AccountChoice;
        AccountChoice? sgstAccount = SgstAccountInput.SelectedItem as AccountChoice;
        AccountChoice? igstAccount = IgstAccountInput.SelectedItem as AccountChoice;
        AccountChoice? receivablesAccount = ReceivablesAccountInput.SelectedItem as AccountChoice;
        // The receipt account is optional: it is left out of the null check and passed on as a
        // possibly null Id.
        AccountChoice? receiptAccount = ReceiptAccountInput.SelectedItem as AccountChoice;
        if (salesAccount is null || cgstAccount is null || sgstAccount is null || igstAccount is null || receivablesAccount is null)
        {
            ShowWriteResult("Choose all five accounts: sales, the three output taxes and receivables.", true, null);
            return;
        }
        // The text is parsed with the user's culture and the range is inclusive, so "0" and "365"
        // pass while "-1" and "366" are refused.
        if (!int.TryParse(CreditDaysInput.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int creditDays) || creditDays < 0 || creditDays > 365)
        {
            ShowWriteResult("Enter the days a customer has to pay, from 0 to 365.", true, null);
            return;
        }
        // Each code is trimmed and upper-cased, so " inv " becomes "INV"; the debit-note code is
        // checked and sent to OpenYearAsync but gets no prefix in the saved settings.
        Dictionary<string, string> codes = new()
        {
            ["invoice"] = InvoicePrefixInput.Text.Trim().ToUpperInvariant(),
            ["receipt"] = ReceiptPrefixInput.Text.Trim().ToUpperInvariant(),
            ["credit_note"] = NotePrefixInput.Text.Trim().ToUpperInvariant(),
            ["debit_note"] = DebitCodeInput.Text.Trim().ToUpperInvariant(),
        };
        // One bad code refuses the whole save.
        if (codes.Values.Any(code => !NumberSeries.IsCode(code)))
        {
            ShowWriteResult("Give each kind of document a code of one to four letters or digits, like INV, RCT, CN and DN.", true, null);
            return;
        }
        string gstin = GstinInput.Text.Trim().ToUpperInvariant();
        // Besides its format, the GSTIN must begin with a listed state code, compared ordinally on
        // the upper-cased text.
        if (!NumberSeries.IsGstin(gstin) || !IndianSiteStates.All.Any(state => gstin.StartsWith(state.Code, StringComparison.Ordinal)))
        {
            ShowWriteResult("Enter your 15-character GSTIN as the GST certificate shows it; it starts with your state's two digits, like 27 for Maharashtra.", true, null);
            return;
        }
        // The year comes from the asAt field, and each prefix combines a code with that year.
        int year = NumberSeries.YearOf(asAt);
        string invoicePrefix = NumberSeries.Prefix(codes["invoice"], year);
        string receiptPrefix = NumberSeries.Prefix(codes["receipt"], year);
        string notePrefix = NumberSeries.Prefix(codes["credit_note"], year);
        if (EInvoicingInput.SelectedItem is not WordChoice eInvoicing)
        {
            ShowWriteResult("Answer whether e-invoicing applies to this entity.", true, null);
            return;
        }
        CellResult<SalesSettings> saved = await sales.SetSettingsAsync(new SalesPostingSettings(
            scope.LegalEntityId,
            salesAccount.Id,
            cgstAccount.Id,
            sgstAccount.Id,
            igstAccount.Id,
            receivablesAccount.Id,
            receiptAccount?.Id,
            creditDays,
            invoicePrefix,
            receiptPrefix,
            notePrefix,
            RoundInput.IsChecked ?? false,
            eInvoicing.Key));
        // If the form changed while saving, the result is ignored and the settings field keeps its
        // old value, even when the save went through.
        if (!IsCurrent(write))
        {
            return;
        }
        if (!saved.Ok)
        {
            Refused(saved.Failure, null);
            return;
        }
        settings = saved.Value;
        // A local copy makes the null check and the later ledger calls use the same reader.
        ILedgerReader? books = ledger;
        string numberingNote;
        if (books is null)
        {
            numberingNote = "Opening document numbering needs the finance setup permission. Ask a finance administrator to open this year's series.";
        }
        else
        {
            (int opened, CellFailure? failure) = await NumberSeries.OpenYearAsync(books, scope.LegalEntityId, year, gstin, codes, () => IsCurrent(write));
            if (!IsCurrent(write))
            {
                return;
            }
            // The series are listed again only when opening them raised no failure.
            CellResult<IReadOnlyList<LedgerSeries>>? listed = failure is null
                ? await books.ListSeriesAsync(scope.LegalEntityId)
                : null;
            if (!IsCurrent(write))
            {
                return;
            }
            // If listing fails, the numbering field keeps its earlier list.
            if (listed is { Ok: true, Value: { } series })
            {
                numbering = series;
            }
            if (failure is not null)
            {
                // A 403 status gets its own message; any other failure is described by SalesWords.
                numberingNote = failure.Status == 403
                    ? "Numbering was not opened: that needs someone allowed to set up the books. Ask them to save Where sales post once."
                    : $"Numbering was not opened: {SalesWords.Describe(failure)}";
            }
            else
            {
                string openedNote = opened > 0
                    ? $"Opened this year's numbering for {opened} kind(s) of document. "
                    : string.Empty;
                // NextNumber reads the numbering field, which may still hold the older list when
                // relisting failed.
                numberingNote = $"{openedNote}The next invoice will be {NextNumber(numbering, "invoice", invoicePrefix, year)}.";
            }
        }
        ShowWriteResult($"Sales post to {salesAccount.Code} {salesAccount.Name} and what customers owe to {receivablesAccount.Code} {receivablesAccount.Name}; invoices fall due {creditDays} days after their date unless a customer's terms say otherwise. {numberingNote}", false, null);
        // Only the path that reaches here closes the form; every refusal above leaves it open for
        // correction.
        CloseForm();
        RenderState();
    }

    /// <summary>Takes back the lines exchanged on an invoice, one returns call per original invoice, and describes what happened to each.</summary>
    /// <param name="sales">The reader the returns are recorded through.</param>
    /// <param name="backs">Each item taken back, with the invoice lines it is taken back from.</param>
    private async Task<string> RecordReturnsAsync(ISalesReader sales, List<(ItemChoice item, IReadOnlyList<ReturnSource> sources)> backs, NewSalesInvoice invoice, string number)
    {
        FormRead? read = CaptureFormRead();
        if (read is null)
        {
            // With no capture, no returns are recorded and the caller gets an empty summary.
            return string.Empty;
        }
        List<string> outcomes = [];
        // Summed in minor units, and only for groups whose return succeeded.
        long owed = 0;
        // One cell call per original invoice, so each outcome names the invoice it was taken back against.
        foreach (IGrouping<Guid, (ItemChoice item, ReturnSource source)> group in backs.SelectMany(back => back.sources.Select(source => (back.item, source))).GroupBy(part => part.source.InvoiceId))
        {
            // Every part in a group shares one InvoiceId, so the first part's invoice number names
            // the whole group.
            string origin = group.First().source.Number;
            // Each return gets a new version-7 id, the exchanged invoice's date and the first
            // return status for every line; items from invoices X and Y lead to two calls.
            CellResult<SalesReturnRecorded> outcome = await sales.ReturnGoodsAsync(
                new NewSalesReturn(Guid.CreateVersion7(), group.Key, invoice.InvoiceDate, $"Exchanged on {number}", [.. group.Select(part => new SalesReturnLineInput(part.source.Line.LineNo, part.source.Quantity, ReturnStatuses[0].Key, null))]));
            // Leaving here discards the outcomes gathered so far, though earlier returns stay
            // recorded.
            if (!IsCurrent(read))
            {
                return string.Empty;
            }
            // The original invoice may have changed, so its cached copy is dropped.
            invoiceCache.Remove(group.Key);
            // Two parts read as, for example, "2 units of Fan and 1 unit of Lamp", with wording
            // set by SalesWords.
            string described = string.Join(" and ", group.Select(part => $"{SalesWords.Quantity(part.source.Quantity, part.source.Line.UqcCode)} of {part.item.Name}"));
            if (!outcome.Ok)
            {
                outcomes.Add($"{described} did not come back against {origin}: {SalesWords.Describe(outcome.Failure)} Use Take back on {origin}.");
            }
            else
            {
                owed += group.Sum(part => part.source.ValueMinor);
                outcomes.Add($"Took back {described} against {origin} as {outcome.Value.Number}, into quarantine.");
            }
        }
        // The credit-note line is added only when at least one return succeeded with a positive
        // value.
        if (owed > 0)
        {
            outcomes.Add($"Its credit note for about {SalesWords.Rupees(owed)} awaits approval in the Ledger; once posted it comes off what the customer owes — set it against {number} in Money owed to show this invoice paid.");
        }
        // Outcomes are joined by spaces into one paragraph, with failures and successes in group
        // order.
        return string.Join(" ", outcomes);
    }
}
