/*
 * Code behind a WPF screen for drafting, revising and moving bills of materials through review.
 * Bind supplies the readers and the signed-in principal, gated by read privileges, and a change of
 * context clears the screen and starts ReloadAsync, which loads sites before the BOM list so it
 * can filter by site. Opening a BOM fetches its detail, looks up missing item codes, then
 * ShowDetail fills the editor. Material edits stay local until OnSave sends them with the expected
 * revision number. Async paths capture the generation counter and the reader reference and drop
 * their results if Bind has since changed either.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Manufacturing;
using Dalvodor.Windows.ClientGate.Domain.Masters;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Manufacturing engineers prepare and maintain immutable material revisions.
/// </summary>
public partial class BomSetupView : UserControl
{
    /// <summary>
    /// Unsaved working copy of the material lines; ShowDetail replaces it from the server detail
    /// and OnAddLine/OnRemoveLine edit it locally.
    /// </summary>
    private readonly List<MaterialRow> materials = [];
    /// <summary>
    /// Every active item returned by any search so far, kept so CodeOf can name components without
    /// another lookup.
    /// </summary>
    private readonly List<ItemChoice> knownItems = [];
    /// <summary>
    /// Item codes fetched by LearnCodesAsync for components not found among the searched items.
    /// </summary>
    private readonly Dictionary<Guid, string> itemCodes = [];

    private IMastersReader? masters;
    private IBomReader? boms;
    private Principal? principal;
    private Guid? entityId;
    /// <summary>
    /// Null while editing an unsaved draft; SetActions treats a null state as a new BOM.
    /// </summary>
    private BomDetail? current;
    /// <summary>
    /// Id sent with SaveAsync: a fresh Guid for a new draft, or the opened BOM's id after
    /// ShowDetail.
    /// </summary>
    private Guid newBomId;
    /// <summary>
    /// While true, OnBomChosen ignores selection changes made by the code itself.
    /// </summary>
    private bool choosing;
    /// <summary>
    /// Bumped by Bind when the context or the write/approve privileges change; async methods
    /// compare a captured copy to discard stale results.
    /// </summary>
    private long generation;
    /// <summary>
    /// Incremented per OpenAsync call so only the most recent open request may fill the editor.
    /// </summary>
    private long opening;

    public BomSetupView()
    {
        // With no Bind yet, boms is null, so the SetActions call inside NewDraft hides every
        // action button.
        InitializeComponent();
        TraceInput.SelectedIndex = 0;
        // Picking a component pre-fills the unit from the item's UQC code; an item without one
        // leaves the typed unit untouched.
        ComponentInput.SelectionChanged += (_, _) =>
        {
            if (ComponentInput.SelectedItem is ItemChoice choice &&
                !string.IsNullOrEmpty(choice.Item?.UqcCode))
            {
                UnitInput.Text = choice.Item.UqcCode;
            }
        };
        NewDraft();
    }

    /// <summary>Connects the screen to the selected sign in; reading BOMs is required, but writing and approving are separate privileges.</summary>
    public void Bind(IMastersReader? itemSource, IBomReader? bomSource, Principal? who, Guid? legalEntityId)
    {
        // Without read permission the BOM source, item source and entity are all dropped, so the
        // screen shows nothing and every action stays hidden.
        ArgumentNullException.ThrowIfNull(who);
        bool readAllowed = who.Can("manufacturing.bom.read");
        bomSource = readAllowed ? bomSource : null;
        // Item searches also need masters.read; a user who can read BOMs but not masters gets no
        // item source.
        itemSource = readAllowed && who.Can("masters.read") ? itemSource : null;
        legalEntityId = readAllowed ? legalEntityId : null;
        // Context changes when the BOM source, the entity or the signed-in subject differs; these
        // reset the whole screen.
        bool context = boms != bomSource ||
            entityId != legalEntityId ||
            principal?.SubjectId != who.SubjectId;
        // A change of write or approve privilege alone still bumps the generation, so an in-flight
        // save or decision started under the old rights is ignored, but the screen is not cleared.
        bool privileges = context ||
            principal?.Can("manufacturing.bom.write") != who.Can("manufacturing.bom.write") ||
            principal?.Can("manufacturing.bom.approve") != who.Can("manufacturing.bom.approve");
        if (privileges)
        {
            generation++;
        }

        masters = itemSource;
        boms = bomSource;
        principal = who;
        entityId = legalEntityId;
        SetActions();

        // Clearing sources and drafts under choosing keeps OnBomChosen from reacting to the
        // resulting selection changes.
        if (context)
        {
            choosing = true;
            BomList.ItemsSource = null;
            ProductInput.ItemsSource = null;
            ComponentInput.ItemsSource = null;
            SiteInput.ItemsSource = null;
            knownItems.Clear();
            itemCodes.Clear();
            ProductSearch.Clear();
            ComponentSearch.Clear();
            NewDraft();
            choosing = false;
            if (this.boms is not null) _ = ReloadAsync();
            else Hint("Sign in to see your company's BOMs.");
        }
    }

    /// <summary>
    /// Resets the editor to an empty, unsaved BOM with a new id; callers must have checked
    /// CanDiscard first.
    /// </summary>
    private void NewDraft()
    {
        current = null;
        newBomId = Guid.NewGuid();
        materials.Clear();
        MaterialList.ItemsSource = null;
        ProductInput.SelectedItem = null;
        SiteInput.SelectedItem = null;
        ReasonInput.Text = "";
        EditorTitle.Text = "New BOM draft";
        RevisionNote.Text = "Choose an active battery and site, then add materials per pack. " +
            "A route and test plan are separate release requirements.";
        MaterialChanges.Text = "Save the first revision to begin an immutable material history.";
        History.Text = "";
        SetActions();
    }

    /// <summary>
    /// Reloads sites, then the BOM list, keeping the current selection by BomId; returns silently
    /// if the generation or BOM reader changed during either await.
    /// </summary>
    private async Task ReloadAsync()
    {
        if (boms is null) return;
        var reader = boms;
        long ticket = generation;
        // LoadSitesAsync replaces ItemsSource only on success, so comparing references afterwards
        // tells whether fresh sites arrived.
        var sitesBefore = SiteInput.ItemsSource;
        await LoadSitesAsync();
        bool sitesLoaded = !ReferenceEquals(sitesBefore, SiteInput.ItemsSource);
        if (ticket != generation || !ReferenceEquals(reader, boms)) return;

        var result = await reader.ListAsync();
        if (ticket != generation || !ReferenceEquals(reader, boms)) return;
        if (!result.Ok) { ShowFailure(result.Failure); return; }

        choosing = true;
        var selected = current?.Summary.BomId;
        // Sites load first because this filter keeps only BOMs whose site is among the active
        // sites of the entity; with no entity, or when the sites could not be loaded, every row
        // is kept.
        BomList.ItemsSource = result.Value
            .Where(row => entityId is null || !sitesLoaded || (SiteInput.ItemsSource?.OfType<SiteChoice>() ?? [])
                .Any(site => site.Site.SiteId == row.SiteId))
            .Select(row => new BomRow(row))
            .ToList();
        // Reselects the previously open BOM if it is still listed; otherwise the selection is
        // cleared without opening anything, because choosing is set.
        BomList.SelectedItem = ((IEnumerable<BomRow>)BomList.ItemsSource).FirstOrDefault(row =>
            row.Summary.BomId == selected);
        EmptyBoms.Visibility = BomList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        choosing = false;
        Hint("Choose a BOM to open it, or start a new draft. An approved material list alone " +
            "does not allow building yet.");
    }

    /// <summary>
    /// Lists active sites of the bound entity and keeps the selection by SiteId, falling back to
    /// the open BOM's site, or to the only site when exactly one remains.
    /// </summary>
    private async Task LoadSitesAsync()
    {
        if (masters is null) return;
        var reader = masters;
        var response = await reader.ListSitesAsync();
        // If Bind swapped the masters reader during the call, the reply belongs to an old sign-in
        // and is dropped.
        if (!ReferenceEquals(reader, masters)) return;
        if (!response.Ok) { ShowFailure(response.Failure); return; }
        var selected = SiteInput.SelectedItem is SiteChoice chosen
            ? chosen.Site.SiteId
            : current?.Summary.SiteId;
        SiteInput.ItemsSource = response.Value
            .Where(site => site.State == "active" && (entityId is null || site.LegalEntityId == entityId))
            .Select(site => new SiteChoice(site))
            .ToList();
        // Example: if the chosen site is no longer active and just one active site remains, that
        // site becomes selected.
        SiteInput.SelectedItem = (SiteInput.ItemsSource?.OfType<SiteChoice>() ?? [])
            .FirstOrDefault(site => site.Site.SiteId == selected)
            ?? (SiteInput.Items.Count == 1 ? SiteInput.Items[0] : null);
    }

    /// <summary>Refreshes just the assembly-site choices.</summary>
    public Task RefreshSitesAsync() => LoadSitesAsync();

    /// <summary>
    /// Enter in a search box runs the search; marking the key handled stops it from also reaching
    /// other handlers.
    /// </summary>
    private async void OnProductSearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await FindItemsAsync(product: true);
    }

    private async void OnComponentSearchKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await FindItemsAsync(product: false);
    }

    /// <summary>
    /// Searches active items, limited to 50 and, for the product box, to the battery category, then
    /// fills the product or component choices.
    /// </summary>
    private async Task FindItemsAsync(bool product)
    {
        if (masters is null) return;
        var reader = masters;
        var response = await reader.ListItemsAsync(new ItemFilter(
            Search: (product ? ProductSearch.Text : ComponentSearch.Text).Trim(),
            CategoryKey: product ? "battery" : null,
            State: "active",
            Limit: 50));
        if (!ReferenceEquals(reader, masters)) return;
        if (!response.Ok) { ShowFailure(response.Failure); return; }

        // Results are filtered on IsActive again, in addition to the active state sent in the
        // filter.
        var found = response.Value.Items.Where(item => item.IsActive)
            .Select(item => new ItemChoice(item))
            .ToList();
        // Newly seen items are added to knownItems without duplicates by ItemId, so codes stay
        // resolvable after the list is replaced.
        foreach (var choice in found.Where(choice => knownItems.All(item => item.Item.ItemId != choice.Item.ItemId)))
            knownItems.Add(choice);
        var target = product ? ProductInput : ComponentInput;
        // Keeps the user's choice if it is in the new results; for the product box with nothing
        // chosen, the open BOM's product is tried instead.
        var selected = target.SelectedItem is ItemChoice chosen ? chosen.Item.ItemId : product ? current?.Summary.ProductItemId : null;
        target.ItemsSource = found;
        target.SelectedItem = found.FirstOrDefault(item => item.Item.ItemId == selected);
        if (found.Count == 0) Hint("No active item matches. Create it in Master data first, then search again.");
    }

    /// <summary>
    /// Fetches a BOM, resolves component codes, then shows it; each await is followed by a check so
    /// a newer open, a rebind or a reader change wins.
    /// </summary>
    private async Task OpenAsync(BomSummary summary)
    {
        if (boms is null) return;
        var reader = boms;
        long ticket = generation;
        long request = ++opening;
        var detail = await reader.GetAsync(summary.BomId);
        if (ticket != generation || request != opening || !ReferenceEquals(reader, boms)) return;
        if (!detail.Ok) { ShowFailure(detail.Failure); return; }
        await LearnCodesAsync(detail.Value);
        if (ticket != generation || request != opening || !ReferenceEquals(reader, boms)) return;
        ShowDetail(detail.Value);
    }

    /// <summary>
    /// Collects ids of current and previous components whose code is unknown and fetches them in
    /// parallel; replies without a value are skipped, leaving those ids shown as raw GUIDs.
    /// </summary>
    private async Task LearnCodesAsync(BomDetail detail)
    {
        var reader = masters;
        if (reader is null) return;
        var ids = detail.Components.Concat(detail.PreviousComponents).Select(component => component.ItemId)
            .Distinct().Where(id => CodeOf(id) is null).ToArray();
        var replies = await Task.WhenAll(ids.Select(id => reader.GetItemAsync(id)));
        if (!ReferenceEquals(reader, masters)) return;
        foreach (var reply in replies) if (reply.Value is not null) itemCodes[reply.Value.ItemId] = reply.Value.ItemCode;
    }

    /// <summary>
    /// Searched items take precedence over codes learned by LearnCodesAsync; null when neither
    /// source knows the id.
    /// </summary>
    private string CodeOf(Guid itemId) => knownItems.FirstOrDefault(row => row.Item.ItemId == itemId)?.Item.ItemCode
        ?? itemCodes.GetValueOrDefault(itemId);

    /// <summary>
    /// Fills the editor from a server detail and makes it the current BOM, so later saves target
    /// its id and revision.
    /// </summary>
    private void ShowDetail(BomDetail detail)
    {
        current = detail;
        newBomId = detail.Summary.BomId;
        EditorTitle.Text = detail.Summary.ProductCode + " · revision " + detail.Summary.CurrentVersion.ToString(CultureInfo.CurrentCulture);
        string approved = detail.Summary.ApprovedVersion is int releasedRevision
            ? "Approved material revision " + releasedRevision.ToString(CultureInfo.CurrentCulture)
            : "No currently approved material revision";
        RevisionNote.Text = BomWords.State(detail.Summary.State) + " · " + detail.Summary.SiteCode +
            " · " + approved + " · Material approval does not release manufacturing until route and quality controls are approved.";
        ReasonInput.Text = "";
        ProductSearch.Text = detail.Summary.ProductCode;
        // The product and site lists are narrowed to the BOM's own product and site, which stay
        // fixed after the first save because SetActions disables both boxes.
        ProductInput.ItemsSource = new[] { new ItemChoice(detail.Summary.ProductItemId, detail.Summary.ProductCode) };
        ProductInput.SelectedIndex = 0;
        SiteInput.ItemsSource = new[] { new SiteChoice(detail.Summary.SiteId, detail.Summary.SiteCode) };
        SiteInput.SelectedIndex = 0;
        materials.Clear();
        foreach (var component in detail.Components)
        {
            string code = CodeOf(component.ItemId) ?? component.ItemId.ToString("D");
            materials.Add(new MaterialRow(component, code));
        }
        RenderMaterials();
        MaterialChanges.Text = DescribeChanges(detail);
        // History lists events newest first in local time, with the reason quoted when one was
        // given.
        History.Text = string.Join(Environment.NewLine, detail.Events.OrderByDescending(item => item.OccurredAt)
            .Select(item => item.OccurredAt.ToLocalTime().ToString("dd MMM yyyy, h:mm tt", CultureInfo.CurrentCulture) +
                " · " + BomWords.Event(item.Kind) + " · revision " + item.Version +
                " · by " + BomWords.Actor(item.ActorSubject, principal?.SubjectId) +
                (item.Reason is null ? "" : " · “" + item.Reason + "”")));
        SetActions();
    }

    private void RenderMaterials()
    {
        // Clearing first forces the list to rebind, and the copy keeps later edits to materials
        // out of the displayed list until the next render.
        MaterialList.ItemsSource = null;
        MaterialList.ItemsSource = materials.ToList();
    }

    /// <summary>
    /// Compares the current lines with the previous revision using the component type's equality,
    /// one match per line, so duplicates are counted.
    /// </summary>
    private string DescribeChanges(BomDetail detail)
    {
        if (detail.PreviousVersion is null)
            return "First saved revision. All materials shown above are new.";

        var oldRows = detail.PreviousComponents.ToList();
        var added = new List<BomComponent>();
        foreach (var component in detail.Components)
        {
            // Each matched old line is removed once; what remains in oldRows was removed and
            // unmatched new lines were added. Example: previous [A, B], current [A, C] leaves
            // oldRows [B] and added [C].
            if (!oldRows.Remove(component)) added.Add(component);
        }

        if (added.Count == 0 && oldRows.Count == 0)
            return "No material changes from revision " + detail.PreviousVersion.Value.ToString(CultureInfo.CurrentCulture) + ".";

        // A line whose quantity, unit, role, position or trace changed shows as one removal plus
        // one addition.
        string[] changes = [
            ..oldRows.Select(component => "Removed: " + DescribeMaterial(component)),
            ..added.Select(component => "Added: " + DescribeMaterial(component))
        ];
        return "Compared with revision " + detail.PreviousVersion.Value.ToString(CultureInfo.CurrentCulture) + ":" + Environment.NewLine +
            string.Join(Environment.NewLine, changes);
    }

    private string DescribeMaterial(BomComponent component)
    {
        string code = CodeOf(component.ItemId) ?? component.ItemId.ToString("D");
        MaterialRow row = new(component, code);
        return row.Title + " — " + row.Detail;
    }

    /// <summary>
    /// Recomputes visibility and enabled state of every action from the bound reader, privileges
    /// and the open BOM's state.
    /// </summary>
    private void SetActions()
    {
        bool draft = boms is not null && principal?.Can("manufacturing.bom.write") == true;
        bool approver = boms is not null && principal?.Can("manufacturing.bom.approve") == true;
        string? state = current?.Summary.State;
        // Approved and suspended BOMs stay editable because saving them records a new revision,
        // which OnSave requires a reason for; submitted ones cannot be edited.
        bool editable = state is null or "draft" or "changes_requested" or "approved" or "suspended";
        Show(NewButton, draft);
        Show(SaveButton, draft && editable);
        Show(AddLineButton, draft && editable);
        Show(RemoveLineButton, draft && editable);
        Show(SubmitButton, draft && state is "draft" or "changes_requested");
        // An author cannot approve the same revision they submitted for review.
        bool separate = current is not null && principal?.SubjectId != current.AuthorSubject &&
            principal?.SubjectId != current.SubmittedBySubject;
        Show(ApproveButton, approver && state == "submitted" && separate);
        Show(ChangesButton, approver && state == "submitted" && separate);
        Show(SuspendButton, approver && state == "approved");
        // Product and site can only be picked before the first save.
        ProductInput.IsEnabled = draft && state is null;
        SiteInput.IsEnabled = draft && state is null;
    }

    /// <summary>
    /// Hidden buttons are also disabled so keyboard access cannot trigger them.
    /// </summary>
    private static void Show(Button button, bool usable)
    {
        button.Visibility = usable ? Visibility.Visible : Visibility.Collapsed;
        button.IsEnabled = usable;
    }

    /// <summary>
    /// Returns true when nothing is unsaved or the user confirms discarding; a typed reason alone
    /// counts as unsaved.
    /// </summary>
    private bool CanDiscard()
    {
        // For a new draft any line or chosen product counts as a change; for an opened BOM the
        // lines are compared in order with the saved components.
        bool changed = current is null
            ? materials.Count > 0 || ProductInput.SelectedItem is not null
            : !materials.Select(row => row.Component).SequenceEqual(current.Components);
        return !(changed || !string.IsNullOrWhiteSpace(ReasonInput.Text)) ||
            MessageBox.Show("Discard unsaved BOM changes?", "Unsaved material revision",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        if (!CanDiscard()) return;
        await ReloadAsync();
        // Reopens the current BOM after the list reloads so its detail reflects the server.
        if (current is not null) await OpenAsync(current.Summary);
    }

    private async void OnFindProduct(object sender, RoutedEventArgs e) =>
        await FindItemsAsync(product: true);

    private async void OnFindComponent(object sender, RoutedEventArgs e) =>
        await FindItemsAsync(product: false);

    private async void OnNew(object sender, RoutedEventArgs e)
    {
        if (!CanDiscard()) return;
        // Clearing the list selection under choosing keeps OnBomChosen from opening anything.
        choosing = true;
        BomList.SelectedItem = null;
        NewDraft();
        choosing = false;
        // Sites are reloaded because ShowDetail may have narrowed the site list to one opened
        // BOM's site.
        await LoadSitesAsync();
    }

    private async void OnBomChosen(object sender, SelectionChangedEventArgs e)
    {
        if (choosing || BomList.SelectedItem is not BomRow chosen) return;
        // If the user keeps their edits, the list selection is put back on the open BOM so list
        // and editor agree.
        if (!CanDiscard())
        {
            choosing = true;
            var selected = current?.Summary.BomId;
            BomList.SelectedItem = ((IEnumerable<BomRow>)BomList.ItemsSource).FirstOrDefault(item =>
                item.Summary.BomId == selected);
            choosing = false;
            return;
        }
        await OpenAsync(chosen.Summary);
    }

    private void OnAddLine(object sender, RoutedEventArgs e)
    {
        // Quantity must parse in the current culture, be positive and have at most six decimal
        // places: 2.5 passes, 0.1234567 fails because rounding gives 0.123457.
        if (ComponentInput.SelectedItem is not ItemChoice component ||
            !decimal.TryParse(QuantityInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal quantity) ||
            quantity <= 0 || decimal.Round(quantity, 6) != quantity ||
            string.IsNullOrWhiteSpace(UnitInput.Text) || string.IsNullOrWhiteSpace(RoleInput.Text) ||
            TraceInput.SelectedItem is not ComboBoxItem trace)
        {
            Hint("Choose a component and enter its quantity, unit, role and trace rule."); return;
        }
        string? position = string.IsNullOrWhiteSpace(PositionInput.Text) ? null : PositionInput.Text.Trim();
        // Positions are optional, but a given position must be unique among lines, ignoring case.
        if (materials.Any(row => position is not null && string.Equals(row.Component.Position, position, StringComparison.OrdinalIgnoreCase)))
        { Hint("That component position is already used in this revision."); return; }
        if (ProductInput.SelectedItem is ItemChoice product && product.Item.ItemId == component.Item.ItemId)
        { Hint("A finished pack cannot contain itself."); return; }
        // Units are stored trimmed and upper-cased; the trace mode comes from the chosen item's
        // Tag.
        materials.Add(new MaterialRow(new BomComponent(component.Item.ItemId, quantity,
            UnitInput.Text.Trim().ToUpperInvariant(), RoleInput.Text.Trim(), position, (string)trace.Tag),
            component.Item.ItemCode));
        RenderMaterials();
        Hint("Material added. Save the revision to keep it.");
    }

    private void OnRemoveLine(object sender, RoutedEventArgs e)
    {
        if (MaterialList.SelectedItem is MaterialRow row) { materials.Remove(row); RenderMaterials(); }
    }

    /// <summary>
    /// Sends the whole material list as a new revision, passing the current revision number (0 for
    /// a new BOM) as the expected version.
    /// </summary>
    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (principal?.Can("manufacturing.bom.write") != true || boms is null ||
            ProductInput.SelectedItem is not ItemChoice product ||
            SiteInput.SelectedItem is not SiteChoice assembly)
        { Hint("Choose the finished battery product and an assembly site before saving."); return; }
        // Revising an approved or suspended BOM requires a reason; drafts may be saved without
        // one.
        bool revising = current is not null && current.Summary.State is "approved" or "suspended";
        if (revising && string.IsNullOrWhiteSpace(ReasonInput.Text))
        { Hint("Explain why the approved material definition is being revised."); return; }
        // Disabled while the save is in flight to prevent double submission; ShowDetail or
        // SetActions restore it.
        SaveButton.IsEnabled = false;
        var reader = boms;
        long ticket = generation;
        var result = await reader.SaveAsync(newBomId, current?.Summary.CurrentVersion ?? 0,
            new BomDraft(product.Item.ItemId, assembly.Site.SiteId,
                materials.Select(row => row.Component).ToList(),
                string.IsNullOrWhiteSpace(ReasonInput.Text) ? null : ReasonInput.Text.Trim()));
        if (ticket != generation || !ReferenceEquals(reader, boms)) return;
        if (!result.Ok) { ShowFailure(result.Failure); SetActions(); return; }
        ShowDetail(result.Value);
        // The list is reloaded after a save so the row's revision and state update.
        await ReloadAsync();
        if (ticket != generation || !ReferenceEquals(reader, boms)) return;
        ShowNotice("Revision " + result.Value.Summary.CurrentVersion.ToString(CultureInfo.CurrentCulture) +
            " of " + result.Value.Summary.ProductCode + " is saved. Send it for review when the materials are complete.");
    }

    private async void OnSubmit(object sender, RoutedEventArgs e) => await DecideAsync("submit");
    private async void OnApprove(object sender, RoutedEventArgs e) => await DecideAsync("approve");
    private async void OnRequestChanges(object sender, RoutedEventArgs e) => await DecideAsync("request-changes");
    private async void OnSuspend(object sender, RoutedEventArgs e) => await DecideAsync("suspend");

    /// <summary>
    /// Runs a workflow transition on the open BOM at its current revision; submit needs write
    /// privilege, the others approve privilege.
    /// </summary>
    private async Task DecideAsync(string action)
    {
        var reader = boms;
        if (reader is null || current is null ||
            principal?.Can(action == "submit" ? "manufacturing.bom.write" : "manufacturing.bom.approve") != true) return;
        string? reason = string.IsNullOrWhiteSpace(ReasonInput.Text) ? null : ReasonInput.Text.Trim();
        // Requesting changes and suspending require a reason; submit and approve accept an
        // optional one.
        if (action is "request-changes" or "suspend" && reason is null)
        { Hint("A reason is required for this decision."); return; }
        long ticket = generation;
        var result = await reader.TransitionAsync(current.Summary.BomId,
            current.Summary.CurrentVersion, action, reason);
        if (ticket != generation || !ReferenceEquals(reader, boms)) return;
        if (!result.Ok) { ShowFailure(result.Failure); return; }
        ShowDetail(result.Value);
        await ReloadAsync();
        if (ticket != generation || !ReferenceEquals(reader, boms)) return;
        BomSummary summary = result.Value.Summary;
        string revision = summary.ProductCode + " revision " + summary.CurrentVersion.ToString(CultureInfo.CurrentCulture);
        string message = action switch
        {
            "submit" => revision + " is sent for review. Someone else must approve it.",
            "approve" => revision + " is approved. Its materials can now be used once " +
                "the route and quality checks are approved too.",
            "request-changes" => revision + " is sent back to its author for changes.",
            "suspend" => revision + " is suspended. New work cannot use it.",
            _ => revision + " is now " + BomWords.State(summary.State).ToLower(CultureInfo.CurrentCulture) + "."
        };
        ShowNotice(message);
    }

    /// <summary>
    /// Shows a failure in the critical colour, with the failure code and HTTP status in the tooltip
    /// when present.
    /// </summary>
    private void ShowFailure(CellFailure? failure)
    {
        Notice.Text = BomWords.Describe(failure);
        Notice.ToolTip = failure is null ? null : FormattableString.Invariant($"{failure.Code} (HTTP {failure.Status})");
        Notice.SetResourceReference(TextBlock.ForegroundProperty, "Crit");
    }

    private void Hint(string sentence)
    {
        Notice.Text = sentence;
        Notice.ToolTip = null;
        Notice.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
    }

    private void ShowNotice(string sentence)
    {
        Notice.Text = sentence;
        Notice.ToolTip = null;
        Notice.SetResourceReference(TextBlock.ForegroundProperty, "Ok");
    }

    /// <summary>
    /// List row for a BOM; ToString gives the text shown when no template is used.
    /// </summary>
    private sealed record BomRow(BomSummary Summary)
    {
        public string Title => Summary.ProductCode + " · " + Summary.SiteCode;
        public string Detail => "Revision " + Summary.CurrentVersion.ToString(CultureInfo.CurrentCulture) +
            " · " + BomWords.State(Summary.State) + (Summary.ApprovedVersion is int approved
                ? " · approved materials: revision " + approved.ToString(CultureInfo.CurrentCulture)
                : " · no approved materials");
        public override string ToString() => Title + ", " + Detail;
    }

    private sealed record ItemChoice(ItemSummary Item)
    {
        /// <summary>
        /// Builds an item choice from only an id and code, with the code also used as display name,
        /// for showing an opened BOM's product.
        /// </summary>
        public ItemChoice(Guid id, string code) : this(new ItemSummary(id, code, "battery", "none", "active", null, code, null, null, null, null)) { }
        public string Label => Item.ItemCode + " · " + Item.DisplayName;
        public override string ToString() => Label;
    }

    /// <summary>An assembly site opened from an older material revision may identify a site the signed-in company can no longer choose.</summary>
    private sealed record SiteChoice(Site Site)
    {
        /// <summary>
        /// Builds a site choice from only an id and code, reusing the code as the name; its legal
        /// entity is Guid.Empty.
        /// </summary>
        public SiteChoice(Guid id, string code) : this(new Site(id, Guid.Empty, code, code, null, null, null, "00", null, "active", null)) { }
        public string Label => Site.SiteCode + " · " + Site.Name;
        public override string ToString() => Label;
    }

    private sealed record MaterialRow(BomComponent Component, string Code)
    {
        public string Title => Code + " · " + Component.Role;
        /// <summary>
        /// Quantities show up to six decimals without trailing zeros, so 2.500000 reads as 2.5;
        /// unknown trace modes read as not traced.
        /// </summary>
        public string Detail => Component.QuantityPerPack.ToString("0.######", CultureInfo.CurrentCulture) +
            " " + Component.UqcCode + " per pack · " + Component.TraceMode switch
        {
            "lot" => "lot recorded",
            "serial" => "serial recorded",
            _ => "not traced"
        } + (Component.Position is null ? "" : " · position " + Component.Position);
        public override string ToString() => Title + ", " + Detail;
    }
}
