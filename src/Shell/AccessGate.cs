using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Dalvodor.Windows.ClientGate.Domain.Access;

namespace Dalvodor.Windows.ClientGate.Shell;

/// <summary>
/// The in-window full-page surface shown while the app has no usable signed-in
/// workspace: sign-in, waiting for the browser, restoring a remembered sign-in,
/// connection loss, "not allowed", and the weekly lock. Every state is an
/// in-place swap of this same control; the host window handles the events this
/// control raises and decides what happens between them, so this control stays
/// free of any account or session knowledge.
/// </summary>
public partial class AccessGate : UserControl
{
    private GateMode mode;
    private SessionLock? held;

    public AccessGate() => InitializeComponent();

    /// <summary>
    /// The person chose to sign in, or to open the browser again.
    /// </summary>
    public event EventHandler? SignInRequested;

    /// <summary>
    /// The person chose the other sign-in kind from the "wrong kind of account"
    /// line (mobile ↔ Google).
    /// </summary>
    public event EventHandler? OtherSignInRequested;

    /// <summary>The person chose to sign out (any gated state).</summary>
    public event EventHandler? SignOutRequested;

    /// <summary>
    /// Retries the last server check: "Try now" (offline) or "Try again" (denied).
    /// </summary>
    public event EventHandler? RetryRequested;

    /// <summary>
    /// Sends (or re-sends) the unlock code to the account's WhatsApp.
    /// </summary>
    public event EventHandler? SendCodeRequested;

    /// <summary>
    /// Submits the six-digit code typed into the lock screen.
    /// </summary>
    public event EventHandler<string>? UnlockRequested;

    /// <summary>The state the gate is currently showing.</summary>
    public GateMode Mode => mode;

    /// <summary>
    /// Shows <paramref name="next"/> for <paramref name="tenant"/>.
    /// <paramref name="reason"/> is the server's own sentence when there is one,
    /// or null. <paramref name="locked"/> is the account's lock state, used by
    /// the Locked mode. <paramref name="offersOther"/> shows the link to the
    /// other sign-in kind (SignIn mode only).
    /// </summary>
    public void Render(
        GateMode next,
        string tenant,
        bool platformAdmin,
        string? reason,
        SessionLock? locked,
        bool offersOther = false)
    {
        // Taken before mode is overwritten; focus placement and the wrong-code selection below
        // both depend on whether this call switched states.
        bool changed = next != mode;
        mode = next;
        // Kept so the click handlers and SetBusy act on the same lock state the screen is showing.
        held = locked;
        // None hides the control and returns before touching any text, so the last state's content
        // stays in place while it is hidden.
        Visibility = next == GateMode.Hidden ? Visibility.Collapsed : Visibility.Visible;
        if (next == GateMode.Hidden)
        {
            return;
        }

        // Everything from here down to the switch resets each variable element, so a state never
        // inherits the previous state's buttons, note or footnote. Each case only sets what
        // differs.
        TenantLine.Text = $"{tenant}  ·  Dalvodor ERP for Windows";
        Working.Visibility = next is GateMode.Restoring or GateMode.Locked ? Visibility.Visible : Visibility.Collapsed;
        // The code box only appears once a code has been sent. Before that, Locked only offers to
        // send one.
        CodePanel.Visibility = next == GateMode.Locked && locked is { CodeSent: true } ? Visibility.Visible : Visibility.Collapsed;
        Footnote.Visibility = Visibility.Visible;
        SecondaryAction.Visibility = Visibility.Collapsed;
        SignOutLink.Visibility = Visibility.Collapsed;
        OtherSignIn.Visibility = Visibility.Collapsed;
        PrimaryAction.Visibility = Visibility.Visible;
        // Enabled by default; the lock re-evaluates this itself.
        PrimaryAction.IsEnabled = true;
        SetNote(null, false);
        switch (next)
        {
            case GateMode.SignIn:
                Look("\uE77B", "AccentSoft", "Accent");
                Title.Text = $"Sign in to {tenant}";
                Body.Text = platformAdmin
                    ? "Your browser opens so you can sign in with Google and confirm with the code sent to your WhatsApp. Come back here when it says you are signed in."
                    : "Your browser opens so you can enter your mobile number and the code sent to your WhatsApp. Come back here when it says you are signed in.";
                PrimaryAction.Content = offersOther
                    ? (platformAdmin ? "_Sign in with Google" : "_Sign in with your mobile number")
                    : "_Sign in";
                if (offersOther)
                {
                    string otherText = platformAdmin
                        ? "Company staff or administrator? Sign in with your mobile number"
                        : "Dalvodor platform administrator? Sign in with Google";
                    OtherSignInText.Text = otherText;
                    // The accessible name follows the visible line, which changes with the sign-in
                    // kind.
                    System.Windows.Automation.AutomationProperties.SetName(OtherSignIn, otherText);
                    OtherSignIn.Visibility = Visibility.Visible;
                }

                SetNote(reason, true);
                Footnote.Text = "You stay signed in on this computer until you choose Sign out.";
                break;
            case GateMode.Browser:
                Look("\uE774", "AccentSoft", "Accent");
                Title.Text = "Finish signing in in your browser";
                Body.Text = "A browser tab is open. When it says you are signed in, come back here — this window opens your workspace by itself.";
                PrimaryAction.Content = "_Open the browser again";
                Footnote.Text = "Nothing happening? Open the browser again; the earlier attempt is replaced.";
                break;
            case GateMode.Restoring:
                Look("\uE895", "AccentSoft", "Accent");
                Title.Text = "Signing you in…";
                Body.Text = "Opening your workspace with the sign-in this computer remembers.";
                PrimaryAction.Visibility = Visibility.Collapsed;
                Footnote.Visibility = Visibility.Collapsed;
                break;
            case GateMode.Offline:
                Look("\uEB55", "WarnSoft", "Warn");
                Title.Text = "Can't reach Dalvodor right now";
                Body.Text = "You are still signed in. Check this computer's internet connection; Dalvodor keeps trying every few seconds and opens your workspace as soon as it answers.";
                PrimaryAction.Content = "_Try now";
                SecondaryAction.Content = "Sign _out";
                SecondaryAction.Visibility = Visibility.Visible;
                Footnote.Text = "Signing out is never needed to fix this.";
                break;
            case GateMode.Denied:
                Look("\uE7BA", "WarnSoft", "Warn");
                Title.Text = $"Your account isn't set up for {tenant} yet";
                Body.Text = "You signed in, but this company has not given your account access. Ask your administrator to add you, then press Try again.";
                PrimaryAction.Content = "_Try again";
                SecondaryAction.Content = "Sign in as someone _else";
                SecondaryAction.Visibility = Visibility.Visible;
                SetNote(reason, false);
                Footnote.Visibility = Visibility.Collapsed;
                break;
            case GateMode.Locked:
                Look("\uE72E", "TintMoneySoft", "TintMoney");
                Title.Text = "Confirm it's you";
                string? hint = locked?.PhoneHint;
                string phoneLabel = hint is null
                    ? "your WhatsApp"
                    : "your WhatsApp on " + hint.Replace(' ', '\u00A0');
                Body.Text = locked is { CodeSent: true }
                    ? $"Enter the six-digit code we sent to {phoneLabel}."
                    : $"Once a week Dalvodor asks administrators to confirm it is still them. We will send a code to {phoneLabel}; you enter it here.";
                PrimaryAction.Content = locked is { CodeSent: true } ? "_Unlock" : "_Send code on WhatsApp";
                // Sending a code is always allowed. Unlock needs exactly six digits, the same rule
                // SetBusy and OnCodeChanged apply.
                PrimaryAction.IsEnabled = locked is not { CodeSent: true } || CodeBox.Text.Length == 6;
                SecondaryAction.Content = locked is { CodeSent: true } ? "Send a _new code" : "Sign _out";
                SecondaryAction.Visibility = Visibility.Visible;
                // Problem is compared with true, so a null Problem shows the message in the normal
                // colour.
                SetNote(locked?.Message, locked?.Problem == true);
                Footnote.Text = "Your work is kept; nothing was signed out.";
                SignOutLink.Visibility = locked is { CodeSent: true } ? Visibility.Visible : Visibility.Collapsed;

                // A wrong code selects the box's text so the next one replaces it.
                if (locked is { CodeSent: true } && !changed && locked.Problem)
                {
                    CodeBox.SelectAll();
                }

                break;
        }

        // Focus is deferred to Background priority so it runs after layout has made the newly
        // shown element focusable. The code box takes focus on every Locked render with a code
        // sent. The primary button only takes focus on a state change, so repeated renders don't
        // move focus.
        if (next == GateMode.Locked && locked is { CodeSent: true })
        {
            Dispatcher.BeginInvoke(new Func<bool>(() => CodeBox.Focus()), DispatcherPriority.Background);
        }
        else if (PrimaryAction.Visibility == Visibility.Visible && changed)
        {
            Dispatcher.BeginInvoke(new Func<bool>(() => PrimaryAction.Focus()), DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// Disables/enables the actions during a request so this control cannot be
    /// driven while a sign-in or a server check is in flight.
    /// </summary>
    public void SetBusy(bool busy)
    {
        // This repeats the six-digit rule so that ending a busy period cannot enable Unlock with
        // an incomplete code.
        PrimaryAction.IsEnabled = !busy && (mode != GateMode.Locked || held is not { CodeSent: true } || CodeBox.Text.Length == 6);
        SecondaryAction.IsEnabled = !busy;
        // The bar stays visible in Restoring and Locked even when not busy.
        Working.Visibility = busy || mode is GateMode.Restoring or GateMode.Locked ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Clears the code box.</summary>
    public void ClearCode() => CodeBox.Clear();

    private void Look(string glyph, string chip, string ink)
    {
        StateGlyph.Text = glyph;
        StateChip.SetResourceReference(Border.BackgroundProperty, chip);
        StateGlyph.SetResourceReference(TextBlock.ForegroundProperty, ink);
    }

    private void SetNote(string? text, bool problem)
    {
        // Null or whitespace-only text hides the note. Null is stored as an empty string.
        Note.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        Note.Text = text ?? string.Empty;
        // A resource reference, so the colour follows theme changes.
        Note.SetResourceReference(TextBlock.ForegroundProperty, problem ? "Crit" : "Ink2");
    }

    private void OnPrimaryClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        // In None and Restoring the button raises nothing.
        switch (mode)
        {
            case GateMode.SignIn:
            case GateMode.Browser:
                SignInRequested?.Invoke(this, EventArgs.Empty);
                break;
            case GateMode.Offline:
            case GateMode.Denied:
                RetryRequested?.Invoke(this, EventArgs.Empty);
                break;
            case GateMode.Locked:
                if (held is { CodeSent: true })
                {
                    // By this point the box holds digits only, because OnCodeChanged strips
                    // everything else.
                    UnlockRequested?.Invoke(this, CodeBox.Text.Trim());
                }
                else
                {
                    SendCodeRequested?.Invoke(this, EventArgs.Empty);
                }

                break;
        }
    }

    private void OnSecondaryClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        // With a code already sent, the secondary button asks for a new code. Clearing first drops
        // the old digits, and through OnCodeChanged it also disables Unlock.
        if (mode == GateMode.Locked && held is { CodeSent: true })
        {
            CodeBox.Clear();
            SendCodeRequested?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            SignOutRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnOtherSignInClicked(object sender, System.Windows.RoutedEventArgs e) =>
        OtherSignInRequested?.Invoke(this, EventArgs.Empty);

    private void OnSignOutLinkClicked(object sender, System.Windows.RoutedEventArgs e) =>
        SignOutRequested?.Invoke(this, EventArgs.Empty);

    private void OnCodeChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Digits only; the box tolerates paste of a spaced code.
        string digits = new string(CodeBox.Text.Where(char.IsAsciiDigit).ToArray());
        // Writing Text raises TextChanged again, which then sees clean digits and sets the button
        // state. Returning here avoids doing it twice. For example, a pasted "123 456" becomes
        // "123456" with the caret at 6.
        if (digits != CodeBox.Text)
        {
            CodeBox.Text = digits;
            CodeBox.CaretIndex = digits.Length;
            return;
        }

        PrimaryAction.IsEnabled = digits.Length == 6;
    }

    private void OnCodeKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter only submits a complete code. Marking the key handled stops it routing further.
        if (e.Key == Key.Enter && CodeBox.Text.Length == 6)
        {
            e.Handled = true;
            UnlockRequested?.Invoke(this, CodeBox.Text);
        }
    }
}
