/*
 * Loads the supplier, item, store and account choices a purchase form needs, then sets up the
 * new-order form and previews what the order comes to. EnsureReferencesAsync starts the paged
 * party and item reads and the optional master and ledger reads together and waits for all of
 * them. It drops the results if IsCurrent(read) fails, and otherwise fills the suppliers, items,
 * stores and accounts lists. PrepareNewOrder binds those lists to the form inputs and picks
 * defaults from the selected row and from earlier receipts. RenderOrderPreview sums the line
 * drafts into a sentence of goods plus GST.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Printing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class PurchasesView : UserControl
{
    async Task<bool> EnsureReferencesAsync()
    {
        // A successful load is cached, so later calls skip every read until referencesLoaded is
        // cleared.
        if (referencesLoaded) return true;
        // The fields are copied into locals so the whole read uses one entity and reader across
        // its awaits.
        var scope = entity;
        var reader = this.reader;
        if (scope is null || reader is null || !live) return false;
        var read = new ReferenceRead(referenceGeneration, reader, masters, ledger, scope.LegalEntityId);
        var partiesTask = PagePartiesAsync(read);
        var itemsTask = PageItemsAsync(read);
        var storesTask = read.Masters?.ListWarehousesAsync(null, CancellationToken.None);
        // Scoped accounting references are read only when canBuy; the plain ledger account list is
        // read only when that scoped read is not made.
        var referencesTask = canBuy ? read.Reader.GetAccountingReferencesAsync(scope.LegalEntityId, CancellationToken.None) : null;
        var accountsTask = referencesTask is null ? read.Ledger?.ListAccountsAsync(scope.LegalEntityId, CancellationToken.None) : null;
        var sitesTask = read.Masters?.ListSitesAsync(CancellationToken.None);
        // Reads that depend on masters may be null and are added only when started, so WhenAll
        // waits on real tasks only.
        var readings = new List<Task>(2) { partiesTask, itemsTask };
        if (sitesTask is not null) readings.Add(sitesTask);
        if (storesTask is not null) readings.Add(storesTask);
        if (accountsTask is not null) readings.Add(accountsTask);
        if (referencesTask is not null) readings.Add(referencesTask);
        await Task.WhenAll(readings);
        // A read that is no longer current returns false without touching any list.
        if (!IsCurrent(read)) return false;
        var parties = await partiesTask;
        var catalog = await itemsTask;
        // A missing store read and a read with no value both give an empty list.
        var warehouses = storesTask is null ? [] : (await storesTask).Value ?? [];
        var scopedAccounts = referencesTask is null ? null : await referencesTask;
        var ledgerAccounts = accountsTask is null ? null : await accountsTask;
        var chart = scopedAccounts?.Value?.Accounts;
        // A reference must be internally complete before it can back a postable line.
        var referencesComplete = chart is not null && chart.All(account => account is not null && account.AccountId != Guid.Empty && !string.IsNullOrWhiteSpace(account.AccountCode) && !string.IsNullOrWhiteSpace(account.AccountName));
        // The failure is the scoped read's failure, else the ledger read's failure, else a 502
        // when the scoped read succeeded but its chart is null or has an entry lacking an id, code
        // or name.
        accountingReferenceFailure = scopedAccounts?.Failure ?? ledgerAccounts?.Failure
            ?? (scopedAccounts is { Ok: true } && !referencesComplete
                ? new CellFailure(502, "accounting_references_invalid", "The account choices could not be verified.")
                : null);
        // An incomplete scoped chart yields no accounts at all rather than a partial list; without
        // a scoped read, the ledger accounts are mapped into references.
        var accountingReferences = referencesTask is null
            ? [.. ledgerAccounts?.Value?.Select(account => new AccountingAccountReference(account.AccountId, account.AccountCode, account.AccountName)) ?? []]
            : !referencesComplete
            ? []
            : scopedAccounts!.Value!.Accounts!;
        var usefulSites = sitesTask is null ? [] : (await sitesTask).Value ?? [];
        // Each store is tagged with its site's state code, which the preview compares with the
        // supplier's state.
        var siteStates = usefulSites.ToDictionary(site => site.SiteId, site => site.StateCode);
        // Only active supplier parties are kept, sorted by legal name or else code, and shown by
        // trade name, then legal name, then code.
        suppliers = [.. parties.Where(party => party.IsSupplier && party.State == "active").OrderBy(party => party.LegalName ?? party.PartyCode, StringComparer.CurrentCulture)
            .Select(party => new SupplierChoice(party.PartyId, party.PartyCode, party.TradeName ?? party.LegalName ?? party.PartyCode))];
        // Active items are sorted by code; a null unit code becomes "NOS".
        items = [.. catalog.Where(item => item.State == "active").OrderBy(item => item.ItemCode, StringComparer.Ordinal)
            .Select(item => new ItemChoice(item.ItemId, item.ItemCode, item.Name ?? item.ItemCode, item.UqcCode ?? "NOS", item.TrackingMode, item.HsnSacCode, item.CategoryKey))];
        stores = [.. Dalvodor.Windows.ClientGate.Domain.Inventory.StockWarehouses.Eligible(scope.LegalEntityId, usefulSites, warehouses).OrderBy(warehouse => warehouse.WarehouseCode, StringComparer.Ordinal)
            .Select(warehouse => new StoreChoice(warehouse.WarehouseId, warehouse.WarehouseCode, warehouse.WarehouseCode + "  ·  " + warehouse.Name,
                siteStates.GetValueOrDefault(warehouse.SiteId)))];
        accounts = [.. accountingReferences.OrderBy(account => account.AccountCode, StringComparer.Ordinal)
            .Select(account => new AccountChoice(account.AccountId, account.AccountCode, account.AccountName))];
        // Suppliers named in the book but absent from the read list are appended after the sorted
        // ones, so existing documents can still show their supplier.
        foreach (var known in book?.Suppliers ?? [])
        {
            if (!suppliers.Any(supplier => supplier.Id == known.SupplierId))
                suppliers.Add(new SupplierChoice(known.SupplierId, known.SupplierCode, known.SupplierName ?? known.SupplierCode));
        }
        // Any non-empty list makes the result usable, but an accounting failure keeps
        // referencesLoaded false so the next call reads again.
        var usable = suppliers.Count > 0 || items.Count > 0 || accounts.Count > 0;
        referencesLoaded = usable && accountingReferenceFailure is null;
        return usable;
    }

    async Task<IReadOnlyList<PartySummary>> PagePartiesAsync(ReferenceRead read)
    {
        var parties = new List<PartySummary>();
        string? cursor = null;
        // At most 10 pages of 200, so up to 2000 parties; a failed page ends the loop and keeps
        // the pages already read.
        for (var page = 0; page < 10; page++)
        {
            if (read.Masters is not { } masters || !IsCurrent(read)) break;
            var answer = await masters.ListPartiesAsync(new PartyFilter(null, null, null, 200, cursor), CancellationToken.None);
            // A read that went stale mid-page returns nothing rather than a partial list.
            if (!IsCurrent(read)) return [];
            if (!answer.Ok || answer.Value is null) break;
            parties.AddRange(answer.Value.Parties);
            cursor = answer.Value.NextCursor;
            if (cursor is null) break;
        }
        return parties;
    }

    async Task<IReadOnlyList<ItemSummary>> PageItemsAsync(ReferenceRead read)
    {
        var catalogItems = new List<ItemSummary>();
        string? cursor = null;
        // Items allow up to 20 pages of 200, so up to 4000 items.
        for (var page = 0; page < 20; page++)
        {
            if (read.Masters is not { } masters || !IsCurrent(read)) break;
            var answer = await masters.ListItemsAsync(new ItemFilter(null, null, null, 200, cursor), CancellationToken.None);
            if (!IsCurrent(read)) return [];
            if (!answer.Ok || answer.Value is null) break;
            catalogItems.AddRange(answer.Value.Items);
            cursor = answer.Value.NextCursor;
            if (cursor is null) break;
        }
        return catalogItems;
    }

    SupplierChoice? SelectedRowSupplier()
    {
        // Gives null when no purchase row is selected or its supplier is not among the choices.
        var supplierId = (DocumentList.SelectedItem as PurchaseRow)?.Data.SupplierId;
        return supplierId is { } id ? suppliers.Find(supplier => supplier.Id == id) : null;
    }

    void PrepareNewOrder()
    {
        FormNote.Text = "";
        Show(SupplierRow, StoreRow, DatesRow, Text1Row, LinesRow, NotesRow);
        SupplierInput.ItemsSource = suppliers;
        // Defaults to the selected document's supplier, else the first supplier.
        SupplierInput.SelectedItem = SelectedRowSupplier() ?? suppliers.FirstOrDefault();
        StoreLabel.Text = "Deliver to";
        StoreInput.ItemsSource = stores;
        // UsualStore(null) ignores the supplier and takes the warehouse of the latest posted
        // receipt.
        StoreInput.SelectedItem = stores.Find(store => store.Id == UsualStore(null)) ?? stores.FirstOrDefault();
        // With exactly one store there is nothing to choose, so the row is hidden.
        StoreRow.Visibility = stores.Count == 1 ? Visibility.Collapsed : Visibility.Visible;
        Date1Label.Text = "Expected by";
        // The expected date defaults to a week after asAt.
        Date1Input.Text = Day(asAt.AddDays(7));
        Date2Row.Visibility = Visibility.Collapsed;
        Text1Label.Text = "Supplier's quotation no. (optional)";
        UseLineTemplate(order: true);
        // The draft list is emptied first so a new order starts with exactly one blank line.
        lineDrafts.Clear();
        lineDrafts.Add(NewOrderLine());
        LinesHost.ItemsSource = lineDrafts;
        FormSubmit.Content = "Place order";
        SupplierInput.Focus();
        // The order bar renders without being awaited, so the form is usable at once.
        _ = RenderOrderBarAsync();
    }

    /// <summary>
    /// Each new order line starts on the first GST choice.
    /// </summary>
    LineDraft NewOrderLine() => new(items, null, true, null, false) { Gst = LineDraft.OrderGstChoices[0] };

    void UseLineTemplate(bool order)
    {
        // FindResource throws if the template key is not found in the resources.
        LinesHost.ItemTemplate = (DataTemplate)FindResource(order ? "OrderLineDraftTemplate" : "LineDraftTemplate");
        OrderLinesHeader.Visibility = order ? Visibility.Visible : Visibility.Collapsed;
        ReceiptLinesHeader.Visibility = order ? Visibility.Collapsed : Visibility.Visible;
    }

    // Remembered, not invented: the store this supplier's goods are usually received into.
    Guid? UsualStore(Guid? supplierId) =>
        (book?.Receipts ?? []).Where(receipt => receipt.State == "posted" && (supplierId is null || receipt.SupplierId == supplierId))
            .OrderByDescending(receipt => receipt.ReceivedOn).Select(receipt => (Guid?)receipt.WarehouseId).FirstOrDefault()
        ?? (book?.Receipts ?? []).OrderByDescending(receipt => receipt.ReceivedOn).Select(receipt => (Guid?)receipt.WarehouseId).FirstOrDefault();

    void RenderOrderPreview()
    {
        // The preview applies only to the new-order form.
        if (form != PurchaseForm.NewOrder) return;
        var goods = 0m; var gst = 0m; var priced = 0; var missingGst = 0;
        foreach (var draft in lineDrafts)
        {
            // Lines without an amount are neither priced nor counted as missing GST.
            if (draft.Amount is not { } amount) continue;
            priced++;
            goods += amount;
            // RateBp is in basis points and tax is rounded per line to paise, e.g. 333.33 at 500
            // gives 16.6665, rounded to 16.67.
            if (draft.Gst?.RateBp is { } rate) gst += decimal.Round(amount * rate / 10000m, 2, MidpointRounding.AwayFromZero);
            else missingGst++;
        }
        // With no priced line the preview is hidden.
        if (priced == 0) { PreviewNote.Visibility = Visibility.Collapsed; return; }
        // Rupee totals become whole paise for PurchaseWords.Rupees.
        var goodsPaise = (long)decimal.Round(goods * 100m);
        var tax = (long)decimal.Round(gst * 100m);
        var state = (StoreInput.SelectedItem as StoreChoice)?.StateCode;
        // An unknown state on either side gives plain GST, different states give IGST, and the
        // same state splits the tax with the odd paisa in SGST, e.g. 1801 paise gives CGST 900 +
        // SGST 901.
        var charge = tax == 0 ? "no GST"
            : supplierState is null || state is null ? "GST " + PurchaseWords.Rupees(tax)
            : supplierState != state ? $"IGST {PurchaseWords.Rupees(tax)}, the supplier is in another state"
            : $"CGST {PurchaseWords.Rupees(tax / 2)} + SGST {PurchaseWords.Rupees(tax - tax / 2)}, the supplier is in the same state";
        var text = $"Comes to {PurchaseWords.Rupees(goodsPaise + tax)}: goods {PurchaseWords.Rupees(goodsPaise)} + {charge}.";
        // The count of lines that have an amount but no GST rate is added to the note.
        if (missingGst > 0) text += missingGst == 1 ? " GST is not stated on one line." : $" GST is not stated on {missingGst} lines.";
        if (orderTermsText.Length > 0) text += " " + orderTermsText;
        PreviewNote.Text = text;
        PreviewNote.Visibility = Visibility.Visible;
    }
}
