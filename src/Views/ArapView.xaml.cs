/*
 * Shows a legal entity's receivables, payables and related lists, opens one party's account
 * statement, and records settlement changes or write-offs from it. Bind sets the reader,
 * permissions and scope; Reload fills the row list for the chosen view; selecting a row loads its
 * statement into the side pane; OnSubmit sends a change and then reloads, returning to the same
 * party. Two counters, generation and selection, are taken before each await and checked after it,
 * so results that arrive after a rebind, reload or new selection are dropped. A busy flag blocks
 * reloads and repeat submits while a change is in flight.
 */
using Dalvodor.Windows.ClientGate.Charts;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Arap;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Design;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Account-statement and settlement workspace for receivables and payables.</summary>
public partial class ArapView : UserControl
{
    /// <summary>
    /// ToString returns Label, so combo boxes bound to these choices display the label text.
    /// </summary>
    private sealed record Choice(Guid Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// Side is the account side used for the statement read; VoucherId is set only by the open-item
    /// views, and Reconciliation only on control-account rows, which then show differences instead
    /// of a statement.
    /// </summary>
    private sealed record ArapRow(Guid? PartyId, string Side, string Title, string Detail, string Amount,
        Guid? VoucherId = null, ControlAccountLine? Reconciliation = null);

    /// <summary>One line of the statement pane: what and when, the amount added, the amount
    /// taken off, the balance after it, and a note.</summary>
    private sealed record ArapStatementEntry(string Title, string Added, string TakenOff, string Balance, string Note)
    {
        /// <summary>
        /// The title falls back to the line kind with underscores turned into spaces when there is
        /// no number, and the note is prefixed with the moved amount only when one is present.
        /// </summary>
        public static ArapStatementEntry From(StatementLine line) => new(
            $"{line.Date:dd MMM yyyy} · {line.Number ?? line.Kind.Replace('_', ' ')}",
            ArapWords.Money(line.AddedMinor), ArapWords.Money(line.TakenOffMinor), ArapWords.Money(line.BalanceMinor),
            (line.MovedMinor is { } moved ? "moved " + ArapWords.Money(moved) + " · " : string.Empty) + line.Note);
    }

    private IArapReader? reader;
    private ILedgerReader? ledger;
    private Principal? principal;
    private LegalEntity? entity;
    private PartyStatement? statement;
    /// <summary>
    /// Bumped by Bind and Reload; any await that started under an older value discards its result.
    /// </summary>
    private int generation;
    /// <summary>
    /// Bumped on every row change as well as by Bind and Reload, so a slower statement read for an
    /// earlier row cannot overwrite the pane.
    /// </summary>
    private int selection;
    private bool busy;
    /// <summary>
    /// Reused while the serialized command stays the same, so resubmitting after a failure sends
    /// the earlier key again; a different body gets a fresh key.
    /// </summary>
    private Guid retryKey;
    private string? retryBody;
    private Guid? requestedParty;
    /// <summary>
    /// Kept so that ApplySearch, which rewrites the notice on each keystroke, goes on showing the
    /// read error.
    /// </summary>
    private CellFailure? readFailure;
    /// <summary>
    /// The unfiltered rows of the last reload; the search box filters these into Rows.
    /// </summary>
    private IReadOnlyList<ArapRow> accountRows = [];

    /// <summary>Creates an unbound accounts receivable and payable workspace.</summary>
    public ArapView()
    {
        InitializeComponent();
        Composer.Attach(FormCard, null, SubmitButton, FormCancel, "Money");
        // Today's date taken as UTC shifted by five and a half hours.
        var asAt = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(5.5).Date);
        AsAtDate.SelectedDate = asAt.ToDateTime(TimeOnly.MinValue);
        // Start of the April-to-March year holding the as-at date: an as-at date in February gives
        // 1 April of the previous year, one in May gives 1 April of the same year.
        FromDate.SelectedDate = new DateTime(asAt.Month >= 4 ? asAt.Year : asAt.Year - 1, 4, 1);
        Views.SelectedIndex = 0;
        ActionInput.SelectedIndex = 0;
        // Reload does nothing while hidden, so the view reads again each time it is shown.
        IsVisibleChanged += (_, _) => { if (IsVisible) Reload(); };
    }

    /// <summary>Sets the reader, ledger account lookup, signed-in principal and selected entity.</summary>
    public void Bind(IArapReader? source, ILedgerReader? accounts, Principal who, LegalEntity? scope)
    {
        ArgumentNullException.ThrowIfNull(who);
        var canReadLedger = who.Can("ledger.read");
        // Without ledger.read the reader, accounts and scope are all dropped, so Reload exits
        // early and only the sign-in notice shows.
        source = canReadLedger ? source : null;
        accounts = canReadLedger ? accounts : null;
        scope = canReadLedger ? scope : null;
        generation++;
        selection++;
        reader = source; ledger = accounts; principal = who; entity = scope;
        retryBody = null; requestedParty = null; statement = null; accountRows = []; readFailure = null; busy = false;
        // Also resets any inputs left disabled by a submit that was still running when the rebind
        // came.
        FormCard.IsEnabled = Rows.IsEnabled = Views.IsEnabled = FromDate.IsEnabled = AsAtDate.IsEnabled = true; RefreshButton.IsEnabled = source is not null;
        Rows.ItemsSource = null; Insights.Content = null;
        ClearPane();
        Notice.Text = scope is null ? "Sign in and choose a legal entity to see its accounts." : string.Empty;
        if (IsVisible) Reload();
    }

    /// <summary>Opens a party's statement in the requested accounts view.</summary>
    public void OpenParty(Guid party, string card)
    {
        requestedParty = party;
        // Any card other than "payable" opens the receivable view. Selecting an index that is
        // already selected raises no SelectionChanged, so Reload is called directly in that case.
        var index = card == "payable" ? 1 : 0;
        if (Views.SelectedIndex == index) Reload();
        else Views.SelectedIndex = index;
    }

    private DateOnly AsAt => DateOnly.FromDateTime(AsAtDate.SelectedDate ?? DateTime.Today);
    private DateOnly From => DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
    private string View => (Views.SelectedItem as ListBoxItem)?.Tag as string ?? "receivable";
    private string Action => (ActionInput.SelectedItem as ComboBoxItem)?.Tag as string ?? "allocations";

    private void OnRefresh(object sender, RoutedEventArgs e) => Reload();
    private void OnViewChanged(object sender, SelectionChangedEventArgs e) => Reload();

    private async void Reload(string? completionNotice = null)
    {
        // While a submit is in flight no reload starts; OnSubmit reloads itself once it finishes.
        var source = reader; var scope = entity; if (source is null || scope is null || !IsVisible || busy) return;
        // An invalid date range bumps both counters so that reads already in flight are ignored,
        // and it clears the list instead of reading.
        if (From > AsAt)
        {
            generation++;
            selection++;
            accountRows = [];
            Rows.ItemsSource = null;
            Insights.Content = null;
            ClearPane();
            Notice.Text = "The start date must be on or before the as-at date. Correct the dates and refresh.";
            return;
        }
        var version = ++generation;
        selection++;
        // A party requested through OpenParty wins over the one whose statement is open; either is
        // reselected after the rows arrive.
        var preserve = requestedParty ?? statement?.PartyId;
        requestedParty = null;
        Rows.SelectedItem = null;
        ClearPane();
        Notice.Text = "Reading accounts…";
        var view = View;
        var date = AsAt;
        // Started before the view-specific read and awaited only at the end, so the two requests
        // overlap.
        var summaryTask = source.SummaryAsync(scope.LegalEntityId, date);
        var rows = new List<ArapRow>();
        CellFailure? failure = null;
        if (view is "receivable" or "payable")
        {
            var page = await source.AgeingAsync(scope.LegalEntityId, view, date);
            failure = page.Failure;
            rows = (page.Value ?? []).Select(p => new ArapRow(p.PartyId, view,
                p.PartyName ?? p.PartyCode ?? "Not attributed to a party",
                $"Not due {ArapWords.Money(p.Buckets.NotDueMinor)} · 1–30 {ArapWords.Money(p.Buckets.Days1To30Minor)} · 31–60 {ArapWords.Money(p.Buckets.Days31To60Minor)} · 61–90 {ArapWords.Money(p.Buckets.Days61To90Minor)} · 90+ {ArapWords.Money(p.Buckets.Over90Minor)} · advances {ArapWords.Money(p.AdvancesMinor)}",
                ArapWords.Money(p.NetMinor))).ToList();
            // A requested party with no open balance gets a placeholder row, so its statement
            // history can still be opened.
            if (preserve is { } party && rows.All(row => row.PartyId != party))
                rows.Add(new ArapRow(party, view, "Account statement", "No open balance; view the history", ArapWords.Money(0)));
        }
        else if (view == "chase")
        {
            var page = await source.ChaseAsync(scope.LegalEntityId, date);
            failure = page.Failure;
            // Chase rows are overdue customers, so their statements are read on the receivable
            // side.
            rows = (page.Value ?? []).Select(p => new ArapRow(p.PartyId, "receivable", p.PartyName ?? p.PartyCode,
                $"Oldest due {p.OldestDueOn:dd MMM yyyy} · {p.ContactName} {p.ContactPhone} · last paid {p.LastPaidOn:dd MMM yyyy}",
                ArapWords.Money(p.OverdueMinor))).ToList();
        }
        else if (view == "reconciliation")
        {
            var control = await source.ReconcileAsync(scope.LegalEntityId, date);
            failure = control.Failure;
            // Yields exactly two rows, receivables then payables, each carrying its control line
            // for the pane.
            if (control.Value is { } current) rows = [ControlRow(current.Receivables), ControlRow(current.Payables)];
        }
        else
        {
            // The residues view reads both sides, supplier-advances reads payables, and any other
            // view reads receivable advances.
            var sides = view == "residues" ? new[] { "receivable", "payable" } : [view == "supplier-advances" ? "payable" : "receivable"];
            foreach (var accountSide in sides)
            {
                var rowsPage = await source.OpenItemsAsync(
                    scope.LegalEntityId, accountSide, view == "residues" ? "residues" : "advances", date);
                // Only the first side's failure is kept; rows from a side that did succeed are
                // still added.
                failure ??= rowsPage.Failure;
                rows.AddRange((rowsPage.Value ?? []).Select(p => new ArapRow(p.PartyId, accountSide,
                    p.PartyName ?? "Not attributed to a party", $"{p.Number ?? p.VoucherType} · {p.Date:dd MMM yyyy} · {accountSide}",
                    ArapWords.Money(p.OpenMinor), p.VoucherId)));
            }
        }
        var summary = await summaryTask;
        if (version != generation) return;
        // A failure from the list read takes precedence over one from the summary.
        failure ??= summary.Failure;
        readFailure = failure;
        accountRows = rows;
        ApplySearch();
        // ApplySearch has just set the notice, so a failure replaces it while a completion message
        // is prepended to it.
        if (failure is not null) Notice.Text = ArapWords.Failure(failure);
        else if (completionNotice is not null) Notice.Text = completionNotice + " " + Notice.Text;
        // The checked sum throws OverflowException instead of wrapping if the two advance totals
        // overflow a long.
        if (summary.Value is { } value) Insights.Content = InsightStrip.Build(this, [
            new InsightItem(ArapWords.Money(value.ReceivableMinor), "owed to us"),
            new InsightItem(ArapWords.Money(value.ReceivableOverdueMinor), "overdue"),
            new InsightItem(ArapWords.Money(value.PayableMinor), "we owe"),
            new InsightItem(ArapWords.Money(value.PayableDueSoonMinor), "due this week"),
            new InsightItem(ArapWords.Money(checked(value.CustomerAdvancesMinor + value.SupplierAdvancesMinor)), "unallocated"),
            new InsightItem(ArapWords.Money(value.ResiduesMinor), "residues"),
            new InsightItem(value.Reconciled ? "Agrees" : "Difference", "control accounts"),
            new InsightItem(value.NotAttributed.ToString(CultureInfo.CurrentCulture), "not attributed")]);
        // The preserve check stops a null preserve from matching rows whose PartyId is also null,
        // such as control or unattributed rows. Setting the selection raises OnRowChanged, which
        // loads the statement.
        Rows.SelectedItem = rows.FirstOrDefault(row => row.PartyId == preserve && preserve is not null);
    }

    /// <summary>
    /// Control rows have no party and show the difference as their amount.
    /// </summary>
    private static ArapRow ControlRow(ControlAccountLine line) => new(null, line.Side,
        line.AccountName ?? "Control account not configured",
        $"Ledger {ArapWords.Money(line.LedgerBalanceMinor)} · open items {ArapWords.Money(line.OpenItemsMinor)} · unexplained {ArapWords.Money(line.UnexplainedMinor)}",
        ArapWords.Money(line.DifferenceMinor), null, line);

    private void ClearPane()
    {
        // Clearing the statement also makes the start-change, submit, export and print handlers
        // return early.
        statement = null;
        PaneTitle.Text = "Choose an account";
        PaneSummary.Text = string.Empty;
        StatementLines.ItemsSource = null;
        FormCard.Visibility = StartChangeButton.Visibility = Visibility.Collapsed;
        ReasonInput.Clear();
        ExportButton.IsEnabled = PrintStatementButton.IsEnabled = false;
        FormNote.Text = string.Empty;
    }

    private async void OnRowChanged(object sender, SelectionChangedEventArgs e)
    {
        // Taken before any await; a later row change makes this read's result stale.
        var selected = ++selection;
        ClearPane();
        if (Rows.SelectedItem is not ArapRow row) return;
        PaneTitle.Text = row.Title;
        // Control rows list their ledger differences directly, with no statement read and no
        // settlement form.
        if (row.Reconciliation is { } control)
        {
            PaneSummary.Text = row.Detail;
            StatementLines.ItemsSource = control.Differences.Select(difference => new ArapStatementEntry(
                $"{difference.BusinessDate:dd MMM yyyy} · {difference.VoucherType.Replace('_', ' ')}",
                ArapWords.Money(difference.AmountMinor), "—", "—",
                (difference.Reason == "no_open_item" ? "Posting has no open item" : "Open item posted to another account") + " · " + difference.VoucherId.ToString("D"))).ToArray();
            return;
        }
        // Unattributed rows have no party to read a statement for.
        if (row.PartyId is not { } party || reader is not { } source || entity is not { } scope)
        {
            PaneSummary.Text = "These historical ledger entries have no customer or supplier. They remain visible and can be investigated in Ledger.";
            return;
        }
        var version = generation;
        var response = await source.StatementAsync(scope.LegalEntityId, party, row.Side, From, AsAt);
        if (selected != selection || version != generation) return;
        if (response.Value is not { } value) { PaneSummary.Text = response.Failure is { } failure ? ArapWords.Failure(failure) : "Statement unavailable."; return; }
        statement = value;
        PaneTitle.Text = value.PartyName ?? value.PartyCode;
        PaneSummary.Text = $"Opening {ArapWords.Money(value.OpeningMinor)} · closing {ArapWords.Money(value.ClosingMinor)}\nUnallocated {ArapWords.Money(value.UnallocatedMinor)}";
        StatementLines.ItemsSource = value.Lines.Select(ArapStatementEntry.From).ToArray();
        ExportButton.IsEnabled = true;
        PrintStatementButton.IsEnabled = true;
        // Open invoices and bills come first, ordered by due date, followed by those in the
        // statement history. DistinctBy keeps the first entry, so a document still open is
        // labelled with its owed amount, not its original amount.
        var documents = value.OpenItems.Where(item => item.VoucherType is "invoice" or "bill").OrderBy(item => item.DueOn)
            .Select(item => new Choice(item.VoucherId, $"{item.Number ?? item.VoucherType} · due {item.DueOn:dd MMM} · {ArapWords.Money(item.OpenMinor)} owed"))
            .Concat(value.Lines.Where(line => line.Kind is "invoice" or "bill").Select(line => new Choice(line.VoucherId, $"{line.Number ?? line.Kind} · {line.Date:dd MMM} · {ArapWords.Money(line.AddedMinor)}"))).DistinctBy(choice => choice.Id).ToArray();
        DocumentInput.ItemsSource = documents;
        OntoInput.ItemsSource = documents;
        SourceInput.ItemsSource = value.OpenItems.Where(item => item.VoucherType is "receipt" or "payment")
            .Select(item => new Choice(item.VoucherId, $"{item.Number ?? item.VoucherType} · {item.Date:dd MMM} · {ArapWords.Money(item.OpenMinor)} available"))
            .Concat(value.Lines.Where(line => line.Kind is "receipt" or "payment").Select(line => new Choice(line.VoucherId, $"{line.Number ?? line.Kind} · {line.Date:dd MMM} · {ArapWords.Money(line.TakenOffMinor)}"))).DistinctBy(choice => choice.Id).ToArray();
        // Rows from the open-item views preselect their own voucher; otherwise the first document
        // is chosen.
        DocumentInput.SelectedItem = documents.FirstOrDefault(document => document.Id == row.VoucherId) ?? documents.FirstOrDefault();
        // The target document defaults to the second entry, so it differs from the first one that
        // DocumentInput selects by default when there are at least two.
        SourceInput.SelectedIndex = 0; OntoInput.SelectedIndex = documents.Length > 1 ? 1 : 0;
        AccountInput.ItemsSource = null;
        // Either permission shows the button; UpdateAction then checks the one the chosen action
        // needs.
        StartChangeButton.Visibility = principal?.Can("ledger.settle") == true || principal?.Can("ledger.post") == true ? Visibility.Visible : Visibility.Collapsed;
        UpdateAction();
        if (ledger is not null)
        {
            var accounts = await ledger.ListAccountsAsync(scope.LegalEntityId);
            // The account list feeds the write-off expense account choice and is dropped if the
            // pane has moved on.
            if (selected == selection && version == generation) AccountInput.ItemsSource = accounts.Value;
        }
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Both null checks cover TextChanged firing while the XAML is still loading, before later
        // elements are assigned.
        if (SearchPlaceholder is not null) SearchPlaceholder.Visibility = SearchInput.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (Rows is not null) ApplySearch();
    }

    private void ApplySearch()
    {
        // ArapRow is a record, so the old selection is restored by value equality if it is still
        // among the filtered rows.
        var selectedPair = Rows.SelectedItem as ArapRow;
        var term = SearchInput.Text.Trim();
        var visible = accountRows.Where(row => row.Title.Contains(term, StringComparison.OrdinalIgnoreCase)
            || row.Detail.Contains(term, StringComparison.OrdinalIgnoreCase)).ToArray();
        Rows.ItemsSource = visible;
        if (selectedPair is not null) Rows.SelectedItem = visible.FirstOrDefault(row => row == selectedPair);
        // A date error and then a read failure take precedence over the match counts.
        if (From > AsAt)
        {
            Notice.Text = "The start date must be on or before the as-at date. Correct the dates and refresh.";
            return;
        }
        if (readFailure is not null)
        {
            Notice.Text = ArapWords.Failure(readFailure);
            return;
        }
        if (term.Length > 0) Notice.Text = visible.Length == 0
            ? "No accounts match in this view. Clear the search or choose another view."
            : $"{visible.Length} matching account(s) in this view.";
        else
            Notice.Text = visible.Length == 0
                ? "Nothing to show in this view for the selected date."
                : "Select an account to review its statement. Settlement changes open separately.";
    }

    private void OnStartChange(object sender, RoutedEventArgs e)
    {
        // A change can only start from a loaded party statement.
        if (busy || statement is not { } value) return;
        FormTitle.Text = "Settlement · " + (value.PartyName ?? value.PartyCode);
        FormContext.Text = $"Account balance {ArapWords.Money(value.ClosingMinor)} · unallocated {ArapWords.Money(value.UnallocatedMinor)}. Review the source, target document and amount before recording. Write-offs require separate approval.";
        UpdateAction();
        FormCard.Visibility = Visibility.Visible;
    }

    private void OnCancelChange(object sender, RoutedEventArgs e)
    {
        if (busy) return;
        FormCard.Visibility = Visibility.Collapsed; StartChangeButton.Focus();
    }

    /// <summary>
    /// Skips changes raised while the control is still initialising, when the other inputs may not
    /// exist yet.
    /// </summary>
    private void OnActionChanged(object sender, SelectionChangedEventArgs e) { if (IsInitialized) UpdateAction(); }

    private void UpdateAction()
    {
        var action = Action;
        var writeOff = action == "write-offs";
        SourceRow.Visibility = writeOff ? Visibility.Collapsed : Visibility.Visible;
        OntoRow.Visibility = action == "reallocations" ? Visibility.Visible : Visibility.Collapsed;
        AccountRow.Visibility = writeOff ? Visibility.Visible : Visibility.Collapsed;
        // Write-offs need ledger.post and show an expense account row but no source; reallocations
        // add a target row; other actions need ledger.settle.
        var authorised = principal?.Can(writeOff ? "ledger.post" : "ledger.settle") == true;
        SubmitButton.IsEnabled = authorised && !busy;
        SubmitButton.Content = writeOff ? "Send write-off for approval" : "Record change";
        FormNote.Text = authorised ? "Changes use today's open accounting period. The selected dates filter the statement only." : "Your role can read this statement but cannot make this change.";
        PrefillAmount();
    }

    private void OnDocumentChanged(object sender, SelectionChangedEventArgs e) => PrefillAmount();
    private void OnSourceChanged(object sender, SelectionChangedEventArgs e) => PrefillAmount();

    private void PrefillAmount()
    {
        if (DocumentInput.SelectedItem is not Choice document || statement is null) return;
        // A document that appears only in the history, with no open item, gives zero.
        var amount = statement.OpenItems.FirstOrDefault(item => item.VoucherId == document.Id)?.OpenMinor ?? 0;
        // An allocation is capped by what the chosen receipt or payment still has open: an invoice
        // open for 50000 minor against a receipt with 30000 available prefills 300.00.
        if (Action == "allocations")
        {
            var available = SourceInput.SelectedItem is Choice receipt
                ? statement.OpenItems.FirstOrDefault(item => item.VoucherId == receipt.Id)?.OpenMinor ?? 0 : 0;
            amount = Math.Min(amount, available);
        }
        // The pattern binds to Action alone, so only allocations and write-offs are prefilled, and
        // reallocations start blank.
        AmountInput.Text = amount > 0 && Action is "allocations" or "write-offs"
            ? (amount / 100m).ToString("0.00", CultureInfo.CurrentCulture) : string.Empty;
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        if (busy || reader is not { } source || entity is not { } scope || statement is not { } value) return;
        var action = Action;
        // Permission is checked again because the button state may lag a rebind.
        if (principal?.Can(action == "write-offs" ? "ledger.post" : "ledger.settle") != true) return;
        // Accepts 0.01 up to 99,999,999.99 with no more than two decimals: 12.345 gives 1234.5,
        // which differs from its truncation, so it is rejected.
        if (DocumentInput.SelectedItem is not Choice document || !decimal.TryParse(AmountInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var major)
            || major <= 0 || major > 99_999_999.99m || major * 100m != decimal.Truncate(major * 100m))
        {
            FormNote.Text = "Choose a document and enter a positive amount with at most two decimal places."; return;
        }
        var reason = ReasonInput.Text.Trim();
        if (reason.Length == 0) { FormNote.Text = "Give a reason for this change."; return; }
        if (action != "write-offs" && SourceInput.SelectedItem is not Choice) { FormNote.Text = "Choose the receipt or payment first."; return; }
        if (action == "reallocations" && (OntoInput.SelectedItem is not Choice onto || onto.Id == document.Id))
        { FormNote.Text = "Choose a different document to move the money onto."; return; }
        // The conversion is exact because the validation above allows at most two decimal places.
        var minor = (long)(major * 100m);
        // Above 1000 minor units an expense account is required; smaller write-offs may go with a
        // null account.
        if (action == "write-offs" && minor > 1000 && AccountInput.SelectedItem is not Account)
        { FormNote.Text = "Choose the expense account for a write-off above ₹10."; return; }
        var version = generation;
        // Write-offs are dated today at UTC plus five and a half hours. In a settlement the target
        // falls back to Guid.Empty when no target is selected.
        object command = action == "write-offs"
            ? new WriteOffCommand(scope.LegalEntityId, document.Id, minor,
                (AccountInput.SelectedItem as Account)?.AccountId,
                DateOnly.FromDateTime(DateTime.UtcNow.AddHours(5.5)), reason)
            : new SettlementCommand(scope.LegalEntityId, ((Choice)SourceInput.SelectedItem!).Id, document.Id,
                document.Id, (OntoInput.SelectedItem as Choice)?.Id ?? Guid.Empty, minor, reason);
        // The action is prefixed so the same command sent under another action gets its own retry
        // key.
        var body = action + JsonSerializer.Serialize(command, CellClient.Json);
        if (body != retryBody) { retryBody = body; retryKey = Guid.NewGuid(); }
        // Every input that could start another reload or change is disabled until the response
        // arrives.
        busy = true; FormCard.IsEnabled = RefreshButton.IsEnabled = Rows.IsEnabled = Views.IsEnabled = FromDate.IsEnabled = AsAtDate.IsEnabled = false;
        CellFailure? failure;
        try
        {
            failure = command is WriteOffCommand drafted ? (await source.WriteOffAsync(drafted, retryKey)).Failure
                : (await source.SettleAsync(action, (SettlementCommand)command, retryKey)).Failure;
        }
        finally
        {
            // Controls are re-enabled only if no rebind or reload happened meanwhile; Bind has
            // already reset them otherwise.
            if (version == generation && ReferenceEquals(source, reader))
            {
                busy = false; FormCard.IsEnabled = RefreshButton.IsEnabled = Rows.IsEnabled = Views.IsEnabled = FromDate.IsEnabled = AsAtDate.IsEnabled = true;
            }
        }
        if (version != generation || !ReferenceEquals(source, reader)) return;
        // On failure the retry body is kept, so submitting the same values again reuses the key.
        if (failure is not null) { FormNote.Text = ArapWords.Failure(failure); return; }
        retryBody = null;
        // Makes the reload reopen this party's statement.
        requestedParty = value.PartyId;
        ReasonInput.Clear();
        // busy is false again by this point, so this reload is not blocked by its own guard.
        Reload(action == "write-offs"
            ? "Write-off sent to Ledger for another person's approval. It remains owed until posted."
            : "Change recorded. The statement is up to date.");
    }

    private async void OnPrintStatement(object sender, RoutedEventArgs e)
    {
        if (statement is not { } value) return;
        var version = generation;
        var document = await Printing.BusinessPrints.StatementAsync(value, entity?.EntityName ?? "Your company");
        // A null reader means the view was rebound without read access while the document was
        // being built.
        if (version != generation || reader is null) return;
        // The print-settings callback is offered only when an entity is bound and letterheads are
        // live.
        Printing.PrintPreviewWindow.Show(document, entity is { } printing && Printing.Letterheads.Live
            ? () => Printing.PrintSettingsWindow.Show(printing.LegalEntityId, printing.EntityName) : null);
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        if (statement is not { } value) return;
        var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "account-statement.csv", AddExtension = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // UTF8Encoding(true) writes a byte-order mark at the start of the file. Only I/O and
        // access errors are caught; any other exception propagates.
        try { File.WriteAllText(dialog.FileName, StatementCsv.Write(value), new UTF8Encoding(true)); Notice.Text = "Statement saved."; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Notice.Text = "The statement could not be saved. Choose a writable location."; }
    }
}
