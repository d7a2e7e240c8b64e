/*
 * Loads the reference lists that the sales forms choose from (customers, items, stores, accounts
 * and numbering series) and uses them to prepare the quotation and invoice forms.
 * EnsureReferencesAsync runs paged party and item reads alongside warehouse and account reads,
 * then drops every result if IsCurrent rejects the read snapshot. The lists it fills are fields
 * that PrepareQuotation, PrepareInvoice and RebuildOrderChoices bind to the form controls. The
 * customer and store selection handlers rebuild the order choices or refill stock for each line,
 * then refresh the invoice preview.
 */
using System.Windows;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Infrastructure;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class SalesView
{
    /// <summary>
    /// Returns true at once when the lists are already cached. Otherwise it returns whether any
    /// customers, items or accounts were loaded, but caches them only if there was no accounting
    /// failure, so a failed account read is retried on the next call.
    /// </summary>
    private async Task<bool> EnsureReferencesAsync()
    {
        if (referencesLoaded) return true;
        var currentEntity = entity;
        if (currentEntity is null || reader is not { } salesReader || !live) return false;

        // The snapshot holds the generation and readers in use now, and every later IsCurrent
        // check compares against it.
        var read = new ReferenceRead(
            referenceGeneration, salesReader, masters, ledger, currentEntity.LegalEntityId);
        var customersTask = PagePartiesAsync(read);
        var itemsTask = PageItemsAsync(read);
        var warehousesTask = read.Masters?.ListWarehousesAsync(null, CancellationToken.None);
        // With canSell, the scoped accounting references (accounts plus numbering series) are
        // read; otherwise the plain ledger account list is read. Only one of the two ever runs.
        var referencesTask = canSell
            ? read.Reader.GetAccountingReferencesAsync(currentEntity.LegalEntityId, CancellationToken.None) : null;
        var accountsTask = referencesTask is null
            ? read.Ledger?.ListAccountsAsync(currentEntity.LegalEntityId, CancellationToken.None) : null;
        var pendingReads = new List<Task> { customersTask, itemsTask };
        if (warehousesTask is not null) pendingReads.Add(warehousesTask);
        if (accountsTask is not null) pendingReads.Add(accountsTask);
        if (referencesTask is not null) pendingReads.Add(referencesTask);
        // Every read finishes before the staleness check, so a stale load is thrown away as a
        // whole rather than applied in part.
        await Task.WhenAll(pendingReads);
        if (!IsCurrent(read)) return false;

        var parties = await customersTask;
        var catalog = await itemsTask;
        var warehouses = warehousesTask is null
            ? [] : (await warehousesTask).Value ?? [];
        var scopedAccounts = referencesTask is null ? null : await referencesTask;
        var accountList = accountsTask is null ? null : await accountsTask;
        var references = scopedAccounts?.Value?.Accounts;
        // A null list gives false through the == true comparison, while an empty list gives true
        // because All holds on no elements.
        var scopedReferencesAreComplete =
            references?.All(account => account is not null && account.AccountId != Guid.Empty
                && !string.IsNullOrWhiteSpace(account.AccountCode)
                && !string.IsNullOrWhiteSpace(account.AccountName)) == true;
        var scopedSeries = scopedAccounts?.Value?.Series;
        // A series passes only if it belongs to this legal entity, has a prefix, and its
        // DocumentClass is listed in NumberSeries.Classes.
        var scopedSeriesAreComplete = scopedSeries?.All(item => item is not null
            && item.LegalEntityId == currentEntity.LegalEntityId && item.SeriesPrefix is not null
            && Domain.Ledger.NumberSeries.Classes.Any(choice => choice.Item1 == item.DocumentClass)) == true;
        // The first failure found wins: scoped read, then ledger list, then a 502 built here when
        // the scoped read succeeded but failed the checks. For example, an Ok result with one
        // blank account code gives the 502, and both accounts and numbering become empty.
        accountingReferenceFailure = scopedAccounts?.Failure ?? accountList?.Failure
            ?? (scopedAccounts?.Ok == true && (!scopedReferencesAreComplete || !scopedSeriesAreComplete)
                ? new Domain.CellFailure(
                    502, "accounting_references_invalid", "The account choices or numbering could not be verified.")
                : null);
        // Scoped accounts are used only when both accounts and series pass. A partly valid set is
        // replaced by an empty list.
        var accountReferences = referencesTask is null
            ? accountList?.Value?.Select(account => new AccountingAccountReference(
                account.AccountId, account.AccountCode, account.AccountName)).ToList() ?? []
            : scopedReferencesAreComplete && scopedSeriesAreComplete
                ? scopedAccounts!.Value!.Accounts
                : [];
        numbering = scopedSeriesAreComplete ? scopedAccounts!.Value!.Series : [];

        // Only active customers are kept, sorted in current culture by the same fallback name they
        // display: trade name, then legal name, then party code.
        customers = parties.Where(party => party.IsCustomer && party.State == "active")
            .OrderBy(party => party.TradeName ?? party.LegalName ?? party.PartyCode,
                StringComparer.CurrentCulture)
            .Select(party => new CustomerChoice(party.PartyId, party.PartyCode,
                party.TradeName ?? party.LegalName ?? party.PartyCode))
            .ToList();
        // Items without a unit code default to "NOS". Code order is ordinal, so "A10" sorts before
        // "A9".
        items = catalog.Where(item => item.State == "active")
            .OrderBy(item => item.ItemCode, StringComparer.Ordinal)
            .Select(item => new ItemChoice(item.ItemId, item.ItemCode, item.Name ?? item.ItemCode,
                item.UqcCode ?? "NOS", item.TrackingMode, item.HsnSacCode, ""))
            .ToList();
        stores = warehouses.Where(warehouse => warehouse.State == "active")
            .OrderBy(warehouse => warehouse.WarehouseCode, StringComparer.Ordinal)
            .Select(warehouse => new StoreChoice(
                warehouse.WarehouseId, warehouse.WarehouseCode,
                warehouse.WarehouseCode + "  ·  " + warehouse.Name))
            .ToList();
        accounts = accountReferences
            .OrderBy(account => account.AccountCode, StringComparer.Ordinal)
            .Select(account => new AccountChoice(account.AccountId, account.AccountCode, account.AccountName))
            .ToList();
        // Customers named in the loaded book but missing from the active list are appended
        // unsorted at the end, so existing documents can still show their customer.
        foreach (var known in book?.Customers ?? [])
            if (customers.All(customer => customer.Id != known.CustomerId))
                customers.Add(new CustomerChoice(known.CustomerId, known.CustomerCode,
                    known.CustomerName ?? known.CustomerCode));
        // Stores do not count towards loaded, so a load with no warehouses can still succeed.
        var loaded = customers.Count > 0 || items.Count > 0 || accounts.Count > 0;
        referencesLoaded = loaded && accountingReferenceFailure is null;
        return loaded;
    }

    /// <summary>
    /// Reads at most 10 pages of 200, so up to 2000 parties. A failed page keeps the pages already
    /// read. Staleness after any page returns an empty list.
    /// </summary>
    private async Task<IReadOnlyList<PartySummary>> PagePartiesAsync(ReferenceRead read)
    {
        var parties = new List<PartySummary>();
        string? cursor = null;
        for (var page = 0; page < 10; page++)
        {
            if (read.Masters is not { } mastersReader || !IsCurrent(read)) break;
            var result = await mastersReader.ListPartiesAsync(
                new PartyFilter(null, null, null, 200, cursor), CancellationToken.None);
            if (!IsCurrent(read)) return [];
            if (!result.Ok || result.Value is null) break;
            parties.AddRange(result.Value.Parties);
            cursor = result.Value.NextCursor;
            if (cursor is null) break;
        }
        return parties;
    }

    /// <summary>
    /// The same paging as for parties but up to 20 pages, so up to 4000 items.
    /// </summary>
    private async Task<IReadOnlyList<ItemSummary>> PageItemsAsync(ReferenceRead read)
    {
        var catalogItems = new List<ItemSummary>();
        string? cursor = null;
        for (var page = 0; page < 20; page++)
        {
            if (read.Masters is not { } mastersReader || !IsCurrent(read)) break;
            var result = await mastersReader.ListItemsAsync(
                new ItemFilter(null, null, null, 200, cursor), CancellationToken.None);
            if (!IsCurrent(read)) return [];
            if (!result.Ok || result.Value is null) break;
            catalogItems.AddRange(result.Value.Items);
            cursor = result.Value.NextCursor;
            if (cursor is null) break;
        }
        return catalogItems;
    }

    /// <summary>
    /// Null when no sales row is selected or its customer is not in the current list.
    /// </summary>
    private CustomerChoice? SelectedRowCustomer() => DocumentList.SelectedItem is SalesRow row
        ? customers.Find(customer => customer.Id == row.Data.CustomerId) : null;

    /// <summary>
    /// The GST choice is matched on the rate in basis points, so 1800 picks an 18% choice, falling
    /// back to the first choice when none matches.
    /// </summary>
    private SalesLineDraft NewLine(
        ItemChoice? item, bool canChooseItem, int? orderLineNo, int rateBp, bool dispatches)
        => new(items, item, canChooseItem, orderLineNo, GstChoices,
            Array.Find(GstChoices, choice => choice.RateBp == rateBp) ?? GstChoices[0],
            ZeroReasonChoices, dispatches);

    private void PrepareQuotation()
    {
        FormNote.Text = string.Empty;
        Show(CustomerRow, DatesRow, LinesRow, ConfirmedRow, NotesRow);
        CustomerInput.ItemsSource = customers;
        CustomerInput.SelectedItem = SelectedRowCustomer() ?? customers.FirstOrDefault();
        Date1Label.Text = "Valid to, or wanted by";
        // The quotation date defaults to 15 days after asAt.
        Date1Input.Text = Day(asAt.AddDays(15));
        Date2Row.Visibility = Visibility.Collapsed;
        lineDrafts.Clear();
        lineDrafts.Add(NewLine(null, true, null, 1800, false));
        LinesHost.ItemsSource = lineDrafts;
        FormSubmit.Content = "Record";
        CustomerInput.Focus();
    }

    private void PrepareInvoice()
    {
        FormNote.Text = string.Empty;
        Show(CustomerRow, StoreRow, OrderRow, DatesRow, LinesRow, NotesRow);
        // When formTarget is set it is taken as an order id and looked up among the book's orders.
        // The customer then follows that order rather than the selected row.
        var order = formTarget is { } orderId ? book?.Orders.FirstOrDefault(candidate => candidate.OrderId == orderId) : null;
        CustomerInput.ItemsSource = customers;
        CustomerInput.SelectedItem = order is null
            ? SelectedRowCustomer() ?? customers.FirstOrDefault()
            : customers.Find(customer => customer.Id == order.CustomerId);
        StoreInput.ItemsSource = stores;
        // The preferred store is the one on the latest invoice by date, then any store whose code
        // contains "FG", then the first store. The row is hidden when only one store exists.
        var usual = book?.Invoices.OrderByDescending(invoice => invoice.InvoiceDate)
            .Select(invoice => (Guid?)invoice.WarehouseId).FirstOrDefault();
        StoreInput.SelectedItem = stores.Find(store => usual == store.Id)
            ?? stores.Find(store => store.Code.Contains("FG", StringComparison.OrdinalIgnoreCase))
            ?? stores.FirstOrDefault();
        StoreRow.Visibility = stores.Count == 1 ? Visibility.Collapsed : Visibility.Visible;
        Date1Label.Text = "Invoice date";
        Date1Input.Text = Day(asAt);
        Date2Row.Visibility = Visibility.Collapsed;
        payments.Clear();
        // The payments row is shown only when canReceive is set, and it starts with one payment in
        // the first mode.
        if (canReceive) { Show(PaymentsRow); payments.Add(NewPayment(ModeChoices[0])); PaymentsHost.ItemsSource = payments; RenderPayments(); }
        lineDrafts.Clear();
        LinesHost.ItemsSource = lineDrafts;
        RebuildOrderChoices(order?.OrderId);
        // A blank line is added only when no order was chosen and nothing has filled lineDrafts by
        // this point.
        if (order is null && lineDrafts.Count == 0)
            lineDrafts.Add(NewLine(null, true, null, 1800, true));
        FormSubmit.Content = "Record invoice";
        CustomerInput.Focus();
        RefreshInvoicePreviewAsync();
    }

    private void RebuildOrderChoices(Guid? chosen)
    {
        var customerId = (CustomerInput.SelectedItem as CustomerChoice)?.Id;
        // The first choice has no order, for invoicing without one. The rest are this customer's
        // orders, oldest first, each showing what is left to invoice; a total of 10000 minor with
        // 4000 invoiced shows 6000 minor formatted as rupees.
        var list = new List<SalesOrderChoice> { new(null, "No order  ·  invoice as it goes") };
        foreach (var order in (book?.Orders ?? []).Where(order => order.CustomerId == customerId)
            .OrderBy(order => order.OrderedOn))
            list.Add(new SalesOrderChoice(order, $"{order.Number}  ·  {order.OrderedOn:dd MMM}  ·  {SalesWords.Rupees(order.TotalMinor - order.InvoicedMinor)} to invoice"));
        OrderInput.ItemsSource = list;
        // Falls back to the no-order entry when chosen is null or not among this customer's
        // orders.
        OrderInput.SelectedItem = list.Find(choice => choice.Order?.OrderId == chosen) ?? list[0];
    }

    private async void OnCustomerChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // On a customer change, the invoice form drops the chosen order and refreshes the preview.
        // The receive form rebuilds its invoice checks and allocation.
        if (form == SalesForm.Invoice) { RebuildOrderChoices(null); await RefreshInvoicePreviewAsync(); }
        else if (form == SalesForm.Receive) { RebuildInvoiceChecks(null); RenderAllocation(true); }
    }

    private async void OnStoreChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (form != SalesForm.Invoice) return;
        // The loop runs over a copy of the lines so that changes made during the awaits cannot
        // break the loop. It stops if the form leaves Invoice part way through, and overwriteLot:
        // false keeps lots already chosen.
        foreach (var draft in lineDrafts.ToList())
        {
            await FillStockAsync(draft, overwriteLot: false, null);
            if (form != SalesForm.Invoice) return;
        }
        await RefreshInvoicePreviewAsync();
    }
}
