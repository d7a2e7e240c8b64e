/*
 * Paints the masters screen from the view's fields and handles every operator action on it. The
 * Render methods rebuild the state card, insight strip, list grids, action buttons and detail pane
 * from fields that Load and the selection handlers fill. The handlers for selection, search, alias
 * lookup, party setup, battery serials and the item form start reads or writes on the reader and
 * then repaint. The async handlers capture the reader before awaiting, and most also capture
 * bindingGeneration; each drops its reply if a Bind moved them. Item writes go through OpenForm,
 * which sets form and shows that form's fields, and OnFormSubmit, which switches on form to pick
 * the write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Masters = Dalvodor.Windows.ClientGate.Domain.Masters;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class MastersView
{
    /// <summary>
    /// The checks run in priority order: no reader, then a recorded failure, then a cache-served
    /// catalog, then the normal subtitle. For example, a cached reader with a failure shows the
    /// failure card.
    /// </summary>
    private void RenderState()
    {
        if (reader is null)
        {
            SubtitleText.Text = "No development tenant is recorded on this machine, so there is no catalog to read.";
            StateCard.Visibility = Visibility.Visible;
            StateTitle.Text = "Not signed in to a cell";
            StateText.Text = "Record a development tenant with ops/local/dev-tenant.sh create, then sign in on the Session screen.";
            return;
        }

        if (failure is not null)
        {
            SubtitleText.Text = "The cell did not answer the whole catalog.";
            StateCard.Visibility = Visibility.Visible;
            StateTitle.Text = failure.IsRefusal ? "The cell refused: " + failure.Code : "The cell could not be read";
            StateText.Text = failure.Detail;
            return;
        }

        // The pattern matches only a CachedMastersReader whose LastServedFromCache holds a value;
        // that value is shown in local time.
        if (reader is Masters.CachedMastersReader { LastServedFromCache: { } cachedAt })
        {
            SubtitleText.Text =
                $"Items, customers, suppliers and stores from this machine's cache, last read from the cell at {cachedAt.ToLocalTime():HH:mm:ss}.";
            StateCard.Visibility = Visibility.Visible;
            StateTitle.Text = "Showing the catalog from this machine";
            StateText.Text =
                "The cell could not be reached, so these lists come from the local cache: bounded reference data, never a balance or a document state. They may be behind, and nothing can be written until the cell answers.";
            return;
        }

        // readAt is null until a read passes the category check, so the subtitle shows no time
        // before the first full read.
        StateCard.Visibility = Visibility.Collapsed;
        SubtitleText.Text = readAt is { } loadedAt
            ? $"Items, customers, suppliers and stores, read from the cell at {loadedAt:HH:mm:ss}."
            : "Items, customers, suppliers and stores, read from the cell.";
    }

    // One strip: how big the catalog is, and the two checks an operator must
    // not miss — HSN on items, GSTIN on parties — with the per-flag views one
    // click away.
    private void RenderInsight()
    {
        // The host is cleared on every call, so repeated renders replace the strip instead of
        // stacking strips; with no reader no strip is drawn.
        InsightHost.Children.Clear();
        if (reader is null)
        {
            return;
        }

        // retired is derived from the total: 120 items with 110 active gives 10 deactivated.
        // unclassified counts only active items, the same rule as the Missing HSN / SAC rail view.
        var active = items.Count(row => row.IsActive);
        var retired = items.Count - active;
        var unclassified = items.Count(row => row.IsActive && row.NeedsHsn);
        var customers = parties.Count(row => row.IsCustomer);
        var suppliers = parties.Count(row => row.IsSupplier);
        var unregistered = parties.Count(row => row.IsActive && row.NeedsRegistration);
        // Only warehouses whose State is exactly "active" (ordinal, so case matters) count as
        // receiving stock, whereas the Stores rail entry counts all warehouses.
        var openStores = warehouses.Count(row => string.Equals(row.State, "active", StringComparison.Ordinal));

        // The two check tiles are Good at zero and Warning otherwise. Their actions open rail
        // views by exact name, so renaming either view needs this text changed too.
        var tiles = new List<InsightItem>
        {
            new(active.ToString("N0", CultureInfo.CurrentCulture), "items in use"),
            new(customers.ToString("N0", CultureInfo.CurrentCulture), "customers"),
            new(suppliers.ToString("N0", CultureInfo.CurrentCulture), "suppliers"),
            new(openStores.ToString("N0", CultureInfo.CurrentCulture), "stores receiving stock"),
            new(unclassified.ToString("N0", CultureInfo.CurrentCulture), "missing HSN or SAC",
                unclassified == 0 ? TileTone.Good : TileTone.Warning,
                () => Open("Missing HSN / SAC"),
                "Show the items that cannot appear on a tax invoice until they are classified"),
            new(unregistered.ToString("N0", CultureInfo.CurrentCulture), "without a GSTIN",
                unregistered == 0 ? TileTone.Good : TileTone.Warning,
                () => Open("Without a GSTIN"),
                "Show the parties that cannot be billed under GST"),
        };

        // The deactivated tile appears only when at least one item is inactive.
        if (retired > 0)
        {
            tiles.Add(new InsightItem(retired.ToString("N0", CultureInfo.CurrentCulture), "deactivated",
                TileTone.Neutral,
                () => Open("Deactivated"),
                "Show the items kept because documents still point at them"));
        }

        InsightHost.Children.Add(InsightStrip.Build(this, tiles));
    }

    /// <summary>
    /// How the catalog breaks down by category, and where stock can live.
    /// </summary>
    private StackPanel BuildCategoryMix()
    {
        // Lists the largest categories as proportional bars, with a site and store count below.
        var face = new StackPanel();
        PaneFacts.Heading(this, face, "Catalog by category");

        // Counts are grouped by CategoryKey, sorted by count descending with ties broken by key,
        // so the order is stable between renders. For example, battery 40, cable 12, adapter 12
        // gives battery, adapter, cable.
        var byCategory = items
            .GroupBy(row => row.CategoryKey, StringComparer.Ordinal)
            .Select(group => (Key: group.Key, Count: group.Count()))
            .OrderByDescending(entry => entry.Count)
            .ThenBy(entry => entry.Key, StringComparer.Ordinal)
            .ToList();
        if (byCategory.Count == 0)
        {
            PaneFacts.Note(this, face, "No items yet.");
        }
        else
        {
            // max is the largest count, so the top category's bar fills its whole track and the
            // others are scaled to it.
            var max = byCategory.Max(entry => entry.Count);
            // Only the six largest categories get a row; smaller ones are left out of the chart.
            foreach (var entry in byCategory.Take(6))
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

                var label = ChartPrimitives.Text(this, entry.Key, "AxisLabel");
                label.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(label, 0);
                row.Children.Add(label);

                var track = new Grid { VerticalAlignment = VerticalAlignment.Center, Height = 10 };
                // The bar takes the category's share of the track in a star column, so it
                // rescales when the pane is resized.
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(entry.Count, GridUnitType.Star) });
                // The second star column takes the remainder. With max 40 and a count of 12, the
                // bar column gets 12 parts and the spacer 28, so the bar covers 30% of the track;
                // for the top category the spacer is 0 parts.
                track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(max - entry.Count, GridUnitType.Star) });
                // The rail spans both columns as the background, and the bar, added after it and
                // left in column 0, draws over it.
                var rail = ChartPrimitives.Track(ChartPrimitives.Token(this, "SeriesTrack"), 10);
                Grid.SetColumnSpan(rail, 2);
                track.Children.Add(rail);
                var bar = ChartPrimitives.HorizontalSegment(ChartPrimitives.Token(this, "Series1"), 0, 10, true);
                // A NaN width means automatic, so together with Stretch the bar fills its star
                // column instead of keeping a fixed width.
                bar.Width = double.NaN;
                bar.HorizontalAlignment = HorizontalAlignment.Stretch;
                track.Children.Add(bar);
                Grid.SetColumn(track, 1);
                row.Children.Add(track);

                var count = ChartPrimitives.Text(this, entry.Count.ToString("N0", CultureInfo.CurrentCulture), "AxisLabel");
                count.HorizontalAlignment = HorizontalAlignment.Right;
                count.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(count, 2);
                row.Children.Add(count);
                face.Children.Add(row);
            }
        }

        // Stores follow the same active-only rule as the insight strip, while every site is
        // counted.
        var warehouseCount = warehouses.Count(row => string.Equals(row.State, "active", StringComparison.Ordinal));
        PaneFacts.Note(this, face, $"{this.sites.Count.ToString("N0", CultureInfo.CurrentCulture)} site(s) · {warehouseCount.ToString("N0", CultureInfo.CurrentCulture)} store(s) receiving stock");
        return face;
    }

    /// <summary>
    /// Shows the one grid for the current area and fills it, narrowed by the selected rail view's
    /// predicate when it has one.
    /// </summary>
    private void RenderList()
    {
        ListsHost.Visibility = Visibility.Visible;
        ItemGrid.Visibility = area == MastersArea.Items ? Visibility.Visible : Visibility.Collapsed;
        PartyGrid.Visibility = area == MastersArea.Parties ? Visibility.Visible : Visibility.Collapsed;
        StoreGrid.Visibility = area == MastersArea.Stores ? Visibility.Visible : Visibility.Collapsed;
        // view is null until a rail entry is chosen, so the title falls back to Items.
        ListTitle.Text = view?.Name ?? "Items";

        switch (area)
        {
            case MastersArea.Parties:
            {
                // With a predicate a new filtered list is built; without one the grid is given the
                // shared parties list itself.
                var filtered = view?.PartyFilter is { } partyFilter ? parties.Where(partyFilter).ToList() : parties;
                ListNote.Text = "Search matches the code, the names and any GSTIN.";
                // Clear first so the grid does not keep a stale selection; the
                // previous party is kept only if it is still here.
                var keep = showParty ?? (PartyGrid.SelectedItem as PartySummary)?.PartyId ?? party?.PartyId;
                PartyGrid.ItemsSource = null;
                PartyGrid.ItemsSource = filtered;
                // If the kept id is filtered out or not on the loaded pages, no row is selected.
                if (keep is { } kept && filtered.Find(party => party.PartyId == kept) is { } match)
                {
                    PartyGrid.SelectedItem = match;
                    PartyGrid.ScrollIntoView(match);
                }
                ListCount.Text = Count(filtered.Count, "party", "parties");
                // Load more shows only while the last party page returned a cursor.
                LoadMoreButton.Visibility = !string.IsNullOrEmpty(partyCursor) ? Visibility.Visible : Visibility.Collapsed;
                break;
            }
            // The default branch serves the Stores area; stores are neither filtered nor paged.
            default:
                ListNote.Text = "Where stock is received, built and shipped. Stores hang under a site, a site under a legal entity.";
                StoreGrid.ItemsSource = null;
                StoreGrid.ItemsSource = warehouses;
                ListCount.Text = Count(warehouses.Count, "store");
                LoadMoreButton.Visibility = Visibility.Collapsed;
                break;
            // Unlike parties, no item row is reselected here, but the item field is untouched, so
            // the detail pane keeps showing the last loaded item.
            case MastersArea.Items:
                var shown = view?.ItemFilter is { } itemFilter ? items.Where(itemFilter).ToList() : items;
                ListNote.Text = "Code, current name and classification. Search matches the code, the name and every active alias.";
                // Same as parties: never leave a stale last row selected.
                ItemGrid.ItemsSource = null;
                ItemGrid.ItemsSource = shown;
                ListCount.Text = Count(shown.Count, "item");
                LoadMoreButton.Visibility = !string.IsNullOrEmpty(itemCursor) ? Visibility.Visible : Visibility.Collapsed;
                break;
        }
    }

    /// <summary>
    /// Formats a count with its noun. Count(1, "item") gives "1 item", Count(0, "item") gives "0
    /// items", and Count(1200, "party", "parties") gives "1,200 parties" in a culture that groups
    /// with commas.
    /// </summary>
    private static string Count(int count, string singular, string? plural = null)
        => count == 1
            ? "1 " + singular
            : count.ToString("N0", CultureInfo.CurrentCulture) + " " + (plural ?? singular + "s");

    /// <summary>
    /// Sets visibility by area, and sets enabled state from canWrite, the loaded selection and the
    /// open form.
    /// </summary>
    private void RenderActions()
    {
        var isItems = area == MastersArea.Items;
        ItemActions.Visibility = area == MastersArea.Stores ? Visibility.Collapsed : Visibility.Visible;
        NewItemButton.Visibility = isItems ? Visibility.Visible : Visibility.Collapsed;
        NewPartyButton.Visibility = area == MastersArea.Parties ? Visibility.Visible : Visibility.Collapsed;
        PartyDetailsButton.Visibility = NewPartyButton.Visibility;
        // Party buttons need a party writer as well as the write right; details also need a loaded
        // party whose State is "active".
        NewPartyButton.IsEnabled = canWrite && partyWriter is not null;
        PartyDetailsButton.IsEnabled = NewPartyButton.IsEnabled && party?.State == "active";
        ReviseButton.Visibility = NewItemButton.Visibility;
        AliasAddButton.Visibility = NewItemButton.Visibility;
        DeactivateButton.Visibility = NewItemButton.Visibility;

        var open = item is not null;
        // Item buttons stay disabled while any form is open, so a second form cannot replace one
        // being filled. The `!` on item relies on `open` being tested first in the && chain.
        NewItemButton.IsEnabled = canWrite && reader is not null && form == MastersForm.None;
        ReviseButton.IsEnabled = canWrite && open && item!.IsActive && form == MastersForm.None;
        AliasAddButton.IsEnabled = ReviseButton.IsEnabled;
        DeactivateButton.IsEnabled = ReviseButton.IsEnabled;
        // Import depends only on the write right and a reader, not on the area or an open form.
        ImportButton.IsEnabled = canWrite && reader is not null;
    }
}

public partial class MastersView
{
    /// <summary>
    /// A null or non-MasterView selection is ignored. Otherwise the rail choice sets both the area
    /// and the filter, and any open form is closed because it was filled for the previous list.
    /// </summary>
    private void OnViewChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewList.SelectedItem is not MasterView chosen)
        {
            return;
        }

        view = chosen;
        area = chosen.Area;
        CloseForm();
        RenderList();
        RenderActions();
        RenderDetail();
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        SearchPlaceholder.Visibility = SearchInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Enter takes the same path as the search button.
    /// </summary>
    private void OnSearchKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OnSearchClicked(sender, e);
        }
    }

    private void OnSearchClicked(object sender, RoutedEventArgs e)
    {
        var text = SearchInput.Text.Trim();
        // Whitespace-only text clears the search to null, so the next read is unfiltered. Each
        // search reloads all seven lists, not just the one on screen.
        search = text.Length == 0 ? null : text;
        Load();
    }

    /// <summary>Re-read the cell for the list the operator is on.</summary>
    public void Refresh() => Load();

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => Refresh();

    private void OnLoadMoreClicked(object sender, RoutedEventArgs e) => LoadMore();

    /// <summary>
    /// Loads the detail and the revision history of the selected item row, closing any form that
    /// was filled for the previous item.
    /// </summary>
    private async void OnItemSelected(object sender, SelectionChangedEventArgs e)
    {
        if (ItemGrid.SelectedItem is not ItemSummary row)
        {
            return;
        }

        var masters = reader;
        if (masters is null)
        {
            return;
        }

        CloseForm();

        // Detail and its revision history are two reads, each guarded against
        // a reload or another selection landing in between.
        var generation = bindingGeneration;
        var detail = await masters.GetItemAsync(row.ItemId);
        // For example, if the operator selects A and then B, A's reply arrives while the grid
        // shows B and is dropped here, leaving B's own handler to fill the pane.
        if (generation != bindingGeneration || !ReferenceEquals(masters, reader)
            || ItemGrid.SelectedItem is not ItemSummary current
            || current.ItemId != row.ItemId)
        {
            return;
        }

        var history = await masters.ListItemRevisionsAsync(row.ItemId);
        if (generation != bindingGeneration || !ReferenceEquals(masters, reader)
            || ItemGrid.SelectedItem is not ItemSummary again
            || again.ItemId != row.ItemId)
        {
            return;
        }

        // Both results are applied together after both checks, so the detail and the history
        // always belong to the same row. A failed detail read also records the failure and
        // repaints the state card.
        item = detail.Value;
        revisions = history.Value ?? [];
        if (!detail.Ok)
        {
            failure = detail.Failure;
            RenderState();
        }

        RenderActions();
        RenderDetail();
    }

    /// <summary>
    /// Loads one party's detail, and keeps it only while the same reader is bound and the grid
    /// still shows that party.
    /// </summary>
    private async void OnPartySelected(object sender, SelectionChangedEventArgs e)
    {
        if (PartyGrid.SelectedItem is not PartySummary row)
        {
            return;
        }

        var masters = reader;
        if (masters is null)
        {
            return;
        }

        var detail = await masters.GetPartyAsync(row.PartyId);
        if (!ReferenceEquals(masters, reader)
            || PartyGrid.SelectedItem is not PartySummary current
            || current.PartyId != row.PartyId)
        {
            return;
        }

        party = detail.Value;
        // A detail fetch that succeeds proves the row is current. If it fails,
        // `showParty` is kept so the same party is selected again on the next
        // read.
        if (detail.Ok && showParty is { } focused && focused == row.PartyId)
        {
            showParty = null;
        }
        if (!detail.Ok)
        {
            failure = detail.Failure;
            RenderState();
        }

        RenderActions();
        RenderDetail();
    }

    private void OnNewParty(object sender, RoutedEventArgs e)
    {
        OpenPartySetup(null);
    }

    private void OnPartyDetails(object sender, RoutedEventArgs e)
    {
        // RenderActions gates the button on the same active state; this check repeats it for the
        // handler itself.
        if (party is { State: "active" } selected)
        {
            OpenPartySetup(selected);
        }
    }

    /// <summary>
    /// Keeps at most one setup window: a second call brings the existing one to the front. Nothing
    /// opens without the write right and a party writer.
    /// </summary>
    private void OpenPartySetup(Masters.Party? selected)
    {
        if (!canWrite || partyWriter is null)
        {
            return;
        }
        if (partyWindow is not null)
        {
            partyWindow.Activate();
            return;
        }

        var window = new PartySetupWindow(partyWriter, selected)
        {
            Owner = Window.GetWindow(this),
        };
        partyWindow = window;
        // After a save, the saved party's id goes into showParty so that the reload's RenderList
        // reselects it.
        window.Saved += (_, _) =>
        {
            showParty = window.PartyId;
            Refresh();
        };
        window.Closed += (_, _) =>
        {
            // The Closed handler clears the field only if it still holds this window, since Bind
            // may already have ended it and dropped the reference.
            if (ReferenceEquals(partyWindow, window))
            {
                partyWindow = null;
            }
        };
        window.Show();
    }

    /// <summary>
    /// The body is cleared first, and each branch adds its own sections; parties and stores return
    /// before the item layout.
    /// </summary>
    private void RenderDetail()
    {
        DetailBody.Children.Clear();

        if (area == MastersArea.Parties)
        {
            RenderPartyDetail();
            return;
        }

        if (area == MastersArea.Stores)
        {
            DetailTitle.Text = "Sites and stores";
            DetailNote.Text = "Your sites and the warehouses where stock is received, stored and shipped. Add warehouses or update addresses in Company setup.";
            // One section per site. Blank address parts are skipped, so a site with an empty Line2
            // shows "Line1, City, Pincode", and each site's stores are matched by SiteId.
            foreach (var site in sites)
            {
                DetailBody.Children.Add(Section(site.SiteCode + " · " + site.Name,
                [
                    ("Address", string.Join(", ", new[] { site.Line1, site.Line2, site.City, site.Pincode }
                        .Where(part => !string.IsNullOrWhiteSpace(part)))),
                    ("State code", site.StateCode),
                    ("Stores", string.Join(", ", warehouses.Where(w => w.SiteId == site.SiteId).Select(w => w.WarehouseCode))),
                ]));
            }
            return;
        }

        var selected = item;
        // With no item loaded, the category chart is shown instead, but only when at least one
        // item exists.
        if (selected is null)
        {
            DetailTitle.Text = "Nothing selected";
            DetailNote.Text = "Choose an item to see its current revision, its units, the names it is known by, and its history.";
            if (items.Count > 0)
            {
                DetailBody.Children.Add(BuildCategoryMix());
            }
            return;
        }

        DetailTitle.Text = selected.ItemCode;
        DetailNote.Text = selected.CurrentRevision is { } revision
            ? $"{revision.Name} · revision {revision.RevisionNo.ToString(CultureInfo.CurrentCulture)}, {revision.Interval}"
            : "This item has no revision yet.";

        if (!selected.IsActive)
        {
            DetailBody.Children.Add(Notice(
                "Deactivated",
                $"Inactive from {selected.InactiveFrom:dd MMM yyyy}. It is kept because documents still point at it, and it cannot be revised or given new names.",
                "Warn"));
        }

        if (selected.CurrentRevision is { } current)
        {
            DetailBody.Children.Add(Section("Current revision",
            [
                ("Name", current.Name),
                ("Category", selected.CategoryKey),
                ("Brand", current.BrandName ?? "—"),
                ("Unit", current.UqcCode),
                ("HSN or SAC", current.HsnSacCode ?? "not classified"),
                ("Tracking", selected.TrackingMode),
                ("Effective", current.Interval),
            ]));
        }

        // The button is offered only for active items in the battery category that are not yet
        // serial-tracked, and it is enabled only with the write right.
        if (selected is { IsActive: true, CategoryKey: "battery" }
            && selected.TrackingMode != "serial")
        {
            var enableSerials = new Button
            {
                Content = "Enable individual serials",
                Style = (Style)FindResource("QuietButton"),
                Margin = new Thickness(0, 8, 0, 8),
                IsEnabled = canWrite && reader is not null,
                ToolTip = "Available before this battery has any stock movements. Existing stock history cannot be changed.",
            };
            enableSerials.Click += OnEnableBatterySerials;
            DetailBody.Children.Add(enableSerials);
        }

        if (selected.Attributes.Battery is { } battery)
        {
            DetailBody.Children.Add(Section("Battery", new (string, string)[]
            {
                ("Chemistry", battery.Chemistry),
                ("Nominal voltage", battery.NominalVoltageV.ToString("0.##", CultureInfo.CurrentCulture) + " V"),
                ("Capacity", battery.CapacityAh.ToString("0.##", CultureInfo.CurrentCulture) + " Ah"),
                ("Energy", battery.EnergyWh is { } energy ? energy.ToString("0.##", CultureInfo.CurrentCulture) + " Wh" : "—"),
                ("Cells", battery.CellCount.ToString("N0", CultureInfo.CurrentCulture) + (battery.Configuration is { Length: > 0 } ? " · " + battery.Configuration : string.Empty)),
            }));
        }

        if (selected.Attributes.Adapter is { } adapter)
        {
            DetailBody.Children.Add(Section("Charger",
            [
                ("Output", adapter.OutputVoltageV.ToString("0.##", CultureInfo.CurrentCulture) + " V · " + adapter.OutputCurrentA.ToString("0.##", CultureInfo.CurrentCulture) + " A"),
                ("Input", adapter.InputVoltageV is { } input ? input.ToString("0.##", CultureInfo.CurrentCulture) + " V" : "—"),
                ("Power", adapter.PowerW is { } power ? power.ToString("0.##", CultureInfo.CurrentCulture) + " W" : "—"),
                ("Connector", adapter.Connector ?? "—"),
            ]));
        }

        if (selected.Attributes.Cable is { } cable)
        {
            DetailBody.Children.Add(Section("Cable",
            [
                ("Function", cable.Function),
                ("Ends", string.Join(" → ", new[] { cable.ConnectorA, cable.ConnectorB }
                    .Where(end => !string.IsNullOrWhiteSpace(end)))),
                ("Rating", cable.PowerRatingW is { } rating ? rating.ToString("0.##", CultureInfo.CurrentCulture) + " W" : "—"),
                ("Length", cable.LengthM is { } length ? length.ToString("0.##", CultureInfo.CurrentCulture) + " m" : "—"),
            ]));
        }

        // Lists every unit whose factor is not 1 or whose code differs from the current revision's
        // unit. With PCS×1 and BOX×10 under a PCS revision, only BOX is shown as "10 base units".
        // With no revision, every unit is listed.
        var extraUnits = new List<Masters.ItemUnit>();
        extraUnits.AddRange(selected.Units.Where(unit =>
            unit.FactorToBase != 1m
            || !string.Equals(unit.UqcCode, selected.CurrentRevision?.UqcCode, StringComparison.Ordinal)));
        if (extraUnits.Count > 0)
        {
            DetailBody.Children.Add(Section("Alternate units",
                extraUnits.Select(unit => (unit.UqcCode, unit.FactorToBase.ToString("0.####", CultureInfo.CurrentCulture) + " base units")).ToArray()));
        }

        // This section always appears; with no aliases it shows a single placeholder row, and
        // retired aliases are marked.
        DetailBody.Children.Add(Section("Known as",
            selected.Aliases.Count > 0
                ? selected.Aliases.Select(alias => (alias.Label, alias.IsActive ? alias.AliasKind : alias.AliasKind + " · retired")).ToArray()
                : [("—", "No other names recorded")]));

        // History appears only when the revision read returned rows.
        if (revisions.Count > 0)
        {
            DetailBody.Children.Add(Section("History",
                revisions.Select(revision => (
                    "Revision " + revision.RevisionNo.ToString(CultureInfo.CurrentCulture),
                    revision.Name + " · " + revision.Interval + (revision.Reason is { Length: > 0 } ? " · " + revision.Reason : string.Empty)
                )).ToArray()));
        }
    }

    /// <summary>
    /// Fills the pane for the loaded party, adding a supplier terms block when the party is a
    /// supplier.
    /// </summary>
    private void RenderPartyDetail()
    {
        var selected = party;
        if (selected is null)
        {
            DetailTitle.Text = "Nothing selected";
            DetailNote.Text = "Choose a customer or supplier to see its registrations, addresses, contacts and terms.";
            return;
        }

        DetailTitle.Text = selected.PartyCode;
        DetailNote.Text = selected.CurrentRevision is { } revision
            ? revision.LegalName + (revision.TradeName is { Length: > 0 } ? " · trading as " + revision.TradeName : string.Empty)
            : "This party has no revision yet.";

        // The role is derived from the two flags, so a party flagged as both shows "Customer and
        // supplier".
        DetailBody.Children.Add(Section("Registration",
        [
            ("PAN", selected.Pan ?? "not recorded"),
            ("Role", selected.IsCustomer && selected.IsSupplier ? "Customer and supplier"
                : selected.IsCustomer ? "Customer"
                : selected.IsSupplier ? "Supplier" : "Neither"),
            ("State", selected.State),
        ]));

        DetailBody.Children.Add(Section("GST registrations",
            selected.Registrations.Count > 0
                ? selected.Registrations.Select(registration => (registration.Gstin, "state " + registration.StateCode + " · " + registration.RegistrationType + " · " + registration.Status)).ToArray()
                : [("—", "None recorded, so this party cannot be billed under GST")]));

        DetailBody.Children.Add(Section("Addresses",
            selected.Addresses.Count > 0
                ? selected.Addresses.Select(address => (address.Kind + (address.IsDefault ? " (default)" : string.Empty), address.OneLine)).ToArray()
                : [("—", "None recorded")]));

        DetailBody.Children.Add(Section("Contacts",
            selected.Contacts.Count > 0
                ? selected.Contacts.Select(contact => (contact.Name, string.Join(" · ", new[] { contact.Role, contact.Phone, contact.Email }
                    .Where(part => !string.IsNullOrWhiteSpace(part))))).ToArray()
                : [("—", "None recorded")]));

        // The credit terms section appears only when the party has current terms; a missing limit
        // reads "none set".
        if (selected.CurrentTerms is { } terms)
        {
            DetailBody.Children.Add(Section("Credit terms", new (string, string)[]
            {
                ("Days", terms.CreditDays.ToString("N0", CultureInfo.CurrentCulture)),
                ("Limit", terms.CreditLimitMinor is { } limit ? LedgerMoney(limit) : "none set"),
                ("Effective", "from " + terms.ValidFrom.ToString("dd MMM yyyy", CultureInfo.CurrentCulture)),
            }));
        }

        if (selected.IsSupplier)
        {
            RenderSupplierTerms(selected);
        }
    }

    /// <summary>
    /// Shows the current supplier terms and, when writing is allowed, a small editor whose save
    /// handler is a local function that closes over the controls, the key and the last command.
    /// </summary>
    private void RenderSupplierTerms(Masters.Party selected)
    {
        var face = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        PaneFacts.Heading(this, face, "Current supplier payment terms");
        var current = selected.CurrentSupplierTerms;
        if (current is not null)
        {
            PaneFacts.Fact(this, face, "Days to pay", current.CreditDays.ToString(CultureInfo.CurrentCulture), false);
            PaneFacts.Fact(this, face, "Effective from", current.ValidFrom.ToString("dd MMM yyyy", CultureInfo.CurrentCulture), false);
        }
        else
        {
            PaneFacts.Fact(this, face, "Default", "Uses the entity's payment terms", false);
        }

        if (canWrite && reader is { } masters)
        {
            // The editor starts from the current days, or from 30 when none are set, with the
            // effective date set to today.
            var days = new TextBox { Text = (current?.CreditDays ?? 30).ToString(CultureInfo.CurrentCulture), Margin = new Thickness(0, 8, 0, 4) };
            var validFrom = new DatePicker { SelectedDate = DateTime.Today, Margin = new Thickness(0, 4, 0, 8) };
            var save = new Button { Content = "Save supplier terms", HorizontalAlignment = HorizontalAlignment.Left };
            var note = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            AutomationProperties.SetName(days, "Supplier days to pay");
            AutomationProperties.SetName(validFrom, "Supplier terms effective date");
            AutomationProperties.SetName(save, "Save supplier payment terms");
            face.Children.Add(new TextBlock { Text = "Days to pay (0–365)" });
            face.Children.Add(days);
            face.Children.Add(new TextBlock { Text = "Effective from" });
            face.Children.Add(validFrom);
            face.Children.Add(save);
            face.Children.Add(note);

            // One command owns one idempotency key. Reusing it retries the
            // exact command after a lost reply; changing date or days creates
            // a new historical row.
            Guid key = Guid.NewGuid();
            string? previous = null;
            async void OnSave(object? sender, RoutedEventArgs args)
            {
                if (!canWrite || reader is null || !ReferenceEquals(masters, reader))
                {
                    return;
                }

                // The generation is captured before the await so that a Bind during the write
                // makes the reply be ignored.
                long generation = bindingGeneration;
                // Days are parsed as an integer in the current culture and must lie within 0–365
                // inclusive, and an effective date is required; anything else only shows the hint.
                if (!int.TryParse(days.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int creditDays)
                    || creditDays is < 0 or > 365
                    || validFrom.SelectedDate is not { } dateValue)
                {
                    note.Text = "Enter 0–365 days and an effective date.";
                    return;
                }

                // The command text is built in invariant culture, so comparing it with the
                // previous attempt does not depend on the display culture.
                string command = creditDays.ToString(CultureInfo.InvariantCulture)
                    + ":" + dateValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                // A changed days-or-date pair gets a fresh key, and the first save also gets one.
                // Pressing save again with the same 45 days and date reuses the key; changing to
                // 60 sends a new key.
                if (previous != command)
                {
                    previous = command;
                    key = Guid.NewGuid();
                }

                // Disabling the button while the write is in flight keeps a double click from
                // sending the command twice.
                save.IsEnabled = false;
                var result = await masters.AddSupplierTermsAsync(
                    selected.PartyId,
                    key,
                    DateOnly.FromDateTime(dateValue),
                    creditDays);
                if (generation != bindingGeneration || !canWrite
                    || reader is null || !ReferenceEquals(masters, reader))
                {
                    return;
                }

                save.IsEnabled = true;
                // Refusal codes map to fixed messages, and any other failure with HTTP status 403
                // reads as a role problem.
                note.Text = result.Ok
                    ? "Supplier terms saved. New bills use these terms from the effective date."
                    : result.Failure?.Code switch
                    {
                        "masters_code_taken" => "Terms already exist for that effective date. Choose another date; historical terms cannot be overwritten.",
                        "unreachable" => "The service cannot be reached. Retry when it is available.",
                        _ => result.Failure?.Status == 403
                            ? "Your role cannot change supplier terms."
                            : "Terms could not be saved. Check the date and days, then retry.",
                    };
                // The party is read again only if it is still the one on screen. The fresh copy
                // then replaces the field and rebuilds the whole party pane, and the confirmation
                // is written into DetailNote afterwards so that the rebuild does not overwrite it.
                if (result.Ok && this.party?.PartyId == selected.PartyId)
                {
                    var reread = await masters.GetPartyAsync(selected.PartyId);
                    if (generation != bindingGeneration || !canWrite
                        || reader is null || !ReferenceEquals(masters, reader))
                    {
                        return;
                    }

                    if (this.party?.PartyId == selected.PartyId && reread.Value is { } updated)
                    {
                        party = updated;
                        DetailBody.Children.Clear();
                        RenderPartyDetail();
                        DetailNote.Text = $"Supplier terms saved: {creditDays.ToString(CultureInfo.CurrentCulture)} days from {dateValue:dd MMM yyyy}.";
                    }
                }
            }
            save.Click += OnSave;
        }

        DetailBody.Children.Add(face);
    }

    /// <summary>
    /// Converts minor units to rupees and rounds to whole rupees for display; 1234560 shows as
    /// "₹12,346" in a culture that groups with commas.
    /// </summary>
    private static string LedgerMoney(long minor)
        => "₹" + (minor / 100m).ToString("N0", CultureInfo.CurrentCulture);

    /// <summary>
    /// Adds a heading, then one fact per row in the given order.
    /// </summary>
    private StackPanel Section(string title, IReadOnlyList<(string Label, string Text)> rows)
    {
        var face = new StackPanel();
        PaneFacts.Heading(this, face, title);
        foreach (var (label, text) in rows)
        {
            PaneFacts.Fact(this, face, label, text, false);
        }
        return face;
    }

    /// <summary>
    /// tone is used as a resource key prefix, so "Warn" picks the Warn, WarnSoft and WarnLine
    /// tokens.
    /// </summary>
    private Border Notice(string title, string text, string tone)
    {
        var stack = new StackPanel();
        var heading = ChartPrimitives.Text(this, title, "CardTitle");
        heading.Foreground = ChartPrimitives.Token(this, tone);
        stack.Children.Add(heading);
        var detail = ChartPrimitives.Text(this, text, "CardNote");
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(detail);
        return new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 10, 12, 10),
            Background = ChartPrimitives.Token(this, tone + "Soft"),
            BorderBrush = ChartPrimitives.Token(this, tone + "Line"),
            Margin = new Thickness(0, 12, 0, 0),
            Child = stack,
        };
    }

    /// <summary>
    /// Enter follows the button, so the keyboard and the click take the same
    /// path.
    /// </summary>
    private void OnAliasKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            OnAliasLookupClicked(sender, e);
        }
    }

    /// <summary>
    /// Earlier results are cleared first, and empty input or no reader does nothing. When more than
    /// one item answers, a warning is shown above the matches, and each match row selects its item
    /// in the list.
    /// </summary>
    private async void OnAliasLookupClicked(object sender, RoutedEventArgs e)
    {
        AliasResults.Children.Clear();
        var presented = AliasInput.Text.Trim();
        if (presented.Length == 0 || reader is null)
        {
            return;
        }

        var masters = reader;
        var generation = bindingGeneration;
        var result = await masters.LookupAliasAsync(presented);

        // A reply that arrives after a rebind is dropped, so the results never mix two readers.
        if (generation != bindingGeneration || !ReferenceEquals(masters, reader))
        {
            return;
        }

        if (!result.Ok)
        {
            AliasResults.Children.Add(ChartPrimitives.Text(this, result.Failure!.Detail, "CardNote"));
            return;
        }

        var matches = result.Value!;
        if (matches.Count == 0)
        {
            AliasResults.Children.Add(ChartPrimitives.Text(this, "No item is known by that name.", "CardNote"));
            return;
        }

        if (matches.Count > 1)
        {
            var caution = ChartPrimitives.Text(
                this,
                $"{matches.Count.ToString("N0", CultureInfo.CurrentCulture)} items answer to this name. Pick the one meant; the cell will not choose.",
                "CardNote");
            caution.Foreground = ChartPrimitives.Token(this, "Warn");
            caution.TextWrapping = TextWrapping.Wrap;
            caution.Margin = new Thickness(0, 0, 0, 6);
            AliasResults.Children.Add(caution);
        }

        foreach (var match in matches)
        {
            var label = $"{match.ItemCode} · {match.Name ?? "(no revision)"}" + (match.BrandName is { Length: > 0 } brand ? $" · {brand}" : string.Empty);
            var matched = match.ItemId;
            var row = ChartPrimitives.Action(this, ChartPrimitives.Text(this, label, "Figure"), label, $"Show {match.ItemCode} in the item list", () => SelectItem(matched));
            row.Margin = new Thickness(0, 0, 0, 4);
            AliasResults.Children.Add(row);
        }
    }

    /// <summary>
    /// Asks the cell to switch the selected item to individual serials, shows the outcome, and on
    /// success reloads and reselects the item.
    /// </summary>
    private async void OnEnableBatterySerials(object sender, RoutedEventArgs e)
    {
        if (reader is not { } masters || item is not { } selected || !canWrite)
        {
            return;
        }

        var button = (Button)sender;
        var generation = bindingGeneration;
        button.IsEnabled = false;
        var result = await masters.EnableBatterySerialsAsync(selected.ItemId);
        if (generation != bindingGeneration || !ReferenceEquals(masters, reader) || !canWrite)
        {
            return;
        }
        // Two refusal codes map to fixed messages; any other failure shows the cell's detail, or a
        // generic retry text when there is none.
        ShowWriteResult(result.Ok
            ? "Individual serial tracking enabled. Add the brand and OEM model, then receive batteries with generated serials."
            : result.Failure?.Code switch
            {
                "masters_tracking_in_use" => "This battery already has stock history. Its tracking cannot be changed; ask Dalvodor to plan a stock reconciliation first.",
                "masters_tracking_invalid" => "Individual battery serials apply to battery items only.",
                _ => result.Failure?.Detail ?? "The change was not made. Try again.",
            }, !result.Ok);
        button.IsEnabled = true;
        if (result.Ok)
        {
            // Load returns at its first await, so SelectItem runs right after, against the rows
            // already listed.
            Load();
            SelectItem(selected.ItemId);
        }
    }

    /// <summary>
    /// Switches the rail to Items when another area is shown, then selects the row with that id. An
    /// id that is not on the loaded pages selects nothing.
    /// </summary>
    private void SelectItem(Guid itemId)
    {
        if (area != MastersArea.Items)
        {
            Open("Items");
        }

        var target = items.FirstOrDefault(candidate => candidate.ItemId == itemId);
        if (target is null)
        {
            return;
        }

        ItemGrid.SelectedItem = target;
        ItemGrid.ScrollIntoView(target);
    }
}

public partial class MastersView
{
    public event EventHandler<Domain.Import.ImportKind>? ImportRequested;

    private void OnImportClicked(object sender, RoutedEventArgs e)
    {
        // The Parties area requests a party import; Items and Stores both request an item import.
        ImportRequested?.Invoke(this, area == MastersArea.Parties ? Domain.Import.ImportKind.Parties : Domain.Import.ImportKind.Items);
    }
}

public partial class MastersView
{
    private void OnNewItemClicked(object sender, RoutedEventArgs e) => OpenForm(MastersForm.NewItem);

    private void OnReviseClicked(object sender, RoutedEventArgs e) => OpenForm(MastersForm.Revise);

    private void OnAddAliasClicked(object sender, RoutedEventArgs e) => OpenForm(MastersForm.Alias);

    private void OnDeactivateClicked(object sender, RoutedEventArgs e) => OpenForm(MastersForm.Deactivate);

    /// <summary>
    /// Sets form, shows the card, binds the dictionaries and resets the date to today. Then it
    /// shows only that form's rows: a new item shows code, name, category, unit, brand, alias and
    /// date; a revision shows name, unit, brand, date and reason; an alias shows only the alias; a
    /// deactivation shows only the date.
    /// </summary>
    private void OpenForm(MastersForm which)
    {
        form = which;
        WriteResult.Visibility = Visibility.Collapsed;
        FormCard.Visibility = Visibility.Visible;

        CategoryInput.ItemsSource = categories;
        UqcInput.ItemsSource = units;
        BrandInput.ItemsSource = brands;
        DateInput.SelectedDate = DateTime.Today;

        var newItem = which == MastersForm.NewItem;
        var revise = which == MastersForm.Revise;
        var alias = which == MastersForm.Alias;
        var deactivate = which == MastersForm.Deactivate;
        CodeRow.Visibility = Show(newItem);
        NameRow.Visibility = Show(newItem || revise);
        CategoryRow.Visibility = Show(newItem);
        UnitRow.Visibility = Show(newItem || revise);
        BrandRow.Visibility = Show(newItem || revise);
        AliasRow.Visibility = Show(newItem || alias);
        DateRow.Visibility = Show(newItem || revise || deactivate);
        ReasonRow.Visibility = Show(revise);
        // Battery attributes show once a battery category is chosen.
        BatteryRow.Visibility = Visibility.Collapsed;

        switch (which)
        {
            case MastersForm.NewItem:
                FormTitle.Text = "New item";
                FormNote.Text = "The code is permanent and never reused. The cell refuses one that is taken.";
                DateLabel.Text = "Effective from";
                AliasFieldLabel.Text = "OEM or alternate number (optional)";
                CodeInput.Text = string.Empty;
                NameInput.Text = string.Empty;
                HsnInput.Text = string.Empty;
                AliasFieldInput.Text = string.Empty;
                FormSubmit.Content = "Create item";
                break;
            case MastersForm.Revise:
                FormTitle.Text = "Revise " + (item?.ItemCode ?? string.Empty);
                FormNote.Text = "A revision is what the item is from a date. The previous one closes on that date and stays as history.";
                DateLabel.Text = "Effective from";
                // A revision starts from the current revision's name, HSN, unit and brand, so the
                // operator edits only what changes.
                NameInput.Text = item?.CurrentRevision?.Name ?? string.Empty;
                HsnInput.Text = item?.CurrentRevision?.HsnSacCode ?? string.Empty;
                ReasonInput.Text = string.Empty;
                SelectUnit(item?.CurrentRevision?.UqcCode);
                SelectBrand(item?.CurrentRevision?.BrandId);
                FormSubmit.Content = "Add revision";
                break;
            case MastersForm.Alias:
                FormTitle.Text = "Another name for " + (item?.ItemCode ?? string.Empty);
                FormNote.Text = "An OEM model number, a customer's part number, an internal code. The cell refuses one that would be ambiguous.";
                AliasFieldLabel.Text = "Name to add";
                AliasFieldInput.Text = string.Empty;
                FormSubmit.Content = "Add name";
                break;
            default:
                FormTitle.Text = "Deactivate " + (item?.ItemCode ?? string.Empty);
                FormNote.Text = "Masters are never deleted. The item stops being offered from this date and stays readable, because documents point at it.";
                DateLabel.Text = "Inactive from";
                FormSubmit.Content = "Deactivate";
                break;
        }

        // Repainting the actions after form is set disables the item buttons while this form is
        // open.
        RenderActions();

        static Visibility Show(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Matches the unit code ordinally; a null or unlisted code clears the selection.
    /// </summary>
    private void SelectUnit(string? code)
        => UqcInput.SelectedItem = code is null ? null : units.FirstOrDefault(unit => string.Equals(unit.Code, code, StringComparison.Ordinal));

    private void SelectBrand(Guid? brandId)
        => BrandInput.SelectedItem = brandId is null ? null : brands.FirstOrDefault(brand => brand.BrandId == brandId.Value);

    /// <summary>
    /// The battery block follows the chosen category's AttributeKind, not its key; item creation
    /// separately tests CategoryKey for the tracking mode.
    /// </summary>
    private void OnCategoryChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = CategoryInput.SelectedItem as ItemCategory;
        var battery = selected is not null && string.Equals(selected.AttributeKind, "battery", StringComparison.Ordinal);
        BatteryRow.Visibility = battery ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnFormCancel(object sender, RoutedEventArgs e) => CloseForm();

    /// <summary>
    /// Resets form and repaints the actions, which re-enables the item buttons.
    /// </summary>
    private void CloseForm()
    {
        form = MastersForm.None;
        FormCard.Visibility = Visibility.Collapsed;
        RenderActions();
    }

    /// <summary>
    /// Runs the write chosen by form, then either shows the refusal or closes the form, reloads and
    /// reselects the item.
    /// </summary>
    private async void OnFormSubmit(object sender, RoutedEventArgs e)
    {
        if (reader is null || !canWrite)
        {
            return;
        }

        var masters = reader;
        // With no date picked, the write takes effect from today.
        var effective = DateInput.SelectedDate ?? DateTime.Today;
        var generation = bindingGeneration;
        // This local failure shadows the field, so a refused write shows only in the result banner
        // and never replaces the screen's state card.
        Domain.CellFailure? failure = null;
        string? ok = null;

        switch (form)
        {
            case MastersForm.NewItem:
            {
                if (CategoryInput.SelectedItem is not ItemCategory category || UqcInput.SelectedItem is not UqcCode unit)
                {
                    ShowWriteResult("Choose a category and a unit before saving.", refused: true);
                    return;
                }

                var result = await masters.CreateItemAsync(new Masters.NewItem(
                    ItemCode: CodeInput.Text.Trim(),
                    CategoryKey: category.CategoryKey,
                    TrackingMode: category.CategoryKey == "battery" ? "serial" : "lot",
                    Name: NameInput.Text.Trim(),
                    UqcCode: unit.Code,
                    HsnSacCode: HsnInput.Text,
                    BrandId: (BrandInput.SelectedItem as Brand)?.BrandId,
                    ValidFrom: DateOnly.FromDateTime(effective),
                    AliasText: AliasFieldInput.Text.Trim(),
                    Battery: ReadBattery()));
                failure = result.Failure;
                ok = result.Ok ? "Item created." : null;
                break;
            }
            case MastersForm.Revise:
            {
                if (item is not { } reviseTarget || UqcInput.SelectedItem is not UqcCode unit)
                {
                    ShowWriteResult("Choose a unit before saving.", refused: true);
                    return;
                }

                var result = await masters.ReviseItemAsync(reviseTarget.ItemId, new Masters.NewRevision(
                    Name: NameInput.Text.Trim(),
                    UqcCode: unit.Code,
                    HsnSacCode: HsnInput.Text,
                    BrandId: (BrandInput.SelectedItem as Brand)?.BrandId,
                    ValidFrom: DateOnly.FromDateTime(effective),
                    Reason: ReasonInput.Text.Trim(),
                    Battery: ReadBattery()));
                failure = result.Failure;
                ok = result.Ok ? "Revision added." : null;
                break;
            }
            case MastersForm.Alias:
            {
                if (item is not { } aliasTarget)
                {
                    return;
                }

                // Every alias added from this form is sent with the kind "oem-model".
                var result = await masters.AddAliasAsync(aliasTarget.ItemId, AliasFieldInput.Text.Trim(), "oem-model", null);
                failure = result.Failure;
                ok = result.Ok ? "Name added." : null;
                break;
            }
            case MastersForm.Deactivate:
            {
                if (item is not { } gone)
                {
                    return;
                }

                var result = await masters.DeactivateItemAsync(gone.ItemId, DateOnly.FromDateTime(effective));
                failure = result.Failure;
                ok = result.Ok ? "Deactivated." : null;
                break;
            }
            default:
                return;
        }

        // A write started before a reload must not close the new tenant's form
        // or re-select an id that the new catalog may reuse.
        if (generation != bindingGeneration || !ReferenceEquals(masters, reader) || !canWrite)
        {
            return;
        }

        if (failure is not null)
        {
            // A refusal shows the cell's code and detail; any other failure shows only the detail.
            ShowWriteResult(failure.IsRefusal ? "The cell refused: " + failure.Code + ". " + failure.Detail : failure.Detail, refused: true);
            return;
        }

        ShowWriteResult(ok ?? "Done.", refused: false);
        CloseForm();
        // The item id is read before Load so that the same item can be reselected after the
        // reload.
        var keep = item?.ItemId;
        Load();
        if (keep is { } same)
        {
            SelectItem(same);
        }
    }

    /// <summary>Null unless the battery block is shown and fully filled in.</summary>
    private Masters.BatteryAttributes? ReadBattery()
    {
        // A hidden block means no battery data is sent. A visible block with an empty chemistry or
        // an unparsable voltage, capacity or cell count also returns null, and the write goes out
        // without battery attributes.
        if (BatteryRow.Visibility != Visibility.Visible)
        {
            return null;
        }

        var chemistry = ChemistryInput.Text.Trim();
        if (chemistry.Length == 0
            || !decimal.TryParse(VoltageInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var nominalVoltage)
            || !decimal.TryParse(CapacityInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var capacity)
            || !int.TryParse(CellsInput.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out var cells))
        {
            return null;
        }

        // Energy and configuration are never collected by this form and are always sent as null.
        return new Masters.BatteryAttributes(chemistry, nominalVoltage, capacity, null, cells, null);
    }

    private void ShowWriteResult(string message, bool refused)
    {
        // The banner uses the soft warning or success background, with matching text colour, from
        // the same theme tokens used elsewhere on the screen.
        WriteResult.Visibility = Visibility.Visible;
        WriteResult.Background = ChartPrimitives.Token(this, refused ? "WarnSoft" : "OkSoft");
        WriteResultText.Text = message;
        WriteResultText.Foreground = ChartPrimitives.Token(this, refused ? "Warn" : "Ok");
    }
}
