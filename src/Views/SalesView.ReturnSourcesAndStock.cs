/*
 * Works out, for each return line on the counter invoice, which of the selected customer's posting
 * or posted invoices it comes back against, newest first, prices each share at that invoice's own
 * rate and tax, and writes the outcome into the line's hint. A line that stops coming back loses
 * its sources and gets its stock hint again from FillStockAsync. Both methods capture a form read
 * first and give up after any await once IsCurrent reports it stale, so an older result never
 * overwrites a newer edit.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Sales: the counter invoice, and the register of those already made.</summary>
public partial class SalesView : UserControl
{
    /// <summary>
    /// Fills the costing from the lines it returns against — each invoice's own rate and its own
    /// tax — and says which invoices, or why there are none to come back against. A line that is
    /// no longer coming back drops its sources and shows its stock again.
    /// </summary>
    async Task FillReturnAsync()
    {
        FormRead? read = CaptureFormRead();
        if (read is null)
        {
            return;
        }

        Guid? customer = (CustomerInput.SelectedItem as CustomerChoice)?.Id;
        string who = (CustomerInput.SelectedItem as CustomerChoice)?.Name ?? "this customer";
        foreach (SalesLineDraft each in lineDrafts.ToList())
        {
            // Lines not coming back, with no item, or with no customer only need clearing, and
            // only if they had sources.
            if (!each.IsComingBack || each.Item is not { } item || customer is null)
            {
                if (each.BackFrom.Count > 0)
                {
                    each.BackFrom = Array.Empty<ReturnSource>();
                    // Passing false keeps any lot already typed on the line.
                    await FillStockAsync(each, false, null);
                    if (!IsCurrent(read))
                    {
                        return;
                    }
                }

                continue;
            }

            decimal? asked = LineNumbers.Read(each.Quantity);
            // A return's quantity is entered negative, so wanted is its size: "-3" gives 3.
            decimal wanted = -asked!.Value;
            List<ReturnSource> sources = [];
            decimal taken = 0;
            // Ties on date go by Number under NaturalOrder, still descending.
            IEnumerable<SalesInvoiceSummary> invoices = (book?.Invoices ?? [])
                .Where(invoice => invoice.CustomerId == customer && invoice.State is "posting" or "posted")
                .OrderByDescending(invoice => invoice.InvoiceDate)
                .ThenByDescending(invoice => invoice.Number, NaturalOrder.Instance);
            foreach (SalesInvoiceSummary invoice in invoices)
            {
                if (taken >= wanted)
                {
                    break;
                }

                // Invoice details come through the cache, so the staleness check after it is
                // needed before touching the line.
                SalesInvoiceDetail? detail = await CachedInvoiceAsync(invoice.InvoiceId);
                if (!IsCurrent(read))
                {
                    return;
                }

                foreach (Domain.Sales.SalesInvoiceLine line in detail?.Lines.Where(candidate => candidate.ItemId == item.Id) ?? [])
                {
                    // Only what has not already come back can be returned again.
                    decimal left = line.Quantity - line.ReturnedQuantity;
                    if (left <= 0 || taken >= wanted)
                    {
                        continue;
                    }

                    // Example: left 5, wanted 3, taken 1 gives take 2, and taken becomes 3, which
                    // stops the loops.
                    decimal take = Math.Min(left, wanted - taken);
                    taken += take;
                    // Value is in minor units: 2 × rate 15050 = 30100.
                    long value = (long)decimal.Round(take * line.RateMinor, MidpointRounding.AwayFromZero);
                    // An intra split rounds each half-rate tax on its own and doubles it, which
                    // can differ from the whole: value 101 at 500 bp gives 2 × 3 = 6 rather than
                    // 5.
                    long tax = detail.TaxSplit == "intra" ? 2 * (long)decimal.Round(value * line.TaxRateBp / 20000m, MidpointRounding.AwayFromZero)
                                                          : (long)decimal.Round(value * line.TaxRateBp / 10000m, MidpointRounding.AwayFromZero);
                    // ValueMinor carries value plus tax, which the credit note total sums.
                    sources.Add(new ReturnSource(invoice.InvoiceId, detail.Number, line, take, value + tax));
                }
            }

            each.BackFrom = sources;
            ReturnSource? first = sources.FirstOrDefault();
            if (first is not null)
            {
                // Rate and GST follow the newest source, 15050 minor showing as "150.5"; a tax
                // rate with no matching choice keeps the current GST.
                each.Rate = (first.Line.RateMinor / 100m).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
                each.Gst = Array.Find(GstChoices, choice => choice.RateBp == first.Line.TaxRateBp) ?? each.Gst;
            }

            // No sources, too few left, or a full match each get their own hint.
            each.Hint = sources.Count == 0
                ? $"{item.Name} was not invoiced to {who}, or has all come back already, so it cannot come back on this invoice."
                : taken < wanted
                    ? $"Only {SalesWords.Quantity(taken, item.Unit)} of {item.Name} invoiced to {who} has not come back yet."
                    : $"Coming back against {string.Join(" and ", sources.Select(source => source.Number))}"
                        + $"  ·  a credit note of {SalesWords.Rupees(sources.Sum(source => source.ValueMinor))} with GST, for approval.";
        }
    }

    /// <summary>
    /// Tells a draft what its store holds, and — for a tracked item, when the code is empty or
    /// <paramref name="overwriteLot"/> is set — which lot holds the most of it, with the quantity.
    /// That is the prompt, now for whatever came off an order as for what was typed;
    /// <paramref name="overwriteLot"/> is for an order's own rows, which replace the item's default.
    /// </summary>
    async Task FillStockAsync(SalesLineDraft draft, bool overwriteLot, string? ordered)
    {
        FormRead? read = CaptureFormRead();
        if (read is null)
        {
            return;
        }

        // Without an item, store, stock reader or legal entity, the hint falls back to the order
        // text, or empty.
        if (draft.Item is not { } item || StoreInput.SelectedItem is not StoreChoice store
            || stock is not { } reader || entity is not { } legal)
        {
            draft.Hint = ordered ?? string.Empty;
            return;
        }

        CellResult<IReadOnlyList<StockLocation>> result = await reader.ListLocationsAsync(legal.LegalEntityId, item.Id, CancellationToken.None);
        // The result is dropped if, during the await, the form moved on, the reader was replaced,
        // the draft was removed, or its item or the store changed.
        if (!IsCurrent(read) || !ReferenceEquals(stock, reader) || !lineDrafts.Contains(draft)
            || draft.Item?.Id != item.Id || (StoreInput.SelectedItem as StoreChoice)?.Id != store.Id)
        {
            return;
        }

        List<StockLocation> held = (result.Value ?? []).Where(location =>
            location.WarehouseId == store.Id && location.Status == "available" && location.OnHand > 0).ToList();
        decimal total = held.Sum(location => location.OnHand);
        // A failed read shows no stock text, leaving just the order text.
        string situation = !result.Ok ? string.Empty
            : total <= 0 ? $"none available in {store.Code}"
            : $"{SalesWords.Quantity(total, item.Unit)} available in {store.Code}";
        if (item.TrackingMode is "lot" or "serial")
        {
            // A lot already on the line is kept unless overwriteLot is set; if no location has a
            // lot code, the lot is cleared.
            if (overwriteLot || draft.Lot.Trim().Length == 0)
            {
                StockLocation? largest = held.Where(location => location.LotCode is { Length: > 0 }).OrderByDescending(location => location.OnHand).FirstOrDefault();
                draft.Lot = largest?.LotCode ?? string.Empty;
                if (largest is not null)
                {
                    situation += $"  ·  lot {largest.LotCode} has {SalesWords.Quantity(largest.OnHand, item.Unit)}";
                }
            }
        }

        // Empty parts are left out, so no stray separator appears.
        draft.Hint = string.Join("  ·  ", new[] { ordered, situation }.Where(part => !string.IsNullOrEmpty(part)));
    }
}
