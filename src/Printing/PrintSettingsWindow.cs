/*
 * Edits the phone, email, bank, UPI, terms and logo that printed documents carry for one legal
 * entity. Once the window is shown, LoadAsync reads the stored settings and the list of pictures
 * through Letterheads, fills the boxes and builds the logo choices. SaveAsync checks the filled-in
 * fields against the regular expressions, sends the whole form back as one PrintSettings, and
 * reports the outcome in the status line. The Save button's IsEnabled is the shared gate: it stays
 * off while reading or saving, and when no settings exist to edit.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Domain.Files;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Design;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>What printed documents say about their seller beside the name, address and GSTIN — the
/// company's co-ordinates, a logo, and the standing lines on invoices, quotations and orders.</summary>
public sealed partial class PrintSettingsWindow : Window
{
    /// <summary>
    /// Identifies whose settings are read in LoadAsync and written in SaveAsync; it is fixed for
    /// the window's lifetime.
    /// </summary>
    private readonly Guid legalEntityId;
    private readonly TextBox phone;
    private readonly TextBox email;
    private readonly TextBox bankName;
    private readonly TextBox bankBranch;
    private readonly TextBox accountName;
    private readonly TextBox accountNumber;
    private readonly TextBox ifsc;
    private readonly TextBox upi;
    private readonly TextBox invoiceTerms;
    private readonly TextBox purchaseTerms;
    private readonly ComboBox logo;
    private readonly TextBlock status;
    /// <summary>
    /// Kept as a field because its IsEnabled doubles as the "may save now" flag that SaveAsync
    /// checks first.
    /// </summary>
    private readonly Button save;

    /// <summary>
    /// Builds the whole layout in code and leaves the boxes empty until the Loaded handler fills
    /// them from the stored settings.
    /// </summary>
    private PrintSettingsWindow(Guid legalEntityId, string companyName)
    {
        this.legalEntityId = legalEntityId;
        phone = Field("Phone");
        email = Field("Email");
        bankName = Field("Bank");
        bankBranch = Field("Branch");
        accountName = Field("Account name");
        accountNumber = Field("Account number");
        ifsc = Field("IFSC");
        upi = Field("UPI ID");
        invoiceTerms = Field("Terms on invoices and quotations", lines: 3);
        purchaseTerms = Field("Terms on purchase orders", lines: 3);
        logo = new ComboBox { MinWidth = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

        Title = $"How documents print — {companyName}";
        Width = 760;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Falls back to white when there is no running Application or the theme has no "Surface"
        // brush.
        Background = Application.Current?.TryFindResource("Surface") as System.Windows.Media.Brush
                     ?? System.Windows.Media.Brushes.White;
        ResizeMode = ResizeMode.NoResize;

        var body = new StackPanel { Margin = new Thickness(24, 20, 24, 20) };
        body.Children.Add(new TextBlock
        {
            Text = "What prints on your invoices, quotations, purchase orders and statements beside your "
                   + "name, address and GSTIN. Leave anything blank to leave it off.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 14),
            Style = Application.Current?.TryFindResource("CardSecondary") as Style,
        });
        // Each Row pairs two labelled fields side by side. The terms and the logo take the full
        // width beneath them.
        body.Children.Add(Row(Labelled("Phone", phone), Labelled("Email", email)));
        body.Children.Add(Row(Labelled("Bank", bankName), Labelled("Branch", bankBranch)));
        body.Children.Add(Row(Labelled("Account name", accountName), Labelled("Account number", accountNumber)));
        body.Children.Add(Row(Labelled("IFSC", ifsc), Labelled("UPI ID", upi)));
        body.Children.Add(Labelled("Terms on invoices and quotations", invoiceTerms));
        body.Children.Add(Labelled("Terms on purchase orders", purchaseTerms));
        AutomationProperties.SetName(logo, "Logo");
        // The "Picker" style is applied only if the theme defines it, so the combo box still works
        // unstyled.
        if (Application.Current?.TryFindResource("Picker") is Style picker) logo.Style = picker;
        body.Children.Add(Labelled("Logo — a picture in Files", logo));

        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
                                       Margin = new Thickness(0, 16, 0, 0) };
        // Assigned to the field before it is added, because LoadAsync and SaveAsync toggle this
        // exact button.
        save = Action("Save", "Ctrl+S", "PrimaryButton", async (_, _) => await SaveAsync());
        actions.Children.Add(save);
        actions.Children.Add(Action("Close", "Esc", "QuietButton", (_, _) => Close()));
        body.Children.Add(actions);
        body.Children.Add(status);

        Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                     MaxHeight = 900 };
        // The Ctrl+S binding calls SaveAsync no matter whether the button is enabled, which is why
        // SaveAsync begins by checking save.IsEnabled itself.
        InputBindings.Add(new KeyBinding(new Command(async () => await SaveAsync()), Key.S, ModifierKeys.Control));
        InputBindings.Add(new KeyBinding(new Command(Close), Key.Escape, ModifierKeys.None));
        // Reading starts only once the window has loaded, so the "Reading…" status appears in a
        // visible window.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>Shows the window modally, the way settings windows do.</summary>
    public static void Show(Guid legalEntityId, string companyName)
        => new PrintSettingsWindow(legalEntityId, companyName) { Owner = Application.Current?.MainWindow }.ShowDialog();

    private async Task LoadAsync()
    {
        status.Text = "Reading…";
        // Blocks Save and Ctrl+S until real values are in the boxes, so a blank form can't
        // overwrite stored details.
        save.IsEnabled = false;
        var settings = await Letterheads.ReadSettingsAsync(legalEntityId);
        var pictures = await Letterheads.PicturesAsync();

        // A null FileId stands for "No logo" and is always the first entry.
        var choices = new List<LogoChoice> { new(null, "No logo") };
        choices.AddRange(pictures.Select(file => new LogoChoice(file.FileId, file.Name)));
        // A saved logo that is no longer among the pictures gets its own entry holding the old id,
        // so saving without touching the picker keeps that id and doesn't drop it.
        if (settings?.LogoFileId is { } chosen && choices.All(choice => choice.FileId != chosen))
            choices.Add(new LogoChoice(chosen, "The picture chosen before (no longer in Files)"));
        logo.ItemsSource = choices;
        // With no settings, or no logo saved, LogoFileId is null and this picks the "No logo"
        // entry.
        logo.SelectedItem = choices.FirstOrDefault(choice => choice.FileId == settings?.LogoFileId) ?? choices[0];

        // Null settings end the load with Save still off. The message says the details are stored
        // beside the sales posting setup, so there is nothing to edit until that exists.
        if (settings is null)
        {
            status.Text = "Set where sales post first (Sales, Where sales post…): these details are kept beside it.";
            save.IsEnabled = false;
            return;
        }
        phone.Text = settings.Phone ?? string.Empty;
        email.Text = settings.Email ?? string.Empty;
        bankName.Text = settings.BankName ?? string.Empty;
        bankBranch.Text = settings.BankBranch ?? string.Empty;
        accountName.Text = settings.BankAccountName ?? string.Empty;
        accountNumber.Text = settings.BankAccountNumber ?? string.Empty;
        ifsc.Text = settings.BankIfsc ?? string.Empty;
        upi.Text = settings.UpiId ?? string.Empty;
        invoiceTerms.Text = settings.InvoiceTerms ?? string.Empty;
        purchaseTerms.Text = settings.PurchaseTerms ?? string.Empty;
        // An empty picture list leaves only "No logo" to pick, so the status says how to get a
        // logo in.
        status.Text = pictures.Count == 0 ? "To print a logo, upload a PNG or JPEG of it to Files first." : string.Empty;
        save.IsEnabled = true;
        phone.Focus();
    }

    private async Task SaveAsync()
    {
        if (!save.IsEnabled) return;
        var problem = Problem(
            (phone.Text, PhonePattern(), "Write the phone with digits, spaces and + only, 6 to 40 of them."),
            (email.Text, EmailPattern(), "The email does not read as an address, like accounts@yourcompany.in."),
            (accountNumber.Text, AccountPattern(), "The account number is 6 to 18 digits, with no spaces."),
            (ifsc.Text.ToUpperInvariant(), IfscPattern(),
             "The IFSC is 11 characters: four letters, a zero, then six letters or digits — like HDFC0001234."),
            (upi.Text, UpiPattern(), "The UPI ID reads like yourname@bank."));
        // Only the first failing check is shown, and nothing is sent until every filled-in field
        // passes.
        if (problem is not null) { Say(problem, true); return; }
        save.IsEnabled = false;
        Say("Saving…", false);
        var saved = await Letterheads.SaveSettingsAsync(new PrintSettings(
            legalEntityId, phone.Text, email.Text, accountName.Text, bankName.Text, accountNumber.Text,
            ifsc.Text, bankBranch.Text, upi.Text, invoiceTerms.Text, purchaseTerms.Text,
            (logo.SelectedItem as LogoChoice)?.FileId, null));
        // Turned back on whatever the outcome, so a failed save can be retried.
        save.IsEnabled = true;
        // Success needs both Ok and a non-null Value. The IFSC box then shows what the returned
        // settings hold. A failure coded "sales_settings_unset" gets the setup hint. A null result
        // or a null Failure reads as "not connected", and any other failure is worded by
        // SalesWords.Describe.
        if (saved is { Ok: true, Value: { } settings })
        {
            ifsc.Text = settings.BankIfsc ?? string.Empty;
            Say("Saved. Your documents print with these details from now on.", false);
        }
        else
            Say(saved?.Failure?.Code == "sales_settings_unset"
                    ? "Set where sales post first (Sales, Where sales post…): these details are kept beside it."
                    : "These details were not saved: " + (saved?.Failure is null
                          ? "the company is not connected." : SalesWords.Describe(saved.Failure)),
                refused: true);
    }

    private void Say(string words, bool refused)
    {
        status.Text = words;
        // Uses the theme's "Crit" or "Ok" brush, falling back to firebrick or sea green when the
        // theme lacks it.
        status.Foreground = (refused ? Application.Current?.TryFindResource("Crit")
                                      : Application.Current?.TryFindResource("Ok")) as System.Windows.Media.Brush
                           ?? (refused ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.SeaGreen);
    }

    /// <summary>
    /// Checks run in the order given, and a field that is blank after trimming is skipped, so
    /// blanks are allowed. When nothing fails, FirstOrDefault yields the default tuple, whose Words
    /// is null, and that means no problem.
    /// </summary>
    private static string? Problem(params (string Text, Regex Pattern, string Words)[] checks)
        => checks.FirstOrDefault(check => check.Text.Trim().Length > 0 && !check.Pattern.IsMatch(check.Text.Trim())).Words;

    /// <summary>
    /// Accepts 6 to 40 of digits, +, parentheses, space and hyphen: "+12 345 678" (11 characters)
    /// passes, "12345" fails.
    /// </summary>
    [GeneratedRegex(@"^[0-9+() -]{6,40}$")]
    private static partial Regex PhonePattern();
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailPattern();
    /// <summary>
    /// Digits only, 6 to 18 of them; a 5-digit number or one with a space fails.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{6,18}$")]
    private static partial Regex AccountPattern();
    /// <summary>
    /// Four capitals, a literal zero, then six capitals or digits. It is matched against the
    /// uppercased text, so "abcd0x12345" passes as "ABCD0X12345".
    /// </summary>
    [GeneratedRegex(@"^[A-Z]{4}0[A-Z0-9]{6}$")]
    private static partial Regex IfscPattern();
    /// <summary>
    /// 2 to 100 of letters, digits, dot, underscore or hyphen, then @ and 2 to 64 letters only:
    /// "name@bank" passes, "n@bank" and "name@bank1" fail.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9._-]{2,100}@[A-Za-z]{2,64}$")]
    private static partial Regex UpiPattern();

    /// <summary>
    /// More than one line makes a wrapping box that accepts Enter and is at least 64 high. The name
    /// is given to screen readers, since the visible label is a separate TextBlock.
    /// </summary>
    private static TextBox Field(string name, int lines = 1)
    {
        var box = new TextBox
        {
            AcceptsReturn = lines > 1,
            TextWrapping = lines > 1 ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = lines > 1 ? 64 : 0,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        };
        if (Application.Current?.TryFindResource("SearchBox") is Style style) box.Style = style;
        AutomationProperties.SetName(box, name);
        return box;
    }

    private static StackPanel Labelled(string label, FrameworkElement input)
    {
        // The bottom margin of 10 spaces the stacked fields apart.
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 4),
                                            Style = Application.Current?.TryFindResource("CardSecondary") as Style });
        panel.Children.Add(input);
        return panel;
    }

    private static Grid Row(FrameworkElement left, FrameworkElement right)
    {
        // Two equal star columns with a fixed 16-unit gutter between them. The left element stays
        // in column 0 by default.
        var grid = new Grid { ColumnDefinitions = {
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            new ColumnDefinition { Width = new GridLength(16) },
            new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } } };
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    private static Button Action(string words, string shortcut, string style, RoutedEventHandler click)
    {
        var button = new Button { Content = words, Margin = new Thickness(0, 0, 10, 0), Padding = new Thickness(14, 7, 14, 7) };
        // The named style is used only when the theme has it; otherwise the button keeps the
        // default look.
        if (Application.Current?.TryFindResource(style) is Style found) button.Style = found;
        AutomationProperties.SetName(button, words);
        Shortcut.SetHint(button, shortcut);
        button.Click += click;
        return button;
    }

    /// <summary>One picture the documents could be headed with.</summary>
    private sealed record LogoChoice(Guid? FileId, string Label)
    {
        /// <summary>
        /// The ComboBox has no DisplayMemberPath, so it shows each item's ToString, which is the
        /// label.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed class Command(Action run) : ICommand
    {
        /// <summary>
        /// Adding and removing handlers do nothing, since CanExecute never changes.
        /// </summary>
        public event EventHandler? CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object? parameter) => true;

        public void Execute(object? parameter) => run();
    }
}
