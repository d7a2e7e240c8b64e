using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using static Dalvodor.Windows.ClientGate.Domain.Purchase.PurchaseWords;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Purchases: the supplier catalogue, the purchase orders, and the goods
/// receipts of one ordering cycle.
/// </summary>
public partial class PurchasesView
{
    /// <summary>
    /// Suppliers, items, deliver-to stores, and expense accounts, loaded once
    /// on first need. The supplier choices add to the active suppliers from
    /// masters every supplier the purchase book already knows, so a seeded or
    /// legacy account quoted as a supplier code bears a name here too.
    /// </summary>
    private async Task<bool> EnsureReferencesAsync()
    {
        if (referencesLoaded)
        {
            return true;
        }

        var entity = this.entity;
        if (entity == null)
        {
            return false;
        }

        var partiesTask = PagePartiesAsync();
        var itemsTask = PageItemsAsync();
        var storesTask = masters?.ListWarehousesAsync(null, CancellationToken.None);
        var chartTask = ledger?.ListAccountsAsync(entity.LegalEntityId, CancellationToken.None);
        var sitesTask = masters?.ListSitesAsync(CancellationToken.None);
        var pending = new List<Task> { partiesTask, itemsTask };
        if (sitesTask != null) pending.Add(sitesTask);
        if (storesTask != null) pending.Add(storesTask);
        if (chartTask != null) pending.Add(chartTask);
        // All fetches run concurrently. The awaits below only collect results that have already
        // finished.
        await Task.WhenAll(pending);
        var parties = await partiesTask;
        var catalog = await itemsTask;
        // A service that is absent or returns no value yields an empty list rather than null, so
        // the projections below never see null.
        var warehouses = (storesTask == null ? null : (await storesTask).Value)
            ?? Array.Empty<Warehouse>();
        var chart = (chartTask == null ? null : (await chartTask).Value) ?? Array.Empty<Account>();
        // Sites give each store its state code, which the GST preview uses. A warehouse whose site
        // is unknown gets a null state.
        var siteStates = (sitesTask == null ? null : (await sitesTask).Value)?
                .ToDictionary(site => site.SiteId, site => site.StateCode)
            ?? [];
        suppliers = parties
            .Where(party => party.IsSupplier && party.State == "active")
            .OrderBy(party => party.LegalName ?? party.PartyCode, StringComparer.CurrentCulture)
            .Select(party => new SupplierChoice(
                party.PartyId, party.PartyCode, party.TradeName ?? party.LegalName ?? party.PartyCode, null))
            .ToList();
        items = catalog.Where(item => item.State == "active")
            .OrderBy(item => item.ItemCode, StringComparer.Ordinal)
            .Select(item => new ItemChoice(
                item.ItemId, item.ItemCode, item.Name ?? item.ItemCode, item.UqcCode ?? "NOS", item.TrackingMode, item.HsnSacCode))
            .ToList();
        stores = warehouses.Where(warehouse => warehouse.State == "active")
            .OrderBy(warehouse => warehouse.WarehouseCode, StringComparer.Ordinal)
            .Select(warehouse => new StoreChoice(
                warehouse.WarehouseId, warehouse.WarehouseCode,
                warehouse.WarehouseCode + "  ·  " + warehouse.Name,
                siteStates.GetValueOrDefault(warehouse.SiteId)))
            .ToList();
        accounts = chart.OrderBy(account => account.AccountCode, StringComparer.Ordinal)
            .Select(account => new AccountChoice(account.AccountId, account.AccountCode, account.AccountName))
            .ToList();
        var readAny = suppliers.Count > 0 || items.Count > 0 || accounts.Count > 0;
        // The book's suppliers are appended after the sorted active list, so they fall at the end
        // unsorted. The Id check keeps each supplier listed once.
        foreach (var known in book?.Suppliers ?? [])
        {
            if (!suppliers.Any(supplier => supplier.Id == known.SupplierId))
            {
                suppliers.Add(new SupplierChoice(
                    known.SupplierId, known.SupplierCode, known.SupplierName ?? known.SupplierCode, null));
            }
        }

        // The load counts as done only if something came back, so a failed or empty fetch is
        // retried on the next call. Stores alone do not count.
        referencesLoaded = readAny;
        return referencesLoaded;
    }

    /// <summary>Pages masters parties, up to ten pages of 200.</summary>
    private async Task<IReadOnlyList<PartySummary>> PagePartiesAsync()
    {
        var parties = new List<PartySummary>();
        string? cursor = null;
        // The page limit caps parties at 2000. Past that, later parties are silently left out. A
        // failed page stops paging but keeps the pages already read.
        for (var page = 0; page < 10 && masters != null; page++)
        {
            var result = await masters.ListPartiesAsync(
                new PartyFilter(null, null, null, 200, cursor), CancellationToken.None);
            if (!result.Ok || result.Value == null)
            {
                break;
            }

            parties.AddRange(result.Value.Parties);
            cursor = result.Value.NextCursor;
            if (cursor == null)
            {
                break;
            }
        }

        return parties;
    }

    /// <summary>Pages the item catalogue, up to twenty pages of 200.</summary>
    private async Task<IReadOnlyList<ItemSummary>> PageItemsAsync()
    {
        var catalogItems = new List<ItemSummary>();
        string? cursor = null;
        // Capped at twenty pages, so at most 4000 catalogue items.
        for (var page = 0; page < 20 && masters != null; page++)
        {
            var result = await masters.ListItemsAsync(
                new ItemFilter(null, null, null, 200, cursor), CancellationToken.None);
            if (!result.Ok || result.Value == null)
            {
                break;
            }

            catalogItems.AddRange(result.Value.Items);
            cursor = result.Value.NextCursor;
            if (cursor == null)
            {
                break;
            }
        }

        return catalogItems;
    }

    /// <summary>
    /// The supplier of the document row in view — the "from this supplier"
    /// affordances target it rather than whatever is merely highlighted.
    /// </summary>
    private SupplierChoice? SelectedRowSupplier()
    {
        var supplierId = (DocumentList.SelectedItem as PurchaseRow)?.Data.SupplierId;
        // Returns null when the row's supplier is not among the loaded choices, and callers then
        // fall back to the first supplier.
        return supplierId == null ? null : suppliers.Find(supplier => supplier.Id == supplierId);
    }

    /// <summary>Clears the form to its ordering posture: the supplier in view
    /// (or the first), expected a week out, the usual store pre-picked.</summary>
    private void PrepareNewOrder()
    {
        FormNote.Text = string.Empty;
        Show(SupplierRow, StoreRow, DatesRow, Text1Row, LinesRow, NotesRow);
        SupplierInput.ItemsSource = suppliers;
        SupplierInput.SelectedItem = SelectedRowSupplier() ?? suppliers.FirstOrDefault();
        StoreLabel.Text = "Deliver to";
        StoreInput.ItemsSource = stores;
        // Passing null asks for the latest posted receipt of any supplier.
        StoreInput.SelectedItem = stores.Find(store => store.Id == UsualStore(null)) ?? stores.FirstOrDefault();
        // With a single store the row is hidden but that store is still selected.
        StoreRow.Visibility = stores.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        Date1Label.Text = "Expected by";
        Date1Input.Text = Day(asAt.AddDays(7));
        Date2Row.Visibility = Visibility.Collapsed;
        Text1Label.Text = "Supplier's quotation no. (optional)";
        UseLineTemplate(order: true);
        lineDrafts.Clear();
        lineDrafts.Add(NewOrderLine());
        LinesHost.ItemsSource = lineDrafts;
        FormSubmit.Content = "Place order";
        SupplierInput.Focus();
        // Started without awaiting. Its result presumably feeds the supplier's state used in the
        // preview.
        _ = ReadSupplierAsync();
    }

    /// <summary>A fresh order line at the first of the order GST choices.</summary>
    private LineDraft NewOrderLine()
    {
        return new LineDraft(items, null, true, null, false)
        {
            Gst = LineDraft.OrderGstChoices[0],
        };
    }

    /// <summary>
    /// Switches the repeating lines' template and header between the order
    /// shape and the receipt shape.
    /// </summary>
    private void UseLineTemplate(bool order)
    {
        LinesHost.ItemTemplate = (DataTemplate)FindResource(order ? "OrderLineDraftTemplate" : "LineDraftTemplate");
        OrderLinesHeader.Visibility = order ? Visibility.Visible : Visibility.Collapsed;
        ReceiptLinesHeader.Visibility = order ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The store a supplier's goods usually come to — from their latest
    /// posted receipt, else the latest receipt of all.</summary>
    private Guid? UsualStore(Guid? supplierId)
    {
        // A posted receipt from this supplier comes first. Failing that, the latest receipt of any
        // state or supplier is used. With no receipts at all the result is null, and callers take
        // the first store.
        return (book?.Receipts ?? [])
            .Where(receipt => receipt.State == "posted"
                && (supplierId == null || receipt.SupplierId == supplierId))
            .OrderByDescending(receipt => receipt.ReceivedOn)
            .Select(receipt => (Guid?)receipt.WarehouseId)
            .FirstOrDefault()
            ?? (book?.Receipts ?? [])
                .OrderByDescending(receipt => receipt.ReceivedOn)
                .Select(receipt => (Guid?)receipt.WarehouseId)
                .FirstOrDefault();
    }

    /// <summary>
    /// The live reckoning of the order as typed: priced goods plus planned GST,
    /// split by whether the supplier and the store share a state, and a count
    /// of the priced lines whose GST is not stated.
    /// </summary>
    private void RenderOrderPreview()
    {
        // Only the new-order form shows this preview. The receipt form shares the line drafts but
        // must not render it.
        if (form != PurchaseForm.NewOrder)
        {
            return;
        }

        var priced = 0m;
        var gst = 0m;
        var pricedLines = 0;
        var unstated = 0;
        foreach (var draft in lineDrafts)
        {
            // Lines without an amount are neither priced nor counted as unstated, so a blank line
            // never triggers the "GST is not stated" note.
            if (draft.Amount is not { } amount)
            {
                continue;
            }

            pricedLines++;
            priced += amount;
            if (draft.Gst?.RateBp is { } rateBp)
            {
                // Rate is in basis points, so 10000 bp is 100%. Example: 1,000.00 at 1800 bp gives
                // 180.00. Each line's GST is rounded to the paise on its own before summing, so
                // the total can differ from rounding the summed goods once.
                gst += decimal.Round(amount * rateBp / 10000M, 2, MidpointRounding.AwayFromZero);
            }
            else
            {
                unstated++;
            }
        }

        // With no priced line there is nothing to reckon, so the note is hidden rather than
        // showing a zero total.
        if (pricedLines == 0)
        {
            PreviewNote.Visibility = Visibility.Collapsed;
            return;
        }

        // Amounts are carried as whole paise from here on, so the CGST/SGST halves split an
        // integer and always add back to the total.
        var pricedPaise = (long)decimal.Round(priced * 100);
        var gstPaise = (long)decimal.Round(gst * 100);
        var store = (StoreInput.SelectedItem as StoreChoice)?.StateCode;
        // The intra/inter-state split needs both states known. With either state missing it falls
        // back to a plain GST figure, and a zero GST reads "no GST" whatever the states.
        var gstPart =
            gstPaise == 0 ? "no GST"
            : supplierState != null && store != null
                ? supplierState == store
                    ? $"CGST {Rupees(gstPaise / 2)} + SGST {Rupees(gstPaise - gstPaise / 2)}, the supplier is in the same state"
                    : $"IGST {Rupees(gstPaise)}, the supplier is in another state"
            : $"GST {Rupees(gstPaise)}";
        var text = $"Comes to {Rupees(pricedPaise + gstPaise)}: goods {Rupees(pricedPaise)} + {gstPart}.";
        if (unstated > 0)
        {
            text += unstated == 1
                ? " GST is not stated on one line."
                : $" GST is not stated on {unstated} lines.";
        }

        if (orderTermsText.Length > 0)
        {
            text += " " + orderTermsText;
        }

        PreviewNote.Text = text;
        PreviewNote.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Clears the form to its recording posture: against the targeted order
    /// when there is one, else with one line for the pending item.
    /// </summary>
    private void PrepareReceive()
    {
        FormNote.Text = string.Empty;
        Show(SupplierRow, OrderRow, StoreRow, DatesRow, Text1Row, AmountRow,
            TransporterRow, VehicleRow, EwayRow, LinesRow, NotesRow);
        UseLineTemplate(order: false);
        SupplierInput.ItemsSource = suppliers;
        var orderId = formTarget;
        var order = orderId == null ? null : book?.Orders.FirstOrDefault(order => order.OrderId == orderId);
        // A targeted order fixes the supplier. If that supplier is not among the choices, the
        // selection becomes null rather than falling back.
        SupplierInput.SelectedItem = order != null
            ? suppliers.Find(supplier => supplier.Id == order.SupplierId)
            : SelectedRowSupplier() ?? suppliers.FirstOrDefault();
        StoreInput.ItemsSource = stores;
        // A store already pending wins over the one guessed from history.
        var usual = pendingStore ?? UsualStore(order?.SupplierId);
        StoreInput.SelectedItem = stores.Find(store => store.Id == usual) ?? stores.FirstOrDefault();
        StoreRow.Visibility = stores.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        Date1Label.Text = "Challan date";
        Date1Input.Text = Day(asAt);
        Date2Label.Text = "Received on";
        Date2Input.Text = Day(asAt);
        Text1Label.Text = "Challan number";
        AmountLabel.Text = "Freight and other charges (₹), if any";
        AmountHint.Text = "Spread into the stock's cost by value.";
        lineDrafts.Clear();
        LinesHost.ItemsSource = lineDrafts;
        // Lines are cleared before the order choices are rebuilt, presumably so a chosen order can
        // fill lines from itself.
        RebuildOrderChoices(order?.OrderId);
        // Only a receipt without an order starts with one line; the line is empty when no item is
        // pending.
        if (order == null)
        {
            var starting = pendingItem;
            // Prefers the loaded catalogue instance of the pending item, but keeps the pending one
            // if it is absent from the active catalogue.
            var chosen = starting == null
                ? null
                : items.Find(item => item.Id == starting.Id) ?? starting;
            var draft = new LineDraft(items, chosen, true, null, labelsTracking: true);
            if (draft.Item != null)
            {
                draft.Hint = TrackingHint(draft.Item);
            }

            lineDrafts.Add(draft);
        }

        FormSubmit.Content = "Record delivery";
        Text1Input.Focus();
    }
}
