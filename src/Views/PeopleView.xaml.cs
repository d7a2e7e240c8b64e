/*
 * Shows a company's people directory with its role catalogue, and drives each change to it: adding
 * a person, appointing a first administrator, editing roles, removing someone, and proposing,
 * confirming or withdrawing an administrator change. Bind points the screen at an IPeopleReader
 * and calls Refresh, which reads people and catalogue through the loader and then hands off to
 * Render, RenderList and ShowPerson to fill the counts, the view filter, the list and the
 * right-hand pane. Editors open through Edit, which records the mode and a fresh request key that
 * OnSaveClicked later sends. A generation counter and the reader reference are captured before
 * each await and checked after it, so an answer that belongs to an earlier binding is dropped.
 * While the writing flag is set, SetWriting keeps the controls disabled and Refresh returns at
 * once.
 */
#pragma warning disable CA1416 // wired page: Windows-only

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.People;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// "Who works here": the company's people, their roles and the
/// administrator changes waiting for a second person.
///
/// The server decides which changes are allowed; a refusal is shown
/// with the server's own reason. Appointing or removing an
/// administrator takes a second person, so the screen reports such a
/// proposal as waiting rather than as done.
/// </summary>
public partial class PeopleView
{
    /// <summary>
    /// Passes null, so the control keeps the resources it would have without an injected
    /// dictionary.
    /// </summary>
    public PeopleView() : this(null) { }

    /// <summary>
    /// The directory last bound; null means nothing is bound and every action stays off.
    /// </summary>
    private IPeopleReader? reader;
    /// <summary>
    /// The signed-in person, used to mark their own card and to tell whether they proposed a
    /// pending request.
    /// </summary>
    private Principal? who;
    /// <summary>
    /// Whether the viewer holds platform standing, which offers the first-administrator appointment
    /// and changes the empty-pane note.
    /// </summary>
    private bool platform;

    // The people and the role catalogue the server returned. When no
    // directory is bound both stay empty and no action is offered.
    private IReadOnlyList<Person> people = Array.Empty<Person>();
    /// <summary>
    /// Performs the combined read of people and catalogue; Bind passes it each new reader.
    /// </summary>
    private readonly PeopleDirectoryLoader directory = new();
    /// <summary>
    /// The person shown in the right-hand pane; it can be outside the current view filter, because
    /// RenderList falls back to the full list.
    /// </summary>
    private Person? selected;

    /// <summary>
    /// Key of the chosen filter: "everyone", "administrators", "waiting" or "removed"; any other
    /// key behaves like "everyone".
    /// </summary>
    private string view = "everyone";
    /// <summary>
    /// What the right-hand pane is doing; OnSaveClicked branches on it and RenderList leaves the
    /// Adding and Appointing editors open.
    /// </summary>
    private Mode mode = Mode.None;
    /// <summary>
    /// Request key made by Edit for one open editor and sent with its save; it is kept after a
    /// failed save, so a retry from the same editor carries the same key.
    /// </summary>
    private Guid? pendingKey;
    /// <summary>
    /// Ticket counter: Bind raises it when the area changes and each Refresh raises it again, so a
    /// ticket captured before an await matches afterwards only when nothing newer has started.
    /// </summary>
    private int generation;

    /// <summary>
    /// Catalogue that passed RoleCatalogRules.IsUsable on the last read; null when it failed, was
    /// refused or could not be verified.
    /// </summary>
    private RoleCatalog? roleCatalog;
    /// <summary>
    /// Set when the catalogue read answered with status 404; the built-in roles may then still be
    /// assigned without a catalogue.
    /// </summary>
    private bool legacyRoleCatalog;
    /// <summary>
    /// True only after a people read that reported Ok; Refresh clears it before each read.
    /// </summary>
    private bool directoryReady;
    private bool writing;
    /// <summary>
    /// Set by FillRoles when a held role is unknown to the catalogue; while it is set, saving roles
    /// or a new person is refused.
    /// </summary>
    private string? assignmentProblem;

    /// <summary>
    /// Roles can be offered once the people list has loaded and either a verified catalogue or a
    /// 404 fallback exists.
    /// </summary>
    private bool CanAssignRoles => directoryReady && (roleCatalog is not null || legacyRoleCatalog);

    /// <summary>
    /// Every change handler checks this first: no save may be running, the list must have loaded, a
    /// reader must be bound, and no stronger sign-in may be pending.
    /// </summary>
    private bool CanManagePeople => !writing && directoryReady && reader is not null && StrongerCard.Visibility != Visibility.Visible;

    internal PeopleView(ResourceDictionary? resources)
    {
        // Set before InitializeComponent, so the resource lookups in the markup resolve against
        // the supplied dictionary.
        if (resources is not null) Resources = resources;
        InitializeComponent();
        Composer.Attach(FormCard, EditorResult, SaveButton, CancelButton, "Setup");
    }

    /// <summary>
    /// Asks the window above for a stronger sign-in.
    /// </summary>
    public event EventHandler? StrongerSignInRequested;

    /// <summary>
    /// Point the screen at a directory, or at nothing.
    ///
    /// Binding another directory, another signed-in person or another
    /// platform standing clears what the screen showed and reads again
    /// at once. The company name is shown in the subtitle.
    /// </summary>
    public void Bind(IPeopleReader? people, Principal? who, bool platformAdmin, string companyName)
    {
        // Any of three differences counts as a new area: a different reader instance, a different
        // subject, or a flipped platform flag. For example, rebinding the same reader and person
        // with platformAdmin now true still resets the screen.
        var areaChanged = !ReferenceEquals(reader, people) || this.who?.SubjectId != who?.SubjectId || platform != platformAdmin;
        directory.Bind(people);
        // A null reader also resets everything, even when it was already null.
        if (areaChanged || people is null)
        {
            // Raising the ticket makes any read or save still awaiting from the old area discard
            // its answer.
            generation++;
            // An open role dialog from the previous area is ended, and the reference is dropped so
            // OnManageRolesClicked will not clear a newer one.
            roleWindow?.EndSession();
            roleWindow = null;
            this.people = Array.Empty<Person>();
            roleCatalog = null;
            legacyRoleCatalog = false;
            directoryReady = false;
            selected = null;
            mode = Mode.None;
            pendingKey = null;
            // A save from the old area skips SetWriting(false) once its ticket is stale, so the
            // flag and the controls are reset here.
            writing = false;
            NameInput.Clear(); PhoneInput.Clear(); ReasonInput.Clear();
            RoleChecks.Children.Clear();
            // Re-enables the controls that a stranded SetWriting(true) could have left disabled.
            SaveButton.IsEnabled = CancelButton.IsEnabled = true;
            (ViewList.IsEnabled, PeopleList.IsEnabled, FormCard.IsEnabled, Actions.IsEnabled) = (true, true, true, true);
        }
        // Stored after the comparison above, which needs the previous values.
        reader = people;
        this.who = who;
        platform = platformAdmin;
        SubtitleText.Text = $"Who works in {companyName} on Dalvodor, and what each person can do.";
        // An outcome message from the previous binding is hidden before the new read.
        OutcomeCard.Visibility = Visibility.Collapsed;
        Refresh();
    }

    /// <summary>
    /// Reads the directory together with its role catalogue.
    ///
    /// A generation ticket stops a slow answer from landing after the
    /// directory has changed. A person list that loads stays visible
    /// even when the role catalogue is unavailable.
    /// </summary>
    public async void Refresh(string? select = null)
    {
        // Refresh does nothing while a save or decision runs; those callers refresh themselves
        // once it ends.
        if (writing) return;
        // This read's ticket; any later Bind or Refresh makes it stale.
        var load = ++generation;
        // The reader is captured so that the check after the await can see a rebind even when it
        // happened without a ticket change.
        var source = reader;
        // Until the answer arrives, nothing may be changed, so readiness and every action button
        // are cleared first.
        directoryReady = false;
        StrongerCard.Visibility = Visibility.Collapsed;
        RoleCatalogNote.Visibility = Visibility.Collapsed;
        AddButton.IsEnabled = ManageRolesButton.IsEnabled = AppointFirstButton.IsEnabled = false;
        FormCard.IsEnabled = Actions.IsEnabled = false;
        if (source is null)
        {
            // Nothing to read: no people, no roles, no actions.
            people = Array.Empty<Person>();
            RefreshButton.IsEnabled = false;
            Render(select);
            return;
        }

        RefreshButton.IsEnabled = false;
        var answer = await directory.ReadAsync();
        // A stale or absent answer is dropped and leaves the screen untouched, including the
        // Refresh button, which the newer load owns.
        if (answer is null || load != generation || !ReferenceEquals(source, reader)) return;
        RefreshButton.IsEnabled = true;
        var result = answer.People;
        // Catalogue state is rebuilt from this answer only, so a previous verified catalogue never
        // lingers next to fresh people.
        roleCatalog = null;
        legacyRoleCatalog = false;

        // A people read that requires stronger sign-in shows the sign-in card, whose visibility
        // also blocks CanManagePeople and Render's answered test.
        if (result.Failure?.Code == "people_stronger_sign_in_required")
        {
            people = Array.Empty<Person>();
            StrongerCard.Visibility = Visibility.Visible;
        }
        else if (result.Failure is { } failed)
        {
            people = Array.Empty<Person>();
            // Other failures empty the list and show the translated reason, with the raw code as a
            // tooltip.
            ShowOutcome(PeopleWords.Describe(failed.Code), problem: true, failed.Code);
        }
        else
        {
            people = result.Value ?? Array.Empty<Person>();
            // A missing value is read as an empty list, but readiness still follows Ok, so an
            // answer without Ok leaves actions off.
            directoryReady = result.Ok;
        }

        var catalog = answer.Catalog;
        // Checked on status before the general failure branch, so a 404 does not show the "could
        // not be loaded" note.
        if (catalog.Failure?.Status == 404)
        {
            legacyRoleCatalog = true;
            RoleCatalogNote.Text = "This server does not support custom roles yet. The built-in job roles remain available.";
            RoleCatalogNote.Visibility = Visibility.Visible;
        }
        else if (catalog.Failure is { } failure)
        {
            // A catalogue refusal that asks for stronger sign-in raises the same card as a people
            // refusal, which disables management even though the people list loaded.
            if (failure.Code == "people_stronger_sign_in_required")
                StrongerCard.Visibility = Visibility.Visible;
            RoleCatalogNote.Text = "Roles could not be loaded. Refresh People before adding or changing role assignments.";
            RoleCatalogNote.ToolTip = failure.Code;
            RoleCatalogNote.Visibility = Visibility.Visible;
        }
        else if (RoleCatalogRules.IsUsable(catalog.Value!))
            roleCatalog = catalog.Value;
        else
        {
            RoleCatalogNote.Text = "The role catalogue could not be verified. Refresh People before changing access.";
            RoleCatalogNote.Visibility = Visibility.Visible;
        }
        // Whatever the outcome, the list is painted; a loaded person list stays visible beside a
        // failed catalogue.
        Render(select);
    }

    // ───────── paint ─────────

    private void Render(string? select)
    {
        // The list counts as answered only when it loaded, a reader is still bound and no stronger
        // sign-in is pending; every action and the insight strip depend on this.
        var answered = directoryReady && reader is not null && StrongerCard.Visibility != Visibility.Visible;
        var members = people.Count(person => person.IsMember);
        var administrators = people.Count(person => person.IsMember && person.IsAdministrator);
        // Pending requests are counted over everyone, removed people included, and "removed"
        // counts every non-member.
        var pending = people.Count(person => person.PendingRequest is not null);
        var removed = people.Count(person => !person.IsMember);

        AddButton.Content = "_Add a person";
        AddButton.Visibility = answered ? Visibility.Visible : Visibility.Collapsed;
        // Adding needs role choices as well, so a failed or unverified catalogue without the 404
        // fallback hides nothing but disables the button.
        AddButton.IsEnabled = answered && !writing && CanAssignRoles;
        // The first-administrator button appears only for platform staff and only while no member
        // is an administrator; removed former administrators do not count.
        AppointFirstButton.Visibility = answered && platform && !people.Any(person => person.IsMember && person.IsAdministrator) ? Visibility.Visible : Visibility.Collapsed;
        AppointFirstButton.IsEnabled = answered && !writing;
        // Managing roles needs a verified catalogue; the 404 fallback is not enough, which is what
        // the tooltip below explains.
        ManageRolesButton.IsEnabled = answered && !writing && roleCatalog is not null;
        ManageRolesButton.ToolTip = legacyRoleCatalog
            ? "Custom roles are unavailable on this older server."
            : "View built-in roles and create, edit or archive custom company roles.";

        Actions.IsEnabled = FormCard.IsEnabled = answered && !writing;
        PeopleList.IsEnabled = ViewList.IsEnabled = !writing;

        InsightHost.Children.Clear();
        if (answered)
        {
            // Tiles: with 3 members and 0 administrators the strip reads "3 people" and "0
            // administrators", the second tile in the warning tone; a third tile appears only when
            // requests are waiting.
            var items = new List<InsightItem>
            {
                new(members.ToString(CultureInfo.CurrentCulture),
                    members == 1 ? "person" : "people", TileTone.Neutral),
                new(administrators.ToString(CultureInfo.CurrentCulture),
                    administrators == 1 ? "administrator" : "administrators",
                    administrators == 0 ? TileTone.Warning : TileTone.Good),
            };
            if (pending > 0)
                items.Add(new InsightItem(pending.ToString(CultureInfo.CurrentCulture),
                    "waiting for a second person", TileTone.Warning));
            InsightHost.Children.Add(InsightStrip.Build(this, items));
        }

        var held = view;
        // The handler is detached while the items are rebuilt, so clearing and reselecting does
        // not fire OnViewChanged and paint the list a second time.
        ViewList.SelectionChanged -= OnViewChanged;
        ViewList.Items.Clear();
        foreach (var (key, label, count) in new[]
        {
            ("everyone", "Everyone", members),
            ("administrators", "Administrators", administrators),
            ("waiting", "Waiting for a second person", pending),
            ("removed", "Removed", removed),
        })
        {
            var item = new ListBoxItem { Tag = key, Content = new TextBlock
            {
                Text = $"{label}  ·  {count}", TextWrapping = TextWrapping.Wrap,
            }};
            // Screen readers get the label and count without the middle dot used on screen.
            AutomationProperties.SetName(item, $"{label}, {count}");
            ViewList.Items.Add(item);
            // The filter chosen before the rebuild is selected again so the view survives each
            // refresh.
            if (key == held) ViewList.SelectedItem = item;
        }
        ViewList.SelectionChanged += OnViewChanged;

        // An explicit subject wins; otherwise the person already shown stays selected.
        RenderList(select ?? selected?.Subject);
    }

    private void RenderList(string? select)
    {
        // ToArray fixes the filtered rows once, so the count and the rows come from the same
        // snapshot.
        var source = (view switch
        {
            "administrators" => people.Where(person => person.IsMember && person.IsAdministrator),
            "waiting" => people.Where(person => person.PendingRequest is not null),
            "removed" => people.Where(person => !person.IsMember),
            _ => people.Where(person => person.IsMember),
        }).ToArray();

        ListTitle.Text = view switch
        {
            "administrators" => "Administrators",
            "waiting" => "Waiting for a second person",
            "removed" => "Removed",
            _ => "Everyone",
        };
        ListCount.Text = source.Length.ToString(CultureInfo.CurrentCulture);

        // Detached so that filling the list and setting the selection from code do not call
        // OnPersonSelected.
        PeopleList.SelectionChanged -= OnPersonSelected;
        PeopleList.Items.Clear();
        ListBoxItem? chosen = null;
        foreach (var person in source)
        {
            var box = Row(person);
            PeopleList.Items.Add(box);
            // Only a person inside the current filter can become the list's selected row.
            if (person.Subject == select) chosen = box;
        }
        PeopleList.SelectedItem = chosen;
        PeopleList.SelectionChanged += OnPersonSelected;

        // An open editor for a new person stays open: nobody in the
        // list is selected while it is.
        if (mode is Mode.Adding or Mode.Appointing) return;
        // When the person is outside the current filter, they are looked up in the full list, so
        // switching to "removed" keeps a member's card in the pane with no row highlighted.
        selected = ((chosen as ListBoxItem)?.Tag as Person)
            ?? (select is null ? null : people.FirstOrDefault(person => person.Subject == select));
        // ShowPerson resets the mode and discards any request key, which ends an open role,
        // removal or administrator editor.
        ShowPerson();
    }

    /// <summary>
    /// One person, as a card: initials, name, masked mobile number and roles.
    /// </summary>
    private ListBoxItem Row(Person person)
    {
        var panel = new Grid();
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var avatar = new Border
        {
            Style = (Style)FindResource("Avatar"),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock
            {
                Style = (Style)FindResource("AvatarInitials"),
                Text = Initials(person.Name),
            },
        };
        panel.Children.Add(avatar);

        var details = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        details.Children.Add(new TextBlock
        {
            Text = person.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // Role keys are turned into titles through RoleName, so archived custom roles carry their
        // suffix here too.
        var roles = person.Roles.Count == 0
            ? "No roles yet"
            : string.Join(", ", person.Roles.Select(RoleName));
        details.Children.Add(new TextBlock
        {
            Text = $"{person.MaskedPhone}  ·  {roles}",
            Style = (Style)FindResource("CardSecondary"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(details, 1);
        panel.Children.Add(details);

        var box = new ListBoxItem { Content = panel, Tag = person, Padding = new Thickness(8) };
        // The automation name omits the masked number and keeps the name and the roles.
        AutomationProperties.SetName(box, $"{person.Name}, {roles}");
        return box;
    }

    // ───────── the right-hand side ─────────

    private void ShowPerson()
    {
        FormCard.Visibility = Visibility.Collapsed;
        // Showing a person always leaves editing: the mode becomes Viewing, or None when nobody is
        // selected, and the request key is dropped.
        mode = selected is null ? Mode.None : Mode.Viewing;
        pendingKey = null;
        HideEditors();

        var person = selected;
        if (person is null)
        {
            PaneTitle.Text = "Nobody selected";
            PaneNote.Text = platform
                ? "As platform administrator you can manage this company's people and roles. Administrator changes require a second person."
                : "Choose a person to see their roles, or add someone.";
            PaneFacts.Text = string.Empty;
            return;
        }

        // Subjects are compared ordinally, so only an exact match marks the card as the viewer's
        // own.
        var mine = who is not null && string.Equals(who.SubjectId, person.Subject, StringComparison.Ordinal);
        PaneTitle.Text = person.Name;
        PaneNote.Text = !person.IsMember ? "Removed from the company."
            : person.IsAdministrator ? "Company administrator · full company access. Administrator changes require a second person."
            : person.Roles.Count == 0 ? "In the company, with no roles yet."
            : "In the company.";
        var roles = person.Roles.Count == 0 ? "none" : string.Join(", ", person.Roles.Select(RoleName));
        var facts = $"Mobile: {person.MaskedPhone}\nRoles: {roles}";
        // Shown only when the server sent a date, converted to local time as, for example, "4 Mar
        // 2024".
        if (person.AddedAt is { } added) facts += $"\nIn the company since {added.ToLocalTime():d MMM yyyy}";
        // Any action other than "appoint" is worded as removing the administrator role.
        if (person.PendingRequest is { } pending)
            facts += $"\n\nWaiting for a second person to {(pending.Action == "appoint" ? "make them an administrator" : "remove them as administrator")}, until {pending.ExpiresAt.ToLocalTime():d MMM}.";
        PaneFacts.Text = mine ? $"{facts}\n\nThis is you. Your own access is changed by another administrator." : facts;

        // Shown for each member administrator, including the viewer, before the early return
        // below.
        AdministratorSignInPanel.Visibility = person.IsMember && person.IsAdministrator ? Visibility.Visible : Visibility.Collapsed;
        // On one's own card or a removed person's card no action buttons appear, since HideEditors
        // has already collapsed them all.
        if (mine || !person.IsMember) return;
        ChangeRolesButton.Visibility = CanAssignRoles ? Visibility.Visible : Visibility.Collapsed;

        // An administrator cannot be removed from the company directly; the administrator role has
        // to go first through the two-person change.
        RemoveButton.Visibility = person.IsAdministrator ? Visibility.Collapsed : Visibility.Visible;

        if (person.PendingRequest is { } request)
        {
            var proposedByMe = who is not null && string.Equals(who.SubjectId, request.ProposedBy, StringComparison.Ordinal);
            // The proposer of a request cannot confirm it themselves, but either side may withdraw
            // it.
            ConfirmRequestButton.Visibility = proposedByMe ? Visibility.Collapsed : Visibility.Visible;
            WithdrawRequestButton.Visibility = Visibility.Visible;
        }
        else
        {
            AdministratorButton.Content = person.IsAdministrator ? "Remove as administrator" : "Make administrator";
            AdministratorButton.Visibility = Visibility.Visible;
        }
    }

    private void HideEditors()
    {
        // Collapses each editor part and each action button, so every caller starts from an empty
        // pane and reveals only what it needs.
        foreach (UIElement element in new UIElement[]
        {
            FormPanel, AdministratorSignInPanel, RolesPanel, ReasonPanel,
            PaneError, SaveButton, CancelButton, ChangeRolesButton,
            AdministratorButton, RemoveButton, ConfirmRequestButton, WithdrawRequestButton,
        }) element.Visibility = Visibility.Collapsed;
    }

    private void Edit(Mode next, string title, string note, string save)
    {
        mode = next;
        EditorTitle.Text = title;
        EditorNote.Text = note;
        // A new key for each editor opening; every later save from this editor reuses it until the
        // pane is reset.
        pendingKey = Guid.NewGuid();
        // Re-enabled here because a role problem from an earlier FillRoles can have left Save
        // disabled.
        SaveButton.IsEnabled = CancelButton.IsEnabled = true;
        HideEditors();
        PaneTitle.Text = title;
        PaneNote.Text = note;
        PaneFacts.Text = string.Empty;
        SaveButton.Content = save;
        SaveButton.Visibility = CancelButton.Visibility = Visibility.Visible;
        FormCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Offers the role choices the catalogue gives for what the person
    /// already holds; a held role missing from the catalogue blocks saving.
    /// </summary>
    private void FillRoles(IReadOnlyList<string> held)
    {
        RoleChecks.Children.Clear();
        assignmentProblem = null;
        // The choices come from the catalogue together with the roles already held, so a held key
        // the catalogue does not know still shows up, ticked but disabled.
        foreach (var choice in RoleCatalogRules.AssignmentChoices(roleCatalog, held))
        {
            var check = new CheckBox
            {
                Tag = choice.Key,
                Width = 285,
                IsChecked = choice.Selected,
                IsEnabled = choice.IsKnown,
                Margin = new Thickness(0, 0, 18, 14),
            };
            check.Content = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = choice.Title + (choice.IsArchived ? " (archived)" : string.Empty), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = choice.Detail, Style = (Style)FindResource("CardSecondary"), TextWrapping = TextWrapping.Wrap },
                },
            };
            AutomationProperties.SetName(check, $"{choice.Title}. {choice.Detail}");
            RoleChecks.Children.Add(check);
            // One unknown held role is enough to block the save for the whole editor.
            if (!choice.IsKnown)
                assignmentProblem = "An assigned role is missing from the catalogue. Refresh before changing this person's access.";
        }
        RolesPanel.Visibility = Visibility.Visible;
        // Saving needs role choices and no unknown role; the note below explains the block.
        SaveButton.IsEnabled = CanAssignRoles && assignmentProblem is null;
        if (assignmentProblem is { } explanation)
        {
            PaneError.Text = explanation;
            PaneError.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Disabled checkboxes count when ticked, so held roles that cannot be edited are sent back
    /// unchanged.
    /// </summary>
    private string[] CheckedRoles() => RoleChecks.Children
        .OfType<CheckBox>()
        .Where(check => check.IsChecked == true)
        .Select(check => (string)check.Tag!)
        .ToArray();

    private void OnAddClicked(object sender, RoutedEventArgs e)
    {
        // Adding needs role choices as well as the general management conditions.
        if (!CanManagePeople || !CanAssignRoles) return;
        // The list selection is cleared before Edit; clearing it triggers OnPersonSelected and
        // ShowPerson, which would otherwise reset the new mode.
        PeopleList.SelectedItem = null;
        Edit(Mode.Adding, "Add a person", "Choose the jobs they do. They sign in with their mobile number and WhatsApp code.", "_Add");
        FormSignInHint.Text = "They sign in with this number and a WhatsApp code. Nothing needs to be sent to them.";
        FillRoles(Array.Empty<string>());
        NameInput.Clear(); PhoneInput.Clear();
        FormPanel.Visibility = Visibility.Visible;
        NameInput.Focus();
    }

    private void OnAppointFirstClicked(object sender, RoutedEventArgs e)
    {
        // The same conditions as the button's visibility, checked again at click time.
        if (!CanManagePeople || !platform || people.Any(person => person.IsMember && person.IsAdministrator)) return;
        PeopleList.SelectedItem = null;
        Edit(Mode.Appointing, "Appoint the first administrator", "Company administrators have full company access. You do not become a member of the company.", "_Appoint");
        FormSignInHint.Text = "They link their own Google account after verifying this mobile number.";
        // No role choices here; the appointee becomes the administrator, with the sign-in note
        // shown.
        AdministratorSignInPanel.Visibility = Visibility.Visible;
        NameInput.Clear(); PhoneInput.Clear();
        FormPanel.Visibility = Visibility.Visible;
        NameInput.Focus();
    }

    private string RoleName(string key)
    {
        // Looks the key up in the verified catalogue; with none, or an unknown key, PeopleWords
        // supplies the built-in title.
        var role = roleCatalog?.Roles.FirstOrDefault(role => role.Key == key);
        return role is null ? PeopleWords.RoleTitle(key) : $"{RoleCatalogRules.Title(role)}{(role.IsActive ? string.Empty : " (archived — no permissions)")}";
    }

    private RoleManagementWindow? roleWindow;
    private void OnManageRolesClicked(object sender, RoutedEventArgs e)
    {
        if (!CanManagePeople || reader is not { } current || roleCatalog is not { } read) return;
        // Runs modally over the owning window with the reader and catalogue read at click time.
        var manager = new RoleManagementWindow(current, read) { Owner = Window.GetWindow(this) };
        roleWindow = manager;
        manager.ShowDialog();
        // A rebind may have ended this session already; only the window
        // still held here is cleared.
        if (ReferenceEquals(roleWindow, manager)) roleWindow = null;
        // After the dialog closes, the directory is read again only if the same reader is still
        // bound, keeping the selected person.
        if (ReferenceEquals(reader, current)) Refresh(selected?.Subject);
    }

    private void OnChangeRolesClicked(object sender, RoutedEventArgs e)
    {
        // Opens the role editor preticked with the person's current roles.
        if (!CanManagePeople || !CanAssignRoles || selected is not { } person) return;
        Edit(Mode.EditingRoles, $"Roles for {person.Name}", "Tick what they do. Changes apply from their next action.", "_Save roles");
        FillRoles(person.Roles);
    }

    private void OnRemoveClicked(object sender, RoutedEventArgs e)
    {
        if (!CanManagePeople || selected is not { } person) return;
        // The reason entered here is sent with the removal.
        Edit(Mode.Removing, $"Remove {person.Name}", "They lose access straight away; what they recorded stays. You can add them again later.", "_Remove");
        ReasonLabel.Text = "Why are they leaving?";
        ReasonInput.Clear();
        ReasonPanel.Visibility = Visibility.Visible;
        ReasonInput.Focus();
    }

    private void OnAdministratorClicked(object sender, RoutedEventArgs e)
    {
        if (!CanManagePeople || selected is not { } person) return;
        // The proposal is the opposite of the person's current role: an appointment for a
        // non-administrator, a removal for an administrator.
        var appointing = !person.IsAdministrator;
        Edit(Mode.ProposingAdministrator,
            appointing ? $"Make {person.Name} an administrator" : $"Remove {person.Name} as administrator",
            "A second person — another administrator, or Dalvodor — confirms it before it takes effect.", "_Ask for confirmation");
        ReasonLabel.Text = "Why?";
        ReasonInput.Clear();
        ReasonPanel.Visibility = Visibility.Visible;
        // The sign-in panel accompanies an appointment only.
        AdministratorSignInPanel.Visibility = appointing ? Visibility.Visible : Visibility.Collapsed;
        ReasonInput.Focus();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e)
    {
        // While a save runs, cancelling would reset the pane under a save still in flight.
        if (writing) return;
        // Cancelling returns the pane to the selected person, or to the empty note, and drops the
        // editor's key.
        ShowPerson();
        AddButton.Focus();
    }

    /// <summary>
    /// Sends the open editor's change with the key made when the editor
    /// opened. A refusal shows the server's reason; a proposal about an
    /// administrator is reported as waiting for a second person.
    /// </summary>
    private async void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        // Save proceeds only with an open editor's key, a bound reader, management allowed and
        // Save enabled.
        if (!CanManagePeople || !SaveButton.IsEnabled || reader is not { } people || pendingKey is not { } key) return;
        // Adding and role edits are refused without role choices or while an unknown held role is
        // present.
        if (mode is Mode.Adding or Mode.EditingRoles && (!CanAssignRoles || assignmentProblem is not null)) return;
        // Ticket, mode and person are captured before the await, because Bind can reset them while
        // the request is in flight.
        var ticket = generation;
        var savingMode = mode;
        SetWriting(true);
        PaneError.Visibility = Visibility.Collapsed;
        var person = selected;
        var name = NameInput.Text.Trim();
        var reason = ReasonInput.Text.Trim();
        CellResult<PeopleChange> result;
        try
        {
            // Each editor calls its own operation; an editor that needs a person but has none
            // falls to a local "people_request_invalid" failure without contacting the server.
            result = mode switch
            {
                Mode.Adding => await people.AddAsync(key, name, PhoneInput.Text, CheckedRoles()),
                Mode.Appointing => await people.AppointFirstAdministratorAsync(key, name, PhoneInput.Text),
                Mode.EditingRoles when person is not null => await people.ChangeRolesAsync(key, person, CheckedRoles()),
                Mode.Removing when person is not null => await people.RemoveAsync(key, person, reason),
                Mode.ProposingAdministrator when person is not null => await people.ProposeAdministratorChangeAsync(
                    key, person, person.IsAdministrator ? "remove" : "appoint", reason),
                _ => new CellResult<PeopleChange>(null, new CellFailure(0, "people_request_invalid", "Nothing to save.")),
            };
        }
        finally
        {
            // Once the directory has changed, the controls belong to the
            // new session and are left alone.
            if (ticket == generation && ReferenceEquals(people, reader)) SetWriting(false);
        }
        // A stale answer is ignored: the new binding owns the pane.
        if (ticket != generation || !ReferenceEquals(people, reader)) return;

        // On refusal the editor stays open with the same key, so a retry repeats the same request.
        if (result.Failure is { } failed)
        {
            if (failed.Code == "people_stronger_sign_in_required")
                StrongerCard.Visibility = Visibility.Visible;
            PaneError.Text = PeopleWords.Describe(failed.Code);
            PaneError.ToolTip = failed.Code;
            PaneError.Visibility = Visibility.Visible;
            return;
        }
        // A reply without a failure that is still not Ok is reported as unconfirmed rather than as
        // success.
        if (!result.Ok)
        {
            PaneError.Text = "The server did not confirm the change. Refresh People to inspect the result.";
            PaneError.Visibility = Visibility.Visible;
            return;
        }

        // New people are named from the trimmed input; changes to an existing person use their
        // stored name.
        var named = savingMode is Mode.Adding or Mode.Appointing ? name : person?.Name ?? "The person";
        var outcome = savingMode switch
        {
            Mode.Adding => $"{named} was added. They sign in with {PhoneInput.Text.Trim()} and a WhatsApp code.",
            Mode.Appointing => $"{named} is the company's administrator. They first sign in with {PhoneInput.Text.Trim()} and a WhatsApp code, then open People and choose Confirm with Google to link their own Google account.",
            Mode.EditingRoles => $"{named}'s roles were saved. They can choose Account and access → Refresh access to load the latest permissions.",
            Mode.Removing => $"{named} was removed from the company.",
            _ => $"The change for {named} is waiting for a second person to confirm it.",
        };
        ShowOutcome(outcome, problem: false, code: null);
        // Clearing the mode before Refresh lets RenderList select the result; in Adding or
        // Appointing it would keep the editor open instead.
        mode = Mode.None;
        // The server's returned subject is preferred, so a newly added person is selected once the
        // list reloads.
        Refresh(result.Value?.Subject ?? person?.Subject);
    }

    private async void OnConfirmRequestClicked(object sender, RoutedEventArgs e) => await DecideAsync(confirm: true);

    private async void OnWithdrawRequestClicked(object sender, RoutedEventArgs e) => await DecideAsync(confirm: false);

    private async Task DecideAsync(bool confirm)
    {
        // Only acts on a pending request of the selected person, under the same management
        // conditions as a save.
        if (!CanManagePeople || reader is not { } people || selected is not { } person || person.PendingRequest is not { } request) return;
        var ticket = generation;
        SetWriting(true);
        var result = confirm
            ? await people.ConfirmAdministratorChangeAsync(request.RequestId)
            : await people.WithdrawAdministratorChangeAsync(request.RequestId);
        // A stale answer leaves the writing state alone; Bind has already reset it for the new
        // area.
        if (ticket != generation || !ReferenceEquals(people, reader)) return;
        SetWriting(false);

        if (result.Failure is { } failed)
        {
            PaneError.Text = PeopleWords.Describe(failed.Code);
            PaneError.ToolTip = failed.Code;
            PaneError.Visibility = Visibility.Visible;
            return;
        }
        if (!result.Ok)
        {
            PaneError.Text = "The server did not confirm the change. Refresh People to inspect the result.";
            PaneError.Visibility = Visibility.Visible;
            return;
        }
        // A confirmed appointment is told how to link the Google account; a withdrawal names the
        // person and nothing more.
        ShowOutcome(confirm
            ? request.Action == "appoint"
                ? $"{person.Name} is now a company administrator. In People, they choose Confirm with Google to verify their mobile number and link their own Google account."
                : $"{person.Name} is no longer a company administrator."
            : $"The change for {person.Name} was withdrawn.", problem: false, code: null);
        // The list is read again with the same person selected, to show the new role or the
        // cleared request.
        Refresh(person.Subject);
    }

    private void SetWriting(bool value)
    {
        writing = value;
        SaveButton.IsEnabled = CancelButton.IsEnabled = !value;
        // The editor and the actions come back only when the list has loaded, not merely when
        // writing ends.
        FormCard.IsEnabled = Actions.IsEnabled = !value && directoryReady;
        PeopleList.IsEnabled = ViewList.IsEnabled = !value;
        RefreshButton.IsEnabled = !value && reader is not null;
        // Each button gets back the same conditions Render applies, so ending a save does not
        // enable something the last read ruled out.
        AddButton.IsEnabled = !value && CanAssignRoles;
        ManageRolesButton.IsEnabled = !value && directoryReady && roleCatalog is not null;
        AppointFirstButton.IsEnabled = !value && directoryReady;
    }

    private void ShowOutcome(string sentence, bool problem, string? code)
    {
        OutcomeText.Text = sentence;
        OutcomeCard.ToolTip = code;
        // Resource references, not fixed brushes, so the card follows theme changes while it is
        // shown.
        OutcomeCard.SetResourceReference(Border.BackgroundProperty, problem ? "WarnSoft" : "OkSoft");
        OutcomeCard.SetResourceReference(Border.BorderBrushProperty, problem ? "WarnLine" : "OkLine");
        OutcomeCard.Visibility = Visibility.Visible;
    }

    // ───────── around the edge ─────────

    private void OnViewChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only items built by Render carry a string tag, so other selection changes are ignored.
        if (ViewList.SelectedItem is ListBoxItem { Tag: string key })
        {
            view = key;
            // Only the list is repainted with the same person; counts and tiles stay as they are.
            RenderList(selected?.Subject);
        }
    }

    private void OnPersonSelected(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection leaves nobody selected, and the pane falls back to its empty note.
        selected = (PeopleList.SelectedItem as ListBoxItem)?.Tag as Person;
        ShowPerson();
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => Refresh();

    /// <summary>
    /// The request goes to the owning window; this view does not sign in itself.
    /// </summary>
    private void OnStrongerClicked(object sender, RoutedEventArgs e) => StrongerSignInRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>Initials from the first letters of the first two words that start with a letter.</summary>
    private static string Initials(string name)
    {
        // Splitting on spaces with empty entries removed guarantees each word has a first
        // character to test.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(word => char.IsLetter(word[0]))
            .ToArray();
        // Examples: "ana de souza" gives "AD", "42 Bob" gives "B", and an empty name gives "?".
        return words.Length switch
        {
            0 => "?",
            1 => words[0][..1].ToUpperInvariant(),
            _ => (words[0][..1] + words[1][..1]).ToUpperInvariant(),
        };
    }

    /// <summary>
    /// States of the right-hand pane: nothing selected, viewing a person, or one of the five
    /// editors that OnSaveClicked can send.
    /// </summary>
    private enum Mode { None, Viewing, Adding, Appointing, EditingRoles, Removing, ProposingAdministrator }
}
