/*
 * Code-behind for the sales screen. Each button handler reads the selected row's document, checks
 * that it suits the action, records it in formTarget (or null), and calls OpenForm. OpenForm
 * checks that the session is live and that the right role flag is set, then awaits
 * EnsureReferencesAsync. That method reads customers, items, warehouses and accounts in parallel
 * and keeps them until ForgetReferences clears them. OpenForm is async void, so it rechecks the
 * form field after each await before it touches the shared form card, whose rows are collapsed by
 * HideRows and re-shown for each kind of document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Documents;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchases;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The Sales cell's day-to-day face: what the customers owe, what still has to
/// go out, what goods are coming back — and the things a person needs calling
/// back on — then quotations, orders, invoices, settlements and returns, with
/// every customer's running balance one surface away.
///
/// Like Purchases this is not a table of documents. A sale is almost always
/// chased for its <i>amount</i>, so dues lead, and so does each row: customer,
/// what went out against it, when it is due, and what it is still worth. The
/// document number is there, smaller, for the moment someone needs to quote a
/// paper invoice back.
/// </summary>
public partial class SalesView : UserControl
{
    private const string EverythingGlyph = "\uE71D";
    private const string QuotationGlyph = "\uE8BD";
    private const string OrderGlyph = "\uE7BF";
    private const string InvoiceGlyph = "\uE8A5";
    private const string ReceiptGlyph = "\uE8C7";
    private const string ReturnGlyph = "\uE7A7";
    private const string OverdueGlyph = "\uE7BA";
    private const string CustomerGlyph = "\uE716";

    /// <summary>
    /// None means no form card is open. CloseForm resets to it, and OpenForm compares against the
    /// current value after each await. Confirm, CloseOrder and CancelOrder share the canSell check,
    /// the "One moment" title and PrepareOrderChange.
    /// </summary>
    private enum SalesForm { None, Settings, Quotation, Invoice, Receive, Return, CloseOrder, CancelOrder, Confirm }

    private TenantSnapshot? snapshot;
    private SampleSales? sample;
    private ISalesReader? reader;
    private IMastersReader? masters;
    private ILedgerReader? ledger;
    private IInventoryReader? stock;
    private LegalEntity? entity;
    /// <summary>
    /// canDispatch gates Invoice and Return, canReceive gates Receive, and canSell gates every
    /// other form kind, Settings included.
    /// </summary>
    private bool canSell;
    private bool canDispatch;
    private bool canReceive;
    /// <summary>
    /// While false the screen shows sample data and OpenForm refuses to open any form.
    /// </summary>
    private bool live;
    private Domain.Sales.SalesBook? book;
    private SalesSettings? settings;
    private CellFailure? failure;
    private DateTimeOffset? readAt;
    private bool loading;
    private int loadGeneration;
    private int detailGeneration;

    /// <summary>
    /// Set by OpenForm before its first await, so a later click, or CloseForm setting None, can be
    /// detected once the read returns.
    /// </summary>
    private SalesForm form = SalesForm.None;
    /// <summary>
    /// True only after EnsureReferencesAsync returned at least one customer, item or account.
    /// ForgetReferences clears it.
    /// </summary>
    private bool referencesLoaded;
    /// <summary>
    /// Id of the selected document the open form acts on, or null when the form opened without a
    /// fitting selection.
    /// </summary>
    private Guid? formTarget;
    private int previewGeneration;
    private InvoicePreview? preview;
    private (string Kind, Guid DocumentId)? selectAfterLoad;

    private void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        formTarget = null;
        OpenForm(SalesForm.Settings);
    }

    private void OnNewQuotationClicked(object sender, RoutedEventArgs e)
    {
        formTarget = null;
        OpenForm(SalesForm.Quotation);
    }

    private void OnNewInvoiceClicked(object sender, RoutedEventArgs e)
    {
        var selected = (DocumentList.SelectedItem as SalesRow)?.Data;
        // With an order that still has something to invoice selected, the invoice form opens
        // against it. Any other selection, or none, opens it with no target instead of refusing.
        formTarget = selected is { IsToInvoice: true } open ? open.Id : null;
        OpenForm(SalesForm.Invoice);
    }

    private void OnInvoiceHereClicked(object sender, RoutedEventArgs e)
    {
        var selected = (DocumentList.SelectedItem as SalesRow)?.Data;
        // Unlike OnNewInvoiceClicked, this path requires a fitting selection, so a missing or
        // unfit one only leaves a note.
        if (selected is not { IsToInvoice: true })
        {
            ActionNote.Text = "Select an order that still has something to invoice.";
            return;
        }
        formTarget = selected.Id;
        OpenForm(SalesForm.Invoice);
    }

    private void OnReceiveClicked(object sender, RoutedEventArgs e)
    {
        var selected = (DocumentList.SelectedItem as SalesRow)?.Data;
        // Only an invoice with something still owed becomes the target. Any other selection opens
        // the payment form untargeted.
        formTarget = selected is { Kind: "invoice", IsUnpaid: true } outstanding ? outstanding.Id : null;
        OpenForm(SalesForm.Receive);
    }

    private void OnReceiveHereClicked(object sender, RoutedEventArgs e)
    {
        var selected = (DocumentList.SelectedItem as SalesRow)?.Data;
        if (selected is not { Kind: "invoice", IsUnpaid: true })
        {
            ActionNote.Text = "Select an invoice with something still owed.";
            return;
        }
        formTarget = selected.Id;
        OpenForm(SalesForm.Receive);
    }

    private void OnReturnClicked(object sender, RoutedEventArgs e)
    {
        var selected = (DocumentList.SelectedItem as SalesRow)?.Data;
        // Any invoice qualifies here, paid or unpaid. IsUnpaid is not consulted.
        if (selected is not { Kind: "invoice" })
        {
            ActionNote.Text = "Select the invoice the goods went out on.";
            return;
        }
        formTarget = selected.Id;
        OpenForm(SalesForm.Return);
    }

    private void OnConfirmClicked(object sender, RoutedEventArgs e)
    {
        var selected = (DocumentList.SelectedItem as SalesRow)?.Data;
        if (selected is not { Kind: "quotation" })
        {
            ActionNote.Text = "Select a quotation the customer has agreed to.";
            return;
        }
        formTarget = selected.Id;
        OpenForm(SalesForm.Confirm);
    }

    private void OnCloseOrderClicked(object sender, RoutedEventArgs e)
    {
        var selected = (DocumentList.SelectedItem as SalesRow)?.Data;
        if (selected is not { IsToInvoice: true })
        {
            ActionNote.Text = "Select an order that is still open.";
            return;
        }
        formTarget = selected.Id;
        OpenForm(SalesForm.CloseOrder);
    }

    private void OnCancelOrderClicked(object sender, RoutedEventArgs e)
    {
        var selected = (DocumentList.SelectedItem as SalesRow)?.Data;
        // The pattern accepts any document of kind quotation or order. Nothing about invoiced
        // amounts is checked at this point.
        if (selected is not { Kind: "quotation" or "order" })
        {
            ActionNote.Text = "Select a quotation, or an order nothing has been invoiced against.";
            return;
        }
        formTarget = selected.Id;
        OpenForm(SalesForm.CancelOrder);
    }

    private void OnFormCancel(object sender, RoutedEventArgs e) => CloseForm();

    /// <summary>
    /// Restores the record actions and hides both notes. Input values stay as they are until
    /// HideRows clears them on the next open.
    /// </summary>
    private void CloseForm()
    {
        form = SalesForm.None;
        FormCard.Visibility = Visibility.Collapsed;
        RecordActions.Visibility = Visibility.Visible;
        PreviewNote.Visibility = Visibility.Collapsed;
        PositionNote.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// A new legal entity, or a sign-in with different grants, changes what
    /// there is to choose from — so the carried references are read once per
    /// entity rather than once per open of the form.
    /// </summary>
    private void ForgetReferences()
    {
        // Clearing the flag makes the next OpenForm read all four lists again. Emptying them means
        // nothing from the previous entity is offered in the meantime.
        referencesLoaded = false;
        customers = [];
        items = [];
        stores = [];
        accounts = [];
        invoiceCache.Clear();
    }

    private async void OpenForm(SalesForm kind)
    {
        // Sample mode is checked before roles, so without a live tenant the person always sees
        // this note.
        if (!live || reader is null || entity is null)
        {
            ActionNote.Text = "This screen shows sample data. Sign in to a tenant on the Session screen to record sales.";
            return;
        }

        // Example: Receive on a sign-in with canSell and canDispatch but not canReceive is refused
        // with the finance-role note.
        var allowed = kind switch
        {
            SalesForm.Invoice or SalesForm.Return => canDispatch,
            SalesForm.Receive => canReceive,
            _ => canSell,
        };
        if (!allowed)
        {
            ActionNote.Text = kind is SalesForm.Invoice or SalesForm.Return
                ? "Invoicing and taking goods back need the sales officer role, because the goods move."
                : kind == SalesForm.Receive
                    ? "Recording a payment received needs the finance role that settles invoices."
                    : "Quotations and orders need the sales officer role.";
            return;
        }

        form = kind;
        WriteResult.Visibility = Visibility.Collapsed;
        ActionNote.Text = string.Empty;
        PreviewNote.Visibility = Visibility.Collapsed;
        PositionNote.Visibility = Visibility.Collapsed;
        // Drops any invoice preview left from an earlier form before the card is rebuilt.
        preview = null;
        HideRows();

        FormTitle.Text = kind switch
        {
            SalesForm.Quotation => "New quotation",
            SalesForm.Invoice => "New invoice",
            SalesForm.Receive => "Payment received",
            SalesForm.Return => "Goods coming back",
            SalesForm.Settings => "Where sales post",
            _ => "One moment",
        };
        FormNote.Text = "Reading the catalog…";
        FormCard.Visibility = Visibility.Visible;
        RecordActions.Visibility = Visibility.Collapsed;
        // Submit stays disabled while the catalog is read, so nothing can be sent against empty
        // choice lists.
        FormSubmit.IsEnabled = false;

        var loaded = await EnsureReferencesAsync();
        // A second click during the read has already set form to another kind, or CloseForm set it
        // to None. Returning leaves that newer state alone.
        if (form != kind)
        {
            return; // the person has moved on; nothing here is open to be filled
        }
        FormSubmit.IsEnabled = true;

        // When no customers, items or accounts could be read, the form is closed rather than
        // offered empty. The result carries the code "unreachable".
        if (!loaded)
        {
            CloseForm();
            ShowWriteResult(
                "The catalog could not be read from the cell, so nothing can be recorded just now. Try again in a moment.",
                isError: true, code: "unreachable");
            return;
        }

        switch (kind)
        {
            case SalesForm.Quotation: PrepareQuotation(); break;
            case SalesForm.Invoice: PrepareInvoice(); break;
            case SalesForm.Receive: PrepareReceive(); break;
            // Return is the only preparation that awaits, so the person can move on during it,
            // which is why form is checked again below.
            case SalesForm.Return: await PrepareReturnAsync(); break;
            case SalesForm.Settings: PrepareSettings(); break;
            default: PrepareOrderChange(kind); break;
        }

        if (form == kind)
        {
            NameInputs();
            FormCard.BringIntoView();
        }
    }

    /// <summary>
    /// Copies each label's current text into the automation name of its input, so assistive tools
    /// announce the caption this form kind just set.
    /// </summary>
    private void NameInputs()
    {
        AutomationProperties.SetName(Text1Input, Text1Label.Text);
        AutomationProperties.SetName(Date1Input, Date1Label.Text);
        AutomationProperties.SetName(Date2Input, Date2Label.Text);
        AutomationProperties.SetName(AmountInput, AmountLabel.Text);
        AutomationProperties.SetName(ReasonInput, ReasonLabel.Text);
        AutomationProperties.SetName(ChecksHost, ChecksLabel.Text);
    }

    private void HideRows()
    {
        // Every row starts collapsed. The date rows and the add-line button are then turned back
        // on as defaults, and each preparation shows its own rows through Show.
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

    /// <summary>
    /// Builds a new array on every access. HideRows depends on it listing every optional row of the
    /// form card.
    /// </summary>
    private FrameworkElement[] FormRows =>
    [
        CustomerRow, StoreRow, OrderRow, ChecksRow, AmountRow, ModeRow,
        AccountRow, PaymentsRow, DatesRow, Text1Row, LinesRow, ConfirmedRow,
        ReturnLinesRow, SettingsRows, ReasonRow, NotesRow,
    ];

    private static void Show(params FrameworkElement[] rows)
    {
        foreach (var row in rows)
        {
            row.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Reads what a document needs before its fields can be filled: eligible
    /// customers, sellable items, where goods may go, and the ledger accounts.
    /// Customers and items are paged, because a tenant does not ship its whole
    /// list on every form. Reads that fail leave their list short rather than
    /// raising, so the person still sees a usable form.
    /// </summary>
    private async Task<bool> EnsureReferencesAsync()
    {
        // Once loaded, later opens reuse the lists with no reads until ForgetReferences runs.
        if (referencesLoaded)
        {
            return true;
        }
        if (entity is not { } legal)
        {
            return false;
        }

        // All four reads start before any is awaited. The warehouse and account tasks are null
        // when their reader is absent; they are then left out of WhenAll and treated as empty
        // lists.
        var partiesTask = PagePartiesAsync();
        var itemsTask = PageItemsAsync();
        var storesTask = masters?.ListWarehousesAsync(null, CancellationToken.None);
        var accountsTask = ledger?.ListAccountsAsync(legal.LegalEntityId, CancellationToken.None);

        var pending = new List<Task> { partiesTask, itemsTask };
        if (storesTask is not null) pending.Add(storesTask);
        if (accountsTask is not null) pending.Add(accountsTask);
        await Task.WhenAll(pending);

        // The tasks have already completed, so these awaits only unwrap their results.
        IReadOnlyList<PartySummary> parties = await partiesTask;
        IReadOnlyList<ItemSummary> catalog = await itemsTask;
        // A result without a Value, such as a failed read, becomes an empty list instead of
        // raising.
        IReadOnlyList<Account> sources = accountsTask is null
            ? Array.Empty<Account>()
            : (await accountsTask).Value ?? Array.Empty<Account>();
        IReadOnlyList<Warehouse> warehouses = storesTask is null
            ? Array.Empty<Warehouse>()
            : (await storesTask).Value ?? Array.Empty<Warehouse>();

        // Only active parties marked as customers are kept, sorted by display name in the current
        // culture. The name falls back from trade name to legal name to party code.
        customers = [.. parties
            .Where(party => party.IsCustomer && party.State == "active")
            .OrderBy(party => party.TradeName ?? party.LegalName ?? party.PartyCode, StringComparer.CurrentCulture)
            .Select(party => new CustomerChoice(party.PartyId, party.PartyCode, party.TradeName ?? party.LegalName ?? party.PartyCode))];

        // Items are ordered by code with ordinal comparison, and a missing unit code becomes
        // "NOS".
        items = [.. catalog
            .Where(item => item.State == "active")
            .OrderBy(item => item.ItemCode, StringComparer.Ordinal)
            .Select(item => new ItemChoice(item.ItemId, item.ItemCode, item.Name ?? item.ItemCode,
                item.UqcCode ?? "NOS", item.TrackingMode, item.HsnSacCode))];

        // Each warehouse label reads as code, a spaced dot, then name, for example "WH1  ·  Main".
        stores = [.. warehouses
            .Where(warehouse => warehouse.State == "active")
            .OrderBy(warehouse => warehouse.WarehouseCode, StringComparer.Ordinal)
            .Select(warehouse => new StoreChoice(warehouse.WarehouseId, warehouse.WarehouseCode,
                warehouse.WarehouseCode + "  ·  " + warehouse.Name))];

        accounts = [.. sources
            .OrderBy(account => account.AccountCode, StringComparer.Ordinal)
            .Select(account => new AccountChoice(account.AccountId, account.AccountCode, account.AccountName))];

        // Warehouses are not counted, so a tenant with no stores can still be loaded.
        var readAny = customers.Count > 0 || items.Count > 0 || accounts.Count > 0;

        // A partner placed against the book, inactive, or beyond the pages read —
        // the posting has to name somebody, so they appear rather than being lost.
        foreach (var known in book?.Customers ?? [])
        {
            if (!customers.Any(customer => customer.Id == known.CustomerId))
            {
                customers.Add(new CustomerChoice(known.CustomerId, known.CustomerCode, known.CustomerName ?? known.CustomerCode));
            }
        }

        // If the three lists came back empty, the flag stays false and the next open retries.
        // Customers added from the book alone do not make the read count as loaded.
        referencesLoaded = readAny;
        return referencesLoaded;
    }

    private async Task<IReadOnlyList<PartySummary>> PagePartiesAsync()
    {
        var parties = new List<PartySummary>();
        string? cursor = null;
        // At most ten pages of 200 are read, so a tenant with more than 2000 parties has the rest
        // left out here, apart from those the book adds back.
        for (var page = 0; page < 10; page++)
        {
            if (masters is null) break;
            var result = await masters.ListPartiesAsync(new PartyFilter(
                State: null, Role: null, Search: null, Limit: 200, Cursor: cursor), CancellationToken.None);
            // A failed page ends paging but keeps the parties from earlier pages, which leaves the
            // customer list short instead of raising.
            if (!result.Ok || result.Value is null) break;
            parties.AddRange(result.Value.Parties);
            cursor = result.Value.NextCursor;
            if (cursor is null) break;
        }
        return parties;
    }
}
