/*
 * Shows a company's role catalogue in a WPF window, and lets the user create, edit and archive
 * custom roles through an IPeopleReader while built-in and archived roles stay read-only. The
 * constructor checks the catalogue and fills the list. Selecting a role or starting a new one
 * calls Show, which resets the draft state and rebuilds the permission checkboxes. Checkbox
 * changes update requestedPermissions and then rerun RenderDependencyPreview. Save, Archive and
 * Refresh each await the server behind a generation ticket. A confirmed result goes through
 * Confirm into the local catalogue, while failures or unconfirmed replies go to Refused or
 * Unconfirmed, which can lock editing until Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.People;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class RoleManagementWindow : Window
{
    /// <summary>
    /// Set to null when the session ends or the window closes. Async handlers capture it before
    /// awaiting and compare it afterwards, so a late result from an old session is dropped.
    /// </summary>
    IPeopleReader? reader;
    /// <summary>
    /// Replaced only by Confirm and by a successful Refresh. Either way it has passed
    /// RoleCatalogRules.IsUsable first.
    /// </summary>
    RoleCatalog catalog;
    /// <summary>
    /// A null value means the editor holds a new, unsaved draft.
    /// </summary>
    RoleDefinition? selected;
    /// <summary>
    /// Holds the selected role's key, or for a new draft "custom-" followed by a 32-digit Guid.
    /// This key is sent on create and must come back unchanged.
    /// </summary>
    string draftKey;
    /// <summary>
    /// Sent as the first argument of every create, update and archive call. Show and non-uncertain
    /// refusals replace it, but it is kept after an uncertain result, so a retry sends the same
    /// Guid.
    /// </summary>
    Guid? pendingKey;
    bool busy;
    bool ended;
    bool uncertain;   // A request or verification may have failed; locally stop writes.
    bool pendingArchive; // The same draft is being archived, not edited.
    /// <summary>
    /// Incremented before each request and on close or end. A handler whose ticket no longer
    /// matches after its await returns without touching the window.
    /// </summary>
    int generation;
    /// <summary>
    /// True while RenderDependencyPreview sets IsChecked, so the resulting Checked/Unchecked events
    /// do not change requestedPermissions.
    /// </summary>
    bool renderingPermissions;
    bool permissionsEditable;
    /// <summary>
    /// Holds only what the user asked for, starting from the role's stored permissions. Required
    /// permissions shown by the preview are not added here, and Save sends this set.
    /// </summary>
    readonly HashSet<string> requestedPermissions = new(StringComparer.Ordinal);
    /// <summary>
    /// Both maps are keyed by permission key and rebuilt on every Show, so they only ever hold keys
    /// from catalog.Permissions.
    /// </summary>
    readonly Dictionary<string, CheckBox> permissionChecks = new(StringComparer.Ordinal);
    readonly Dictionary<string, TextBlock> dependencyNotes = new(StringComparer.Ordinal);

    public RoleManagementWindow(IPeopleReader people, RoleCatalog roles)
        : this(people, roles, null) { }

    /// <summary>
    /// When a resource dictionary is given, it is assigned before InitializeComponent and
    /// RenderList, so their FindResource("CardNote") lookups resolve against it.
    /// </summary>
    internal RoleManagementWindow(IPeopleReader people, RoleCatalog roles, ResourceDictionary? resources)
    {
        ArgumentNullException.ThrowIfNull(people);
        if (!RoleCatalogRules.IsUsable(roles)) throw new ArgumentException("A verified role catalogue is required.", nameof(roles));
        reader = people;
        catalog = roles;
        if (resources != null) Resources = resources;
        InitializeComponent();
        // Passing null selects no role, so the editor stays collapsed until the user picks a role
        // or starts a new one.
        RenderList(null);
        Editor.Visibility = Visibility.Collapsed;
        RoleNote.Text = "Built-in roles are maintained by Dalvodor. Custom roles are managed here, then assigned in People.";
        Say("Changes affect server access immediately. Staff use Account and access → Refresh access to update the desktop.", false);
    }

    /// <summary>
    /// Becomes true only in Confirm, after the server has confirmed a save or an archive.
    /// </summary>
    public bool CatalogChanged { get; private set; }

    public void EndSession()
    {
        // Setting ended before Close lets OnClosing let the window close even while a request is
        // still pending.
        ended = true;
        permissionsEditable = false;
        generation++;
        reader = null;
        RoleList.Items.Clear();
        NameInput.Clear();
        DescriptionInput.Clear();
        PermissionGroups.Children.Clear();
        requestedPermissions.Clear();
        permissionChecks.Clear();
        dependencyNotes.Clear();
        DependencyPreviewNote.Text = string.Empty;
        Editor.Visibility = Visibility.Collapsed;
        SaveButton.Visibility = ArchiveButton.Visibility = Visibility.Collapsed;
        RoleTitle.Text = "This company session has ended";
        Close();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing is refused while a request is in flight, unless the session has ended. Otherwise
        // generation is bumped and reader dropped so a pending await discards its result.
        if (busy && !ended) { e.Cancel = true; Say("Wait for the current request to finish before closing.", true); }
        else { ended = true; generation++; reader = null; }
        base.OnClosing(e);
    }

    void RenderList(string? key)
    {
        // Detached while rebuilding, so clearing the list and reselecting the key do not fire
        // Show. Callers that need the editor call Show themselves.
        RoleList.SelectionChanged -= OnSelected;
        RoleList.Items.Clear();
        // Built-in roles come first, then each group is sorted by title, ignoring case, in the
        // current culture.
        foreach (var role in catalog.Roles.OrderByDescending(role => role.IsBuiltIn)
                     .ThenBy(RoleCatalogRules.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = RoleCatalogRules.Title(role), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(new TextBlock
            {
                Text = (role.IsBuiltIn ? "Built-in" : "Custom") + (role.IsActive ? string.Empty : " · Archived"),
                Style = (Style)FindResource("CardNote"),
                Margin = new Thickness(0, 3, 0, 0)
            });
            var item = new ListBoxItem { Content = panel, Tag = role, Padding = new Thickness(8, 10, 8, 10) };
            AutomationProperties.SetName(item, RoleCatalogRules.Title(role) + (role.IsActive ? string.Empty : ", archived"));
            RoleList.Items.Add(item);
            if (role.Key == key) RoleList.SelectedItem = item;
        }
        RoleList.SelectionChanged += OnSelected;
    }

    void OnSelected(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection is ignored, so the editor keeps showing the last role.
        if (RoleList.SelectedItem is ListBoxItem { Tag: RoleDefinition role }) Show(role);
    }

    /// <summary>
    /// Resets the whole draft: retry state, archive state and the permission panel are all rebuilt
    /// from role, or from an empty draft when role is null.
    /// </summary>
    void Show(RoleDefinition? role)
    {
        selected = role;
        draftKey = role?.Key ?? "custom-" + Guid.NewGuid().ToString("N", System.Globalization.CultureInfo.InvariantCulture);
        // A fresh Guid here drops any key kept for retrying an uncertain request.
        pendingKey = Guid.NewGuid();
        uncertain = false;
        pendingArchive = false;
        bool editable = role == null || (!role.IsBuiltIn && role.IsActive);
        // Every permission the role holds must exist in the catalogue and be choosable. For
        // example, a custom role holding a key missing from the catalogue becomes read-only and
        // gets the warning note below.
        bool permissionsSupported = role == null || role.Permissions.All(key =>
            catalog.Permissions.Any(permission => permission.Key == key && RoleCatalogRules.CanChoose(permission)));
        bool previewSupported = RoleCatalogRules.CanPreviewDependencies(catalog);
        // Editing needs all three conditions; if any one fails, the role is shown read-only with
        // Save hidden.
        permissionsEditable = editable && permissionsSupported && previewSupported;
        RoleTitle.Text = role == null ? "New custom role" : RoleCatalogRules.Title(role);
        RoleNote.Text = role == null
            ? "Give the job a clear name, then choose its permissions. Assign it to people after saving."
            : (!role.IsBuiltIn
                ? (role.IsActive
                    ? $"Custom role · revision {role.Revision}. Changes apply to everyone assigned this role."
                    : "Archived · no effective permissions and no longer available to assign. Role history is retained.")
                : "Built-in role · read only. Company administrators have full company access; platform authority stays separate.");
        // Replaces the revision note when an editable role still cannot be changed, to explain
        // why.
        if (editable && !permissionsSupported) RoleNote.Text = "This role contains permissions this app cannot safely edit. Refresh or update the app before changing it.";
        else if (editable && !previewSupported) RoleNote.Text = "The server's required viewing permissions could not be verified. Refresh or update the server before editing this role.";
        Editor.Visibility = Visibility.Visible;
        // Re-enables the editor after Unconfirmed or a failed Refresh disabled it.
        Editor.IsEnabled = true;
        NameInput.Text = role?.Name ?? string.Empty;
        DescriptionInput.Text = role?.Description ?? string.Empty;
        NameInput.IsReadOnly = DescriptionInput.IsReadOnly = !permissionsEditable;
        SaveButton.Visibility = permissionsEditable ? Visibility.Visible : Visibility.Collapsed;
        // Archive depends only on the role being an active custom one, so it can show even when
        // permissions are read-only.
        ArchiveButton.Visibility = role != null && !role.IsBuiltIn && role.IsActive ? Visibility.Visible : Visibility.Collapsed;
        PermissionGroups.Children.Clear();
        permissionChecks.Clear();
        dependencyNotes.Clear();
        requestedPermissions.Clear();
        if (role != null) requestedPermissions.UnionWith(role.Permissions);
        // Read-only views list the whole catalogue so every held permission can appear. Editable
        // views offer only choosable permissions.
        var choices = !editable || !permissionsSupported
            ? catalog.Permissions
            : catalog.Permissions.Where(RoleCatalogRules.CanChoose);
        foreach (var group in choices.GroupBy(permission => permission.Feature).OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            PermissionGroups.Children.Add(new TextBlock { Text = group.Key, FontWeight = FontWeights.SemiBold, FontSize = 13, Margin = new Thickness(0, 12, 0, 8) });
            // Within a feature group, keys ending in ".read" come first, then the rest sorted by
            // name.
            foreach (var permission in group.OrderByDescending(permission => permission.Key.EndsWith(".read", StringComparison.Ordinal))
                         .ThenBy(permission => permission.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                var details = new StackPanel();
                details.Children.Add(new TextBlock { Text = permission.Name, TextWrapping = TextWrapping.Wrap });
                details.Children.Add(new TextBlock { Text = permission.Description, Style = (Style)FindResource("CardNote"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) });
                var dependency = new TextBlock { Style = (Style)FindResource("CardNote"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), Visibility = Visibility.Collapsed };
                details.Children.Add(dependency);
                var check = new CheckBox
                {
                    Tag = permission.Key,
                    Content = details,
                    Margin = new Thickness(0, 0, 0, 12),
                    IsChecked = role?.Permissions.Contains(permission.Key, StringComparer.Ordinal) == true,
                    IsEnabled = permissionsEditable && RoleCatalogRules.CanChoose(permission)
                };
                AutomationProperties.SetName(check, permission.Name + ". " + permission.Description);
                // Handlers are attached after IsChecked is set in the initializer, so the initial
                // state does not raise them.
                check.Checked += OnPermissionChanged;
                check.Unchecked += OnPermissionChanged;
                // Dictionary.Add throws if the same key appears twice in catalog.Permissions.
                permissionChecks.Add(permission.Key, check);
                dependencyNotes.Add(permission.Key, dependency);
                PermissionGroups.Children.Add(check);
            }
        }
        // Held permissions the catalogue does not know get a plain text line, since they have no
        // checkbox.
        if (role != null)
            foreach (var key in role.Permissions.Where(key => !catalog.Permissions.Any(permission => permission.Key == key)))
                PermissionGroups.Children.Add(new TextBlock { Text = "Unavailable permission: " + key, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) });
        RenderDependencyPreview();
    }

    void OnPermissionChanged(object sender, RoutedEventArgs e)
    {
        // Ignores changes made by code and any change while the request is busy, uncertain or not
        // editable.
        if (ended || renderingPermissions || !permissionsEditable || busy || uncertain || sender is not CheckBox { Tag: string key }) return;
        if (((CheckBox)sender).IsChecked == true) requestedPermissions.Add(key);
        else requestedPermissions.Remove(key);
        RenderDependencyPreview();
    }

    void RenderDependencyPreview()
    {
        // Read-only roles keep their stored check states, and no preview is computed.
        if (!permissionsEditable) { DependencyPreviewNote.Text = "Confirmed role permissions are shown below. Required viewing must be verified before changes can be saved."; return; }
        var preview = RoleCatalogRules.PreviewDependencies(catalog, requestedPermissions.ToArray());
        // A null preview disables Save and leaves the checkboxes as they were.
        if (preview == null)
        {
            SaveButton.IsEnabled = false;
            DependencyPreviewNote.Text = "Required viewing could not be verified. Refresh the catalogue before saving.";
            return;
        }
        renderingPermissions = true;
        try
        {
            foreach (var (key, check) in permissionChecks)
            {
                // First cannot miss here, because every key in permissionChecks came from
                // catalog.Permissions in Show.
                var permission = catalog.Permissions.First(item => item.Key == key);
                bool required = preview.RequiredBy.TryGetValue(key, out var sources);
                string note = required
                    ? "Required by: " + string.Join(", ", sources!.Select(source => catalog.Permissions.First(item => item.Key == source).Name))
                    : string.Empty;
                // A checkbox shows the effective set. For example, if another chosen permission
                // requires ledger.read, ledger.read appears checked and disabled, with "Required
                // by:" naming the requiring permissions. It is still not in requestedPermissions.
                check.IsChecked = preview.EffectivePermissions.Contains(key, StringComparer.Ordinal);
                check.IsEnabled = !required && !busy && !uncertain;
                dependencyNotes[key].Text = note;
                dependencyNotes[key].Visibility = required ? Visibility.Visible : Visibility.Collapsed;
                AutomationProperties.SetName(check, permission.Name + ". " + permission.Description + (required ? ". " + note : string.Empty));
            }
        }
        finally { renderingPermissions = false; }
        // Save stays off while busy, uncertain or archiving, even when the preview succeeds.
        SaveButton.IsEnabled = !busy && !uncertain && !pendingArchive;
        DependencyPreviewNote.Text = preview.EffectivePermissions.Count == 0
            ? "Choose permissions to preview this role's access."
            : $"This role will grant {preview.EffectivePermissions.Count} permissions, including the required viewing shown below. " +
              (preview.EffectivePermissions.Contains("ledger.read", StringComparer.Ordinal)
                  ? "Includes company-wide Finance viewing."
                  : "Finance viewing is not included.");
    }

    void OnNewRole(object sender, RoutedEventArgs e)
    {
        // A new draft would drop the pending retry key, so it is blocked while busy or uncertain.
        if (busy || uncertain) return;
        RoleList.SelectedItem = null;
        Show(null);
        NameInput.Focus();
    }

    async void OnSave(object sender, RoutedEventArgs e)
    {
        var people = reader;
        // A save does not check uncertain, so after an uncertain save the same request can be
        // retried with the same pendingKey and draftKey.
        if (busy || pendingArchive || people is null || pendingKey is not Guid key || draftKey == null) return;
        var name = NameInput.Text.Trim();
        var description = DescriptionInput.Text.Trim();
        // Sorted with ordinal comparison, so the same choices always send the same array order.
        var permissions = requestedPermissions.Order(StringComparer.Ordinal).ToArray();
        var problem = RoleCatalogRules.ValidateDraft(catalog, name, description, permissions);
        // Validation problems are shown locally and nothing is sent to the server.
        if (problem != null) { Say(problem, true); return; }
        var original = selected;
        int ticket = ++generation;
        SetBusy(true);
        var result = original == null
            ? await people.CreateRoleAsync(key, draftKey, name, description, permissions)
            : await people.UpdateRoleAsync(key, draftKey, name, description, permissions, original.Revision);
        // A superseded or ended request returns here without calling SetBusy(false) or touching
        // the controls.
        if (ended || ticket != generation || people != reader) return;
        SetBusy(false);
        if (result.Failure is { } failure) { Refused(failure); return; }
        // The reply must be an active custom role with the draft's key and a positive revision,
        // and a one-role catalogue holding it must pass IsUsable. Anything else is treated as
        // unconfirmed.
        if (result.Value is not { Key: var savedKey, IsBuiltIn: false, IsActive: true, Revision: > 0 } saved || savedKey != draftKey
            || !RoleCatalogRules.IsUsable(catalog with { Roles = [saved] }))
        {
            Unconfirmed("The server did not confirm this role. Refresh to inspect the catalogue before continuing.");
            return;
        }
        Confirm(saved, "The role was saved. Review its confirmed viewing and change permissions, then assign it from a person's Change roles action.");
    }

    async void OnArchive(object sender, RoutedEventArgs e)
    {
        var people = reader;
        var role = selected;
        // While uncertain, only a retry of a pending archive is allowed through.
        if (busy || (uncertain && !pendingArchive) || people is null || role is not { IsBuiltIn: false, IsActive: true }) return;
        // The confirmation dialog appears only on the first attempt and defaults to No. Retries
        // skip it.
        if (!pendingArchive && MessageBox.Show(this,
               "Archive “" + role.Name + "”? Remove this role from everyone before archiving. It will no longer be available to assign; its history is retained.",
               "Archive custom role", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        // Checked again because the session may have ended while the modal dialog was open.
        if (ended || people != reader) return;
        // The first attempt gets a new Guid. Retries keep the existing one, so the server sees the
        // same request again.
        if (!pendingArchive) pendingKey = Guid.NewGuid();
        pendingArchive = true;
        int ticket = ++generation;
        var key = pendingKey ?? Guid.NewGuid();
        pendingKey = key;
        SetBusy(true);
        var result = await people.ArchiveRoleAsync(key, role.Key, role.Revision);
        if (ended || ticket != generation || people != reader) return;
        SetBusy(false);
        if (result.Failure is { } failure) { Refused(failure); return; }
        // A confirmed archive must return the same key, still custom and now inactive.
        if (result.Value is not { Key: var savedKey, IsBuiltIn: false, IsActive: false } saved || savedKey != role.Key
            || !RoleCatalogRules.IsUsable(catalog with { Roles = [saved] })) { Unconfirmed("The server did not confirm archiving. Refresh to inspect this role."); return; }
        Confirm(saved, "The role was archived and is no longer available to assign. Its history is retained.");
    }

    void Unconfirmed(string message)
    {
        uncertain = true;
        // Leaves only Refresh and Done usable. Because the list is disabled, Show cannot clear
        // uncertain until Refresh succeeds.
        Editor.IsEnabled = RoleList.IsEnabled = NewRoleButton.IsEnabled = SaveButton.IsEnabled = ArchiveButton.IsEnabled = false;
        Say(message, true);
    }

    void Confirm(RoleDefinition saved, string message)
    {
        // Replaces any role with the same key and appends the saved one. RenderList re-sorts the
        // list, so position in Roles does not matter.
        catalog = catalog with
        {
            Roles = [.. catalog.Roles.Where(role => role.Key != saved.Key), saved]
        };
        CatalogChanged = true;
        RenderList(saved.Key);
        // Show clears uncertain and pendingArchive and issues a fresh pendingKey for the next
        // change.
        Show(saved);
        Say(message, false);
    }

    void Refused(CellFailure failure)
    {
        // "known" marks a transport failure or a 2xx status, meaning the request may have taken
        // effect. For example, a transport failure during archive leaves Archive enabled for a
        // same-key retry, with Save disabled.
        bool known = failure.Status is FailureStatus.Transport or >= 200 and < 300;
        // Revision and event-id conflicts also make the state uncertain, but with both Save and
        // Archive disabled, so Refresh is the only way forward.
        uncertain = known || failure.Code is "roles_revision_conflict" or "roles_event_id_conflict";
        // A plain refusal means nothing changed, so the draft gets a new key and archive mode is
        // dropped.
        if (!uncertain) { pendingArchive = false; pendingKey = Guid.NewGuid(); }
        Editor.IsEnabled = !uncertain;
        RoleList.IsEnabled = NewRoleButton.IsEnabled = !uncertain;
        ArchiveButton.IsEnabled = uncertain ? known && pendingArchive : true;
        SaveButton.IsEnabled = !pendingArchive;
        if (failure.Code is "roles_revision_conflict" or "roles_event_id_conflict")
            ArchiveButton.IsEnabled = SaveButton.IsEnabled = false;
        // Known outcomes get the generic retry advice. Other failures are described from their
        // code.
        Say(!known ? PeopleWords.Describe(failure.Code) : "The result could not be confirmed. Retry the unchanged request, or Refresh to inspect the server before editing.", true);
    }

    async void OnRefresh(object sender, RoutedEventArgs e)
    {
        var people = reader;
        if (busy || people is null) return;
        int ticket = ++generation;
        // An unsaved draft's key is not in the catalogue, so after Refresh the editor is
        // collapsed.
        string? key = selected?.Key ?? draftKey;
        SetBusy(true);
        var result = await people.ListRolesAsync();
        if (ended || ticket != generation || people != reader) return;
        SetBusy(false);
        if (result.Failure is { } failure)
        {
            // SetBusy(false) has already re-enabled Refresh, so Refresh can be retried while
            // editing stays locked.
            Editor.IsEnabled = RoleList.IsEnabled = NewRoleButton.IsEnabled = SaveButton.IsEnabled = ArchiveButton.IsEnabled = false;
            Say("The catalogue was not refreshed. Try Refresh again before making changes. " + PeopleWords.Describe(failure.Code), true);
            return;
        }
        if (!RoleCatalogRules.IsUsable(result.Value!))
        {
            Editor.IsEnabled = RoleList.IsEnabled = NewRoleButton.IsEnabled = SaveButton.IsEnabled = ArchiveButton.IsEnabled = false;
            Say("The role catalogue could not be verified. Close this window and refresh People.", true);
            return;
        }
        catalog = result.Value!;
        // Only a verified catalogue clears uncertain; Show below then also resets pendingArchive
        // and the retry key.
        uncertain = false;
        RoleList.IsEnabled = NewRoleButton.IsEnabled = true;
        RenderList(key);
        var found = catalog.Roles.FirstOrDefault(role => role.Key == key);
        if (found != null) Show(found);
        else { Editor.Visibility = Visibility.Collapsed; SaveButton.Visibility = ArchiveButton.Visibility = Visibility.Collapsed; }
        Say("The latest role catalogue is loaded. Review it before making changes.", false);
    }

    void SetBusy(bool value)
    {
        busy = value;
        // Turning busy off re-enables every button. Callers then narrow this down through Refused,
        // Unconfirmed or Show.
        Editor.IsEnabled = RoleList.IsEnabled = NewRoleButton.IsEnabled = RefreshButton.IsEnabled = SaveButton.IsEnabled = ArchiveButton.IsEnabled = DoneButton.IsEnabled = !value;
        if (value) Say("Saving or loading the role catalogue…", false);
    }

    void Say(string message, bool problem)
    {
        ResultText.Text = message;
        // Uses a resource reference to the "Crit" or "Muted" brush, so the colour follows later
        // resource changes.
        ResultText.SetResourceReference(TextBlock.ForegroundProperty, problem ? "Crit" : "Muted");
    }

    /// <summary>
    /// Closing goes through OnClosing, which still refuses while a request is busy.
    /// </summary>
    void OnDone(object sender, RoutedEventArgs e) => Close();
}
