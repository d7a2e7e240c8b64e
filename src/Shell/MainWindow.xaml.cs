using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Welcome;
using Dalvodor.Windows.ClientGate.Evidence;
using Dalvodor.Windows.ClientGate.Printing;
using Dalvodor.Windows.ClientGate.Register;
using Dalvodor.Windows.ClientGate.Views;

namespace Dalvodor.Windows.ClientGate.Shell;

/// <summary>
/// The shell: a persona rail, a left navigation, and the workspace host.
///
/// Changing persona here does not call a server, store a credential, or load remote data.
/// It reassigns local sample state and raises <see cref="IAccessSource.Changed"/>; every
/// gated view reacts to that one event. The production seam is documented on
/// <see cref="IAccessSource"/>.
/// </summary>
public partial class MainWindow : Window
{
    public static readonly DependencyProperty IsNavigationCollapsedProperty =
        DependencyProperty.Register(
            nameof(IsNavigationCollapsed),
            typeof(bool),
            typeof(MainWindow),
            new PropertyMetadata(false));

    public bool IsNavigationCollapsed
    {
        get => (bool)GetValue(IsNavigationCollapsedProperty);
        set => SetValue(IsNavigationCollapsedProperty, value);
    }

    public ICommand FocusFindCommand { get; }
    public ICommand PrimaryActionCommand { get; }
    public ICommand PrintCommand { get; }
    public ICommand ToggleSidebarCommand { get; }
    public ICommand FindNextCommand { get; }
    public ICommand FindPreviousCommand { get; }
    public ICommand GoToRowCommand { get; }
    public ICommand RegenerateCommand { get; }
    public ICommand GoToOverviewCommand { get; }
    public ICommand GoToRegisterCommand { get; }

    private const string PeopleManage = "tenant.people.manage";

    IReadOnlyList<LegalEntity> entities = Array.Empty<LegalEntity>();
    LegalEntity? entity;

    private readonly GateEvidenceLog evidence = GateEvidenceLog.StartRun();
    private readonly IAccessSource access;
    private readonly LocalAccessSource? personas;
    private readonly HttpAccessSource? live;
    private bool closingAfterRenewal;

    /// <summary>
    /// True while a sign-in the cell is showing is in flight. The gate keeps what is on screen
    /// while the cell is quietly reconnecting; this flag is what makes a browser appear when the
    /// person asks for it.
    /// </summary>
    private bool interactiveSignIn;
    private bool welcomeOffered;
    private readonly WelcomeProgress welcomeProgress;
    private readonly Dictionary<UserControl, long> shownAtWrites = new();

    /// <summary>
    /// The identity of every workspace's header, set aside when the workspace is adopted so the
    /// shell's one header-tools slot can show the visible screen's controls, its shortcuts and the
    /// task it is mid-way through — without any of that control having to move between screens.
    /// </summary>
    private readonly Dictionary<UserControl, PageChromeParts> chrome = new();

    /// <summary>
    /// The open record's views as a strip under its navigation entry — the one place that knows
    /// about the splitter strip and the press-and-hold viewer, so no workspace re-builds either.
    /// </summary>
    private readonly ContentControl subNav = new()
    {
        Focusable = false,
        IsTabStop = false,
        Margin = new Thickness(30, 2, 8, 8),
        // Lets the navigation clip it locally instead of forcing a window-wide scrollbar, and is
        // the ceiling of its own resizer.
        MaxHeight = 140,
    };

    private IReadOnlyList<CellUnitRow> register = Array.Empty<CellUnitRow>();

    public MainWindow()
    {
        // The gate lists production before the window is built; constructing it any other way is
        // a programming error, not a user path.
        if (App.Connection is not ProductionTenant)
            throw new InvalidOperationException(
                "A production setup connection is required before opening Dalvodor.");

        FocusFindCommand = new RelayCommand(FocusWorkspaceSearch);
        ToggleSidebarCommand = new RelayCommand(ToggleSidebar);
        PrimaryActionCommand = new RelayCommand(InvokePrimaryAction);
        PrintCommand = new RelayCommand(InvokePrint);
        FindNextCommand = new RelayCommand(() => OnRegisterView(view => view.Find(forward: true)));
        FindPreviousCommand = new RelayCommand(() => OnRegisterView(view => view.Find(forward: false)));
        GoToRowCommand = new RelayCommand(() => OnRegisterView(view => view.GoToRow()));
        RegenerateCommand = new RelayCommand(RefreshWorkspace);
        GoToOverviewCommand = new RelayCommand(() => OverviewNav.IsChecked = true);
        // The Register shortcut does nothing in production, where its nav entry is always
        // collapsed.
        GoToRegisterCommand = new RelayCommand(() => { if (!IsProduction) RegisterNav.IsChecked = true; });

        InitializeComponent();
        TextScale.Attach(Root);
        AdoptPageChrome();

        // A form may report its working title, and it is shown by replacing that text. The
        // shell keeps the screen's own title once the editing handlers go, because it rewrites
        // this label on every navigation rather than remembering it.
        Composer.TitleShown += (_, form) =>
        {
            var page = CheckedNav()?.Content?.ToString() ?? "Workspace";
            WorkspaceTitle.Text = form is null ? page : $"{page}  ›  {form}";
        };

        // The connection was established before the gate could show this window
        // and carries the token in memory. No token is code, stored or logged.
        if (App.Connection is { } connection)
        {
            live = new HttpAccessSource(connection);
            access = live;
            PersonaBox.Visibility = Visibility.Collapsed;
            BrandTenantText.Text = connection.DisplayName;
            BrandTenantText.ToolTip =
                $"{connection.TenantKey}  ·  {connection.TenantId:D}";
        }
        else
        {
            personas = new LocalAccessSource();
            access = personas;
            // The interactive preview may choose personas; the production path above does not expose that choice.
            PersonaBox.ItemsSource = personas.Personas;
            PersonaBox.SelectedIndex = 0;
        }

        Welcome.Configure(IsSetup, isOnline: live is not null, IsProduction);
        welcomeProgress = WelcomeProgress.ForCurrentUser(IsProduction);
        Welcome.Finished += (_, _) =>
        {
            welcomeProgress.Remember();
            OverviewNav.IsChecked = true;
        };
        // The access gate carries its own exits, because the rail is not visible while a
        // person is signed out. One source of truth for every one of them: the same
        // connection and the same three states.
        CompanySetup.SignInRequested += (_, _) => BeginSignIn(refresh: false);
        Session.SignInRequested += (_, _) => BeginSignIn(refresh: false);
        Gate.SignInRequested += (_, _) => BeginSignIn(refresh: false);
        Gate.OtherSignInRequested += (_, _) =>
        {
            // This flips between administrator and ordinary sign-in before starting the next
            // attempt.
            live?.ChooseSignIn(administrator: !live.SignsInAsAdministrator);
            BeginSignIn(refresh: false);
        };

        EvidencePathText.Text = evidence.Path;
        Register.UseEvidence(evidence);
        Register.RowCountRequested += (_, rowCount) => Load(rowCount);

        Overview.DrillRequested += OnDrillRequested;

        Session.RefreshRequested += (_, _) => BeginSignIn(refresh: true);
        // Once sign-in is checked the rail shows the signed-in page, but the queue
        // counts still come once from the ledger stream — push them here so the Ledger
        // badge and the overview number are not starving.
        Ledger.QueueChanged += (_, waiting) =>
            Overview.ShowLedgerQueue(waiting, online: live is not null);

        access.Changed += (_, _) => ApplyAccess();
        CompanySetup.CompanyCreated += (_, _) =>
        {
            // Clearing the cached entities makes ApplyEntityScope read the list again, so the new
            // company shows up.
            entities = Array.Empty<LegalEntity>();
            ApplyAccess();
        };
        CompanySetup.SiteCreated += (_, _) =>
        {
            Masters.Refresh();
            BomSetup.RefreshSitesAsync();
        };
        CompanySetup.SiteAddressChanged += (_, _) => Masters.Refresh();
        CompanySetup.WarehouseCreated += (_, _) =>
        {
            Masters.Refresh();
            if (ModuleEnabled("inventory")) Inventory.Refresh();
        };
        Gate.RetryRequested += (_, _) => BeginSignIn(refresh: true);
        Gate.SignOutRequested += (_, _) => live?.SignOut();
        Gate.SendCodeRequested += (_, _) => SendUnlockCode();
        Gate.UnlockRequested += (_, code) => Unlock(code);
        Home.NavigateRequested += (_, target) => Navigate(target);
        People.StrongerSignInRequested += (_, _) => BeginStrengthen();
        Masters.ImportRequested += (_, kind) =>
        {
            ImportNav.IsChecked = true;
            Import.Show(kind);
        };

        Loaded += OnLoaded;
    }

    /// <summary>The company, which is who owns every module below the window.</summary>
    private bool IsProduction => live?.Tenant is ProductionTenant;

    /// <summary>Initial setup mode suppresses only workspace navigation, never sign-in or the tenancy gate.</summary>
    private bool IsSetup => live?.Tenant is ProductionTenant { AccessMode: "setup" };

    private bool ModuleEnabled(string module) =>
        !IsProduction || (!IsSetup && live!.ReleasedModules.Contains(module, StringComparer.Ordinal));

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes so this setup runs only once per window, even if Loaded fires again.
        Loaded -= OnLoaded;

        // The overview draws the same register, so it cannot fill in until this has been read too.
        if (!IsProduction)
        {
            // The register and the sample snapshot share a seed, so every sample screen shows the
            // same consistent company on every run.
            Load(rowCount: 100_000);

            // The overview, the stock list, the order lists, the folder browser and the
            // device report all draw on that one company, so they are only as consistent
            // with one another as the same tenant makes them.
            var snapshot = TenantSampleData.Build(seed: 20260904);
            Overview.ShowBusiness(snapshot);
            Inventory.Show(snapshot);
            Purchases.Show(snapshot);
            Sales.Show(snapshot);
            Production.Show(snapshot);
            Files.Show(snapshot);

            Devices.Start(evidence);
        }
        else
        {
            StatusBar.Visibility = Visibility.Collapsed;
            OverviewNav.IsChecked = true;
        }
        // These handlers are attached here rather than in the constructor. The permission checks
        // inside them read access.Current at the time of the event, not at attachment.
        Inventory.ReceiveRequested += OnReceiveRequested;
        Sales.StatementRequested += (_, party) =>
        {
            if (!access.Current.Can("ledger.read")) return;
            ArapNav.IsChecked = true;
            Arap.OpenParty(party, card: "receivable");
        };
        Purchases.StatementRequested += (_, party) =>
        {
            if (!access.Current.Can("ledger.read")) return;
            ArapNav.IsChecked = true;
            Arap.OpenParty(party, card: "payable");
        };
        ApplyAccess();

        // The first online sign-in includes the setup path. Completion is remembered under the
        // signed-in cell ID; a later identity must not lose its unseen welcome because someone
        // else completed setup first. Local preview and release candidates are never interrupted.
        if (live is null && !welcomeProgress.HasBeenSeen)
        {
            welcomeOffered = true;
            WelcomeNav.IsChecked = true;
        }

        if (live is not null) BeginSilentSignIn();
    }

    /// <summary>
    /// Opens the cell's URL and reads the session already waiting there. Only on launch.
    ///
    /// A cell with nobody remembered renders the gate's sign-in page. Anything else — a warning,
    /// or an error naming the product's support line — is not a sign-in screen, and it must never
    /// appear on its own: a person who has never signed in being shown "central access or your
    /// support service" looks exactly like the console is broken. The page still shows its words
    /// to someone who retries or signs in, because those remain observations about the cell.
    /// </summary>
    private async void BeginSilentSignIn()
    {
        if (live is null) return;
        SetSignInEnabled(false);
        try { await live.TrySilentSignInAsync(); }
        finally { SetSignInEnabled(true); }
    }

    /// <summary>
    /// Starts a sign-in through the cell's own page. Dispatched on the thread that invokes the
    /// access source; the UI continues on this one.
    /// </summary>
    private async void BeginSignIn(bool refresh)
    {
        if (live is null) return;
        // A refresh is quiet, and only a requested sign-in may bring up the browser page. The flag
        // is always reset in finally, even when the call throws.
        interactiveSignIn = !refresh;
        SetSignInEnabled(false);
        // ApplyAccess runs before and after the await, so the gate shows the in-flight state and
        // then the outcome.
        ApplyAccess();   // There is something to show on screen — the page.
        try
        {
            if (refresh) await live.RefreshAsync();
            else await live.SignInAsync();
        }
        finally
        {
            interactiveSignIn = false;
            SetSignInEnabled(true);
            ApplyAccess();
        }
    }

    /// <summary>Exactly one sign-in is outstanding at a time; every entrance to it waits here.</summary>
    private void SetSignInEnabled(bool enabled)
    {
        Gate.SetBusy(!enabled);
        CompanySetup.SetSignInEnabled(enabled);
        Session.SetSignInEnabled(enabled);
    }

    /// <summary>Asks the cell to write a code to the inbox. Always an acceptance, never a refusal.</summary>
    private async void SendUnlockCode()
    {
        if (live is null) return;
        Gate.SetBusy(true);
        try { await live.SendUnlockCodeAsync(); }
        finally { Gate.SetBusy(false); }
    }

    private async void Unlock(string code)
    {
        // Codes are exactly six characters. Anything else is ignored without calling the cell.
        if (live is null || code.Length != 6) return;
        Gate.SetBusy(true);
        try { await live.UnlockAsync(code); }
        finally
        {
            Gate.SetBusy(false);
            // A wrong or stale code is reported above the fields; whatever was typed is
            // cleared here so the next attempt begins empty rather than wrong twice over.
            if (live.Report.State != SessionState.Locked) Gate.ClearCode();
        }
    }

    protected override async void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (e.Cancel || closingAfterRenewal || live?.Renewing != true) return;

        // A provider authorisation in flight would otherwise run against an app the
        // window message loop had already stopped. Apply it first, then close; the
        // renewal's own bounded wait and cancellation remain intact.
        e.Cancel = true;
        closingAfterRenewal = true;
        // The wait is capped at eight seconds, so a renewal that never goes idle still lets the
        // window close.
        await live.WhenIdleAsync(TimeSpan.FromSeconds(8));
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The renewal loop, the cell's open sequence, and the page reader's correlation scope die with
        // the window. A room left open behind a person's face keeps a `?sequence=` read open
        // until the cell's two-minute ceiling.
        live?.Dispose();
        base.OnClosed(e);
    }

    private void OnSignOutClicked(object sender, RoutedEventArgs e) => live?.SignOut();
    private void OnHelpClicked(object sender, RoutedEventArgs e) => OpenMenu(HelpButton);
    private void OnHelpVideos(object sender, RoutedEventArgs e) => OpenHelpLink(new Uri("https://vendor.example/help/"));
    private void OnPrivacyPolicy(object sender, RoutedEventArgs e) => OpenHelpLink(new Uri("https://vendor.example/privacy/"));
    private void OnContentGuidelines(object sender, RoutedEventArgs e) => OpenHelpLink(new Uri("https://vendor.example/terms/"));
    private void OnSupportWebsite(object sender, RoutedEventArgs e) => OpenHelpLink(new Uri("https://vendor.example/support/"));
    private void OnSupportEmail(object sender, RoutedEventArgs e) => OpenHelpLink(new Uri("mailto:care@vendor.example"));

    private void OpenHelpLink(Uri destination)
    {
        try
        {
            Process.Start(new ProcessStartInfo(destination.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            var channel = destination.Scheme == Uri.UriSchemeMailto ? "email app" : "browser";
            MessageBox.Show(
                this,
                $"Windows could not open your {channel}. You can use this address instead:\n\n{destination.AbsoluteUri}\n\nSupport: care@vendor.example",
                "Dalvodor ERP help", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    private void OnAccountClicked(object sender, RoutedEventArgs e) => OpenMenu(AccountButton);

    private static void OpenMenu(Button owner)
    {
        if (owner.ContextMenu is not { } menu) return;
        menu.PlacementTarget = owner;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void Navigate(Domain.Home.HomeTarget target)
    {
        var nav = target switch
        {
            Domain.Home.HomeTarget.Purchases => PurchasesNav,
            Domain.Home.HomeTarget.Sales => SalesNav,
            Domain.Home.HomeTarget.Stock => InventoryNav,
            Domain.Home.HomeTarget.Money => ArapNav,
            Domain.Home.HomeTarget.Boms => BomSetupNav,
            Domain.Home.HomeTarget.Masters => MastersNav,
            _ => CompanySetupNav,
        };
        // A choice that is present in the rail. Trade documents stay absent until the tenant has
        // inventory, and a step's choices follow what its backend actually serves.
        if (nav.Visibility == Visibility.Visible) nav.IsChecked = true;
    }

    /// <summary>
    /// The status text names where the data comes from: setup, live, a mix of cell and sample data,
    /// or purely local.
    /// </summary>
    private string SourceNote() => live is not null
        ? IsSetup
            ? "Company setup access"
            : IsProduction
                ?
        "Live company data"
        : "identity, ledger, master data, stock, sales and BOM setup from the cell  ·  Production and Files: sample tenant"
        : "no server, no tenant, no token";

    /// <summary>Build the company being checked and summarise what it contains.</summary>
    private void Load(int rowCount)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var generation = System.Diagnostics.Stopwatch.StartNew();
            register = SampleRegister.Generate(rowCount, seed: 20260904);
            generation.Stop();

            var measure = System.Diagnostics.Stopwatch.StartNew();
            var summary = RegisterInsights.Summarise(register);
            measure.Stop();

            Overview.Show(register, summary);
            Register.Show(register, generation.Elapsed.TotalMilliseconds);

            StatusText.Text =
                $"{rowCount.ToString("N0", CultureInfo.CurrentCulture)} cell units generated in " +
                $"{generation.Elapsed.TotalMilliseconds.ToString("F0", CultureInfo.CurrentCulture)} ms  ·  " +
                $"summarised in {measure.Elapsed.TotalMilliseconds.ToString("F0", CultureInfo.CurrentCulture)} ms  ·  {SourceNote()}";
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }
    }

    private void OnDrillRequested(object? sender, RegisterDrill drill)
    {
        RegisterNav.IsChecked = true;
        Register.ApplyDrill(drill);
        StatusText.Text = $"Filtered to {drill.Label}. Clear it with the ✕ on the chip.";
    }

    private void OnPersonaChanged(object sender, SelectionChangedEventArgs e)
    {
        // Switching persona reassigns the static and raises the event. No HTTP call is made;
        // the live production path replaces this class, the UI above it does not change.
        if (PersonaBox.SelectedItem is Persona persona) personas?.SignInAs(persona.Key);
    }

    /// <summary>
    /// Everything that changes when the principal changes.
    /// This is the whole point of the gate seam: one event, not one check per view.
    /// Production reads the current session; a past session is never shown here.
    /// </summary>
    private void ApplyAccess()
    {
        var who = access.Current;
        // With no live connection, personas is set in the constructor, so the null-forgiving read
        // is justified by that either-or assignment.
        var report = live?.Report ?? new SessionReport(
            SessionState.SignedIn,
            personas!.CurrentPersona.Summary,
            "A local persona: no issuer, no token and no server behind it. Switching persona is a variable assignment.");

        RenderRail(who, report);
        Session.Show(who, report);
        // An unreachable backend still counts as signed in when the report says the session was
        // kept, so files and people stay bound through a brief outage.
        var signedIn = report.State == SessionState.SignedIn
            || (report.State == SessionState.Unreachable && report.SessionKept);
        CompanyFiles.Bind(
            signedIn && who.Can("files.read") && (!IsProduction || ModuleEnabled("files")) ? live?.Files : null,
            who, live?.Tenant);
        People.Bind(signedIn && who.Can(PeopleManage) ? live?.People : null, who, report.PlatformAdmin, live?.Tenant.LegalName ?? who.LegalEntity);
        BindReleasedModules(who);

        // The same connection serves Masters' own duplicate surface now; the old setup-only
        // form is retired, so supply the re-reader unconditionally once it is ready.
        BomSetup.Bind(
            who.Can("masters.read") ? live?.Masters : null,
            who.Can("manufacturing.bom.read") ? live?.Boms : null,
            who,
            entity?.LegalEntityId);

        CompanySetup.Bind(who.Can("masters.read") ? live?.CompanySetup : null, who, entities);
        BindHome(who);
        ApplyEntityScope(who, report);

        // Frameworks and Standard Templates are served with the setup workspace that edits
        // them; give Masters the same connection without changing the access gate.
        Masters.Bind(
            who.Can("masters.read") ? live?.Masters : null,
            who,
            live?.PartySetup);

        // The gate decides what is present at all, not only what reads as greyed, so a
        // person never sees a door they cannot open. A step with nothing to show is
        // carried out by the cell that owns the company, so its door is absent too,
        // rather than being one that announces the company is not running yet.
        LedgerNav.Visibility = Permit(who.Can("ledger.read"));
        MastersNav.Visibility = Permit(who.Can("masters.read"));
        InventoryNav.Visibility = Permit(who.Can("inventory.read"));
        PurchasesNav.Visibility = Permit(who.Can("purchase.read"));
        SalesNav.Visibility = Permit(who.Can("sales.read"));
        ArapNav.Visibility = Permit(who.Can("ledger.read"));
        ProductionNav.Visibility = Permit(
            who.Can("production.read") &&
            who.Has("production.work-orders"));
        BomSetupNav.Visibility = Permit(who.Can("manufacturing.bom.read"));

        // Stock movements DO stay for a provisioned administrator: an archive is browsed
        // exactly like a live tenant. Entering stock stays connection-only above.
        FilesNav.Visibility = Permit(live is not null
            ? who.Can("files.read")
            : who.Can("files.read") && who.Has("files.storage"));

        RegisterNav.Visibility = Permit(who.Has("manufacturing.cell-traceability"));
        DevicesNav.Visibility = Permit(who.Has("devices.printing"));

        // Setup is company work and needs company reading. Access lists belong to IAM, not setup.
        CompanySetupNav.Visibility = Permit(
            IsProduction && who.Can("masters.read"));

        // A person can open this door before they are signed in, so it must remain
        // safe while the session is not signed in as well as once a tenant is bound.
        PeopleNav.Visibility = Permit(live is not null && who.Can(PeopleManage));
        // File a storage owner once, so sign-in and routes never disagree.
        ImportNav.Visibility = Permit(live is not null && (
            who.Can("masters.write") || who.Can("inventory.write")));

        // Production overrides the general rules above, so its module and permission checks are
        // the ones that hold.
        if (IsProduction)
        {
            // Only released modules' routes remain, so a person cannot open an
            // absent door or mistake not-yet-assigned work for their own.
            foreach (var decoration in new[] { LedgerNav, ProductionNav, RegisterNav, DevicesNav, KeyboardNav })
                decoration.Visibility = Visibility.Collapsed;
            InventoryNav.Visibility = Permit(who.Can("inventory.read") && ModuleEnabled("inventory"));
            PurchasesNav.Visibility = Permit(who.Can("purchase.read") && ModuleEnabled("purchasing"));
            SalesNav.Visibility = Permit(who.Can("sales.read") && ModuleEnabled("sales"));
            FilesNav.Visibility = Permit(who.Can("files.read") && ModuleEnabled("files"));
            // Receivables and payables exist only when purchasing or sales is released, in
            // addition to ledger.read.
            ArapNav.Visibility = Permit(
                who.Can("ledger.read") && (ModuleEnabled("purchasing") || ModuleEnabled("sales")));
        }

        KeyboardMenuItem.Visibility = KeyboardNav.Visibility;
        ShowGroupHeadings();
        Files.ApplyAccess(who);
        Register.ApplyAccess(who);
        // If the checked entry has just been hidden by the access rules above, the view falls back
        // to Overview. Welcome is exempt because it is shown even while its nav entry is not.
        if (CheckedNav() is { } navigation && navigation.Visibility != Visibility.Visible && !ReferenceEquals(navigation, WelcomeNav))
            OverviewNav.IsChecked = true;
        // Welcome is offered at most once per window after the first real sign-in, and only if
        // this user has not completed it.
        if (live is not null && report.State == SessionState.SignedIn && !welcomeOffered && !welcomeProgress.HasBeenSeen)
        {
            welcomeOffered = true;
            WelcomeNav.IsChecked = true;
        }
        // Runs OnNavigated directly so the visible screen and the title follow the new access,
        // even when no radio button changed.
        OnNavigated(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Resolves the signed-in principal's current legal entity. A cell may owe one person more
    /// than one entity; the person must choose before any work screen re-reads. Legacy local data
    /// and an absent entity service remain entity-less.
    /// </summary>
    private async void ApplyEntityScope(Principal who, SessionReport report)
    {
        // Any state other than signed in with a ledger unbinds every company-scoped workspace, so
        // nothing keeps the previous tenant's or entity's sources.
        if (live is null || report.State != SessionState.SignedIn || live.Ledger is not { } ledger)
        {
            entities = Array.Empty<LegalEntity>();
            entity = null;
            EntityChooser.Visibility = Visibility.Collapsed;
            RenderScope(who);
            Ledger.Bind(null, live?.Tenant.TenantId, who, null);
            // Switching back to a tenant without ledger access or a user without stock
            // access must drop home's live HTTP source rather than leaving the previous
            // company's tenant/entity endpoints in effect until the next reconnect.
            Inventory.Bind(null, null, who, null);
            Purchases.Bind(null, null, null, who, null);
            Sales.Bind(null, null, null, null, who, null);
            Letterheads.Bind(null, null, null, null);
            Arap.Bind(null, null, who, null);
            BomSetup.Bind(null, null, who, null);
            CompanySetup.Bind(null, who, entities);
            Import.Bind(null, null, who, null, live?.Tenant.TenantId ?? Guid.Empty);

            // Keep the last summary while a brief reconnect is explicitly offline.
            if (report.State != SessionState.Unreachable)
                Home.Bind(null);
            return;
        }

        // The enterprise owns company rows. The active page stays bound to the same tenant; only
        // once the rows have been read is the person asked to decide which legal entity's data
        // should travel in the request context.
        if (entities.Count == 0)
        {
            var read = await ledger.ListLegalEntitiesAsync();
            // This method is async void and can finish after a newer ApplyAccess has run. If the
            // principal changed while the list was being read, the result is dropped so one
            // person's entities are never applied to another.
            if (!ReferenceEquals(access.Current, who)) return;
            entities = read.Value ?? Array.Empty<LegalEntity>();
        }

        var scope = EntityScope.Resolve(entities, LedgerPreferences.PreferredEntity(live.Tenant.TenantId));
        entity = scope.Entity;
        if (scope.NeedsChoice) OfferEntities(changing: false);
        else EntityChooser.Visibility = Visibility.Collapsed;

        RenderScope(who);
        // A setup administrator selects legal entities from Setup only; keep Ledger on the
        // ordinary signed-in path and do not borrow another company's scope.
        if (!IsProduction) Ledger.Bind(who.Can("ledger.read") ? ledger : null, live.Tenant.TenantId, who, entity);
        BindReleasedModules(who);
        BomSetup.Bind(
            who.Can("masters.read") ? live.Masters : null,
            who.Can("manufacturing.bom.read") ? live.Boms : null,
            who,
            entity?.LegalEntityId);
        CompanySetup.Bind(who.Can("masters.read") ? live.CompanySetup : null, who, entities);
        BindHome(who);
        BindImport(who);
    }

    // Import is company owned too: filing an opening balance before the backend has
    // resolved the chosen legal entity would sign it over someone else's books.
    private void BindImport(Principal who) =>
        Import.Bind(
            who.Can("masters.read") ? live?.Masters : null,
            who.Can("inventory.read") && (!IsProduction || ModuleEnabled("inventory")) ? live?.Inventory : null,
            who,
            entity,
            live?.Tenant.TenantId ?? Guid.Empty);

    /// <summary>
    /// One of the three steps not everyone signs in with — holding a generic door is not
    /// enough, each step names the strength of sign-in it also wants.
    /// </summary>
    private async void BeginStrengthen()
    {
        if (live is null) return;
        interactiveSignIn = true;
        SetSignInEnabled(false);
        ApplyAccess();   // The page will be shown until the person agrees to it.
        try { await live.StrengthenSignInAsync(); }
        finally
        {
            interactiveSignIn = false;
            SetSignInEnabled(true);
            ApplyAccess();
            PeopleNav.IsChecked = true;
        }
    }

    /// <summary>The home page's saved tasks, under the same permissions that open those steps.</summary>
    private void BindHome(Principal who)
    {
        // Production backend surfaces are released by cell modules, matching the other workspaces.
        if (live is null) return;

        var inventoryModule = ModuleEnabled("inventory");
        var purchasingModule = ModuleEnabled("purchasing");
        var salesModule = ModuleEnabled("sales");
        Home.Bind(new(
            entity?.EntityName ?? live.Tenant.DisplayName,
            entity?.LegalEntityId,
            SettingUp: IsSetup,
            Entities: entities.Count,
            Inventory: who.Can("inventory.read") && inventoryModule ? live.Inventory : null,
            Purchases: who.Can("purchase.read") && purchasingModule ? live.Purchase : null,
            Sales: who.Can("sales.read") && salesModule ? live.Sales : null,
            Arap: (who.Can("ledger.read") && (purchasingModule || salesModule)) ? live.Arap : null,
            Boms: who.Can("manufacturing.bom.read") ? live.Boms : null,
            Masters: who.Can("masters.read") ? live.Masters : null,
            Setup: who.Can("masters.read") ? live.CompanySetup : null));
    }

    /// <summary>The full register behind an entity tile, one click away; it never seems lost.</summary>
    private void OfferEntities(bool changing)
    {
        EntityList.ItemsSource = entities;
        // The current entity is preselected, otherwise the first one. An empty list leaves the
        // choose button disabled.
        EntityList.SelectedItem = entity ?? entities.FirstOrDefault();
        // Cancel appears only when changing an entity that has already been chosen. The first
        // choice has to be made.
        CancelEntityButton.Visibility = changing ? Visibility.Visible : Visibility.Collapsed;
        ChooseEntityButton.IsEnabled = EntityList.SelectedItem is LegalEntity;
        EntityChooser.Visibility = Visibility.Visible;
        EntityList.Focus();
    }

    /// <summary>Both names, so neither a tenant nor an entity is ever ambiguous.</summary>
    private void RenderScope(Principal who)
    {
        var tenant = live?.Tenant.DisplayName ?? who.TenantName;
        var legal = entity?.EntityName
            ?? (live is null ? who.LegalEntity : entities.Count > 1 ? "Choose a company" : null);

        BrandTenantText.Text = tenant;
        // With no entity name, the brand falls back to the tenant's legal name and then to its
        // display name, so the label is never blank.
        BrandEntityText.Text = legal ?? live?.Tenant.LegalName ?? tenant;
        Title = legal is null ? $"Dalvodor ERP — {tenant}" : $"Dalvodor ERP — {tenant} · {legal}";

        // The scope panel and its Change button appear only with a live connection that has more
        // than one entity.
        ChangeEntityButton.Visibility = live is not null && entities.Count > 1
            ? Visibility.Visible : Visibility.Collapsed;
        EntityDot.Visibility = ChangeEntityButton.Visibility;
        EntityScopePanel.Visibility = ChangeEntityButton.Visibility;
    }

    /// <summary>
    /// Reads every workspace's own header once, and keeps the open record's view list fitted to
    /// the room the navigation leaves it.
    /// </summary>
    private void AdoptPageChrome()
    {
        // Signalled, not polled. The navigation grows and shrinks when a different record
        // is chosen; that is SizeChanged, which is the place to listen.
        NavScroller.SizeChanged += (_, _) => Dispatcher.BeginInvoke(
            DispatcherPriority.Loaded, () => FitSubNav());

        // Every workspace describes itself in the same way, so the shell reads that one
        // description back off these screens rather than carrying a list of them.
        foreach (var screen in ContentHost.Children.OfType<UserControl>())
        {
            // Each screen's header is read once, when the window is built. Screens added later
            // would have no chrome entry.
            chrome[screen] = PageChrome.Adopt(screen);
            LabelShortcuts(chrome[screen].Toolbar);

            // A screen that becomes visible adopts the header that described it.
            screen.IsVisibleChanged += (_, _) =>
            {
                if (screen.IsVisible) ShowChromeOf(screen);
            };
        }
    }

    /// <summary>
    /// The register's and the keypad's shortcuts, written where its buttons are: the action's
    /// name and its shortcut are one fact, and keeping them as two separate strings let FIND
    /// promise a jump the screen's own handler would not make. One per hint — more than one
    /// control carrying it would be answered twice over. An assigning handler's own tooltip is
    /// never replaced, because "the amount being entered" would be a worse tooltip than none.
    /// </summary>
    private void LabelShortcuts(FrameworkElement? toolbar)
    {
        if (toolbar is null) return;
        var labelled = false;
        foreach (var button in Descendants<Button>(toolbar))
        {
            // Only the first button with the PrimaryButton style gets the Ctrl+N hint, so Ctrl+N
            // can never be matched by two buttons on one screen.
            if (!labelled && ReferenceEquals(button.Style, TryFindResource("PrimaryButton")))
            {
                Shortcut.SetHint(button, "Ctrl+N");
                labelled = true;
                continue;
            }
            // An access-key tooltip is added only where a button has no tooltip, so a tooltip the
            // screen set itself is kept.
            if (button.ToolTip is null && Shortcut.AccessKeyOf(button.Content) is { } key)
                button.ToolTip = key;
        }
    }

    /// <summary>
    /// Answers Ctrl+N with whichever control the workspace's author marked or styled as
    /// its most-used action, so the shortcut never goes to a control that is hidden or cannot act.
    /// </summary>
    private void InvokePrimaryAction()
    {
        if (ActiveWorkspace() is not { } screen
            || chrome.GetValueOrDefault(screen)?.Toolbar is not { } toolbar)
            return;

        // A screen marks the control its author would point at, or else wears the
        // shell's own button style; only one per screen, so this never has a choice.
        var primary = Descendants<Button>(toolbar)
            .FirstOrDefault(button => Shortcut.GetHint(button) == "Ctrl+N");
        // If the marked button is hidden or disabled, Ctrl+N does nothing rather than falling
        // through to another control.
        if (primary is { IsVisible: true, IsEnabled: true })
            primary.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, primary));
    }

    /// <summary>
    /// Answers Ctrl+P, that is, the toolbar button that declares it. The modifier list and the
    /// register's were copied into the keypad by hand, and the two copies had already diverged.
    /// </summary>
    private void InvokePrint()
    {
        if (ActiveWorkspace() is not { } screen) return;

        // A screen that prints outside its own toolbar — the statements tile, which prints the
        // selected party — marks that button too, so the shortcut is the same for both.
        var candidates = Descendants<Button>(screen);
        if (chrome.GetValueOrDefault(screen)?.Toolbar is { } toolbar)
            candidates = candidates.Concat(Descendants<Button>(toolbar));

        var button = candidates.FirstOrDefault(
            candidate => Shortcut.GetHint(candidate) == "Ctrl+P"
                && candidate.IsVisible && candidate.IsEnabled);
        if (button is not null)
            button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, button));
    }

    /// <summary>Every element of one kind under a node, without naming a field until it is known.</summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        // This walks the logical tree, so it also reaches controls that are collapsed or not yet
        // templated. That is why callers check IsVisible and IsEnabled themselves.
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is T found) yield return found;
            if (child is DependencyObject deeper)
                foreach (var inner in Descendants<T>(deeper))
                    yield return inner;
        }
    }

    /// <summary>
    /// Shows the chosen screen's header in the place the shell's one header sits, and hands the
    /// shortcuts and the task over with it. Every screen declares a header, so there is nothing
    /// to derive here: what was visible is hidden by the same call that shows what replaces it.
    /// </summary>
    private void ShowChromeOf(UserControl screen)
    {
        var parts = chrome.GetValueOrDefault(screen);
        var toolbar = parts?.Toolbar;
        if (!ReferenceEquals(HeaderTools.Content, toolbar))
        {
            // Two hosts never hold one element: adopting each screen's header caught the one
            // shared header as that workspace's and removed it for the one that declared it.
            HeaderTools.Content = toolbar;
        }

        // The screen's own records, where it lists per-record sibling screens, so the rail shows
        // which record is being written and an already-open one can be jumped to.
        ShowSubNav(parts?.Views);

        // The fit runs where it can act, and after the measure that reports the content of the
        // header it is measured against: declaring the header is what invalidates its layout.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FitHeaderTools);
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, FitSubNav);
    }

    /// <summary>
    /// Sizes the open record's view list to the room left below it: the destinations are the first
    /// thing under a workspace, and the workspace under them must stay visible on a short window.
    /// </summary>
    private void FitSubNav()
    {
        if (subNav.Content is null || NavScroller.ActualHeight <= 0) return;

        // What the navigation wants with the record excluded, so the room it gets back is a
        // signalled consequence of the viewport and not an estimate that compounds.
        var rest = NavStack.DesiredSize.Height - subNav.DesiredSize.Height;
        var room = NavScroller.ActualHeight - rest - subNav.Margin.Top - subNav.Margin.Bottom - 8;

        // The resizer under it may give the list more, up to this; the shell owns this ceiling.
        subNav.MaxHeight = Math.Clamp(room, 72, 200);
    }

    private void ShowSubNav(FrameworkElement? views)
    {
        // subNav is a single element, and a WPF element can have only one parent. It is detached
        // from its last row before being inserted under the newly checked entry.
        if (subNav.Parent is Panel owner) owner.Children.Remove(subNav);
        subNav.Content = views;

        // Directly under the entry that owns the record.
        if (views is not null && CheckedNav() is { } nav
            && (nav.Parent as Panel) is { } row)
        {
            // It goes in right after the checked entry in that entry's own panel. If no entry is
            // checked, or the views are null, the strip stays detached.
            row.Children.Insert(row.Children.IndexOf(nav) + 1, subNav);
            // The strip follows the rail width, so it stays hidden while the rail is collapsed.
            subNav.Visibility = Permit(!IsNavigationCollapsed);
        }
    }

    /// <summary>
    /// The title names the screen when several are open, and names what it does on the rare screen
    /// that has too little space to name both. While searching, the tip says which screen was
    /// searched because the title names the match instead.
    /// </summary>
    private void OnWorkspaceTitleToolTipOpening(object sender, ToolTipEventArgs e)
    {
        var subtitle = ActiveWorkspace() is { } screen
            ? chrome.GetValueOrDefault(screen)?.Subtitle?.Text
            : null;

        // A screen with neither a record nor an action opens no tip at all. An empty, bordered,
        // shadowed box above the title read as an error balloon.
        if (string.IsNullOrWhiteSpace(subtitle)) { e.Handled = true; return; }

        // Set per opening, after the automatic present succeeded: the page is bound when the
        // person asks, and one owner object has only one slot for all six surfaces.
        WorkspaceTitle.ToolTip = subtitle;
    }

    // The Find box's own width at rest, captured when the header is shown in its own place:
    // measuring it while it is elsewhere captured the invalidated layout that precedes its
    // first measure inside the new host, and the fit then worked from a width of zero.
    private readonly Dictionary<TextBox, double> searchWidths = new();

    /// <summary>Keeps every signalled relayout in measure.</summary>
    private void OnHeaderToolsSizeChanged(object sender, SizeChangedEventArgs e) => FitHeaderTools();

    /// <summary>
    /// Gives the shell's one Find box a width its allocation can carry. Reads the whole window,
    /// so it is called from the handler that owns that signal rather than polled.
    /// </summary>
    private void FitHeaderTools()
    {
        if (HeaderTools.Content is not FrameworkElement tools) return;
        // Only a TextBox with an explicit Width is fitted. A box sized by its layout has NaN here
        // and is left alone.
        var box = Descendants<TextBox>(tools).FirstOrDefault(entry => !double.IsNaN(entry.Width));
        if (box is null) return;

        // The box's width is captured the first time it is seen and kept per box, so later shrinks
        // are always measured against that original width rather than against the last fitted one.
        var rest = searchWidths.TryGetValue(box, out var natural) ? natural
            : searchWidths[box] = box.Width;

        // Column 4 is the star column holding HeaderTools. The 24 leaves a fixed gap so the tools
        // do not touch the badge or help button.
        var available = HeaderGrid.ColumnDefinitions[4].ActualWidth - 24;
        var measured = (tools is Panel panel
            ? panel.Children.OfType<FrameworkElement>()
                .Where(child => child.Visibility != Visibility.Collapsed)
                .Sum(child => child.DesiredSize.Width) + rest - box.Width
            : tools.DesiredSize.Width + rest - box.Width) - available;
        // Example: rest 300 and an overflow of 100 give a width of 200. An overflow of 250 would
        // give 50, but the box is held at 140. With no overflow the box goes back to its natural
        // width.
        var fit = measured > 0 ? Math.Max(140, rest - measured) : rest;
        // Assigned only when the width differs, because each assignment triggers another layout
        // and SizeChanged, which would call this method again.
        if (box.Width != fit) box.Width = fit;
    }

    private void OnEntityListChanged(object sender, SelectionChangedEventArgs e) =>
        ChooseEntityButton.IsEnabled = EntityList.SelectedItem is LegalEntity;

    private void OnChooseEntityClicked(object sender, RoutedEventArgs e)
    {
        if (live is null || EntityList.SelectedItem is not LegalEntity selected) return;

        var changed = entity?.LegalEntityId != selected.LegalEntityId;
        entity = selected;
        // The choice is stored per tenant and fed back into EntityScope.Resolve on the next
        // sign-in, so the prompt appears again only when Resolve still needs a choice.
        LedgerPreferences.Remember(live.Tenant.TenantId, selected.LegalEntityId);
        EntityChooser.Visibility = Visibility.Collapsed;
        RenderScope(access.Current);
        if (!IsProduction) Ledger.Bind(access.Current.Can("ledger.read") ? live.Ledger : null, live.Tenant.TenantId, access.Current, entity);
        BindReleasedModules(access.Current);
        BomSetup.Bind(
            access.Current.Can("masters.read") ? live.Masters : null,
            access.Current.Can("manufacturing.bom.read") ? live.Boms : null,
            access.Current, entity.LegalEntityId);
        BindHome(access.Current);
        BindImport(access.Current);

        // Reading is replay protected by origin, route and principal; a freshly chosen
        // optional entity is a different surface, so the matching cache is released here.
        if (changed) live.Cache?.Clear();
    }

    private void BindReleasedModules(Principal who)
    {
        var inventoryModule = ModuleEnabled("inventory");
        var purchasingModule = ModuleEnabled("purchasing");
        var salesModule = ModuleEnabled("sales");

        // A released module can still be hidden from THIS person (someone may lack inventory.read),
        // so the gate is the same as the nav item's and never wider than it.
        var masters = who.Can("masters.read") ? live?.Masters : null;
        var ledger = who.Can("ledger.read") ? live?.Ledger : null;

        Inventory.Bind(inventoryModule && who.Can("inventory.read") ? live?.Inventory : null, masters, who, entity);
        Purchases.Bind(purchasingModule && who.Can("purchase.read") ? live?.Purchase : null, masters, ledger, who, entity);
        Sales.Bind(salesModule && who.Can("sales.read") ? live?.Sales : null, masters, ledger,
            who.Can("inventory.read") ? live?.Inventory : null, who, entity);
        Letterheads.Bind(
            who.Can("sales.read") ? live?.Sales : null,
            masters,
            who.Can("tenant.context.read") ? live?.Ledger : null,
            who.Can("files.read") ? live?.Files : null);
        Arap.Bind(
            (purchasingModule || salesModule) && who.Can("ledger.read") ? live?.Arap : null,
            ledger, who, entity);
    }

    private void OnCancelEntityClicked(object sender, RoutedEventArgs e) =>
        EntityChooser.Visibility = Visibility.Collapsed;

    private void OnChangeEntityClicked(object sender, RoutedEventArgs e) => OfferEntities(changing: true);

    private void OnReceiveRequested(object? sender, ReceiveGoodsRequestedEventArgs request)
    {
        // Receiving needs purchase read, inventory write and a visible Purchases entry, so it
        // cannot open a screen the rail hides.
        if (!access.Current.Can("purchase.read") ||
            !access.Current.Can("inventory.write") ||
            PurchasesNav.Visibility != Visibility.Visible) return;
        PurchasesNav.IsChecked = true;
        Purchases.BeginReceipt(
            request.ItemId, request.ItemCode, request.ItemName, request.Unit,
            request.TrackingMode, request.WarehouseId);
    }

    private RadioButton? CheckedNav() =>
        new[]
        {
            WelcomeNav, CompanySetupNav, PeopleNav, ImportNav, OverviewNav, LedgerNav, MastersNav,
            InventoryNav, PurchasesNav, SalesNav, ArapNav, ProductionNav, BomSetupNav, FilesNav,
            RegisterNav, DevicesNav, KeyboardNav, SessionNav,
        }.FirstOrDefault(nav => nav.IsChecked == true);

    /// <summary>Hides a door entirely rather than leaving it where nobody can open it.</summary>
    private static Visibility Permit(bool allowed) =>
        allowed ? Visibility.Visible : Visibility.Collapsed;

    private void RenderRail(Principal who, SessionReport report)
    {
        // Shown only for what the password cannot prove: a person who gets in is shown
        // none of it, so the badge is not one of the broken lamps it warns about.
        var stale = report.State == SessionState.Unreachable && report.SessionKept && who.Permissions.Count > 0;
        OfflineBadge.Visibility = Permit(stale);

        var name = live is null ? who.DisplayName :
            who.Permissions.Count > 0 ? who.DisplayName : "Not signed in";
        SignedInName.Text = name;
        AvatarInitials.Text = Initials(name);

        PersonaSummary.Text = live is null
            ? "Sample person · preview"
            : report.PlatformAdmin
                ? "Platform admin"
                : RoleCaption(who.Roles);

        AccountMenuName.Header = name;
        SignOutMenuItem.Visibility = Permit(live is not null);

        // With no connection there is no sign-in, so the gate stays hidden.
        if (live is null) { Gate.Render(GateMode.Hidden, who.TenantName, false, null, null, false); return; }

        // A sign-in in flight is itself an observation and must be the gate's own page;
        // only once nothing is in flight does a failure shape notice appear with it.
        var offline = who.Permissions.Count > 0;
        // SigningIn shows the browser only for a sign-in this window started. A background attempt
        // hides the gate when permissions are already held, and otherwise shows Restoring.
        var mode = report.State switch
        {
            SessionState.SignedIn => GateMode.Hidden,

            // An exchange in flight that this engine did not start leaves the screen as
            // it is: the flow itself is unknowable from here, so neither sign-in flow is
            // offered. Only the strengthen prompt for a signed-in person is shown.
            SessionState.SigningIn => interactiveSignIn ? GateMode.Browser
                                                        : offline ? GateMode.Hidden : GateMode.Restoring,

            // A backend that cannot be reached must not trap someone with a cached session.
            SessionState.Unreachable when report.SessionKept => offline ? GateMode.Hidden : GateMode.Offline,

            SessionState.Locked => GateMode.Locked,
            SessionState.Denied when live.HoldsSession => GateMode.Denied,
            _ => GateMode.SignIn,
        };

        // Why sign-in is what is being offered. Only when it is: the renewal's own words
        // name the wrong thing to do here — they describe the quiet re-read of a session
        // that was once accepted, and a person choosing whether to sign in has no such
        // session in hand.
        var notice = mode != GateMode.SignIn ? null
                     : report.State is SessionState.Unreachable or SessionState.Denied
                     ? $"{report.Headline}. {report.Detail}"
                     // The same finding noticed on the person's own computer rather than
                     // answered by the cell: every re-read goes together, so a refresh that
                     // found the password gone withdraws this page's header with it, and the
                     // two would otherwise say nothing in common.
                     : report.Detail.Contains("no longer accepted", StringComparison.Ordinal) ||
                       report.Detail.Contains("has ended", StringComparison.Ordinal)
                       ? "Your earlier sign-in has ended. Please sign in again."
                       : null;

        Gate.Render(
            mode,
            live.Tenant.DisplayName,
            platformAdmin: report.PlatformAdmin,
            notice,
            locked: live.Lock,
            offersOther: live.OffersAdministratorSignIn);
    }

    /// <summary>
    /// Initials for the avatar. Walks the name's words for the first one that
    /// starts with a letter rather than taking the first two characters, which is
    /// what an office number, a middle initial and an English article each break.
    /// </summary>
    internal static string Initials(string name)
    {
        // Entries like office numbers are skipped because they do not start with a letter. An
        // empty or all-digit name gives "?".
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                        .Where(word => char.IsLetter(word[0])).ToArray();
        return words.Length switch
        {
            0 => "?",
            1 => words[0][..1].ToUpperInvariant(),
            _ => (words[0][..1] + words[1][..1]).ToUpperInvariant(),
        };
    }

    /// <summary>
    /// The role the rail names. Described by what the person may do, through the one
    /// table of what each role's permissions are, rather than by the names the service uses.
    /// </summary>
    private static string RoleCaption(IReadOnlySet<string> roles)
    {
        if (roles.Count == 0) return "Member";

        var first = Readable(roles.Order(StringComparer.Ordinal).First());
        // Example: roles {"sales-clerk", "admin"} sort ordinally to "admin" first, giving its
        // readable name followed by " +1".
        return roles.Count == 1 ? first : $"{first} +{roles.Count - 1}";
    }

    /// <summary>One role's name in plain language, through the one table that names them.</summary>
    static string Readable(string role) =>
        TenantRoles.PlainName(role) is { } named
            ? named
            : string.Join(' ', role.Split('-', StringSplitOptions.RemoveEmptyEntries)) is { Length: > 0 } words
                ? char.ToUpperInvariant(words[0]) + words[1..]
                : role;

    private void ShowGroupHeadings()
    {
        WorkHeading.Visibility = Permit(new[] { PurchasesNav, SalesNav, InventoryNav, ArapNav, LedgerNav, FilesNav }
            .Any(nav => nav.Visibility == Visibility.Visible) && !IsNavigationCollapsed);
        MakeHeading.Visibility = Permit(new[] { BomSetupNav, ProductionNav }
            .Any(nav => nav.Visibility == Visibility.Visible) && !IsNavigationCollapsed);
        // The Setup heading depends only on the rail width, because Session, which sits under it,
        // is never hidden by the access rules.
        SetupHeading.Visibility = Permit(!IsNavigationCollapsed);
        GateHeading.Visibility = Permit(new[] { RegisterNav, DevicesNav, KeyboardNav }
            .Any(nav => nav.Visibility == Visibility.Visible) && !IsNavigationCollapsed);
    }

    private void OnNavigated(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;

        // A setup account opens on its company, where settings belong. Overview presents the tenant-wide
        // register of people and tasks; it must never become the place that hides legal identities.
        if (IsSetup && WelcomeNav.IsChecked != true && OverviewNav.IsChecked != true && CompanySetupNav.IsChecked != true && PeopleNav.IsChecked != true && ImportNav.IsChecked != true && MastersNav.IsChecked != true && BomSetupNav.IsChecked != true && SessionNav.IsChecked != true)
        {
            OverviewNav.IsChecked = true;
            return;
        }

        // Restarting happens before the page is shown, so the payoff is already
        // animating by the time the person's eye arrives rather than after it.
        if (ReferenceEquals(sender, WelcomeNav)) Welcome.Restart();

        var leaving = ActiveWorkspace();

        Welcome.Visibility = Permit(WelcomeNav.IsChecked == true);
        // The console screens are distinct sign-in states; at most one is presented.
        // Show-only rather than Auto/Gone, so arranging the canvas underneath is never paid for.
        // The tenant-wide views are a different user from the one selected by the setup entity;
        // they themselves wait behind the tenancy gate until online sign-in. Do not replace that
        // gate with works before a cell is bound, and do not leak either view
        // while the experimental setup console is present.
        Overview.Visibility = live is not null ? Visibility.Collapsed : Shown(OverviewNav);
        Home.Visibility = live is null ? Visibility.Collapsed : Shown(OverviewNav);
        People.Visibility = Shown(PeopleNav);
        Import.Visibility = Shown(ImportNav);
        CompanySetup.Visibility = Shown(CompanySetupNav);
        Ledger.Visibility = Shown(LedgerNav);
        Masters.Visibility = Shown(MastersNav);
        Inventory.Visibility = Shown(InventoryNav);
        Purchases.Visibility = Shown(PurchasesNav);
        Sales.Visibility = Shown(SalesNav);
        Arap.Visibility = Shown(ArapNav);
        Production.Visibility = Shown(ProductionNav);
        BomSetup.Visibility = Shown(BomSetupNav);
        // Live tenants use the cell's own ECM read model; the sample Files screen has
        // no backend behind it and must not be wired to the authenticated session.
        Files.Visibility = live is not null ? Visibility.Collapsed : Shown(FilesNav);
        CompanyFiles.Visibility = live is null ? Visibility.Collapsed : Shown(FilesNav);
        Register.Visibility = Shown(RegisterNav);
        Devices.Visibility = Shown(DevicesNav);
        Keyboard.Visibility = Shown(KeyboardNav);
        Session.Visibility = Shown(SessionNav);

        WorkspaceTitle.Text = CheckedNav()?.Content?.ToString() ?? "Workspace";

        RereadIfChangedElsewhere(leaving);
    }

    /// <summary>
    /// One staff cell is served by several connections, so a screen left on after a
    /// different one has been used is settled against what was read long ago: a line
    /// reserved meanwhile still appeared there spendable, and choosing Confirm drew a
    /// refusal that looked like the program had failed. Arriving somewhere another
    /// workspace has changed since it last read goes back; the re-read is the same
    /// one a screen's own Refresh does. The workspace being left is remembered, so
    /// arriving at it again never triggers the read it already has. Only on arrival:
    /// a person editing on one would see the fields rewritten under them otherwise.
    /// </summary>
    private void RereadIfChangedElsewhere(FrameworkElement? leaving)
    {
        if (live is null) return;
        var writes = live.AcceptedWrites;
        // The write counter is recorded when leaving a screen, so returning to it without any
        // accepted writes in between does not re-read.
        if (leaving is UserControl left) shownAtWrites[left] = writes;

        if (ActiveWorkspace() is not { } arriving || ReferenceEquals(arriving, leaving)
            || ReferenceEquals(arriving, Register)
            || shownAtWrites.GetValueOrDefault(arriving) == writes) return;

        // After the arrival has painted, so a read that cannot complete right now (say, a
        // checked sign-in waiting on the person) leaves a stale screen rather than a busy one.
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            // By the time this runs, the person may have moved on. It also skips the refresh while
            // the screen's FormCard is visible, so an open form is never overwritten.
            if (!ReferenceEquals(ActiveWorkspace(), arriving)
                || (arriving.FindName("FormCard") is FrameworkElement { Visibility: Visibility.Visible })) return;
            shownAtWrites[arriving] = live.AcceptedWrites;
            RefreshWorkspace();
        });
    }

    /// <summary>
    /// Collapsed rather than Visible: Auto's constraint propagation measures every content-bearing
    /// screen on every pass, and the overview lays out the whole register on each one.
    /// </summary>
    private static Visibility Shown(RadioButton nav) =>
        nav.IsChecked == true && nav.Visibility == Visibility.Visible
            ? Visibility.Visible : Visibility.Collapsed;

    private void OnThemeChosen(object sender, RoutedEventArgs e)
    {
        // Also fires while the window is being built, before the header exists to be touched;
        // it reads the same console preference the rail's own handler reads, so this does not
        // compete with it — whichever commits last wins only when a person owns that preference.
        if (!IsInitialized) return;
        LightTheme.IsChecked = sender == LightTheme;
        DarkTheme.IsChecked = sender == DarkTheme;
        // Follow Windows is checked exactly when neither fixed theme is, so one option is always
        // checked.
        AutoTheme.IsChecked = !LightTheme.IsChecked && !DarkTheme.IsChecked;
        Theme.Apply(LightTheme.IsChecked ? ThemeChoice.Light
            : DarkTheme.IsChecked ? ThemeChoice.Dark : ThemeChoice.Auto);
    }

    /// <summary>
    /// Collapses the rail to its icons. One source of truth: the widths divide evenly
    /// between what stays and what goes, so the saving is exactly the wordmark and
    /// section heads and the page gains exactly what the rail lost.
    /// </summary>
    private void ToggleSidebar()
    {
        IsNavigationCollapsed = !IsNavigationCollapsed;
        SidebarColumn.Width = new GridLength(
            IsNavigationCollapsed ? 64 : 236);

        var wide = Permit(!IsNavigationCollapsed);
        BrandRail.Visibility = wide;
        AccountWords.Visibility = wide;
        AccountChevron.Visibility = wide;
        // The persona picker never appears with a live connection, whatever the rail width.
        PersonaBox.Visibility = live is null ? wide : Visibility.Collapsed;
        subNav.Visibility = wide;

        ShowGroupHeadings();
    }

    private void OnWorkspaceMenu(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuItem { Tag: string name } ||
            FindName(name) is not RadioButton nav) return;

        // The welcome page's second use (Help → Welcome) asks for the page itself, not
        // for the overview it ordinarily opens onto.
        if (ReferenceEquals(nav, WelcomeNav)) { Welcome.Restart(); nav.IsChecked = true; return; }
        if (nav.Visibility == Visibility.Visible && nav.IsEnabled) nav.IsChecked = true;
    }

    private UserControl? ActiveWorkspace() =>
        ContentHost.Children.OfType<UserControl>().FirstOrDefault(view => view.Visibility == Visibility.Visible);

    /// <summary>
    /// The selected workspace's working attention item, chosen by author-declared shell roles
    /// rather than by naming a screen type here.
    /// </summary>
    private void FocusWorkspaceSearch()
    {
        if (ActiveWorkspace() is not { } view) return;
        if (ReferenceEquals(view, Register)) { Register.FocusFind(); return; }

        // The first visible, enabled box with one of these names, in this order, gets focus and
        // has its text selected.
        string[] roles = ["SearchInput", "SearchBox", "FindBox", "ProductSearch", "LegalName"];
        foreach (var role in roles)
            if (view.FindName(role) is TextBox { IsVisible: true, IsEnabled: true } target)
            {
                target.Focus();
                target.SelectAll();
                return;
            }
    }

    /// <summary>
    /// Reloading belongs to the selected register workspace only. Screens that support an
    /// authoritative refresh declare the same action rather than falling through to unrelated
    /// sample-count controls.
    /// </summary>
    private void RefreshWorkspace()
    {
        if (ActiveWorkspace() is not { } view) return;
        // Outside production, Register regenerates at its current size. Any other screen refreshes
        // only through a visible, enabled RefreshButton it declares.
        if (ReferenceEquals(view, Register) && !IsProduction) { Load(CurrentRowCount); return; }
        if (view.FindName("RefreshButton") is Button { IsVisible: true, IsEnabled: true } refresh)
            refresh.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>The visible generated register's current cell-unit count, for command-driven reload.</summary>
    private int CurrentRowCount => register.Count > 0 ? register.Count : 100_000;

    /// <summary>Selects the register and targets it without repeating its completed data load.</summary>
    private void OnRegisterView(Action<RegisterView> action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // The register is sample-only, so Find and Go to row do nothing in production.
        if (IsProduction) return;
        if (RegisterNav.IsChecked != true) RegisterNav.IsChecked = true;
        action(Register);
    }
}
