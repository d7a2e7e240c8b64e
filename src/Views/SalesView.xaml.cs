/*
 * Handles the sales screen's actions and the form card they open. Each click handler checks the
 * selected row, stores that document's id in formTarget (or null for a bare form) and calls
 * OpenForm. OpenForm refuses in sample mode or without the right role, then resets the card and
 * awaits EnsureReferencesAsync. After that it hands off to the matching Prepare step, then to
 * DescribeSetup and NameInputs. The form and reference generation counters let awaited work tell
 * whether the form was closed or reopened, or the login context changed, meanwhile.
 * CaptureFormRead snapshots that state and the two IsCurrent overloads compare it with the
 * present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Sales — quotations, orders, invoices, returns and the receipts against them.
///
/// <para>Each action opens one form: a new quotation, confirming a quotation, invoicing an open
/// order, a payment received against an unpaid invoice, goods coming back on an invoice, closing
/// or cancelling an order, and where sales post.</para>
/// </summary>
public partial class SalesView : UserControl
{
    /// <summary>
    /// Which form the card shows; None means the card is hidden, and IsCurrent(FormRead) treats
    /// None as stale.
    /// </summary>
    private SalesView.SalesForm form = SalesView.SalesForm.None;

    // Why the account choices or numbering could not be read; the form says so instead of
    // asking for accounts to be set up.
    private CellFailure? accountingReferenceFailure;
    /// <summary>
    /// ForgetReferences resets this to false along with the cached choice lists.
    /// </summary>
    private bool referencesLoaded;
    /// <summary>
    /// ForgetReferences increments this, so a ReferenceRead captured earlier no longer passes
    /// IsCurrent.
    /// </summary>
    private int referenceGeneration;
    /// <summary>
    /// Incremented by every OpenForm and CloseForm; OpenForm keeps its own value and compares it
    /// after each await.
    /// </summary>
    private int formGeneration;
    /// <summary>
    /// Id of the selected quotation, order or invoice the next form starts from; null opens a bare
    /// form.
    /// </summary>
    private Guid? formTarget;
    /// <summary>
    /// Incremented on every open and close, alongside formGeneration.
    /// </summary>
    private int previewGeneration;
    private InvoicePreview? preview;

    private const string EverythingGlyph = "\uE71D";
    private const string QuotationGlyph = "\uE8BD";
    private const string OrderGlyph = "\uE7BF";
    private const string InvoiceGlyph = "\uE8A5";
    private const string ReceiptGlyph = "\uE8C7";
    private const string ReturnGlyph = "\uE7A7";
    private const string OverdueGlyph = "\uE7BA";
    private const string CustomerGlyph = "\uE716";

    // Sample data, shown when there is no tenant session.
    private TenantSnapshot? snapshot;
    private SampleSales? sample;

    // Live. Null when signed out.
    private ISalesReader? reader;
    private string? boundSubject;
    private IMastersReader? masters;
    private ILedgerReader? ledger;
    private IInventoryReader? stock;
    private LegalEntity? entity;
    /// <summary>
    /// OpenForm gates Invoice and Return on canDispatch, Receive on canReceive, and every other
    /// form on canSell.
    /// </summary>
    private bool canSell, canDispatch, canReceive;
    private bool canViewFinance;
    private bool live;
    private SalesBook? book;
    private SalesSettings? settings;
    private CellFailure? failure;
    private DateTimeOffset? readAt;

    private bool loading;
    private bool rebuildingRows;
    private int loadGeneration;
    private int detailGeneration;
    private (string Kind, Guid Id)? selectAfterLoad;

    /// <summary>
    /// Copies reader and entity into locals so the null test and the use see the same objects.
    /// Returns null when signed out or without an entity; masters and ledger may be null inside the
    /// result.
    /// </summary>
    private FormRead? CaptureFormRead()
    {
        var readerSnapshot = reader;
        var entitySnapshot = entity;
        return readerSnapshot != null && entitySnapshot != null
            ? new FormRead(formGeneration, new ReferenceRead(referenceGeneration, readerSnapshot, masters, ledger, entitySnapshot.LegalEntityId))
            : null;
    }

    /// <summary>
    /// A read is stale once any form was opened or closed after it was taken, when no form is open,
    /// or when its reference context has changed.
    /// </summary>
    private bool IsCurrent(FormRead read) =>
        formGeneration == read.Generation && form != SalesView.SalesForm.None && IsCurrent(read.Access);

    /// <summary>
    /// Uses reference equality, so a fresh reader from a new sign-in fails even for the same legal
    /// entity; live must also still be true.
    /// </summary>
    private bool IsCurrent(ReferenceRead read) =>
        live && referenceGeneration == read.Generation &&
        ReferenceEquals(reader, read.Reader) &&
        ReferenceEquals(masters, read.Masters) &&
        ReferenceEquals(ledger, read.Ledger) &&
        entity?.LegalEntityId == read.EntityId;

    private void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        // Cleared so the settings form never inherits an earlier selection's id.
        formTarget = null;
        OpenForm(SalesView.SalesForm.Settings);
    }

    private void OnNewQuotationClicked(object sender, RoutedEventArgs e)
    {
        formTarget = null;
        OpenForm(SalesView.SalesForm.Quotation);
    }

    private void OnNewInvoiceClicked(object sender, RoutedEventArgs e)
    {
        // With an open order selected the form starts with it attached. Any other selection
        // opens a bare invoice.
        formTarget = (DocumentList.SelectedItem as SalesRow)?.Data is { IsToInvoice: true } d ? d.Id : null;
        OpenForm(SalesView.SalesForm.Invoice);
    }

    // Invoice THIS order: open the invoice form with this very open order attached.
    private void OnInvoiceHereClicked(object sender, RoutedEventArgs e)
    {
        // Unlike the plain invoice button, this refuses rather than opening a bare invoice when
        // the selection has nothing left to invoice.
        if ((DocumentList.SelectedItem as SalesRow)?.Data is not { IsToInvoice: true } open)
        {
            ActionNote.Text = "Select an order that still has something to invoice.";
            return;
        }
        formTarget = open.Id;
        OpenForm(SalesView.SalesForm.Invoice);
    }

    private void OnReceiveClicked(object sender, RoutedEventArgs e)
    {
        // Only an unpaid invoice is attached; any other selection opens an unattached receipt
        // form.
        formTarget = (DocumentList.SelectedItem as SalesRow)?.Data is { Kind: "invoice", IsUnpaid: true } d ? d.Id : null;
        OpenForm(SalesView.SalesForm.Receive);
    }

    // Take THIS invoice's payment: open the receipt form with this very invoice attached.
    private void OnReceiveHereClicked(object sender, RoutedEventArgs e)
    {
        // Same test as OnReceiveClicked, but a non-matching selection stops here with a note
        // instead of opening the form.
        if ((DocumentList.SelectedItem as SalesRow)?.Data is not { Kind: "invoice", IsUnpaid: true } unpaid)
        {
            ActionNote.Text = "Select an invoice with something still owed.";
            return;
        }
        formTarget = unpaid.Id;
        OpenForm(SalesView.SalesForm.Receive);
    }

    private void OnReturnClicked(object sender, RoutedEventArgs e)
    {
        // A return starts from the invoice the goods went out on.
        if ((DocumentList.SelectedItem as SalesRow)?.Data is not { Kind: "invoice" } invoiceRow)
        {
            ActionNote.Text = "Select the invoice the goods went out on.";
            return;
        }
        formTarget = invoiceRow.Id;
        OpenForm(SalesView.SalesForm.Return);
    }

    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        // A quotation goes to orders (confirm); an order goes to invoices.
        if ((DocumentList.SelectedItem as SalesRow)?.Data is not { Kind: "quotation" } quote)
        {
            ActionNote.Text = "Select a quotation the customer has agreed to.";
            return;
        }
        formTarget = quote.Id;
        OpenForm(SalesView.SalesForm.Confirm);
    }

    private void OnCloseOrderClicked(object sender, RoutedEventArgs e)
    {
        // Uses the same IsToInvoice test as invoicing, so only an order with something still to
        // invoice can be closed.
        if ((DocumentList.SelectedItem as SalesRow)?.Data is not { IsToInvoice: true } order)
        {
            ActionNote.Text = "Select an order that is still open.";
            return;
        }
        formTarget = order.Id;
        OpenForm(SalesView.SalesForm.CloseOrder);
    }

    private void OnCancelOrderClicked(object sender, RoutedEventArgs e)
    {
        // A quotation or an order.
        if ((DocumentList.SelectedItem as SalesRow)?.Data is not { Kind: "quotation" or "order" } target)
        {
            ActionNote.Text = "Select a quotation, or an order nothing has been invoiced against.";
            return;
        }
        formTarget = target.Id;
        OpenForm(SalesView.SalesForm.CancelOrder);
    }

    private void OnFormCancel(object sender, RoutedEventArgs e) => CloseForm();

    /// <summary>
    /// Incrementing formGeneration makes a pending OpenForm bail out after its await, so a form
    /// closed while references load is never prepared. formTarget is left as it is.
    /// </summary>
    private void CloseForm()
    {
        formGeneration++;
        previewGeneration++;
        form = SalesView.SalesForm.None;
        FormCard.Visibility = Visibility.Collapsed;
        RecordActions.Visibility = Visibility.Visible;
        PreviewNote.Visibility = Visibility.Collapsed;
        PositionNote.Visibility = Visibility.Collapsed;
    }

    // Every cached reference goes together on a new login context, so a form can never read one
    // tenant's accounts or invoice detail with another tenant's customers.
    private void ForgetReferences()
    {
        // Incremented first so any read already in flight compares stale when it finishes.
        referenceGeneration++;
        referencesLoaded = false;
        customers = new List<CustomerChoice>();
        items = new List<ItemChoice>();
        stores = new List<StoreChoice>();
        accounts = new List<AccountChoice>();
        accountingReferenceFailure = null;
        // Invoice detail and numbering attempts belong to the old context too; clearing
        // numberingTried lets numbering be read again.
        invoiceCache.Clear();
        numbering = Array.Empty<LedgerSeries>();
        numberingTried.Clear();
        formTarget = null;
    }

    /// <summary>
    /// Opens a form once the role allows it and the references it needs have been read; when they
    /// can't be read the form is abandoned and the reason shown.
    /// </summary>
    private async void OpenForm(SalesView.SalesForm kind)
    {
        // The sample-mode check comes before the role check, so a signed-out user sees the sign-in
        // hint and not a role message.
        if (!live || reader is null || entity is null)
        {
            ActionNote.Text = "This screen shows sample data. Sign in to a tenant on the Session screen to record sales.";
            return;
        }
        // For example, Settings, Confirm, CloseOrder and CancelOrder all fall to the last branch
        // and need canSell.
        if (kind is SalesView.SalesForm.Invoice or SalesView.SalesForm.Return ? !canDispatch
            : kind == SalesView.SalesForm.Receive ? !canReceive
            : !canSell)
        {
            ActionNote.Text = kind is SalesView.SalesForm.Invoice or SalesView.SalesForm.Return
                ? "Invoicing and taking goods back need the sales officer role, because the goods move."
                : kind is SalesView.SalesForm.Receive
                    ? "Recording a payment received needs the finance role that settles invoices."
                    : "Quotations and orders need the sales officer role.";
            return;
        }
        // Captured so the checks after each await can tell whether a later open or close has taken
        // over the card.
        int generation = ++formGeneration;
        previewGeneration++;
        form = kind;
        WriteResult.Visibility = Visibility.Collapsed;
        ActionNote.Text = string.Empty;
        PreviewNote.Visibility = Visibility.Collapsed;
        PositionNote.Visibility = Visibility.Collapsed;
        preview = null;
        HideRows();
        // Confirm, CloseOrder and CancelOrder take the default title here.
        FormTitle.Text = kind switch
        {
            SalesView.SalesForm.Quotation => "New quotation",
            SalesView.SalesForm.Invoice => "New invoice",
            SalesView.SalesForm.Receive => "Payment received",
            SalesView.SalesForm.Return => "Goods coming back",
            SalesView.SalesForm.Settings => "Where sales post",
            _ => "One moment",
        };
        SetupNote.Text = string.Empty;
        FormNote.Text = "Reading the catalog…";
        FormCard.Visibility = Visibility.Visible;
        RecordActions.Visibility = Visibility.Collapsed;
        // Submit stays disabled while references load; DescribeSetup may disable it again
        // afterwards.
        FormSubmit.IsEnabled = false;

        // While this awaits, the user can close the form or open another one.
        bool ready = await EnsureReferencesAsync();
        // A newer open or close owns the card now, so this call leaves the UI alone.
        if (generation != formGeneration || form != kind)
        {
            return;
        }
        FormSubmit.IsEnabled = true;
        if (!ready)
        {
            // CloseForm runs first so the card is hidden before the failure is shown.
            CloseForm();
            ShowWriteResult("The catalog could not be read from the cell, so nothing can be recorded just now. Try again in a moment.", true, "unreachable");
            return;
        }

        switch (kind)
        {
            case SalesView.SalesForm.Quotation: PrepareQuotation(); break;
            case SalesView.SalesForm.Invoice: PrepareInvoice(); break;
            case SalesView.SalesForm.Receive: PrepareReceive(); break;
            // The return form's preparation is itself awaited, so the check after this switch has
            // to be repeated.
            case SalesView.SalesForm.Return: await PrepareReturnAsync(); break;
            case SalesView.SalesForm.Settings: PrepareSettings(); break;
            default: PrepareOrderChange(kind); break;
        }
        // Repeats the staleness check, because PrepareReturnAsync may have yielded.
        if (generation == formGeneration && form == kind)
        {
            DescribeSetup();
            NameInputs();
            FormCard.BringIntoView();
        }
    }

    /// <summary>
    /// What the form needs before the user starts — honestly, because a quiet Save that does nothing
    /// looks broken. The pointer says which screen carries the missing piece.
    /// </summary>
    private void DescribeSetup()
    {
        List<string> missing = new();
        // The pattern binds before &&: the test reads as (Quotation, Invoice or Return) and no
        // customers.
        if (form is SalesView.SalesForm.Quotation or SalesView.SalesForm.Invoice or SalesView.SalesForm.Return && customers.Count == 0)
        {
            missing.Add("Add an active customer in Master data → Customers / suppliers.");
        }
        if (form is SalesView.SalesForm.Quotation or SalesView.SalesForm.Invoice && items.Count == 0)
        {
            missing.Add("Add an active item in Master data before entering lines.");
        }
        if (form == SalesView.SalesForm.Invoice && stores.Count == 0)
        {
            missing.Add("Add a warehouse in Company → Warehouses.");
        }
        // A failed read is reported ahead of an empty account list, so a read error is never shown
        // as missing setup.
        if (form is SalesView.SalesForm.Receive or SalesView.SalesForm.Settings)
        {
            if (accountingReferenceFailure is not null)
            {
                missing.Add("The account choices or numbering could not be verified. Close this form and try again.");
            }
            else if (accounts.Count == 0)
            {
                missing.Add("Ask the finance administrator to set up the company’s ledger accounts.");
            }
        }
        if (form == SalesView.SalesForm.Invoice && settings is null)
        {
            missing.Add("Refresh or complete Where sales post before recording an invoice.");
        }
        // For example, an invoice with no warehouses and no settings shows both sentences joined
        // by a space, and Submit is disabled.
        SetupNote.Text = string.Join(" ", missing);
        FormSubmit.IsEnabled = missing.Count == 0;
        // With exactly one warehouse and nothing missing, the note names the store the goods leave
        // from.
        if (missing.Count == 0 && form == SalesView.SalesForm.Invoice && stores.Count == 1)
        {
            SetupNote.Text = $"Dispatch from: {stores[0].Label}.";
        }
    }

    /// <summary>Every input carries its visible label — a screen reader must not skip them.</summary>
    private void NameInputs()
    {
        // Runs after the Prepare step, so each name takes the label text as it stands for that
        // form.
        AutomationProperties.SetName(Text1Input, Text1Label.Text);
        AutomationProperties.SetName(Date1Input, Date1Label.Text);
        AutomationProperties.SetName(Date2Input, Date2Label.Text);
        AutomationProperties.SetName(AmountInput, AmountLabel.Text);
        AutomationProperties.SetName(ReasonInput, ReasonLabel.Text);
        AutomationProperties.SetName(ChecksHost, ChecksLabel.Text);
    }

    /// <summary>
    /// Collapses every entry in FormRows, then restores the date rows and the add-line button as
    /// visible defaults. Clears the text inputs and the confirmation box so nothing carries over
    /// from the last form.
    /// </summary>
    private void HideRows()
    {
        foreach (var row in FormRows)
        {
            row.Visibility = Visibility.Collapsed;
        }
        Date1Row.Visibility = Visibility.Visible;
        Date2Row.Visibility = Visibility.Visible;
        AddLineButton.Visibility = Visibility.Visible;
        ChecksNote.Text = string.Empty;
        AmountHint.Text = string.Empty;
        Text1Input.Text = string.Empty;
        AmountInput.Text = string.Empty;
        ReasonInput.Text = string.Empty;
        NotesInput.Text = string.Empty;
        ConfirmedInput.IsChecked = false;
    }

    // Every row a form can show.
    private FrameworkElement[] FormRows =>
    [
        CustomerRow, StoreRow, OrderRow, ChecksRow, AmountRow, ModeRow, AccountRow, PaymentsRow,
        DatesRow, Text1Row, LinesRow, ConfirmedRow, ReturnLinesRow, SettingsRows, ReasonRow, NotesRow,
    ];

    /// <summary>
    /// Counterpart to HideRows: makes just the given rows visible.
    /// </summary>
    private static void Show(params FrameworkElement[] rows)
    {
        foreach (var row in rows)
        {
            row.Visibility = Visibility.Visible;
        }
    }
}
