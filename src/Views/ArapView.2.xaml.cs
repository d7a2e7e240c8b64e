/*
 * Drives a WPF control that lists receivable and payable balances for one legal entity, shows a
 * party's statement beside the list, and sends allocations, reallocations and write-offs. Bind
 * supplies the readers, the principal and the entity, and each reload runs the summary query
 * alongside one view-specific query before it fills the rows. Choosing a row loads that party's
 * statement, fills the action form from its open items and history, and later fetches the ledger
 * accounts. Two counters, generation and selection, let async handlers drop results that a newer
 * Bind, reload or row change has replaced. The busy flag blocks reloads and a second submit while
 * a change is being sent.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Arap;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Printing;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class ArapView : UserControl
{
    private IArapReader? reader;
    private ILedgerReader? ledger;
    private Principal? principal;
    private LegalEntity? entity;
    private PartyStatement? statement;
    /// <summary>
    /// Bumped by Bind and by every reload; async work compares a captured copy with it and discards
    /// its results once they differ.
    /// </summary>
    private int generation;
    /// <summary>
    /// Bumped on every row change and every reload, so a statement or account list that arrives
    /// after the user has picked another row is ignored.
    /// </summary>
    private int selection;
    /// <summary>
    /// True only while OnSubmit awaits the server; Reload returns early and the submit button stays
    /// disabled while it is set.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Sent with a change and reused while retryBody matches, so repeating the same request after a
    /// failure carries the same key, while an edited request gets a fresh one.
    /// </summary>
    private Guid retryKey;
    private string? retryBody;
    /// <summary>
    /// Party to reselect on the next reload; Reload reads it once and then clears it.
    /// </summary>
    private Guid? requestedParty;

    public ArapView()
    {
        InitializeComponent();
        // Today's date is taken from UTC shifted by a fixed five hours thirty minutes, not from
        // the machine's time zone.
        var today = DateTime.UtcNow.AddHours(5).AddMinutes(30).Date;
        AsAtDate.SelectedDate = today;
        // Starts the statement range on the first of April of the current April-to-March year, so
        // a February date gives the previous year's April and a May date gives this year's.
        FromDate.SelectedDate = new DateTime(today.Month >= 4 ? today.Year : today.Year - 1, 4, 1);
        Views.SelectedIndex = 0;
        ActionInput.SelectedIndex = 0;
        // Reloads each time the control becomes visible, because Reload does nothing while the
        // control is hidden.
        IsVisibleChanged += (_, _) => { if (IsVisible) { Reload(); } };
    }

    public void Bind(IArapReader source, ILedgerReader accounts, Principal? who, LegalEntity? scope)
    {
        // Both counters advance first so that any load still in flight for the previous entity or
        // principal is dropped when it returns.
        generation++;
        selection++;
        reader = source;
        ledger = accounts;
        principal = who;
        entity = scope;
        retryBody = null;
        requestedParty = null;
        statement = null;
        Rows.ItemsSource = null;
        Insights.Content = null;
        ClearPane();
        Notice.Text = scope is null ? "Sign in and choose a legal entity to see its accounts." : string.Empty;
        if (IsVisible) { Reload(); }
    }

    /// <summary>
    /// Selects the receivable or payable list and asks for the party's statement to open once the
    /// rows arrive.
    /// </summary>
    public void OpenParty(Guid party, string accountSide)
    {
        requestedParty = party;
        // Any side other than "payable" falls back to index 0, and index 1 is taken as the payable
        // view.
        var desired = accountSide == "payable" ? 1 : 0;
        // Setting the index it already has raises no selection change, so the reload is started
        // directly here.
        if (Views.SelectedIndex == desired) { Reload(); return; }
        Views.SelectedIndex = desired;
    }

    private DateOnly AsAt => DateOnly.FromDateTime(AsAtDate.SelectedDate ?? DateTime.Today);
    private DateOnly From => DateOnly.FromDateTime(FromDate.SelectedDate ?? DateTime.Today);
    /// <summary>
    /// With nothing selected, the view defaults to "receivable" and the action defaults to
    /// "allocations".
    /// </summary>
    private string View => (Views.SelectedItem as ListBoxItem)?.Tag as string ?? "receivable";
    private string Action => (ActionInput.SelectedItem as ComboBoxItem)?.Tag as string ?? "allocations";

    private void OnRefresh(object sender, RoutedEventArgs e) => Reload();
    private void OnViewChanged(object sender, SelectionChangedEventArgs e) => Reload();

    private async void Reload(string? completionNotice = null)
    {
        // A reload is skipped while a change is being sent; OnSubmit reloads itself once the call
        // has finished.
        if (reader is not { } source || entity is not { } scope || !IsVisible || busy)
        {
            return;
        }

        if (From > AsAt)
        {
            Notice.Text = "The start date must be on or before the as-at date.";
            return;
        }

        var version = ++generation;
        selection++;
        // The party must be read before ClearPane, because ClearPane sets statement to null.
        var preserve = requestedParty ?? statement?.PartyId;
        requestedParty = null;
        // Clearing the selection raises OnRowChanged, which advances selection and drops any
        // statement load still pending.
        Rows.SelectedItem = null;
        ClearPane();
        Notice.Text = "Reading accounts…";
        var view = View;
        var asAt = AsAt;
        // Started without awaiting so the summary query runs while the view's own query is
        // awaited; it is awaited at the end.
        var summaryTask = source.SummaryAsync(scope.LegalEntityId, asAt);
        var rows = new List<ArapRow>();
        CellFailure? failure = null;

        if (view is "receivable" or "payable")
        {
            var ageing = await source.AgeingAsync(scope.LegalEntityId, view, asAt);
            failure = ageing.Failure;
            rows = (ageing.Value ?? []).Select(p => new ArapRow(
                p.PartyId,
                view,
                p.PartyName ?? p.PartyCode ?? "Not attributed to a party",
                $"Not due {ArapWords.Money(p.Buckets.NotDueMinor)} · 1–30 {ArapWords.Money(p.Buckets.Days1To30Minor)} · 31–60 {ArapWords.Money(p.Buckets.Days31To60Minor)} · 61–90 {ArapWords.Money(p.Buckets.Days61To90Minor)} · 90+ {ArapWords.Money(p.Buckets.Over90Minor)} · advances {ArapWords.Money(p.AdvancesMinor)}",
                ArapWords.Money(p.NetMinor))).ToList();
            // When the party being reopened has no open balance, a placeholder row is added so its
            // statement history can still be opened.
            if (preserve is { } party && rows.All(row => row.PartyId != party))
            {
                rows.Add(new ArapRow(party, view, "Account statement", "No open balance; view the history", ArapWords.Money(0)));
            }
        }
        else if (view == "chase")
        {
            // Chase rows are treated as receivable, so choosing one loads the receivable
            // statement.
            var chase = await source.ChaseAsync(scope.LegalEntityId, asAt);
            failure = chase.Failure;
            rows = (chase.Value ?? []).Select(p => new ArapRow(
                p.PartyId,
                "receivable",
                p.PartyName ?? p.PartyCode,
                $"Oldest due {p.OldestDueOn:dd MMM yyyy} · {p.ContactName} {p.ContactPhone} · last paid {p.LastPaidOn:dd MMM yyyy}",
                ArapWords.Money(p.OverdueMinor)))
                .ToList();
        }
        else if (view == "reconciliation")
        {
            var result = await source.ReconcileAsync(scope.LegalEntityId, asAt);
            failure = result.Failure;
            if (result.Value is { } ledgerRecon)
            {
                // Produces exactly two rows, receivables then payables, with no party, so choosing
                // one shows its ledger differences rather than a statement.
                rows = [
                    ControlRow(ledgerRecon.Receivables),
                    ControlRow(ledgerRecon.Payables)
                ];
            }
        }
        else
        {
            // "residues" queries both sides, "supplier-advances" queries payable advances, and any
            // other view queries receivable advances.
            var sides = view == "residues" ? new[] { "receivable", "payable" }
                : new[] { view == "supplier-advances" ? "payable" : "receivable" };
            foreach (var accountSide in sides)
            {
                var open = await source.OpenItemsAsync(scope.LegalEntityId, accountSide,
                    view == "residues" ? "residues" : "advances", asAt);
                // Only the first failure is kept, so a failure on the receivable side is not
                // replaced by one from the payable side.
                failure ??= open.Failure;
                rows.AddRange((open.Value ?? []).Select(p => new ArapRow(
                    p.PartyId,
                    accountSide,
                    p.PartyName ?? "Not attributed to a party",
                    $"{p.Number ?? p.VoucherType} · {p.Date:dd MMM yyyy} · {accountSide}",
                    ArapWords.Money(p.OpenMinor),
                    p.VoucherId)));
            }
        }

        var summaryResult = await summaryTask;
        // A newer reload or Bind has taken over, so these results are dropped without touching the
        // screen.
        if (version != generation) { return; }
        // A view failure outranks a summary failure in the notice.
        failure ??= summaryResult.Failure;
        Rows.ItemsSource = rows;
        Notice.Text = failure is null
            ? completionNotice ?? (rows.Count == 0 ? "Nothing to show in this view for the selected date."
                : "Select a line to see the statement and available actions.")
            : ArapWords.Failure(failure);
        // Failed or missing summary data leaves the previous insight strip in place; only Bind
        // clears it.
        if (summaryResult.Value is { } summary)
        {
            Insights.Content = InsightStrip.Build(this,
                new InsightItem(ArapWords.Money(summary.ReceivableMinor), "owed to us"),
                new InsightItem(ArapWords.Money(summary.ReceivableOverdueMinor), "overdue"),
                new InsightItem(ArapWords.Money(summary.PayableMinor), "we owe"),
                new InsightItem(ArapWords.Money(summary.PayableDueSoonMinor), "due this week"),
                new InsightItem(ArapWords.Money(summary.CustomerAdvancesMinor + summary.SupplierAdvancesMinor),
                    "unallocated"),
                new InsightItem(ArapWords.Money(summary.ResiduesMinor), "residues"),
                new InsightItem(summary.Reconciled ? "Agrees" : "Difference", "control accounts"),
                new InsightItem(summary.NotAttributed.ToString(CultureInfo.CurrentCulture), "not attributed"));
        }
        // The null check stops a null preserve from selecting a control-account row, whose PartyId
        // is also null; a match raises OnRowChanged and loads the statement.
        Rows.SelectedItem = rows.FirstOrDefault(row => row.PartyId == preserve && preserve is not null);
    }

    /// <summary>
    /// Builds a reconciliation row with no party and no voucher, carrying the line so OnRowChanged
    /// can list its differences.
    /// </summary>
    private static ArapRow ControlRow(ControlAccountLine line)
    {
        return new ArapRow(
            null,
            line.Side,
            line.AccountName ?? "Control account not configured",
            $"Ledger {ArapWords.Money(line.LedgerBalanceMinor)} · open items {ArapWords.Money(line.OpenItemsMinor)} · unexplained {ArapWords.Money(line.UnexplainedMinor)}",
            ArapWords.Money(line.DifferenceMinor),
            null,
            line);
    }

    /// <summary>
    /// Clears statement, which disables export, printing and submitting until another statement
    /// loads.
    /// </summary>
    private void ClearPane()
    {
        statement = null;
        PaneTitle.Text = "Choose an account";
        PaneSummary.Text = string.Empty;
        StatementLines.ItemsSource = null;
        Form.Visibility = Visibility.Collapsed;
        ExportButton.IsEnabled = false;
        PrintStatementButton.IsEnabled = false;
        FormNote.Text = string.Empty;
    }

    private async void OnRowChanged(object sender, SelectionChangedEventArgs e)
    {
        // Captured before any await and compared after it, so only the most recent row change
        // fills the pane.
        var selected = ++selection;
        ClearPane();
        if (Rows.SelectedItem is not ArapRow row)
        {
            return;
        }

        PaneTitle.Text = row.Title;
        if (row.Reconciliation is { } reconciliation)
        {
            PaneSummary.Text = row.Detail;
            StatementLines.ItemsSource = reconciliation.Differences
                .Select(difference =>
                    $"{difference.BusinessDate:dd MMM yyyy} · {difference.VoucherType.Replace('_', ' ')} · {ArapWords.Money(difference.AmountMinor)}\n" +
                    $"{(difference.Reason == "no_open_item" ? "Posting has no open item" : "Open item posted to another account")} · {difference.VoucherId:D}")
                .ToArray();
            return;
        }
        // Rows without a party are attribution-less open items; placeholder and aged rows always
        // carry one.
        if (row.PartyId is not { } party || reader is not { } source || entity is not { } scope)
        {
            PaneSummary.Text = "These historical ledger entries have no customer or supplier. They remain visible and can be investigated in Ledger.";
            return;
        }
        var version = generation;
        var stated = await source.StatementAsync(scope.LegalEntityId, party, row.Side, From, AsAt);
        // Either a newer row change or a newer reload makes this statement stale, so it is
        // discarded.
        if (selected != selection || version != generation) { return; }
        if (stated.Value is not { } value)
        {
            PaneSummary.Text = stated.Failure is { } failure ? ArapWords.Failure(failure) : "Statement unavailable.";
            return;
        }
        statement = value;
        PaneTitle.Text = value.PartyName ?? value.PartyCode;
        PaneSummary.Text = $"Opening {ArapWords.Money(value.OpeningMinor)} · closing {ArapWords.Money(value.ClosingMinor)}\n" +
                           $"Unallocated {ArapWords.Money(value.UnallocatedMinor)}";
        StatementLines.ItemsSource = value.Lines.Select(line =>
                $"{line.Date:dd MMM} · {line.Number ?? line.Kind.Replace('_', ' ')}\n" +
                $"+ {ArapWords.Money(line.AddedMinor)}   − {ArapWords.Money(line.TakenOffMinor)}   balance {ArapWords.Money(line.BalanceMinor)}" +
                $"{(line.MovedMinor is { } moved ? " · moved " + ArapWords.Money(moved) : "")} {line.Note}")
            .ToArray();
        ExportButton.IsEnabled = true;
        PrintStatementButton.IsEnabled = true;

        // Open invoices and bills come first in due-date order, followed by those in the statement
        // history; DistinctBy keeps the first label for each voucher, so an open item shows its
        // owed amount rather than its original amount.
        var documents = value.OpenItems
            .Where(item => item.VoucherType is "invoice" or "bill")
            .OrderBy(item => item.DueOn)
            .Select(item => new Choice(item.VoucherId, $"{item.Number ?? item.VoucherType} · due {item.DueOn:dd MMM} · {ArapWords.Money(item.OpenMinor)} owed"))
            .Concat(value.Lines.Where(line => line.Kind is "invoice" or "bill")
                .Select(line => new Choice(line.VoucherId, $"{line.Number ?? line.Kind} · {line.Date:dd MMM} · {ArapWords.Money(line.AddedMinor)}")))
            .DistinctBy(choice => choice.Id)
            .ToArray();
        DocumentInput.ItemsSource = documents;
        OntoInput.ItemsSource = documents;
        // Receipts and payments are gathered the same way, open ones first with their available
        // amount.
        SourceInput.ItemsSource = value.OpenItems
            .Where(item => item.VoucherType is "receipt" or "payment")
            .Select(item => new Choice(item.VoucherId, $"{item.Number ?? item.VoucherType} · {item.Date:dd MMM} · {ArapWords.Money(item.OpenMinor)} available"))
            .Concat(value.Lines.Where(line => line.Kind is "receipt" or "payment")
                .Select(line => new Choice(line.VoucherId, $"{line.Number ?? line.Kind} · {line.Date:dd MMM} · {ArapWords.Money(line.TakenOffMinor)}")))
            .DistinctBy(choice => choice.Id)
            .ToArray();
        // A row from the advances or residues views preselects its own voucher, and every other
        // row starts on the first document.
        DocumentInput.SelectedItem = documents.FirstOrDefault(d => d.Id == row.VoucherId) ?? documents.FirstOrDefault();
        SourceInput.SelectedIndex = 0;
        // The reallocation target defaults to the second document so it differs from the source
        // document whenever there are two.
        OntoInput.SelectedIndex = documents.Length > 1 ? 1 : 0;
        AccountInput.ItemsSource = null;
        Form.Visibility = Visibility.Visible;
        UpdateAction();
        // Accounts load after the form is shown; stale results are dropped by the same two-counter
        // check.
        if (ledger is { } accounts)
        {
            var listed = await accounts.ListAccountsAsync(scope.LegalEntityId);
            if (selected == selection && version == generation)
            {
                AccountInput.ItemsSource = listed.Value;
            }
        }
    }

    private void OnActionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes raised before the control has finished initialising, when the
        // form controls are not yet ready.
        if (!IsInitialized) { return; }
        UpdateAction();
    }

    /// <summary>
    /// Shows only the fields the chosen action uses and sets the permission message; write-offs
    /// need "ledger.post", every other action "ledger.settle".
    /// </summary>
    private void UpdateAction()
    {
        var writeOff = Action == "write-offs";
        SourceRow.Visibility = writeOff ? Visibility.Collapsed : Visibility.Visible;
        OntoRow.Visibility = Action == "reallocations" ? Visibility.Visible : Visibility.Collapsed;
        AccountRow.Visibility = writeOff ? Visibility.Visible : Visibility.Collapsed;
        var permitted = principal?.Can(writeOff ? "ledger.post" : "ledger.settle") == true;
        SubmitButton.IsEnabled = permitted && !busy;
        SubmitButton.Content = writeOff ? "Send write-off for approval" : "Record change";
        FormNote.Text = permitted
            ? "Changes use today's open accounting period. The selected dates filter the statement only."
            : "Your role can read this statement but cannot make this change.";
        PrefillAmount();
    }
    private void OnDocumentChanged(object sender, SelectionChangedEventArgs e) => PrefillAmount();
    private void OnSourceChanged(object sender, SelectionChangedEventArgs e) => PrefillAmount();

    /// <summary>
    /// Proposes an amount in major units from minor units; an open item of 125050 is shown as
    /// 1250.50 in the current culture's format.
    /// </summary>
    private void PrefillAmount()
    {
        if (DocumentInput.SelectedItem is Choice document && statement is { } value)
        {
            // A document found only in the history has no open item, so its amount is 0 and the
            // box is left empty.
            var amount = value.OpenItems.FirstOrDefault(item => item.VoucherId == document.Id)?.OpenMinor ?? 0;
            if (Action == "allocations")
            {
                // An allocation cannot exceed what the receipt or payment still has open, so the
                // lower of the two open amounts is used.
                var limit = SourceInput.SelectedItem is Choice receipt
                    ? value.OpenItems.FirstOrDefault(item => item.VoucherId == receipt.Id)?.OpenMinor ?? 0
                    : 0;
                amount = Math.Min(amount, limit);
            }
            // Reallocations get no proposed amount and the box is emptied.
            AmountInput.Text = amount > 0 && Action is "allocations" or "write-offs"
                ? (amount / 100m).ToString("0.00", CultureInfo.CurrentCulture) : string.Empty;
        }
    }

    private async void OnSubmit(object sender, RoutedEventArgs e)
    {
        if (busy || reader is not { } source || entity is not { } scope || statement is not { } party)
        {
            return; 
        }
        var action = Action;
        // Permission is checked again here, because the button state could be out of date.
        if (principal?.Can(action == "write-offs" ? "ledger.post" : "ledger.settle") != true)
        {
            return;
        }
        // The upper limit keeps the amount in hundredths inside the range of a long; comparing
        // amount × 100 with its truncated value rejects a third decimal, so 12.345 gives 1234.5
        // and fails.
        if (DocumentInput.SelectedItem is not Choice document
            || !decimal.TryParse(AmountInput.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var rupees)
            || rupees <= 0 || rupees > 92_233_720_368_547_758.07m || rupees * 100 != decimal.Truncate(rupees * 100))
        {
            FormNote.Text = "Choose a document and enter a positive amount with at most two decimal places.";
            return;
        }
        var reason = ReasonInput.Text.Trim();
        if (reason.Length == 0)
        {
            FormNote.Text = "Give a reason for this change.";
            return;
        }
        if (action != "write-offs" && SourceInput.SelectedItem is not Choice)
        {
            FormNote.Text = "Choose the receipt or payment first.";
            return;
        }
        if (action == "reallocations" && (OntoInput.SelectedItem is not Choice target || target.Id == document.Id))
        {
            FormNote.Text = "Choose a different document to move the money onto.";
            return;
        }
        // Exact after validation, because the amount has at most two decimals and is within range.
        var minor = (long)(rupees * 100);
        // 1000 hundredths is ₹10; smaller write-offs may go without an expense account.
        if (action == "write-offs" && minor > 1000 && AccountInput.SelectedItem is not Account)
        {
            FormNote.Text = "Choose the expense account for a write-off above ₹10.";
            return;
        }
        var version = generation;
        // Write-offs are dated today using the same fixed offset as the constructor; settlements
        // carry an empty target when no onto document is chosen.
        object command = action == "write-offs"
            ? new WriteOffCommand(scope.LegalEntityId, document.Id, minor,
                (AccountInput.SelectedItem as Account)?.AccountId,
                DateOnly.FromDateTime(DateTime.UtcNow.AddHours(5).AddMinutes(30)), reason)
            : new SettlementCommand(scope.LegalEntityId,
                ((Choice)SourceInput.SelectedItem).Id, document.Id,
                document.Id, (OntoInput.SelectedItem as Choice)?.Id ?? Guid.Empty, minor, reason);
        // The action name is part of the compared text, so identical fields sent under a different
        // action still get a new retry key.
        var body = action + JsonSerializer.Serialize(command, CellClient.Json);
        if (body != retryBody) { retryBody = body; retryKey = Guid.NewGuid(); }
        busy = true;
        Form.IsEnabled = false;
        RefreshButton.IsEnabled = false;
        // The list, dates and view picker are locked too, so the statement being changed cannot be
        // swapped out during the call.
        Rows.IsEnabled = FromDate.IsEnabled = AsAtDate.IsEnabled = Views.IsEnabled = false;
        CellFailure? failure;
        try
        {
            failure = action == "write-offs"
                ? (await source.WriteOffAsync((WriteOffCommand)command, retryKey)).Failure
                : (await source.SettleAsync(action, (SettlementCommand)command, retryKey)).Failure;
        }
        finally
        {
            busy = false;
            Form.IsEnabled = true;
            RefreshButton.IsEnabled = true;
            Rows.IsEnabled = FromDate.IsEnabled = AsAtDate.IsEnabled = Views.IsEnabled = true;
        }
        // A Bind during the call has replaced the data, so the outcome is not shown and the new
        // context is loaded instead.
        if (version != generation)
        {
            Reload();
            return;
        }
        if (failure is not null)
        {
            FormNote.Text = ArapWords.Failure(failure);
            return;
        }
        // After success the next submit gets a new retry key, and the same party is reopened by
        // the reload so its statement shows the change.
        retryBody = null;
        requestedParty = party.PartyId;
        ReasonInput.Clear();
        Reload(action == "write-offs"
            ? "Write-off sent to Ledger for another person's approval. It remains owed until posted."
            : "Change recorded. The statement is up to date.");
    }

    private async void OnPrintStatement(object sender, RoutedEventArgs e)
    {
        if (statement is not { } value) { return; }
        // The entity name is taken from entity, falling back to a fixed phrase when there is none.
        var document = await BusinessPrints.StatementAsync(value, entity?.EntityName ?? "Your company");
        // The letterhead settings action is offered only when an entity is set and
        // Letterheads.Live is true.
        PrintPreviewWindow.Show(document,
            entity is { } scope && Letterheads.Live
                ? () => PrintSettingsWindow.Show(scope.LegalEntityId, scope.EntityName)
                : null);
    }

    private void OnExport(object sender, RoutedEventArgs e)
    {
        if (statement is not { } value) { return; }
        var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = "account-statement.csv", AddExtension = true };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) { return; }
        try
        {
            // Written with a UTF-8 byte order mark.
            File.WriteAllText(dialog.FileName, StatementCsv.Write(value), new UTF8Encoding(true));
            Notice.Text = "Statement saved.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Notice.Text = "The statement could not be saved. Choose a writable location.";
        }
    }

    /// <summary>
    /// ToString returns the label so combo boxes show it without an item template.
    /// </summary>
    private sealed record Choice(Guid Id, string Label)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// VoucherId is set only for open-item rows and Reconciliation only for control-account rows.
    /// </summary>
    private sealed record ArapRow(Guid? PartyId, string Side, string Title, string Detail, string Amount,
        Guid? VoucherId = null, ControlAccountLine? Reconciliation = null);
}
