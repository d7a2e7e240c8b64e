/*
 * A WPF screen for viewing and editing battery bills of materials (BOMs) and moving them through
 * review. Bind supplies the master-data reader, the BOM reader, the signed-in principal and the
 * company, and then reloads the BOM list. Choosing a row loads its detail through OpenAsync, looks
 * up item codes and fills the editor through ShowDetail. Material lines are edited in a local
 * list, and OnSave or DecideAsync sends them back. After each await, the code checks that the
 * captured reader is still the bound one, so results for a company that was unbound meanwhile are
 * dropped. The choosing flag stops programmatic list selection from re-entering OnBomChosen.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Manufacturing;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class BomSetupView : UserControl
{
    /// <summary>
    /// Null until Bind supplies a reader. Every load returns early while this is null.
    /// </summary>
    private IMastersReader? masters;
    private IBomReader? boms;
    private Principal? principal;
    private Guid? entityId;
    private BomDetail? current;
    /// <summary>
    /// The id that OnSave writes to. NewDraft sets it to a fresh Guid, and ShowDetail sets it to
    /// the opened BOM's id.
    /// </summary>
    private Guid newBomId;
    /// <summary>
    /// True while code changes BomList's selection or source, so OnBomChosen ignores those changes.
    /// </summary>
    private bool choosing;
    /// <summary>
    /// A counter of open requests. Only the newest OpenAsync call may show its result.
    /// </summary>
    private long opening;
    /// <summary>
    /// The working copy of the material lines. Adding and removing lines only changes this list,
    /// and OnSave sends it.
    /// </summary>
    private readonly List<MaterialRow> materials = [];
    /// <summary>
    /// Items returned by searches, kept unique by ItemId. CodeOf checks these first.
    /// </summary>
    private readonly List<ItemChoice> knownItems = [];
    /// <summary>
    /// Codes fetched by item id for components that no search has returned.
    /// </summary>
    private readonly Dictionary<Guid, string> itemCodes = [];

    public BomSetupView()
    {
        InitializeComponent();
        TraceInput.SelectedIndex = 0;
        ComponentInput.SelectionChanged += (_, _) =>
        {
            // Fills in the unit from the picked component's unit code when it has one. The user
            // can still overwrite it.
            if (ComponentInput.SelectedItem is ItemChoice choice && choice.Item?.UqcCode is { Length: > 0 } unit)
                UnitInput.Text = unit;
        };
        // Starts as a new draft so newBomId is set before Bind runs.
        NewDraft();
    }

    /// <summary>
    /// Binds this screen to BOMs. Each company keeps its own material record, so the governed
    /// product and site choices must refresh with it rather than being shared across companies.
    /// </summary>
    public void Bind(IMastersReader? itemSource, IBomReader? bomSource, Principal? who, Guid? legalEntityId)
    {
        // True when the reader instance or the company differs from the last Bind. If both are the
        // same, only the principal and the button states change.
        var companyChanged = !ReferenceEquals(boms, bomSource) || entityId != legalEntityId;
        masters = itemSource;
        boms = bomSource;
        principal = who;
        entityId = legalEntityId;
        SetActions();
        if (!companyChanged)
            return;

        // Suppresses OnBomChosen while the list source is cleared.
        choosing = true;
        BomList.ItemsSource = null;
        ProductInput.ItemsSource = null;
        ComponentInput.ItemsSource = null;
        SiteInput.ItemsSource = null;
        knownItems.Clear();
        NewDraft();
        choosing = false;

        if (boms is null)
            Hint("Sign in to see your company's BOMs.");
        else
            _ = ReloadAsync();
    }

    private void NewDraft()
    {
        current = null;
        // A fresh id with expected version 0 makes OnSave create a new BOM instead of revising
        // one.
        newBomId = Guid.NewGuid();
        materials.Clear();
        MaterialList.ItemsSource = null;
        ProductInput.SelectedItem = null;
        SiteInput.SelectedItem = null;
        ReasonInput.Text = "";
        EditorTitle.Text = "New BOM draft";
        RevisionNote.Text = "Choose an active battery and site, then add materials per pack. A route and test plan are separate release requirements.";
        MaterialChanges.Text = "Save the first revision to begin an immutable material history.";
        History.Text = "";
        SetActions();
    }

    private async Task ReloadAsync()
    {
        if (boms is null)
            return;
        // Sites load first because the BOM filter below keeps only rows whose site is in
        // SiteInput. If the sites could not be loaded, every row is kept.
        var sitesBefore = SiteInput.ItemsSource;
        await LoadSitesAsync();
        // LoadSitesAsync replaces ItemsSource only when it succeeds. So an unchanged reference
        // means there was no master reader, the load failed, or the result was stale.
        bool sitesLoaded = !ReferenceEquals(sitesBefore, SiteInput.ItemsSource);
        var reader = boms;
        var result = await reader.ListAsync();
        // Bind may have swapped readers during the await. A list from the old company is
        // discarded.
        if (!ReferenceEquals(reader, boms))
            return;
        if (!result.Ok)
        {
            ShowFailure(result.Failure!);
            return;
        }

        choosing = true;
        // The list is rebuilt, so the open BOM is selected again by BomId. choosing stops this
        // from reopening it.
        var selected = current?.Summary.BomId;
        BomList.ItemsSource = result.Value!
            .Where(row => entityId is null || !sitesLoaded || SiteInput.ItemsSource?.OfType<SiteChoice>().Any(site => site.Site!.SiteId == row.SiteId) == true)
            .Select(row => new BomRow(row)).ToList();
        BomList.SelectedItem = ((IEnumerable<BomRow>)BomList.ItemsSource!).FirstOrDefault(row => row.Summary.BomId == selected);
        choosing = false;
        Hint("Choose a BOM to open it, or start a new draft. An approved material list alone does not allow building yet.");
    }

    private async Task LoadSitesAsync()
    {
        if (masters is null)
            return;
        var reader = masters;
        var result = await reader.ListSitesAsync();
        if (!ReferenceEquals(reader, masters))
            return;
        if (!result.Ok)
        {
            ShowFailure(result.Failure!);
            return;
        }

        // Keeps the user's site choice. Failing that, it keeps the open BOM's site, so a rebuilt
        // list stays on the same site.
        var selected = (SiteInput.SelectedItem as SiteChoice)?.Site!.SiteId ?? current?.Summary.SiteId;
        // Only active sites of the bound company are offered. With no company, every active site
        // is offered.
        SiteInput.ItemsSource = result.Value!.Where(site => site.State == "active" && (entityId is null || site.LegalEntityId == entityId))
            .Select(site => new SiteChoice(site)).ToList();
        SiteInput.SelectedItem = SiteInput.ItemsSource.OfType<SiteChoice>()
            .FirstOrDefault(site => site.Site!.SiteId == selected);
    }

    /// <summary>
    /// Reloads the active site choices for the bound company.
    /// </summary>
    public Task RefreshSitesAsync() => LoadSitesAsync();

    private async Task FindItemsAsync(bool product)
    {
        if (masters is null)
            return;
        var reader = masters;
        // Product searches only return battery items. Component searches return any type. Both are
        // limited to 50 active items.
        var result = await reader.ListItemsAsync(new ItemFilter(
            Search: (product ? ProductSearch.Text : ComponentSearch.Text).Trim(),
            ItemType: product ? "battery" : null,
            State: "active",
            PageSize: 50));
        if (!ReferenceEquals(reader, masters))
            return;
        if (!result.Ok)
        {
            ShowFailure(result.Failure!);
            return;
        }

        // Inactive items are also filtered out here. New matches are added to knownItems so their
        // codes can be used later.
        var matches = result.Value!.Items.Where(item => item.IsActive).Select(item => new ItemChoice(item)).ToList();
        foreach (var choice in matches)
            if (knownItems.All(item => item.Item!.ItemId != choice.Item!.ItemId))
                knownItems.Add(choice);
        var box = product ? ProductInput : ComponentInput;
        // Keeps the previous choice if it is still among the matches. For products it falls back
        // to the open BOM's product. Otherwise the box has no selection.
        var selected = (box.SelectedItem as ItemChoice)?.Item!.ItemId ?? (product ? current?.Summary.ProductItemId : null);
        box.ItemsSource = matches;
        box.SelectedItem = matches.FirstOrDefault(item => item.Item!.ItemId == selected);
        if (matches.Count == 0)
            Hint("No active item matches. Create it in Master data first, then search again.");
    }

    private async Task OpenAsync(BomSummary summary)
    {
        if (boms is null)
            return;
        var reader = boms;
        // For example, the user opens A and then B. The counter goes 1 then 2, so when A's reply
        // arrives, request 1 ≠ 2 and it is dropped.
        long request = ++opening;
        var result = await reader.GetAsync(summary.BomId);
        if (request != opening || !ReferenceEquals(reader, boms))
            return;
        if (!result.Ok)
        {
            ShowFailure(result.Failure!);
            return;
        }
        // Codes are resolved before display, so material rows show item codes instead of GUIDs
        // where a lookup succeeds.
        await LearnCodesAsync(result.Value!);
        // Checked again because the code lookup awaited.
        if (request != opening || !ReferenceEquals(reader, boms))
            return;
        ShowDetail(result.Value!);
    }

    private async Task LearnCodesAsync(BomDetail detail)
    {
        if (masters is null)
            return;
        var reader = masters;
        // Only ids with no known code are fetched, from both the current and the previous
        // components, because DescribeChanges labels both.
        var ids = detail.Components.Concat(detail.PreviousComponents).Select(component => component.ItemId).Distinct().Where(id => CodeOf(id) is null).ToArray();
        // Lookups run in parallel. A result without a value leaves that id unresolved, so it later
        // shows as its GUID.
        foreach (var result in await Task.WhenAll(ids.Select(id => reader.GetItemAsync(id))))
            if (result.Value is not null)
                itemCodes[result.Value.ItemId] = result.Value.ItemCode;
    }

    /// <summary>
    /// Checks search results first, then fetched codes. Returns null if neither has the id.
    /// </summary>
    private string? CodeOf(Guid itemId) => knownItems.FirstOrDefault(row => row.Item!.ItemId == itemId)?.Item!.ItemCode ?? itemCodes.GetValueOrDefault(itemId);

    private void ShowDetail(BomDetail detail)
    {
        current = detail;
        // Later saves revise this BOM instead of creating a new one.
        newBomId = detail.Summary.BomId;
        EditorTitle.Text = detail.Summary.ProductCode + " · revision " + detail.Summary.CurrentVersion.ToString(CultureInfo.CurrentCulture);
        var approved = detail.Summary.ApprovedVersion is { } number
            ? "Approved material revision " + number.ToString(CultureInfo.CurrentCulture)
            : "No currently approved material revision";
        RevisionNote.Text = BomWords.State(detail.Summary.State) + " · " + detail.Summary.SiteCode + " · "
            + approved + " · Material approval does not release manufacturing until route and quality controls are approved.";
        ReasonInput.Text = "";
        ProductSearch.Text = detail.Summary.ProductCode;
        // The product and site boxes get one entry built from the summary. SetActions locks both
        // once the BOM has a state, so no search list is needed. LoadSitesAsync later restores the
        // full site list, keeping this site selected by id.
        ProductInput.ItemsSource = new[] { new ItemChoice(detail.Summary.ProductItemId, detail.Summary.ProductCode) };
        ProductInput.SelectedIndex = 0;
        SiteInput.ItemsSource = new[] { new SiteChoice(detail.Summary.SiteId, detail.Summary.SiteCode) };
        SiteInput.SelectedIndex = 0;
        materials.Clear();
        foreach (var component in detail.Components)
            materials.Add(new MaterialRow(component, CodeOf(component.ItemId) ?? component.ItemId.ToString("D")));
        RenderMaterials();
        MaterialChanges.Text = DescribeChanges(detail);
        // Events are listed newest first, in local time, with the reason quoted when there is one.
        History.Text = string.Join(Environment.NewLine, detail.Events.OrderByDescending(item => item.OccurredAt)
            .Select(item => item.OccurredAt.ToLocalTime().ToString("dd MMM yyyy, h:mm tt", CultureInfo.CurrentCulture)
            + " · " + BomWords.Event(item.Kind) + " · revision " + item.Version + " · by "
            + BomWords.Actor(item.ActorSubject, principal?.SubjectId)
            + (item.Reason is null ? "" : " · “" + item.Reason + "”")));
        SetActions();
    }

    private void RenderMaterials()
    {
        // Setting null and then a new copy forces the list to rebind, because List<T> does not
        // report changes.
        MaterialList.ItemsSource = null;
        MaterialList.ItemsSource = materials.ToList();
    }

    private string DescribeChanges(BomDetail detail)
    {
        if (detail.PreviousVersion is null)
            return "First saved revision. All materials shown above are new.";
        // A multiset diff using record equality. Each current component removes one equal previous
        // component. Current components left unmatched are added, and previous ones left over are
        // removed. For example, [A×2, B] becoming [A×3, B] gives "Removed: A×2" and "Added: A×3",
        // so a changed quantity shows as a removal plus an addition.
        var removed = detail.PreviousComponents.ToList();
        var added = new List<BomComponent>();
        foreach (var component in detail.Components)
            if (!removed.Remove(component))
                added.Add(component);
        if (added.Count == 0 && removed.Count == 0)
            return "No material changes from revision " + detail.PreviousVersion.Value.ToString(CultureInfo.CurrentCulture) + ".";
        var lines = removed.Select(component => "Removed: " + DescribeMaterial(component))
            .Concat(added.Select(component => "Added: " + DescribeMaterial(component))).ToArray();
        return "Compared with revision " + detail.PreviousVersion.Value.ToString(CultureInfo.CurrentCulture) + ":"
            + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }

    private string DescribeMaterial(BomComponent component)
    {
        var code = CodeOf(component.ItemId) ?? component.ItemId.ToString("D");
        // Reuses MaterialRow's formatting, so the change list reads the same as the material list.
        var row = new MaterialRow(component, code);
        return row.Title + " — " + row.Detail;
    }

    private void SetActions()
    {
        var write = boms is not null && principal?.Can("manufacturing.bom.write") == true;
        var approve = boms is not null && principal?.Can("manufacturing.bom.approve") == true;
        var state = current?.Summary.State;
        // Saving an approved or suspended BOM creates a new revision. OnSave requires a reason for
        // that case. Submitted BOMs cannot be edited.
        var editable = state is null or "draft" or "changes_requested" or "approved" or "suspended";
        Show(NewButton, write);
        Show(SaveButton, write && editable);
        Show(AddLineButton, write && editable);
        Show(RemoveLineButton, write && editable);
        Show(SubmitButton, write && state is "draft" or "changes_requested");
        // An approver may not review a BOM they wrote or submitted. This is false for a new draft,
        // because current is null then.
        var reviewable = approve && current is not null && principal?.SubjectId != current.AuthorSubject
            && principal?.SubjectId != current.SubmittedBySubject;
        Show(ApproveButton, approve && state == "submitted" && reviewable);
        Show(ChangesButton, approve && state == "submitted" && reviewable);
        Show(SuspendButton, approve && state == "approved");
        // Product and site can only be chosen before the first save.
        ProductInput.IsEnabled = write && state is null;
        SiteInput.IsEnabled = write && state is null;
    }

    private static void Show(Button button, bool usable)
    {
        // Hidden buttons are also disabled, so they cannot be triggered.
        button.Visibility = usable ? Visibility.Visible : Visibility.Collapsed;
        button.IsEnabled = usable;
    }

    private bool CanDiscard()
    {
        // For a new draft, only material lines or a chosen product count as changes. For an opened
        // BOM, the components are compared in order with record equality, and any reason text also
        // counts.
        var changed = current is null
            ? materials.Count > 0 || ProductInput.SelectedItem is not null
            : !materials.Select(row => row.Component).SequenceEqual(current.Components) || !string.IsNullOrWhiteSpace(ReasonInput.Text);
        return !changed || MessageBox.Show("Discard unsaved BOM changes?", "Unsaved material revision",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private async void OnRefresh(object sender, RoutedEventArgs e)
    {
        if (!CanDiscard())
            return;
        await ReloadAsync();
        // Reopens the current BOM to fetch its latest detail, dropping local edits the user agreed
        // to discard.
        if (current is not null)
            await OpenAsync(current.Summary);
    }

    private async void OnFindProduct(object sender, RoutedEventArgs e) => await FindItemsAsync(true);

    private async void OnFindComponent(object sender, RoutedEventArgs e) => await FindItemsAsync(false);

    private async void OnNew(object sender, RoutedEventArgs e)
    {
        if (!CanDiscard())
            return;
        choosing = true;
        // Clears the list selection under choosing, so OnBomChosen does not open anything.
        BomList.SelectedItem = null;
        NewDraft();
        choosing = false;
        // Restores the full site list, which ShowDetail had narrowed to one entry.
        await LoadSitesAsync();
    }

    private async void OnBomChosen(object sender, SelectionChangedEventArgs e)
    {
        if (choosing || BomList.SelectedItem is not BomRow row)
            return;
        // If the user keeps their edits, the selection goes back to the BOM being edited (or to
        // none for a new draft) without reopening it.
        if (!CanDiscard())
        {
            choosing = true;
            BomList.SelectedItem = ((IEnumerable<BomRow>)BomList.ItemsSource!).FirstOrDefault(item => item.Summary.BomId == current?.Summary.BomId);
            choosing = false;
            return;
        }
        await OpenAsync(row.Summary);
    }

    private void OnAddLine(object sender, RoutedEventArgs e)
    {
        // The quantity must be positive and have at most six decimal places. For example,
        // 0.1234567 fails because rounding gives 0.123457.
        if (ComponentInput.SelectedItem is not ItemChoice choice
            || !decimal.TryParse(QuantityInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var quantity)
            || quantity <= 0 || decimal.Round(quantity, 6) != quantity
            || string.IsNullOrWhiteSpace(UnitInput.Text) || string.IsNullOrWhiteSpace(RoleInput.Text)
            || TraceInput.SelectedItem is not ComboBoxItem trace)
        {
            Hint("Choose a component and enter its quantity, unit, role and trace rule.");
            return;
        }

        var position = string.IsNullOrWhiteSpace(PositionInput.Text) ? null : PositionInput.Text.Trim();
        // Positions are optional. Several lines may leave them blank, but a given position may
        // appear only once, ignoring case.
        if (materials.Any(row => position is not null && string.Equals(row.Component.Position, position, StringComparison.OrdinalIgnoreCase)))
        {
            Hint("That component position is already used in this revision.");
            return;
        }
        // Compared with the selected product, which blocks the only direct self-reference visible
        // on this screen.
        if (ProductInput.SelectedItem is ItemChoice product && product.Item!.ItemId == choice.Item!.ItemId)
        {
            Hint("A finished pack cannot contain itself.");
            return;
        }

        // Units are stored trimmed and in upper case. The trace rule comes from the chosen
        // ComboBoxItem's Tag, which must be a string.
        materials.Add(new MaterialRow(new BomComponent(choice.Item!.ItemId, quantity,
            UnitInput.Text.Trim().ToUpperInvariant(), RoleInput.Text.Trim(), position, (string)trace.Tag),
            choice.Item.ItemCode));
        RenderMaterials();
        Hint("Material added. Save the revision to keep it.");
    }

    private void OnRemoveLine(object sender, RoutedEventArgs e)
    {
        if (MaterialList.SelectedItem is MaterialRow row)
        {
            materials.Remove(row);
            RenderMaterials();
        }
    }

    private async void OnSave(object sender, RoutedEventArgs e)
    {
        if (boms is null || ProductInput.SelectedItem is not ItemChoice product || SiteInput.SelectedItem is not SiteChoice site)
        {
            Hint("Choose the finished battery product and an assembly site before saving.");
            return;
        }

        // Revising an approved or suspended BOM needs a written reason.
        var revisingApproved = current?.Summary.State is "approved" or "suspended";
        if (revisingApproved && string.IsNullOrWhiteSpace(ReasonInput.Text))
        {
            Hint("Explain why the approved material definition is being revised.");
            return;
        }
        // Re-enabled by SetActions on failure, or through ShowDetail on success.
        SaveButton.IsEnabled = false;
        var reader = boms;
        // The expected current version goes with the draft. It is 0 for a BOM that has not been
        // saved yet.
        var result = await reader.SaveAsync(newBomId, current?.Summary.CurrentVersion ?? 0,
            new BomDraft(product.Item!.ItemId, site.Site!.SiteId, materials.Select(row => row.Component).ToList(),
                string.IsNullOrWhiteSpace(ReasonInput.Text) ? null : ReasonInput.Text.Trim()));
        if (!ReferenceEquals(reader, boms))
            return;
        if (!result.Ok)
        {
            ShowFailure(result.Failure!);
            SetActions();
            return;
        }
        ShowDetail(result.Value!);
        // The list reload ends with a Hint, so the success notice must come after it or it would
        // be overwritten.
        await ReloadAsync();
        ShowNotice("Revision " + result.Value!.Summary.CurrentVersion.ToString(CultureInfo.CurrentCulture) + " of "
            + result.Value.Summary.ProductCode + " is saved. Send it for review when the materials are complete.");
    }

    private async Task DecideAsync(string action)
    {
        if (boms is null || current is null)
            return;
        var reason = string.IsNullOrWhiteSpace(ReasonInput.Text) ? null : ReasonInput.Text.Trim();
        // Sending back for changes and suspending both need a reason. Submitting and approving do
        // not.
        if (action is "request-changes" or "suspend" && reason is null)
        {
            Hint("A reason is required for this decision.");
            return;
        }
        var reader = boms;
        // Sends the version the user is looking at along with the action.
        var result = await reader.TransitionAsync(current.Summary.BomId, current.Summary.CurrentVersion, action, reason);
        if (!ReferenceEquals(reader, boms))
            return;
        if (!result.Ok)
        {
            ShowFailure(result.Failure!);
            return;
        }
        ShowDetail(result.Value!);
        // ShowNotice follows the reload for the same reason as in OnSave.
        await ReloadAsync();
        var summary = result.Value!.Summary;
        var title = summary.ProductCode + " revision " + summary.CurrentVersion.ToString(CultureInfo.CurrentCulture);
        var sentence = action switch
        {
            "submit" => title + " is sent for review. Someone else must approve it.",
            "approve" => title + " is approved. Its materials can now be used once the route and quality checks are approved too.",
            "request-changes" => title + " is sent back to its author for changes.",
            "suspend" => title + " is suspended. New work cannot use it.",
            _ => title + " is now " + BomWords.State(summary.State).ToLower(CultureInfo.CurrentCulture) + ".",
        };
        ShowNotice(sentence);
    }

    private async void OnSubmit(object sender, RoutedEventArgs e) => await DecideAsync("submit");

    private async void OnApprove(object sender, RoutedEventArgs e) => await DecideAsync("approve");

    private async void OnRequestChanges(object sender, RoutedEventArgs e) => await DecideAsync("request-changes");

    private async void OnSuspend(object sender, RoutedEventArgs e) => await DecideAsync("suspend");

    private void ShowFailure(CellFailure failure)
    {
        Notice.Text = BomWords.Describe(failure);
        // The tooltip shows the failure code and HTTP status, formatted in the invariant culture.
        Notice.ToolTip = failure is { } f ? string.Create(CultureInfo.InvariantCulture, $"{f.Code} (HTTP {f.Status})") : null;
        // A resource reference, so the colour follows changes to the Crit resource.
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

    private sealed record BomRow(BomSummary Summary)
    {
        /// <summary>
        /// Title and Detail are the list's display text. ToString joins them.
        /// </summary>
        public string Title => Summary.ProductCode + " · " + Summary.SiteCode;

        public string Detail => "Revision " + Summary.CurrentVersion.ToString(CultureInfo.CurrentCulture)
            + " · " + BomWords.State(Summary.State)
            + (Summary.ApprovedVersion is { } approved
                ? " · approved materials: revision " + approved.ToString(CultureInfo.CurrentCulture)
                : " · no approved materials");

        public override string ToString() => Title + ", " + Detail;
    }

    private sealed record ItemChoice(ItemSummary Item)
    {
        /// <summary>
        /// Builds a placeholder battery item from just an id and code. The code also serves as the
        /// display name, so Label reads "code · code".
        /// </summary>
        public ItemChoice(Guid id, string code) : this(new ItemSummary(id, code, "battery", "none", "active", null, code, null, null, null, null)) { }
        public string Label => Item.ItemCode + " · " + Item.DisplayName;
        public override string ToString() => Label;
    }

    private sealed record SiteChoice(Site Site)
    {
        /// <summary>
        /// Builds a placeholder site from just an id and code, with an empty legal entity id and
        /// the code as its name.
        /// </summary>
        public SiteChoice(Guid id, string code) : this(new Site(id, Guid.Empty, code, code, null, null, null, "00", null, "active", null)) { }
        public string Label => Site.SiteCode + " · " + Site.Name;
        public override string ToString() => Label;
    }

    private sealed record MaterialRow(BomComponent Component, string Code)
    {
        public string Title => Code + " · " + Component.Role;
        /// <summary>
        /// Shows at most six decimal places, matching the limit OnAddLine enforces. For example,
        /// 2.500000 shows as "2.5". Trace modes other than lot and serial show as not traced.
        /// </summary>
        public string Detail => Component.QuantityPerPack.ToString("0.######", CultureInfo.CurrentCulture) + " " + Component.UqcCode
            + " per pack · " + Component.TraceMode switch { "lot" => "lot recorded", "serial" => "serial recorded", _ => "not traced" }
            + (Component.Position is null ? "" : " · position " + Component.Position);
        public override string ToString() => Title + ", " + Detail;
    }
}
