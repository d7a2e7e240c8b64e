/*
 * Binds the masters screen to a reader and a signed-in principal, reads the whole catalog from the
 * cell, and repaints every panel from the fields it fills. Bind drops the reader when the
 * principal lacks masters.read, and drops the party writer when it lacks masters.write. When the
 * reader or the write right changes it bumps bindingGeneration and closes any open form. It clears
 * state and starts Load only when the reader or the subject changed. Load starts all seven list
 * reads under one cancellation token, LoadMore appends the next page of the current area, and
 * RenderAll repaints state, rail, insight, list, actions and detail.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Masters = Dalvodor.Windows.ClientGate.Domain.Masters;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class MastersView
{
    /// <summary>
    /// Bind may be called again with the same or a different reader; a repeat call with the same
    /// reader and subject keeps the loaded lists and only repaints the buttons and the detail pane.
    /// </summary>
    public void Bind(
        Domain.Masters.IMastersReader? source,
        Domain.Access.Principal signedIn,
        Domain.Masters.PartySetupWriter? partySetup = null)
    {
        ArgumentNullException.ThrowIfNull(signedIn);
        // Without masters.read the reader is treated as absent, so the screen shows the
        // not-signed-in card instead of reading.
        source = signedIn.Can("masters.read") ? source : null;
        // The party writer survives only with a reader and write permission; for example, a
        // principal holding masters.read but not masters.write gets a reader and no writer.
        partySetup = source is not null && signedIn.Can("masters.write") ? partySetup : null;

        // A new subject on the same reader object still counts as changed, so one principal's
        // lists are cleared before another's are read.
        var dataChanged = !ReferenceEquals(reader, source) || subject != signedIn.SubjectId;
        var mayWrite = source is not null && signedIn.Can("masters.write");
        // Bumping bindingGeneration makes each in-flight write, selection read or alias lookup
        // that captured the old value drop its reply. The open form closes because it was filled
        // under the old data or rights.
        if (dataChanged || mayWrite != canWrite)
        {
            bindingGeneration++;
            CloseForm();
        }

        subject = signedIn.SubjectId;
        // The party setup window is ended when the data changed, when the writer object changed,
        // or when the principal cannot write, so it never keeps working through a writer this bind
        // has dropped.
        if (dataChanged
            || !ReferenceEquals(partyWriter, partySetup)
            || !signedIn.Can("masters.write"))
        {
            partyWindow?.EndSession();
            partyWindow = null;
        }
        partyWriter = partySetup;
        reader = source;
        canWrite = mayWrite;
        // canWrite is assigned before the tooltips and before RenderActions runs below, because
        // every write button's enabled state reads it.
        var writeHint = canWrite
            ? "The cell decides: a taken code, an ambiguous alias or a deactivated item is refused with its reason."
            : "Changing master data needs masters.write, which this subject does not hold.";
        NewItemButton.ToolTip = writeHint;
        ReviseButton.ToolTip = writeHint;
        AliasAddButton.ToolTip = writeHint;
        DeactivateButton.ToolTip = writeHint;

        // Same reader and subject: the lists stay as loaded, and only the buttons and the detail
        // pane repaint for the possibly changed write right.
        if (!dataChanged)
        {
            RenderActions();
            RenderDetail();
            return;
        }

        // Cancelling first means the previous read stops at its cancellation check instead of
        // writing onto the fields cleared below.
        loading?.Cancel();
        // Every list, cursor, selection, failure and timestamp is reset, so nothing from the
        // previous reader or subject stays on screen while the new read runs.
        categories = [];
        units = [];
        brands = [];
        items.Clear();
        parties.Clear();
        warehouses = [];
        sites = [];
        itemCursor = null;
        partyCursor = null;
        item = null;
        revisions = [];
        party = null;
        failure = null;
        readAt = null;
        AliasResults.Children.Clear();
        AliasInput.Clear();
        WriteResult.Visibility = System.Windows.Visibility.Collapsed;
        WriteResultText.Text = string.Empty;
        CloseForm();
        // The empty or not-signed-in state is painted at once, before any reply arrives.
        RenderAll();

        if (source is not null)
        {
            Load();
        }
    }

    /// <summary>Re-render with the new theme's brushes.</summary>
    private void OnThemeChanged(object? sender, EventArgs e) => RenderAll();

    // Every list at once, because changing the rail view must not show an empty
    // list while the operator waits for it.
    private async void Load()
    {
        // The reader is captured once, so all seven lists in this read come from the same source
        // even if the field is reassigned during the awaits.
        var masters = reader;
        if (masters is null)
        {
            return;
        }

        // Each Load cancels and disposes the previous token source, so only the newest read can
        // reach the fields below. LoadMore borrows this same token.
        loading?.Cancel();
        loading?.Dispose();
        loading = new CancellationTokenSource();
        var token = loading.Token;

        try
        {
            // All seven reads are started before any is awaited, so they are in flight together.
            // The item and party reads carry the current search text.
            var categoryTask = masters.ListCategoriesAsync(token);
            var unitTask = masters.ListUqcCodesAsync(token);
            var brandTask = masters.ListBrandsAsync(cancellationToken: token);
            var itemTask = masters.ListItemsAsync(new Masters.ItemFilter(Search: search), token);
            var partyTask = masters.ListPartiesAsync(new Masters.PartyFilter(Search: search), token);
            var siteTask = masters.ListSitesAsync(token);
            var storeTask = masters.ListWarehousesAsync(cancellationToken: token);
            // A cancelled read surfaces here as an OperationCanceledException and is swallowed by
            // the catch at the end.
            await Task.WhenAll(categoryTask, unitTask, brandTask, itemTask, partyTask, siteTask, storeTask);
            // A newer Load or Bind may have cancelled this token while the reads finished;
            // returning leaves the fields to that newer read.
            if (token.IsCancellationRequested)
            {
                return;
            }

            // Categories gate the whole catalog. If they fail, only the failure is shown, and the
            // other lists keep whatever they held before.
            var category = await categoryTask;
            if (!category.Ok)
            {
                failure = category.Failure;
                RenderAll();
                return;
            }

            categories = category.Value!;
            failure = null;

            // The dictionaries are reference data: losing one degrades a
            // dropdown, it does not fail the list.
            var unitResult = await unitTask;
            var brandResult = await brandTask;
            var itemResult = await itemTask;
            var partyResult = await partyTask;
            var siteResult = await siteTask;
            var storeResult = await storeTask;

            // A failed dictionary read becomes an empty list, so its dropdown is empty but the
            // screen still loads.
            units = unitResult.Value ?? [];
            brands = brandResult.Value ?? [];
            items.Clear();
            // items and parties are long-lived lists that LoadMore appends to, so they are cleared
            // and refilled rather than replaced.
            items.AddRange(itemResult.Value?.Items ?? []);
            // A null or empty cursor means there is no further page; LoadMore and RenderList both
            // test it.
            itemCursor = itemResult.Value?.NextCursor;
            parties.Clear();
            parties.AddRange(partyResult.Value?.Parties ?? []);
            partyCursor = partyResult.Value?.NextCursor;
            sites = siteResult.Value ?? [];
            warehouses = storeResult.Value ?? [];

            // Only item, party and store failures are reported, and the first in that order wins.
            // For example, if parties and stores both fail, the party failure is shown. Unit,
            // brand and site failures only leave their lists empty.
            failure = itemResult.Failure ?? partyResult.Failure ?? storeResult.Failure;
            // readAt is set even when a failure is recorded; RenderState shows the failure ahead
            // of the timestamp.
            readAt = DateTimeOffset.Now;
            RenderAll();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Fetches the next page for the current area only; stores have no paging. It uses the current
    /// Load token, so a new Load or Bind also cancels the append.
    /// </summary>
    private async void LoadMore()
    {
        var masters = reader;
        if (masters is null)
        {
            return;
        }

        // CancellationToken.None applies only when no Load has ever created a token source.
        var token = loading?.Token ?? CancellationToken.None;
        try
        {
            // When the cursor is empty nothing is fetched, but RenderAll below still repaints.
            if (area == MastersArea.Items && !string.IsNullOrEmpty(itemCursor))
            {
                var more = await masters.ListItemsAsync(new Masters.ItemFilter(Search: search, Cursor: itemCursor), token);
                if (more.Ok)
                {
                    // On success the page is appended and the cursor advances. On failure the
                    // cursor is left as it was, so the next press asks for the same page again.
                    items.AddRange(more.Value!.Items);
                    itemCursor = more.Value.NextCursor;
                }
                else
                {
                    failure = more.Failure;
                }
            }
            else if (area == MastersArea.Parties && !string.IsNullOrEmpty(partyCursor))
            {
                var more = await masters.ListPartiesAsync(new Masters.PartyFilter(Search: search, Cursor: partyCursor), token);
                if (more.Ok)
                {
                    parties.AddRange(more.Value!.Parties);
                    partyCursor = more.Value.NextCursor;
                }
                else
                {
                    failure = more.Failure;
                }
            }

            // The rail counts and the insight tiles are recomputed over the longer list.
            RenderAll();
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Repaints every panel from the fields alone without starting any read, so Bind, Load,
    /// LoadMore and the theme handler can call it whenever the fields change.
    /// </summary>
    private void RenderAll()
    {
        RenderState();
        RenderViews();
        RenderInsight();
        RenderList();
        RenderActions();
        RenderDetail();
    }

    private void RenderViews()
    {
        // The rail is built only on the first render. Later renders reuse the same MasterView
        // objects, so the rail's selection keeps pointing at a live entry.
        var first = views.Count == 0;
        if (first)
        {
            // The last three entries reuse the Items and Parties areas with a row predicate that
            // RenderList applies; for example, Deactivated lists the items whose IsActive is
            // false.
            views =
            [
                new MasterView("Items", ItemsGlyph, "Ink2", MastersArea.Items),
                new MasterView("Customers / suppliers", PartiesGlyph, "Ink2", MastersArea.Parties),
                new MasterView("Sites and stores", StoresGlyph, "Ink2", MastersArea.Stores),
                new MasterView("Missing HSN / SAC", GapGlyph, "Warn", MastersArea.Items, row => row.IsActive && row.NeedsHsn),
                new MasterView("Without a GSTIN", GapGlyph, "Warn", MastersArea.Parties, partyFilter: row => row.IsActive && row.NeedsRegistration),
                new MasterView("Deactivated", RetiredGlyph, "Muted", MastersArea.Items, row => !row.IsActive),
            ];
        }

        // Brushes are looked up again on every render, so a theme change recolours the glyphs. A
        // view without a predicate counts every row, and the stores view counts every warehouse
        // whatever its state.
        foreach (var candidate in views)
        {
            candidate.GlyphBrush = TryFindResource(candidate.BrushKey) as Brush;
            candidate.Count = candidate.Area switch
            {
                MastersArea.Items => items.Count(row => candidate.ItemFilter?.Invoke(row) ?? true),
                MastersArea.Parties => parties.Count(row => candidate.PartyFilter?.Invoke(row) ?? true),
                _ => warehouses.Count,
            };
        }

        // First render wires the rail; afterwards only the counts repaint, so
        // a redraw does not reset the operator to Items.
        if (first)
        {
            ViewList.ItemsSource = views;
            ViewList.SelectedIndex = 0;
        }
        else
        {
            // Refresh makes the rail re-read the Count and GlyphBrush values set on the same
            // objects above.
            ViewList.Items.Refresh();
        }
    }

    /// <summary>
    /// Selects a rail entry by its display name and does nothing for an unknown name. The insight
    /// tiles and SelectItem pass literal names, so those strings must match the ones built in
    /// RenderViews.
    /// </summary>
    private void Open(string viewName)
    {
        var target = views.Find(candidate => candidate.Name == viewName);
        if (target is not null)
        {
            ViewList.SelectedItem = target;
        }
    }
}
