/*
 * Shows a read-only account and access pane built from a Principal and a SessionReport that the
 * host hands in through Show. Render repaints every section from those two stored objects, both on
 * Show and whenever the theme changes. It treats a report with a Source as live and one without as
 * a local preview, and that choice drives the buttons, the wording and which permission groups
 * appear. The refresh and sign-in buttons only raise events for the host to act on. The pane also
 * lists the crash reports held on this machine and can open their folder.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain.Access;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The access XRAY: everything the server decides about the signed-in
/// principal, echoed back unmodified — subject, tenant, roles, effective
/// permissions, feature flags — gathered from whichever source answered.
///
/// Notice what is not computed here: the permission list is the enumerated
/// catalogue rendered as received. When the contract changes, this pane
/// changes with it and nothing else does.
/// </summary>
public partial class SessionView : UserControl
{
    /// <summary>
    /// Used only when the report has no Source and is not a platform-admin session.
    /// </summary>
    const string LocalHonesty =
        "You are exploring a local preview with sample people and data. " +
        "Changing the sample person demonstrates access without signing in " +
        "or contacting a company server.";

    /// <summary>
    /// Used only for a live report in the SignedIn state that is not a platform-admin session.
    /// </summary>
    const string LiveHonesty =
        "Your permissions were loaded from your company's server after sign-in. Your administrator controls " +
        "this access, and the server checks it whenever you read or save information.";

    /// <summary>
    /// Both fields stay null until Show is called, and Render does nothing while either is missing.
    /// They are kept so that a theme change can repaint without the host calling Show again.
    /// </summary>
    Principal? principal;
    SessionReport? report;

    public SessionView()
    {
        InitializeComponent();
        // Theme.Changed is subscribed here and removed on Unloaded, so the theme event does not
        // keep calling into a view that has left the visual tree.
        Theme.Changed += OnThemeChanged;
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
    }

    /// <summary>
    /// Raised when the user asks for the session to be loaded again.
    /// </summary>
    public event EventHandler? RefreshRequested;

    /// <summary>
    /// Raised by the sign-in button; the host decides how to sign in.
    /// </summary>
    public event EventHandler? SignInRequested;

    /// <summary>
    /// Changes only whether the button is enabled. Whether it is visible is decided by Render.
    /// </summary>
    public void SetSignInEnabled(bool enabled) => AccountSignInButton.IsEnabled = enabled;
    void OnSignIn(object sender, RoutedEventArgs e) => SignInRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Each call replaces both stored objects and repaints everything, so a host can call it again
    /// after a refresh.
    /// </summary>
    public void Show(Principal signedIn, SessionReport session)
    {
        ArgumentNullException.ThrowIfNull(signedIn);
        ArgumentNullException.ThrowIfNull(session);
        principal = signedIn;
        report = session;
        Render();
    }

    // --- rendering -------------------------------------------------------

    void OnThemeChanged(object? sender, EventArgs e) => Render();

    void OnRefreshClicked(object sender, RoutedEventArgs e) => RefreshRequested?.Invoke(this, EventArgs.Empty);

    void Render()
    {
        if (principal is null || report is null) return;
        var who = principal;
        var session = report;
        // A non-null Source means a server answered. A null Source means the pane is showing the
        // local sample preview.
        var live = session.Source is not null;

        SubtitleText.Text = live
            ? "Your identity, workspace and access in one place."
            : "Explore account access with sample people and data.";
        // The `is ... or ...` pattern binds tighter than `&&`, so the button shows only when the
        // report is live and the state is SignedIn or Unreachable.
        RefreshButton.Visibility = live && session.State is SessionState.SignedIn or SessionState.Unreachable
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.IsEnabled = session.State != SessionState.SigningIn;
        // Offered only for live reports whose state is SignedOut, Denied or Unreachable, so the
        // local preview never shows a sign-in button.
        AccountSignInButton.Visibility = (live && session.State
            is SessionState.SignedOut or SessionState.Denied or SessionState.Unreachable)
            ? Visibility.Visible : Visibility.Collapsed;
        // PlatformAdmin is checked first and wins even in preview. Otherwise a live SignedIn
        // report gets LiveHonesty, any other live state gets the sign-in prompt, and a preview
        // gets LocalHonesty.
        HonestyText.Text = session.PlatformAdmin
            ? "This installation uses platform administrator sign-in for the selected workspace. Company setup " +
                "restrictions and independent business approvals still apply. Every request is checked and recorded " +
                "by the server."
            : live
                ? session.State == SessionState.SignedIn ? LiveHonesty
                    : "Sign in to load the access assigned to your account. Your administrator manages permissions, and " +
                        "the server checks them whenever you read or save information."
                : LocalHonesty;

        // RenderIdentity, RenderFlags, RenderPermissions and RenderDiagnostics clear their hosts
        // before adding rows, so repeated renders replace content instead of appending to it.
        // RenderState only resets properties on the fixed card.
        RenderState(session);
        RenderIdentity(who, session);
        RenderFlags(who);
        RenderPermissions(who);
        RenderDiagnostics();
    }

    /// <summary>
    /// The crash-capture notice: how many reports are held on this machine,
    /// the newest of them, and the folder they live in so support can be
    /// pointed at them without anyone guessing the path.
    /// </summary>
    void RenderDiagnostics()
    {
        // Clearing first keeps repeated renders from stacking duplicate notices.
        DiagnosticsHost.Children.Clear();
        // A new capture is read on every render, so the count reflects the folder at the moment of
        // the last Show or theme change.
        var capture = new CrashCapture(CrashCapture.DefaultFolder);
        var held = capture.Held();
        // held[0] is read only in the non-empty branch.
        DiagnosticsHost.Children.Add(ChartPrimitives.Text(this,
            held.Count == 0
                ? "No crash report is held on this machine."
                : $"{held.Count:N0} crash report(s) held; the newest is {held[0].FileName} ({held[0].Bytes:N0} bytes).",
            "CardNote"));
        // The full folder path is shown in the mono style and wraps, so a long path stays readable
        // in a narrow card.
        var folder = ChartPrimitives.Text(this, capture.Folder, "MonoCell");
        folder.Margin = new Thickness(0, 4, 0, 0);
        folder.TextWrapping = TextWrapping.Wrap;
        DiagnosticsHost.Children.Add(folder);
    }

    void OnOpenCrashFolderClicked(object sender, RoutedEventArgs e)
    {
        var folder = CrashCapture.DefaultFolder;
        // Creating the folder first means Explorer opens an existing, possibly empty folder. If
        // the folder already exists, the call changes nothing.
        Directory.CreateDirectory(folder); // nothing to show until one has crashed
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", folder)
        { UseShellExecute = true });
    }

    void RenderState(SessionReport session)
    {
        // A signed-in session needs no status card, so the card is hidden and nothing else is set.
        if (session.State == SessionState.SignedIn)
        {
            StateCard.Visibility = Visibility.Collapsed;
            return;
        }

        var denied = session.State == SessionState.Denied;
        // SigningIn shares the accent styling with SignedOut. Every other non-denied state, such
        // as Unreachable or Locked, falls through to the warning brushes.
        var local = session.State is SessionState.SignedOut or SessionState.SigningIn;
        // Resource references keep the card's brushes following later theme switches. Denied maps
        // to Crit, SignedOut and SigningIn to Accent, and every other state to Warn.
        StateCard.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty,
            denied ? "CritSoft" : local ? "AccentSoft" : "WarnSoft");
        StateCard.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty,
            denied ? "CritLine" : local ? "AccentLine" : "WarnLine");
        StateTitle.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty,
            denied ? "Crit" : local ? "Accent" : "Warn");
        // Headline and Detail come straight from the report; the view writes none of its own
        // status text.
        StateTitle.Text = session.Headline;
        StateText.Text = session.Detail;
        StateCard.Visibility = Visibility.Visible;
    }

    void RenderIdentity(Principal who, SessionReport session)
    {
        // Both hosts are cleared because identity facts are split between the main card and the
        // diagnostics area.
        IdentityHost.Children.Clear();
        IdentityDiagnosticsHost.Children.Clear();
        IdentityHost.Children.Add(ChartPrimitives.Text(this, "Your account", "CardTitle"));
        var source = ChartPrimitives.Text(this,
            session is null
                ? "Sign in to see your account and effective access."
                : session.Source is null
                    ? "Sample identity · Preview only"
                    : session.State == SessionState.SignedIn
                        ? "Signed in · Access loaded from your server"
                        : "Sign in to see your account and effective access.",
            "CardNote");
        source.Margin = new Thickness(0, 3, 0, 14);
        IdentityHost.Children.Add(source);

        // This local `live` means SignedIn, which is narrower than Render's `live` (Source
        // present). A live but signed-out report therefore still hides the name, subject and auth
        // methods.
        var live = session.State == SessionState.SignedIn;
        Fact(IdentityHost, "Name", live ? who.DisplayName : "Not signed in", false);
        Fact(IdentityDiagnosticsHost, "Subject", live ? who.SubjectId : "—", mono: true);
        // The workspace is shown from the principal in every state, including signed-out and
        // preview.
        Fact(IdentityHost, "Workspace", who.TenantName, false);
        // Shown only when a server answered; a preview has no Source, so the row is left out.
        if (session?.Source is { } readFrom) Fact(IdentityDiagnosticsHost, "Read from", readFrom, true);
        Fact(IdentityDiagnosticsHost, "Auth methods", live ? who.AuthenticationMethods : "—", mono: true);

        // Roles are displayed, never derived from: the badges let a tester
        // compare what they see against what their administrator says they should see.
        var roleCaption = ChartPrimitives.Text(this, "MATCHING BUILT-IN ACCESS", "TileLabel");
        roleCaption.FontWeight = FontWeights.SemiBold;
        roleCaption.FontSize = 10.5;
        roleCaption.Margin = new Thickness(0, 10, 0, 6);
        IdentityHost.Children.Add(roleCaption);
        var roleWrap = new WrapPanel();
        // Ordinal sorting gives the same chip order on every render. Each role is highlighted
        // according to who.Is(role).
        foreach (var role in who.Roles.Order(StringComparer.Ordinal))
            roleWrap.Children.Add(Chip(role, who.Is(role)));
        IdentityHost.Children.Add(roleWrap);
        // The empty WrapPanel is still added, and the note is placed after it.
        if (who.Roles.Count == 0)
            IdentityHost.Children.Add(ChartPrimitives.Text(this, "No roles loaded.", "CardNote"));
    }

    void RenderFlags(Principal who)
    {
        FlagHost.Children.Clear();
        // One row per entry in FeatureFlags.All. who.Has decides whether the chip reads on or off.
        foreach (var flag in FeatureFlags.All)
        {
            var held = who.Has(flag);
            // The name takes the remaining width and the badge keeps its natural width at the
            // right edge.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = ChartPrimitives.Text(this, flag, "MonoCell");
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 0);
            row.Children.Add(name);
            var badge = Chip(held ? "on" : "off", held);
            badge.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(badge, 1);
            row.Children.Add(badge);
            FlagHost.Children.Add(row);
        }
    }

    void RenderPermissions(Principal who)
    {
        PermissionHost.Children.Clear();
        // The enforced set is always listed, in preview and in live sessions alike.
        PermissionGroup(
            who,
            "SERVER PERMISSIONS",
            TenantPermissions.Enforced,
            "Access is checked when you read or save information.");
        // The stored report is read here. The proposed set appears only in preview, when the
        // report has no Source.
        if (report?.Source is null)
            PermissionGroup(
                who,
                "PREVIEW PERMISSIONS",
                TenantPermissions.Proposed,
                "These sample permissions illustrate preview screens and do not grant server access.");
    }

    void PermissionGroup(
        Principal who,
        string heading,
        IReadOnlyList<string> permissions,
        string note)
    {
        var caption = ChartPrimitives.Text(this, heading, "TileLabel");
        caption.FontWeight = FontWeights.SemiBold;
        caption.FontSize = 10.5;
        caption.Margin = new Thickness(0, 6, 0, 4);
        PermissionHost.Children.Add(caption);
        var explanation = ChartPrimitives.Text(this, note, "CardNote");
        explanation.Margin = new Thickness(0, 0, 0, 10);
        PermissionHost.Children.Add(explanation);
        var wrap = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
        // Sorted ordinally for a stable order. Each permission is highlighted when who.Can(name)
        // is true.
        foreach (var name in permissions.OrderBy(name => name, StringComparer.Ordinal))
            wrap.Children.Add(Chip(name, who.Can(name), mono: true));
        PermissionHost.Children.Add(wrap);
    }

    /// <summary>A token chip: held tokens are highlighted, the rest recede.</summary>
    Border Chip(string label, bool held, bool mono = false)
    {
        // A corner radius of 999 is larger than any chip's height, so both ends are fully rounded
        // into a pill.
        var border = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(9, 2, 9, 2),
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 7, 7),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
        };
        // Held tokens use the Ok brushes; other tokens use Surface2, Line and Muted. Resource
        // references keep these in step with theme changes.
        border.SetResourceReference(Border.BackgroundProperty, held ? "OkSoft" : "Surface2");
        border.SetResourceReference(Border.BorderBrushProperty, held ? "OkLine" : "Line");
        var text = ChartPrimitives.Text(this, label, mono ? "MonoCell" : "AxisLabel");
        text.FontSize = 11.5;
        text.FontWeight = held ? FontWeights.SemiBold : FontWeights.Normal;
        text.SetResourceReference(TextBlock.ForegroundProperty, held ? "Ok" : "Muted");
        border.Child = text;
        return border;
    }

    void Fact(Panel host, string label, string value, bool mono = false)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
        // A fixed 96-unit label column keeps the values lined up across all rows in the same host.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var caption = ChartPrimitives.Text(this, label, "AxisLabel");
        Grid.SetColumn(caption, 0);
        row.Children.Add(caption);

        var content = ChartPrimitives.Text(this, value, mono ? "MonoCell" : "CardNote");
        // Long values such as the subject wrap inside the star column instead of being clipped.
        content.TextWrapping = TextWrapping.Wrap;
        content.Margin = new Thickness(0);
        Grid.SetColumn(content, 1);
        row.Children.Add(content);

        host.Children.Add(row);
    }
}
