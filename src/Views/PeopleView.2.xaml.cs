/*
 * The code behind a WPF screen that lists the people of one company and changes their membership,
 * roles and administrator rights. Bind stores the reader, the signed-in principal and the platform
 * flag, then calls Refresh, which loads the list and hands it to Render. Render builds the count
 * tiles and the filter list, RenderList fills the rows for the chosen filter, and ShowPerson sets
 * up the side pane for the selected person. The edit buttons put the pane into a Mode with a fresh
 * key, and OnSaveClicked sends the change for that mode. Only after the server agrees does it show
 * an outcome and refresh, reselecting the person it affected.
 */
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.People;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Who belongs to a company on Dalvodor and what each person may do.
///
/// A platform administrator appoints the first administrator of a company;
/// after that the company's own administrators add people and change roles.
///
/// Nothing is added optimistically. The list changes only after the server
/// has agreed, or the view says why not.
///
/// Administrator rights are not changed in a single step. One administrator
/// proposes a change and a second person confirms it; the one who proposed it
/// is not offered the confirmation.
/// </summary>
public partial class PeopleView : UserControl
{
    /// <summary>
    /// Which form the side pane is showing. OnSaveClicked picks its server call from this, and
    /// RenderList leaves the pane untouched while it is Adding or Appointing.
    /// </summary>
    private enum Mode
    {
        None,
        Viewing,
        Adding,
        Appointing,
        EditingRoles,
        Removing,
        ProposingAdministrator,
    }

    /// <summary>
    /// Null until Bind is called. In that state Refresh shows an empty list, and OnSaveClicked and
    /// DecideAsync return without doing anything.
    /// </summary>
    private IPeopleReader? reader;
    private Principal? who;
    /// <summary>
    /// True for a platform administrator. It turns the add button into appointing the first
    /// administrator, and it hides the role change and removal buttons.
    /// </summary>
    private bool platform;

    /// <summary>
    /// The last list the server returned. It is emptied on any failed load, so the counts and rows
    /// never show people from an earlier load.
    /// </summary>
    private IReadOnlyList<Person> people = Array.Empty<Person>();
    private Person? selected;
    /// <summary>
    /// Tag of the chosen filter: "everyone", "administrators", "waiting" or "removed". Any other
    /// value falls through to the everyone filter in RenderList.
    /// </summary>
    private string view = "everyone";
    private Mode mode = Mode.None;

    /// <summary>One idempotency key per change the client starts.</summary>
    private Guid? pendingKey;

    /// <summary>
    /// Bumped by each Refresh, so a reply that arrives after a newer Refresh started is dropped.
    /// For example, Refresh sets 1, a second Refresh sets 2, and the first reply then finds load 1
    /// against generation 2 and returns.
    /// </summary>
    private int generation;

    /// <summary>Raised when this device needs a stronger sign-in.</summary>
    public event EventHandler? StrongerSignInRequested;

    public PeopleView() => InitializeComponent();

    /// <summary>
    /// Fields are set before Refresh because Refresh reads reader. Calling Bind again also hides
    /// any earlier outcome card and reloads.
    /// </summary>
    public void Bind(IPeopleReader people, Principal who, bool platformAdmin, string companyName)
    {
        reader = people;
        this.who = who;
        platform = platformAdmin;

        SubtitleText.Text = $"Who works in {companyName} on Dalvodor, and what each person can do.";
        OutcomeCard.Visibility = Visibility.Collapsed;

        Refresh();
    }

    /// <summary>Asks the server afresh.</summary>
    public async void Refresh(string? select = null)
    {
        var load = ++generation;
        StrongerCard.Visibility = Visibility.Collapsed;

        if (reader is null)
        {
            people = Array.Empty<Person>();
            Render(select);
            return;
        }

        // A superseded load returns before this button is re-enabled, so the newest load is the
        // one that turns it back on.
        RefreshButton.IsEnabled = false;
        var result = await reader.ListAsync();
        if (load != generation)
        {
            return;
        }

        RefreshButton.IsEnabled = true;

        // A stronger sign-in failure shows the sign-in card instead of an outcome. Render reads
        // that card's visibility to decide whether the list counts as loaded.
        if (result.Failure is { } failure && failure.Code == "people_stronger_sign_in_required")
        {
            people = Array.Empty<Person>();
            StrongerCard.Visibility = Visibility.Visible;
        }
        else if (result.Failure is { } cannot)
        {
            people = Array.Empty<Person>();
            ShowOutcome(PeopleWords.Describe(cannot.Code), problem: true, cannot.Code);
        }
        else
        {
            // A success with no value is treated as an empty company.
            people = result.Value ?? Array.Empty<Person>();
        }

        Render(select);
    }

    private void Render(string? select)
    {
        // Not loaded before Bind or while the stronger sign-in card is up. In either case the add
        // button and the figures are hidden.
        var loaded = reader is not null && StrongerCard.Visibility != Visibility.Visible;
        var hasAdministrator = people.Any(person => person.IsMember && person.IsAdministrator);

        // A company may not have an administrator at all. The first one is
        // appointed once, by Dalvodor, and offering it to a company that already
        // has administrators — or letting a company administrator do it — would
        // only produce a refusal.
        AddButton.Content = platform ? "_Appoint the first administrator" : "_Add a person";
        // For example, a platform administrator viewing a company that already has a member
        // administrator gets no button. A company administrator always sees "Add a person" once
        // the list has loaded.
        AddButton.Visibility = loaded && !(platform && hasAdministrator) ? Visibility.Visible : Visibility.Collapsed;

        // Removed counts non-members. Waiting counts everyone with a pending request, whether or
        // not they are still a member.
        var counts = new
        {
            People = people.Count(person => person.IsMember),
            Administrators = people.Count(person => person.IsMember && person.IsAdministrator),
            Waiting = people.Count(person => person.PendingRequest is not null),
            Removed = people.Count(person => !person.IsMember),
        };

        // Figures summarise the loaded register, so they exist only once the
        // register has loaded without a sign-in problem.
        InsightHost.Children.Clear();
        if (loaded)
        {
            // The administrator tile turns critical when the count is zero, which is the case
            // where the first administrator can still be appointed.
            var items = new List<InsightItem>
            {
                new InsightItem(counts.People.ToString(CultureInfo.CurrentCulture),
                    counts.People == 1 ? "person" : "people", TileTone.Neutral),
                new InsightItem(counts.Administrators.ToString(CultureInfo.CurrentCulture),
                    counts.Administrators == 1 ? "administrator" : "administrators",
                    counts.Administrators == 0 ? TileTone.Critical : TileTone.Neutral),
            };
            if (counts.Waiting > 0)
            {
                items.Add(new InsightItem(counts.Waiting.ToString(CultureInfo.CurrentCulture),
                    "waiting for a second person", TileTone.Warning));
            }
            InsightHost.Children.Add(InsightStrip.Build(this, items));
        }

        var keep = view;
        // The handler is detached while the filter items are rebuilt and reselected, so clearing
        // and setting SelectedItem do not call OnViewChanged part-way through.
        ViewList.SelectionChanged -= OnViewChanged;
        ViewList.Items.Clear();
        var views = new (string Tag, string Title, int Count)[]
        {
            ("everyone", "Everyone", counts.People),
            ("administrators", "Administrators", counts.Administrators),
            ("waiting", "Waiting for a second person", counts.Waiting),
            ("removed", "Removed", counts.Removed),
        };
        foreach (var (tag, title, count) in views)
        {
            // Built in code rather than pasted, with an automation name that
            // carries its figure: a screen reader returns to the list after the
            // list changes, and a count that says only "administrators" would
            // lose the number it is there to give.
            var item = new ListBoxItem
            {
                Tag = tag,
                Content = $"{title}  ·  {count}",
            };
            AutomationProperties.SetName(item, $"{title}, {count}");
            ViewList.Items.Add(item);
            if (string.Equals(tag, keep, StringComparison.Ordinal))
            {
                ViewList.SelectedItem = item;
            }
        }
        ViewList.SelectionChanged += OnViewChanged;

        // An explicit selection wins. Otherwise the current person is reselected, so a reload
        // keeps the pane on the same person.
        RenderList(select ?? selected?.Subject);
    }

    private void RenderList(string? select)
    {
        // Each filter's predicate matches the count used for its tile in Render, so the figure
        // beside a filter equals the number of rows it shows.
        var shown = view switch
        {
            "administrators" => people.Where(person => person.IsMember && person.IsAdministrator),
            "waiting" => people.Where(person => person.PendingRequest is not null),
            "removed" => people.Where(person => !person.IsMember),
            _ => people.Where(person => person.IsMember),
        };

        var list = shown.ToArray();

        ListTitle.Text = view switch
        {
            "administrators" => "Administrators",
            "waiting" => "Waiting for a second person",
            "removed" => "Removed",
            _ => "Everyone",
        };
        ListCount.Text = list.Length.ToString(CultureInfo.CurrentCulture);

        // Detached for the same reason as the filter list: rebuilding the rows would otherwise run
        // ShowPerson for every intermediate selection.
        PeopleList.SelectionChanged -= OnPersonSelected;
        PeopleList.Items.Clear();
        ListBoxItem? match = null;
        foreach (var person in list)
        {
            var row = Row(person);
            PeopleList.Items.Add(row);
            // Subjects are compared with ordinary string equality, so the match is exact and
            // case-sensitive.
            if (person.Subject == select)
            {
                match = row;
            }
        }
        // If the person is not in this filter, match stays null and the list shows no selection.
        PeopleList.SelectedItem = match;
        PeopleList.SelectionChanged += OnPersonSelected;

        if (mode is Mode.Adding or Mode.Appointing)
        {
            // A form for someone new stays open even if the list moved
            // underneath it.
            return;
        }

        // Falls back to the full list when the person is hidden by the filter. For example,
        // someone just removed while the everyone filter is shown still fills the pane.
        selected = match?.Tag as Person ?? (select is null ? null : people.FirstOrDefault(person => person.Subject == select));
        ShowPerson();
    }

    /// <summary>
    /// Builds one row: initials in the first column, then name and a line with the masked phone and
    /// role titles. The row's Tag holds the Person, so the selection handlers get it back.
    /// </summary>
    private ListBoxItem Row(Person person)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var avatar = new Border
        {
            Style = (Style)FindResource("Avatar"),
            Margin = new Thickness(0, 0, 12, 0),
            Child = new TextBlock { Style = (Style)FindResource("AvatarInitials"), Text = Initials(person.Name) },
        };
        grid.Children.Add(avatar);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = person.Name,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // An empty role list reads "No roles yet". Otherwise role codes are turned into titles
        // through PeopleWords.RoleTitle.
        var roles = person.Roles.Count == 0 ? "No roles yet" : string.Join(", ", person.Roles.Select(PeopleWords.RoleTitle));
        text.Children.Add(new TextBlock
        {
            Text = $"{person.MaskedPhone}  ·  {roles}",
            Style = (Style)FindResource("CardSecondary"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var row = new ListBoxItem { Content = grid, Tag = person, Padding = new Thickness(8) };
        // The spoken name carries the roles as well as the name, because the visual row is a grid
        // with no single text a screen reader could use.
        AutomationProperties.SetName(row, $"{person.Name}, {roles}");
        return row;
    }

    // ---- the pane ----

    private void ShowPerson()
    {
        // Showing a person abandons any open form. The mode returns to viewing and the key is
        // dropped, so a save cannot run until a new form opens.
        mode = selected is null ? Mode.None : Mode.Viewing;
        pendingKey = null;
        HideEditors();

        var person = selected;
        if (person is null)
        {
            PaneTitle.Text = "Nobody selected";
            PaneNote.Text = platform
                ? "As platform admin you appoint a company's first administrator; after that the company adds its own people."
                : "Choose a person to see their roles, or add someone.";
            PaneFacts.Text = string.Empty;
            return;
        }

        // You are matched by comparing your subject id with the person's subject, exactly and
        // ordinally.
        var isYou = who is not null && string.Equals(who.SubjectId, person.Subject, StringComparison.Ordinal);

        PaneTitle.Text = person.Name;
        PaneNote.Text = !person.IsMember
            ? "Removed from the company."
            : person.IsAdministrator
                ? "Company administrator."
                : person.Roles.Count == 0
                    ? "In the company, with no roles yet."
                    : "In the company.";

        var roles = person.Roles.Count == 0 ? "none" : string.Join(", ", person.Roles.Select(PeopleWords.RoleTitle));
        var facts = $"Mobile: {person.MaskedPhone}\nRoles: {roles}";
        if (person.AddedAt is { } added)
        {
            facts += $"\nIn the company since {added.ToLocalTime():d MMM yyyy}";
        }

        var request = person.PendingRequest;
        if (request is not null)
        {
            // Any action other than "appoint" is described as removing the administrator.
            facts += $"\n\nWaiting for a second person to {(request.Action == "appoint" ? "make them an administrator" : "remove them as administrator")}, until {request.ExpiresAt.ToLocalTime():d MMM}.";
        }

        PaneFacts.Text = isYou ? facts + "\n\nThis is you. Your own access is changed by another administrator." : facts;

        // Set before the early return below, so it also appears on your own entry and on any
        // member administrator.
        AdministratorSignInPanel.Visibility = person.IsMember && person.IsAdministrator
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Your own entry and removed people get no action buttons. They stay collapsed from
        // HideEditors.
        if (isYou || !person.IsMember)
        {
            return;
        }

        // A platform admin does not reach inside a company; the company does.
        ChangeRolesButton.Visibility = platform ? Visibility.Collapsed : Visibility.Visible;

        // Administrators are not removed from here, and a platform admin
        // removes nobody.
        RemoveButton.Visibility = !platform && !person.IsAdministrator ? Visibility.Visible : Visibility.Collapsed;

        // A pending request replaces the administrator button with confirm and withdraw. Confirm
        // is hidden from the proposer, while withdraw is offered to anyone who reaches this point.
        if (request is not null)
        {
            var proposedByYou = who is not null && string.Equals(who.SubjectId, request.ProposedBy, StringComparison.Ordinal);
            ConfirmRequestButton.Visibility = proposedByYou ? Visibility.Collapsed : Visibility.Visible;
            WithdrawRequestButton.Visibility = Visibility.Visible;
        }
        else
        {
            AdministratorButton.Content = person.IsAdministrator ? "Remove as administrator" : "Make administrator";
            AdministratorButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Collapses every pane control. Callers then make visible only what their state needs.
    /// </summary>
    private void HideEditors()
    {
        foreach (var element in new UIElement[]
        {
            FormPanel, AdministratorSignInPanel, RolesPanel, ReasonPanel, PaneError, SaveButton, CancelButton,
            ChangeRolesButton, AdministratorButton, RemoveButton, ConfirmRequestButton, WithdrawRequestButton,
        })
        {
            element.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Every form that opens gets a new Guid. Retrying a failed save of the same form reuses that
    /// key, while opening a form again starts a new one.
    /// </summary>
    private void Edit(Mode next, string title, string note, string save)
    {
        mode = next;
        pendingKey = Guid.NewGuid();
        HideEditors();

        PaneTitle.Text = title;
        PaneNote.Text = note;
        PaneFacts.Text = string.Empty;
        SaveButton.Content = save;
        SaveButton.Visibility = Visibility.Visible;
        CancelButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// One checkbox for each assignable role, ticked when the person already holds it by ordinal
    /// match. A held role missing from AssignableRoles gets no box, so CheckedRoles will not
    /// include it.
    /// </summary>
    private void FillRoles(IReadOnlyList<string> held)
    {
        RoleChecks.Children.Clear();
        foreach (var option in PeopleWords.AssignableRoles)
        {
            var check = new CheckBox
            {
                Tag = option.Key,
                IsChecked = held.Contains(option.Key, StringComparer.Ordinal),
                Margin = new Thickness(0, 0, 0, 8),
            };
            var face = new StackPanel();
            face.Children.Add(new TextBlock { Text = option.Title, FontWeight = FontWeights.SemiBold });
            face.Children.Add(new TextBlock { Text = option.Detail, Style = (Style)FindResource("CardSecondary"), TextWrapping = TextWrapping.Wrap });
            check.Content = face;
            AutomationProperties.SetName(check, $"{option.Title}. {option.Detail}");
            RoleChecks.Children.Add(check);
        }
        RolesPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Reads the role key back from each ticked box's Tag, in the order FillRoles created them.
    /// </summary>
    private string[] CheckedRoles() =>
        RoleChecks.Children.OfType<CheckBox>().Where(check => check.IsChecked == true).Select(check => (string)check.Tag).ToArray();

    /// <summary>
    /// A platform administrator appoints a company's first administrator;
    /// anyone else adds a person with their roles.
    /// </summary>
    private void OnAddClicked(object sender, RoutedEventArgs e)
    {
        // Clearing the selection runs OnPersonSelected and so ShowPerson. It must happen before
        // Edit, or ShowPerson would close the form Edit just opened.
        PeopleList.SelectedItem = null;

        if (platform)
        {
            Edit(Mode.Appointing,
                "Appoint the first administrator",
                "This person manages the company's people from now on. You do not become a member of the company.",
                "_Appoint");
            FormSignInHint.Text = "They choose and link their own Google account after verifying this number. You do not enter their Google email here.";
            // Appointing asks for a name and number only, with no roles. The sign-in panel
            // explains how the new administrator links their account.
            AdministratorSignInPanel.Visibility = Visibility.Visible;
        }
        else
        {
            Edit(Mode.Adding,
                "Add a person",
                "They install Dalvodor, enter this number and the WhatsApp code they receive. That is all.",
                "_Add");
            FormSignInHint.Text = "They sign in with this number and a WhatsApp code. Nothing needs to be sent to them.";
            FillRoles(Array.Empty<string>());
        }

        NameInput.Clear();
        PhoneInput.Clear();
        FormPanel.Visibility = Visibility.Visible;
        NameInput.Focus();
    }

    private void OnChangeRolesClicked(object sender, RoutedEventArgs e)
    {
        var person = selected;
        if (person is null)
        {
            return;
        }

        // The roles form starts from the person's current roles. Saving sends the full ticked set.
        Edit(Mode.EditingRoles, $"Roles for {person.Name}", "Tick what they do. Changes apply from their next action.", "_Save roles");
        FillRoles(person.Roles);
    }

    private void OnRemoveClicked(object sender, RoutedEventArgs e)
    {
        var person = selected;
        if (person is null)
        {
            return;
        }

        Edit(Mode.Removing,
            $"Remove {person.Name}",
            "They lose access straight away; what they recorded stays. You can add them again later.",
            "_Remove");
        ReasonLabel.Text = "Why are they leaving?";
        ReasonInput.Clear();
        ReasonPanel.Visibility = Visibility.Visible;
        ReasonInput.Focus();
    }

    private void OnAdministratorClicked(object sender, RoutedEventArgs e)
    {
        var person = selected;
        if (person is null)
        {
            return;
        }

        // Whether this proposes making or removing an administrator follows the person's current
        // state. OnSaveClicked reads the same flag to send "appoint" or "remove".
        var make = !person.IsAdministrator;
        Edit(Mode.ProposingAdministrator,
            make ? $"Make {person.Name} an administrator" : $"Remove {person.Name} as administrator",
            "A second person — another administrator, or Dalvodor — confirms it before it takes effect.",
            "_Ask for confirmation");
        ReasonLabel.Text = "Why?";
        ReasonInput.Clear();
        ReasonPanel.Visibility = Visibility.Visible;
        AdministratorSignInPanel.Visibility = make ? Visibility.Visible : Visibility.Collapsed;
        ReasonInput.Focus();
    }

    private void OnCancelClicked(object sender, RoutedEventArgs e) => ShowPerson();

    /// <summary>
    /// Sends the change and shows the outcome. The list is not touched until
    /// the server agrees, so a failed change cannot appear to have worked.
    /// </summary>
    private async void OnSaveClicked(object sender, RoutedEventArgs e)
    {
        // Does nothing unless a reader is bound and a form has opened with a key.
        if (reader is not { } port || pendingKey is not { } key)
        {
            return;
        }

        // The button is disabled while the request is in flight, so one click sends once.
        SaveButton.IsEnabled = false;
        PaneError.Visibility = Visibility.Collapsed;

        // Selection and inputs are read before the await and used afterwards, even if the list
        // changes meanwhile.
        var person = selected;
        var name = NameInput.Text.Trim();
        var reason = ReasonInput.Text.Trim();

        // The edit arms need a selected person. Without one, the last arm builds a local
        // "people_request_invalid" failure and no request is sent.
        var result = mode switch
        {
            Mode.Adding => await port.AddAsync(key, name, PhoneInput.Text, CheckedRoles()),
            Mode.Appointing => await port.AppointFirstAdministratorAsync(key, name, PhoneInput.Text),
            Mode.EditingRoles when person is not null => await port.ChangeRolesAsync(key, person, CheckedRoles()),
            Mode.Removing when person is not null => await port.RemoveAsync(key, person, reason),
            Mode.ProposingAdministrator when person is not null => await port.ProposeAdministratorChangeAsync(
                key, person, person.IsAdministrator ? "remove" : "appoint", reason),
            _ => new CellResult<PeopleChange>(null, new CellFailure(0, "people_request_invalid", "Nothing to save.")),
        };

        SaveButton.IsEnabled = true;

        // On failure the form stays open with its text and the same key, so saving again repeats
        // the same change.
        if (result.Failure is { } failure)
        {
            if (failure.Code == "people_stronger_sign_in_required")
            {
                StrongerCard.Visibility = Visibility.Visible;
            }
            PaneError.Text = PeopleWords.Describe(failure.Code);
            PaneError.ToolTip = failure.Code;
            PaneError.Visibility = Visibility.Visible;
            return;
        }

        // New people are named from the form. Other changes use the selected person, or "The
        // person" if there is none.
        var name2 = mode is Mode.Adding or Mode.Appointing ? name : person?.Name ?? "The person";

        var sentence = mode switch
        {
            Mode.Adding => $"{name2} was added. They sign in with {PhoneInput.Text.Trim()} and a WhatsApp code.",
            Mode.Appointing => $"{name2} is the company's administrator. They first sign in with {PhoneInput.Text.Trim()} and a WhatsApp code, then open People and choose Confirm with Google to link their own Google account.",
            Mode.EditingRoles => $"{name2}'s roles were saved.",
            Mode.Removing => $"{name2} was removed from the company.",
            _ => $"The change for {name2} is waiting for a second person to confirm it.",
        };

        ShowOutcome(sentence, problem: false, null);
        // Mode is cleared before Refresh, so RenderList does not treat the pane as an open add
        // form. It runs ShowPerson for the chosen person instead.
        mode = Mode.None;

        // Prefers the subject the server returned, which is how a newly added person becomes
        // selected, and falls back to the edited person.
        Refresh(result.Value?.Subject ?? person?.Subject);
    }

    private async void OnConfirmRequestClicked(object sender, RoutedEventArgs e) => await DecideAsync(confirm: true);

    private async void OnWithdrawRequestClicked(object sender, RoutedEventArgs e) => await DecideAsync(confirm: false);

    /// <summary>
    /// Confirm and withdraw act on the request id alone, with no key. On failure the pane keeps its
    /// buttons and shows the described error.
    /// </summary>
    private async Task DecideAsync(bool confirm)
    {
        if (reader is not { } port || selected is not { } person || person.PendingRequest is not { } request)
        {
            return;
        }

        var result = confirm
            ? await port.ConfirmAdministratorChangeAsync(request.RequestId)
            : await port.WithdrawAdministratorChangeAsync(request.RequestId);

        if (result.Failure is { } failure)
        {
            PaneError.Text = PeopleWords.Describe(failure.Code);
            PaneError.ToolTip = failure.Code;
            PaneError.Visibility = Visibility.Visible;
            return;
        }

        // A confirmed appointment also tells the new administrator how to link their own Google
        // account. A confirmed removal states only the result.
        var sentence = confirm
            ? request.Action == "appoint"
                ? $"{person.Name} is now a company administrator. In People, they choose Confirm with Google to verify their mobile number and link their own Google account."
                : $"{person.Name} is no longer a company administrator."
            : $"The change for {person.Name} was withdrawn.";
        ShowOutcome(sentence, problem: false, null);
        Refresh(person.Subject);
    }

    /// <summary>
    /// Shows the shared outcome card in warning or success colours. The failure code, if any,
    /// becomes its tooltip.
    /// </summary>
    private void ShowOutcome(string sentence, bool problem, string? code)
    {
        OutcomeText.Text = sentence;
        OutcomeCard.ToolTip = code;
        OutcomeCard.SetResourceReference(Border.BackgroundProperty, problem ? "WarnSoft" : "OkSoft");
        OutcomeCard.SetResourceReference(Border.BorderBrushProperty, problem ? "WarnLine" : "OkLine");
        OutcomeCard.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Switching filters keeps the current person selected when they appear in the new filter.
    /// Otherwise RenderList falls back to the full list as above.
    /// </summary>
    private void OnViewChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewList.SelectedItem is ListBoxItem { Tag: string tag })
        {
            view = tag;
            RenderList(selected?.Subject);
        }
    }

    private void OnPersonSelected(object sender, SelectionChangedEventArgs e)
    {
        // Runs for user selection and for clearing the selection, but not during rebuilds, when
        // the handler is detached.
        selected = (PeopleList.SelectedItem as ListBoxItem)?.Tag as Person;
        ShowPerson();
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => Refresh();

    private void OnStrongerClicked(object sender, RoutedEventArgs e) => StrongerSignInRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Takes the first letter of the first two words that start with a letter. For example, "Ana de
    /// Souza" gives "AD", "42 Bob" gives "B", and a blank name gives "?". RemoveEmptyEntries
    /// ensures word[0] exists.
    /// </summary>
    private static string Initials(string name)
    {
        var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(word => char.IsLetter(word[0])).ToArray();
        return parts.Length switch
        {
            0 => "?",
            1 => parts[0][..1].ToUpperInvariant(),
            _ => (parts[0][..1] + parts[1][..1]).ToUpperInvariant(),
        };
    }
}
