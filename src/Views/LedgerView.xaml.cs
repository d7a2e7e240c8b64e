using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The ledger screen: the posted vouchers of a period by register, the drafts approved or awaiting a
/// decision, the trial balance's headline figures, and a voucher's lines.
///
/// The data is the cell's, read through <see cref="ILedgerReader"/>. With no reader (the local
/// personas) there is no ledger to read, and the screen says that in those words rather than
/// showing a sample, so nobody reads a made-up journal as the company's.
/// </summary>
public partial class LedgerView
{
    private const string DocumentGlyph = "\uE8A5";
    private const string CalendarGlyph = "\uE787";
    private const string WaitingGlyph = "\uE7BA";

    private List<LedgerViewOption> views = [];
    private IReadOnlyList<Period> periods = [];
    private Dictionary<Guid, Account> accounts = [];

    private ILedgerReader? reader;
    private Guid? tenantId;
    private LedgerViewOption view = null!;
    private bool canApprove, canPost;
    private LegalEntity? entity;
    private Period? period;

    private readonly List<VoucherSummary> register = [];
    private string? registerType;
    private string? nextCursor;
    private IReadOnlyList<DraftSummary> queue = [];
    private TrialBalance? balance;
    private CellFailure? failure;
    private DateTimeOffset? readAt;

    // Every action the operator takes against the cell gets a token of its own. Changing the period,
    // opening another register, and leaving the view all cancel what they were fetching, so a slow
    // answer for something nobody is looking at any more never lands on the screen that replaced it.
    private CancellationTokenSource? loading;

    // Set while the screen puts a default back into its own selectors, so that putting it back does
    // not read as the operator choosing one and start a second load inside the first.
    private bool settingSelectors;

    public LedgerView()
    {
        InitializeComponent();

        // The day book is grouped by business date. The period and the register decide what it shows,
        // so changing either refreshes from the cell rather than filtering what is already here.
        VoucherGrid.Items.GroupDescriptions.Add(new PropertyGroupDescription(nameof(VoucherSummary.BusinessDate)));

        Theme.Changed += OnThemeChanged;
        Unloaded += (_, _) =>
        {
            Theme.Changed -= OnThemeChanged;
            loading?.Cancel();
            loading?.Dispose();
            loading = null;
        };

        RenderAll();
    }

    /// <summary>The number of drafts awaiting a decision, raised when a load learns that count, or <c>null</c> when it could not be read.</summary>
    public event EventHandler<int?>? QueueChanged;

    /// <param name="entity">
    /// The legal entity to read, or <c>null</c> when none is chosen — in which case there is nothing
    /// to read, because a guess at which entity the operator meant would stand in for a choice nobody made.
    /// </param>
    public void Bind(ILedgerReader? source, Guid? tenant, Principal signedIn, LegalEntity? entity)
    {
        ArgumentNullException.ThrowIfNull(signedIn);

        // Only a different reader instance or a different entity id throws the loaded data away.
        // Re-binding for a new principal alone keeps it and just re-gates the buttons.
        var changed =
            !ReferenceEquals(reader, source) ||
            entity?.LegalEntityId != this.entity?.LegalEntityId;

        reader = source;
        tenantId = tenant;
        canApprove = signedIn.Can("ledger.approve");
        canPost = signedIn.Can("ledger.post");

        PostButton.ToolTip = "Post the approved draft to the books under its approval. A credit or debit note takes the next number of its year.";
        ApproveButton.ToolTip = canApprove
            ? "Approve the selected draft. The cell decides: it refuses the preparer approving their own work."
            : "Deciding a draft needs ledger.approve, which this subject does not hold.";
        RejectButton.ToolTip = ApproveButton.ToolTip;

        if (!changed)
        {
            // Re-bound over the same data: the buttons above are all that depended on it.
            RenderDecisionButtons();
            return;
        }

        // The pending load is cancelled before the fields are cleared, so its late answer cannot
        // repopulate them with the old entity's data.
        loading?.Cancel();
        periods = [];
        accounts = [];
        this.entity = entity;
        period = null;
        register.Clear();
        nextCursor = null;
        queue = [];
        balance = null;
        failure = null;
        readAt = null;
        RenderAll();

        if (source is not null && entity is not null)
        {
            // Async void only at the seam with the tasks below; a throw there cannot be observed by a
            // caller anyway.
            BeginLoadEntity();
        }
    }

    private async void BeginLoadEntity() => await LoadEntityAsync(Restart());
    private void OnThemeChanged(object? sender, EventArgs e) => RenderAll();

    /// <summary>The stable data behind the period selector and the account names, read once per entity.</summary>
    private async Task LoadEntityAsync(CancellationToken token)
    {
        if (reader is null || entity is null) return;

        // Concurrent: they read different things and neither has to wait for the other before asking.
        var periodsTask = reader.ListPeriodsAsync(entity.LegalEntityId, token);
        var accountsTask = reader.ListAccountsAsync(entity.LegalEntityId, token);
        await Task.WhenAll(periodsTask, accountsTask);

        // Both reads finish on their own even after a cancel. Anything they return for a period,
        // register or entity nobody is looking at any more is dropped here, before any field is
        // overwritten.
        if (token.IsCancellationRequested) return;

        var periodsResult = await periodsTask;
        var accountsResult = await accountsTask;

        if (!periodsResult.Ok || !accountsResult.Ok)
        {
            failure = periodsResult.Failure ?? accountsResult.Failure;
            RenderAll();
            QueueChanged?.Invoke(this, null);
            return;
        }

        periods = periodsResult.Value;
        // Account ids are expected to be unique; ToDictionary throws on a duplicate key.
        accounts = accountsResult.Value.ToDictionary(account => account.AccountId);

        // The period holding today, else the latest one that has started, else the first.
        var today = DateOnly.FromDateTime(DateTime.Today);

        // The flag covers both assignments below. Setting ItemsSource and SelectedItem raises
        // SelectionChanged, which must not start a refresh of its own.
        settingSelectors = true;
        PeriodBox.ItemsSource = periods;
        // With no periods all three fall through to null. Refresh then renders without reading
        // anything.
        period = periods.FirstOrDefault(candidate => candidate.Contains(today))
            ?? periods.LastOrDefault(candidate => candidate.PeriodStart <= today)
            ?? periods.FirstOrDefault();
        PeriodBox.SelectedItem = period;
        settingSelectors = false;

        // The same token is reused so that one cancel stops both this load and the refresh it
        // leads into.
        await RefreshAsync(token);
    }

    /// <summary>
    /// Every number the screen shows that is not a roster, read again from the cell — the trial
    /// balance above all, because a health check built from a register already on the screen would
    /// be arithmetic over yesterday's numbers instead of a statement about this period.
    /// </summary>
    private async Task RefreshAsync(CancellationToken token)
    {
        if (reader is null || entity is null || period is null)
        {
            RenderAll();
            return;
        }

        var queueTask = reader.ListDraftsAsync(entity.LegalEntityId, "awaiting_approval", token);
        var approvedTask = reader.ListDraftsAsync(entity.LegalEntityId, "approved", token);
        var balanceTask = reader.ReadTrialBalanceAsync(entity.LegalEntityId, period.PeriodId, token);
        var pageType = SelectedType();
        var pageTask = reader.ListVouchersAsync(entity.LegalEntityId, Filter(null), token);
        await Task.WhenAll(queueTask, approvedTask, balanceTask, pageTask);

        // Same rule as the entity load: a cancelled refresh leaves every field as the newer load
        // set it.
        if (token.IsCancellationRequested) return;

        var queueResult = await queueTask;
        var balanceResult = await balanceTask;
        var pageResult = await pageTask;
        var approvedResult = await approvedTask;
        // Only one failure is shown. The order here decides which one wins when several reads fail
        // together, with the queue first and the voucher page last.
        failure = queueResult.Failure ?? approvedResult.Failure ?? balanceResult.Failure ?? pageResult.Failure;

        // Approved first — ready to post — then awaiting a decision.
        var approved = approvedResult.Value ?? [];
        var awaiting = queueResult.Value ?? [];
        // Sized exactly to both lists. Approved drafts fill the front, so they always come before
        // those awaiting a decision; each part is oldest first.
        var drafts = new DraftSummary[approved.Count + awaiting.Count];
        var index = 0;
        foreach (var draft in approved.OrderBy(draft => draft.SinceUtc)) drafts[index++] = draft;
        foreach (var draft in awaiting.OrderBy(draft => draft.SinceUtc)) drafts[index++] = draft;
        queue = drafts;
        balance = balanceResult.Value;

        register.Clear();
        registerType = pageType;
        nextCursor = null;
        if (pageResult.Value is { } page)
        {
            register.AddRange(page.Items);
            nextCursor = page.NextCursor;
        }

        readAt = DateTimeOffset.Now;
        RenderAll();
        // A failed queue read reports null rather than zero, so a listener never shows "nothing
        // waiting" when the count is unknown.
        QueueChanged?.Invoke(this, queueResult.Ok ? Awaiting : null);
    }

    /// <summary>
    /// Approved drafts sit in the same queue but are not awaiting anyone's decision, so they are
    /// left out of this count.
    /// </summary>
    private int Awaiting => queue.Count(draft => !draft.IsApproved);

    /// <summary>
    /// Page size 50. A null cursor asks for the newest page, and the cursor from the last page asks
    /// for older ones.
    /// </summary>
    private VoucherFilter Filter(string? cursor) =>
        new(period?.PeriodId, null, null, SelectedType(), Limit: 50, Cursor: cursor);

    /// <summary>The register's wire kind, or <c>null</c> for every kind.</summary>
    private string? SelectedType() => view?.VoucherType;

    /// <summary>
    /// The previous source is cancelled before it is disposed, so its awaiting reads see the
    /// cancel. Each caller gets a fresh token that only the next Restart or Unload cancels.
    /// </summary>
    private CancellationToken Restart()
    {
        loading?.Cancel();
        loading?.Dispose();
        loading = new CancellationTokenSource();
        return loading.Token;
    }

    private void RenderAll()
    {
        RenderState();
        RenderViews();
        RenderInsight();
        RenderRegister();
        RenderQueue();
        RenderDetail(null);
    }

    // ---- state -------------------------------------------------------------------------------

    private void RenderViews()
    {
        var created = views.Count == 0;
        if (created)
        {
            views = [
                new LedgerViewOption("Day book", CalendarGlyph, "Ink2"),
                new LedgerViewOption("Invoices", DocumentGlyph, "Accent", VoucherType: "invoice"),
                new LedgerViewOption("Receipts", DocumentGlyph, "Ok", VoucherType: "receipt"),
                new LedgerViewOption("Journals", DocumentGlyph, "Ink2", VoucherType: "journal"),
                new LedgerViewOption("Reversals", DocumentGlyph, "Crit", VoucherType: "reversal"),
                new LedgerViewOption("Awaiting approval", WaitingGlyph, "Warn", IsQueue: true),
            ];
        }

        foreach (var option in views)
        {
            // The brush is looked up again on every render so that a theme change recolours the
            // glyphs.
            option.GlyphBrush = TryFindResource(option.BrushKey) as Brush;
            // The count is left out with no reader, so the badge never shows a zero that was never
            // read.
            option.Count = option.IsQueue && reader is not null ? queue.Count : null;
        }

        // The selector is set once, when the options are made; later renders only refresh them,
        // because assigning a collection resets the selection.
        if (created)
        {
            ViewList.ItemsSource = views;
            ViewList.SelectedIndex = 0;
        }
        else
        {
            // The options are mutated in place and do not raise change notifications, so the list
            // is told to redraw them.
            ViewList.Items.Refresh();
        }
    }

    /// <summary>Opens one of the registers by name.</summary>
    private void Open(string viewName)
    {
        var option = views.Find(candidate => candidate.Name == viewName);
        if (option is not null) ViewList.SelectedItem = option;
    }

    private void RenderState()
    {
        var bound = reader is not null;

        PeriodBox.IsEnabled = bound && periods.Count > 0;
        RefreshButton.IsEnabled = bound;

        if (!bound)
        {
            // No sample: without a reader there is no ledger, and the screen says so.
            SubtitleText.Text = "No ledger to read: this client is running on local personas and sample data.";
            ShowState(
                "The ledger reads only from the cell",
                "There is no development stack recorded on this machine, so there is nothing to show here — no sample ledger exists, deliberately. Run ops/local/host.sh up, then ops/local/dev-tenant.sh create and seed, and sign in.",
                critical: false);
            return;
        }

        if (failure is { } failed)
        {
            SubtitleText.Text = entity is null
                ? "The cell could not be read."
                : $"{entity.EntityName}  ·  the cell could not be read";
            ShowState(
                failed.Status == FailureStatus.Transport ? "The cell could not be reached" : $"The cell answered {failed.Status} {failed.Code}",
                failed.Detail, failed.IsRefusal);
            return;
        }

        if (entity is null)
        {
            SubtitleText.Text = "No legal entity chosen for this window.";
            ShowState(
                "Choose a legal entity",
                "The ledger is read one legal entity at a time. The entity this window works in is chosen at sign-in and shown in the rail; when the tenant has more than one and none is remembered, the chooser asks first.",
                critical: false);
            return;
        }

        StateCard.Visibility = Visibility.Collapsed;
        SubtitleText.Text = entity is null || period is null
            ? "Reading the ledger from the cell…"
            : $"{entity.EntityName}  ·  {period.Label}  ·  {(readAt is { } at ? $"read from the cell at {at:HH:mm:ss}" : "reading from the cell…")}";
    }

    private void ShowState(string title, string detail, bool critical)
    {
        // Resource references rather than brushes are used so that the card follows a theme change
        // without being rebuilt.
        StateCard.SetResourceReference(Control.BackgroundProperty, critical ? "CritSoft" : "WarnSoft");
        StateCard.SetResourceReference(Control.BorderBrushProperty, critical ? "CritLine" : "WarnLine");
        StateTitle.SetResourceReference(Control.ForegroundProperty, critical ? "Crit" : "Warn");

        StateTitle.Text = title;
        StateText.Text = detail;
        StateCard.Visibility = Visibility.Visible;
    }

    // ---- insight and charts ------------------------------------------------------------------

    /// <summary>
    /// The headline strip, while the read actually held numbers: the count awaiting a decision, the
    /// vouchers posted in the period, what they moved, whether the trial balance balances, and where
    /// the period stands. An approved draft is not counted as awaiting a decision — it is not.
    /// </summary>
    private void RenderInsight()
    {
        InsightHost.Children.Clear();
        if (reader is null || balance is null || period is null) return;

        var insights = new List<InsightItem>
        {
            new(Awaiting.ToString("N0", CultureInfo.CurrentCulture),
                Awaiting == 0 ? "awaiting decision" : canApprove ? "awaiting your decision" : "awaiting a ledger-approver",
                Awaiting == 0 ? TileTone.Good : TileTone.Warning,
                () => Open("Awaiting approval"), "Show the drafts waiting for a decision"),
            new(balance.VoucherCount.ToString("N0", CultureInfo.CurrentCulture),
                $"posted in {period.Label}", TileTone.Neutral),
            new(LedgerJson.Rupees(balance.PeriodDebitMinor),
                "moved through the period", TileTone.Neutral),
            new(balance.IsBalanced ? "Balanced" : $"Out by {LedgerJson.Rupees(balance.ImbalanceMinor)}",
                "trial balance", balance.IsBalanced ? TileTone.Good : TileTone.Critical),
            new(LedgerLabels.PeriodState(balance.PeriodState),
                $"period, {balance.PeriodStart:dd MMM} – {balance.PeriodEnd.AddDays(-1):dd MMM yyyy}",
                balance.PeriodState switch
                {
                    "open" => TileTone.Neutral,
                    "soft_closed" => TileTone.Warning,
                    _ => TileTone.Good,
                }),
        };

        InsightHost.Children.Add(InsightStrip.Build(this, insights));
    }

    /// <summary>
    /// The six accounts that moved most in the period, each a bar scaled to the largest movement,
    /// coloured and labelled Dr or Cr — the headline gives the totals but not the shape.
    /// </summary>
    private StackPanel MovementChart(TrialBalance trial)
    {
        var moved = trial.Lines
            .Where(line => line.PeriodNetMinor != 0)
            .OrderByDescending(line => Math.Abs(line.PeriodNetMinor))
            .Take(6)
            .ToArray();

        var host = new StackPanel();
        if (moved.Length == 0)
        {
            PaneFacts.Note(this, host, "No postings in this period.");
            return host;
        }

        var span = moved.Max(line => Math.Abs(line.PeriodNetMinor));
        var debit = ChartPrimitives.Token(this, "Accent");
        var credit = ChartPrimitives.Token(this, "Ok");

        foreach (var line in moved)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });

            var label = ChartPrimitives.Text(this, $"{line.AccountCode}  {line.AccountName}", "AxisLabel");
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(label, 0);
            row.Children.Add(label);

            // A positive net is a debit and a negative one a credit. Zero nets were filtered out
            // above.
            var isDebit = line.PeriodNetMinor > 0;
            // The scale is the largest movement among the six. With a largest of 500,000 minor
            // units, a line of 125,000 gives 0.25, a 20-pixel bar out of 80.
            var fraction = (double)Math.Abs(line.PeriodNetMinor) / span;
            var bars = new Grid { Height = 12, VerticalAlignment = VerticalAlignment.Center };
            bars.Children.Add(ChartPrimitives.Track(ChartPrimitives.Token(this, "Surface2"), 12));
            // Bars have a floor of 3 pixels so that the smallest movements stay visible.
            var bar = ChartPrimitives.HorizontalSegment(isDebit ? debit : credit, Math.Max(3, fraction * 80), 12, rounded: true);
            bar.HorizontalAlignment = HorizontalAlignment.Left;
            bars.Children.Add(bar);
            Grid.SetColumn(bars, 1);
            row.Children.Add(bars);

            var amount = ChartPrimitives.Text(this, $"{LedgerJson.Rupees(Math.Abs(line.PeriodNetMinor))} {(isDebit ? "Dr" : "Cr")}", "Figure");
            amount.HorizontalAlignment = HorizontalAlignment.Right;
            amount.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(amount, 2);
            row.Children.Add(amount);

            host.Children.Add(row);
        }

        return host;
    }

    // ---- the register ------------------------------------------------------------------------

    private void RenderRegister()
    {
        var awaiting = view?.IsQueue ?? false;

        ListTitle.Text = view?.Name ?? "Day book";
        VoucherGrid.Visibility = awaiting ? Visibility.Collapsed : Visibility.Visible;
        QueueGrid.Visibility = awaiting ? Visibility.Visible : Visibility.Collapsed;

        // The list is the same instance each time and raises no change events. Clearing the source
        // first forces the grouped view to rebuild from its current contents.
        VoucherGrid.ItemsSource = null;
        VoucherGrid.ItemsSource = register;

        // Paging applies only to the voucher register. It is hidden in the queue view and once the
        // cell reports no older page.
        LoadMoreButton.Visibility = nextCursor is null || awaiting ? Visibility.Collapsed : Visibility.Visible;

        if (awaiting)
        {
            RegisterNote.Text = reader is null
                ? "Nothing to read."
                : "Drafts approved and ready to post come first, then those waiting for a decision. The cell refuses a preparer deciding their own.";
            RegisterCount.Text = reader is null ? string.Empty : $"{queue.Count:N0} draft(s)";
            EmptyNote.Text = "Nothing is waiting. A draft another member submits appears here.";
            EmptyNote.Visibility = reader is not null && queue.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            return;
        }

        RegisterNote.Text = reader is null
            ? "Nothing to read."
            : period is null
                ? "Every posting, newest first."
                : $"Every posting in {period.Label}, newest first. Select one for its lines.";
        RegisterCount.Text = reader is null ? string.Empty : $"{register.Count:N0} voucher(s) shown{(nextCursor is null ? string.Empty : ", older ones available")}";
        EmptyNote.Text = "No postings of this kind in the period.";
        // The empty note waits for a completed read (readAt), so "no postings" is not claimed
        // while the first load is still running.
        EmptyNote.Visibility = reader is not null && readAt is not null && register.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- decisions ---------------------------------------------------------------------------

    private void RenderQueue()
    {
        QueueGrid.ItemsSource = null;
        QueueGrid.ItemsSource = queue;
        DecisionPanel.Visibility = view?.IsQueue ?? false ? Visibility.Visible : Visibility.Collapsed;
        RenderDecisionButtons();
    }

    private void RenderDecisionButtons()
    {
        var selected = QueueGrid.SelectedItem as DraftSummary;
        // Approve and reject apply only to a draft not yet approved, and post only to an approved
        // one. Both need the matching permission and a reader.
        var awaitingDecision = canApprove && selected is { IsApproved: false } && reader is not null;
        var postable = canPost && selected is { IsApproved: true } && reader is not null;

        ApproveButton.IsEnabled = awaitingDecision;
        RejectButton.IsEnabled = awaitingDecision;
        PostButton.IsEnabled = postable;
        ApproveButton.Visibility = awaitingDecision ? Visibility.Visible : Visibility.Collapsed;
        RejectButton.Visibility = ApproveButton.Visibility;
        PostButton.Visibility = postable ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- detail ------------------------------------------------------------------------------

    private void RenderDetail(Voucher? voucher)
    {
        DetailHeader.Children.Clear();
        PaneBody.Children.Clear();
        QueueNote.Visibility = Visibility.Collapsed;

        if (voucher is null)
        {
            LineGrid.ItemsSource = null;
            if (view?.IsQueue ?? false)
            {
                RenderDraft();
                return;
            }

            var idle = ChartPrimitives.Text(this, "Voucher", "CardTitle");
            idle.FontSize = 15;
            DetailHeader.Children.Add(idle);
            PaneFacts.Note(this, DetailHeader, "Select a posting in the day book to read its lines from the cell.");

            if (reader is not null && balance is not null)
            {
                PaneFacts.Heading(this, PaneBody, "Where the period moved");
                PaneBody.Children.Add(MovementChart(balance));
                PaneFacts.Note(this, PaneBody, "Dr grows an asset or expense, Cr a liability, equity or income.");
            }
            return;
        }

        // A voucher without a fiscal number is named by the start of its id — never a blank, never "#0".
        var numberLabel = voucher.FiscalNumber is { } fiscal
            ? $"#{fiscal}"
            : voucher.VoucherId.ToString("N")[..8];

        DetailHeader.Children.Add(ChartPrimitives.Text(this, $"{LedgerLabels.VoucherType(voucher.VoucherType)} {numberLabel}  ·  {voucher.BusinessDate:dd MMM yyyy}", "CardTitle"));
        var note = ChartPrimitives.Text(this, $"Posted {voucher.PostedAt.ToLocalTime():dd MMM yyyy HH:mm} by {LedgerLabels.Subject(voucher.ActorSubject)}{(voucher.ReversalOf is { } reversed ? $"  ·  reverses {reversed.ToString("N")[..8]}" : string.Empty)}", "CardNote");
        note.Margin = new Thickness(0, 3, 0, 0);
        DetailHeader.Children.Add(note);

        LineGrid.ItemsSource = voucher.Lines.Select(line =>
        {
            var name = accounts.TryGetValue(line.AccountId, out var account)
                ? $"{account.AccountCode}  ·  {account.AccountName}"
                : line.AccountId.ToString("N")[..8];
            return new VoucherLineRow(line, name);
        }).ToList();
    }

    private void RenderDraft()
    {
        var selected = QueueGrid.SelectedItem as DraftSummary;
        if (selected is null)
        {
            var idle = ChartPrimitives.Text(this, "Awaiting approval", "CardTitle");
            idle.FontSize = 15;
            DetailHeader.Children.Add(idle);
            PaneFacts.Note(this, DetailHeader, queue.Count == 0
                ? "Nothing is waiting. A draft another member submits appears here, and stays until it is approved and posted."
                : "Select a draft to see who prepared it and decide it, or post one already approved. The cell takes the decision: it refuses a preparer approving their own.");
            return;
        }

        var title = ChartPrimitives.Text(this, $"{selected.TypeLabel}  ·  {selected.BusinessDate:dd MMM yyyy}", "CardTitle");
        title.FontSize = 15;
        title.TextWrapping = TextWrapping.Wrap;
        DetailHeader.Children.Add(title);

        PaneFacts.Heading(this, DetailHeader, "Draft");
        PaneFacts.Fact(this, DetailHeader, "Amount", selected.AmountLabel);
        PaneFacts.Fact(this, DetailHeader, "Prepared by", selected.PreparerLabel);
        PaneFacts.Fact(this, DetailHeader, "Business date", selected.BusinessDate.ToString("dd MMM yyyy", CultureInfo.CurrentCulture));

        if (selected.IsApproved)
        {
            PaneFacts.PillFact(this, DetailHeader, "State", "approved, ready to post", TileTone.Good);
            PaneFacts.Note(this, DetailHeader, canPost
                ? "Post puts it in the books under its approval. A credit or debit note takes the next number of its financial year."
                : "Someone who posts to the ledger puts it in the books.");
            return;
        }

        PaneFacts.PillFact(this, DetailHeader, "State", "awaiting approval", TileTone.Warning);
        PaneFacts.Note(this, DetailHeader, canApprove
            ? "Approving it lets it be posted. The cell decides, and refuses the preparer approving their own work."
            : "Deciding a draft needs ledger.approve, which this subject does not hold.");
    }

    // ---- handlers ----------------------------------------------------------------------------

    private async void OnPeriodChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes the screen makes to its own selector, and re-selecting the current
        // period, which would otherwise refetch for nothing.
        if (settingSelectors || PeriodBox.SelectedItem is not Period chosen || chosen == period) return;

        period = chosen;
        await RefreshAsync(Restart());
    }

    private async void OnRefreshClicked(object sender, RoutedEventArgs e) => await RefreshAsync(Restart());

    private async void OnViewChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ViewList.SelectedItem is not LedgerViewOption option) return;

        var previousFilter = registerType;
        var wasAwaiting = view?.IsQueue ?? false;
        view = option;
        ActionNote.Text = string.Empty;

        // The queue lives in the same reads the registers do; only its rendering changes.
        if (option.IsQueue || (wasAwaiting && option.VoucherType == previousFilter))
        {
            RenderRegister();
            RenderQueue();
            RenderDetail(null);
            return;
        }

        // Before the control is loaded, or with no reader or period, there is nothing to fetch
        // yet, so only the rendering is updated.
        if (IsLoaded && reader is not null && period is not null)
        {
            await RefreshAsync(Restart());
            return;
        }

        RenderRegister();
        RenderQueue();
        RenderDetail(null);
    }

    private void OnNewVoucherClicked(object sender, RoutedEventArgs e)
    {
        ActionNote.Text = "Entering a voucher from this client is not built; vouchers are posted through the API today. Nothing was written.";
    }

    private async void OnLoadMoreClicked(object sender, RoutedEventArgs e)
    {
        if (reader is null || entity is null || nextCursor is null) return;

        // Disabled while the page is fetched, so a second click cannot ask for the same cursor
        // twice and append its page twice.
        LoadMoreButton.IsEnabled = false;
        var owner = loading;
        var result = await reader.ListVouchersAsync(entity.LegalEntityId, Filter(nextCursor));
        LoadMoreButton.IsEnabled = true;
        // A page asked for before the period, register or entity changed belongs to none of them now.
        if (!ReferenceEquals(owner, loading) || owner is { IsCancellationRequested: true }) return;

        if (!result.Ok)
        {
            failure = result.Failure;
            RenderState();
            return;
        }

        register.AddRange(result.Value.Items);
        nextCursor = result.Value.NextCursor;
        RenderRegister();
    }

    private async void OnVoucherSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (VoucherGrid.SelectedItem is not VoucherSummary selected || reader is null) { RenderDetail(null); return; }

        var result = await reader.GetVoucherAsync(selected.VoucherId);
        // The fetch above can finish after the operator has moved on. Its answer is used only
        // while the same voucher is still selected, so a slow reply never fills the pane for
        // another row.
        if (VoucherGrid.SelectedItem is not VoucherSummary { VoucherId: var id } || id != selected.VoucherId) return;

        RenderDetail(result.Value);
        if (!result.Ok)
        {
            DetailHeader.Children.Add(ChartPrimitives.Text(this, $"The cell answered {result.Failure!.Status} {result.Failure.Code}.", "CardNote"));
        }
    }

    private void OnQueueSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The outcome message is kept while nothing is selected, so a result shown after the
        // refresh that cleared the selection stays readable.
        if (QueueGrid.SelectedItem is not null) DecisionText.Text = string.Empty;
        RenderDecisionButtons();
        RenderDetail(null);
    }

    private async void OnApproveClicked(object sender, RoutedEventArgs e) => await DecideAsync(approve: true);
    private async void OnRejectClicked(object sender, RoutedEventArgs e) => await DecideAsync(approve: false);
    private async void OnPostClicked(object sender, RoutedEventArgs e) => await PostAsync();

    /// <summary>
    /// Posts the approved draft, under the series its number comes from when its class is numbered.
    ///
    /// The draft is read again for the version the post is conditioned on and the approval it is
    /// posted under. When the cell answers <c>posting_approval_invalid</c> — the approval ran out —
    /// the draft is sent back for approval rather than left approved against an approval that is
    /// no longer valid.
    /// </summary>
    private async Task PostAsync()
    {
        if (reader is null || QueueGrid.SelectedItem is not DraftSummary selected || !selected.IsApproved || entity is null) return;

        PostButton.IsEnabled = false;
        DecisionText.SetResourceReference(Control.ForegroundProperty, "Muted");
        DecisionText.Text = "Posting…";
        DecisionText.ToolTip = null;

        var what = $"the {selected.TypeLabel.ToLower(CultureInfo.CurrentCulture)} of {selected.BusinessDate:dd MMM yyyy} for {LedgerJson.Rupees(selected.AmountMinor)}";

        // The draft is read again for the concurrency version and the approval event the post is
        // conditioned on. The values in the summary row may be stale.
        var detail = await reader.GetDraftAsync(selected.DraftId);
        if (!detail.Ok)
        {
            PostRefused(detail.Failure!);
            return;
        }

        LedgerSeries? series = null;
        // Only draft classes with a numbering series need one. Any other class posts with a null
        // series.
        if (NumberSeries.Classes.Any(draftClass => draftClass.Type == selected.VoucherType))
        {
            series = await SeriesForAsync(reader, entity.LegalEntityId, selected.VoucherType, selected.BusinessDate);
            if (series is null)
            {
                // The year's numbering is not open and could not be opened here: say so rather than
                // guess a prefix nobody chose.
                DecisionText.SetResourceReference(Control.ForegroundProperty, "Crit");
                DecisionText.Text = $"Nothing was posted: {NumberSeries.YearTag(NumberSeries.YearOf(selected.BusinessDate))} numbering for {selected.TypeLabel.ToLower(CultureInfo.CurrentCulture)}s is not open. Someone who sets up the books opens it by saving Where sales post on the Sales screen once.";
                RenderDecisionButtons();
                return;
            }
        }

        var posted = await reader.PostDraftAsync(selected.DraftId, detail.Value.ConcurrencyVersion, detail.Value.ApprovalEventId, series?.SeriesId);

        // An expired approval is moved to approval_expired and then submitted again, in that
        // order. The second step runs only if the first succeeded.
        if (!posted.Ok && posted.Failure!.Code == "posting_approval_invalid")
        {
            var sentBack = await reader.TransitionDraftAsync(selected.DraftId, "approval_expired", "The approval ran out before it was posted.");
            if (sentBack.Ok)
            {
                sentBack = await reader.TransitionDraftAsync(selected.DraftId, "submitted");
            }

            if (sentBack.Ok)
            {
                DecisionText.SetResourceReference(Control.ForegroundProperty, "Warn");
                DecisionText.Text = $"Nothing was posted: the approval of {what} had run out (an approval lasts four hours), so it has gone back for approval. Post it once it is approved again.";
                DecisionText.ToolTip = "posting_approval_invalid";
                await RefreshAsync(Restart());
            }
            else
            {
                // If sending it back fails, the original post refusal is the one explained, not
                // the failure of the send-back.
                PostRefused(posted.Failure!);
            }

            return;
        }

        if (!posted.Ok)
        {
            PostRefused(posted.Failure!);
            return;
        }

        // A number is quoted only when the cell allotted one and a series was used, so its prefix
        // is known.
        var number = posted.Value.FiscalNumber is { } allotted && series is not null
            ? $" as {series.SeriesPrefix}{allotted}"
            : string.Empty;

        DecisionText.SetResourceReference(Control.ForegroundProperty, "Ok");
        DecisionText.Text = $"Posted {what}{number}. It is in the books now.";
        DecisionText.ToolTip = $"voucher {posted.Value.VoucherId:D}";
        await RefreshAsync(Restart());
    }

    /// <summary>
    /// The series a posting is numbered under: the class's series for the draft's financial year,
    /// preferring the one whose prefix the current prices name. When none is found, the year is
    /// opened once and looked up again; when opening fails there is none.
    /// </summary>
    private static async Task<LedgerSeries?> SeriesForAsync(ILedgerReader ledger, Guid legalEntityId, string documentClass, DateOnly on)
    {
        var year = NumberSeries.YearOf(on);

        // At most two lookups. The year is opened between them, and only once.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var series = await ledger.ListSeriesAsync(legalEntityId);
            if (series is not { Ok: true, Value: { } open })
            {
                return null;
            }

            var current = NumberSeries.Current(open);

            var found = open
                .Where(item => item.DocumentClass == documentClass && item.FiscalYearStartYear == year)
                .OrderByDescending(item => current is { } pair && item.SeriesPrefix == NumberSeries.Prefix(pair.Prices[documentClass], year))
                .ThenByDescending(item => current is { } pair && NumberSeries.CodeOf(item.SeriesPrefix) == pair.Prices[documentClass])
                .FirstOrDefault();
            // Returns what was found on the first pass, the result of the second pass whatever it
            // is, or null when there is no current pairing to open a year with.
            if (found is not null || attempt > 0 || current is not { } pairing)
            {
                return found;
            }

            // Only the failure matters. On success the loop lists the series again to find the
            // newly opened one.
            var (_, failed) = await NumberSeries.OpenYearAsync(ledger, legalEntityId, year, pairing.Item1, pairing.Prices);
            if (failed is not null)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Says in words why a post was refused, with the cell's code and status in the tooltip.
    /// </summary>
    private void PostRefused(CellFailure failed)
    {
        DecisionText.SetResourceReference(Control.ForegroundProperty, "Crit");
        // The statuses with their own wording are checked first. Any other refusal is worded by
        // the shared describer.
        DecisionText.Text = $"Nothing was posted: {failed.Status switch
        {
            403 => "posting to the ledger needs the ledger-poster role. Ask your administrator if you need it.",
            FailureStatus.Transport => "the company server could not be reached. Check the internet connection and try again.",
            409 => "someone changed or posted this draft meanwhile. Refresh to see where it stands.",
            _ => SalesWords.Describe(failed),
        }}";
        // Invariant culture keeps the code and status in the same form whatever the UI culture.
        DecisionText.ToolTip = string.Create(CultureInfo.InvariantCulture, $"{failed.Code} (HTTP {failed.Status})");
        RenderDecisionButtons();
    }

    /// <summary>
    /// Approves or rejects the selected draft. The cell decides — it refuses a preparer deciding
    /// their own work — and a refusal is put into words.
    /// </summary>
    private async Task DecideAsync(bool approve)
    {
        if (reader is null || QueueGrid.SelectedItem is not DraftSummary selected) return;

        ApproveButton.IsEnabled = false;
        RejectButton.IsEnabled = false;
        DecisionText.SetResourceReference(Control.ForegroundProperty, "Muted");
        DecisionText.Text = approve ? "Approving…" : "Sending it back…";

        var what = $"the {selected.TypeLabel.ToLower(CultureInfo.CurrentCulture)} of {selected.BusinessDate:dd MMM yyyy} for {LedgerJson.Rupees(selected.AmountMinor)}";

        // The preparer rule and any other rule are left to the cell. Only its answer is reported
        // here.
        var decided = await reader.DecideDraftAsync(selected.DraftId, approve);
        if (decided.Ok)
        {
            DecisionText.SetResourceReference(Control.ForegroundProperty, "Ok");
            DecisionText.Text = approve
                ? $"You approved {what}. It is ready to post: select it again and choose Post."
                : $"You sent back {what}. It is with the person who prepared it as a draft again.";
            DecisionText.ToolTip = string.Create(CultureInfo.InvariantCulture, $"event {decided.Value.EventId:D}");

            // The cell is asked again rather than the row being rewritten here to agree with what was just sent.
            await RefreshAsync(Restart());
            return;
        }

        var failed = decided.Failure!;
        DecisionText.SetResourceReference(Control.ForegroundProperty, "Crit");
        // Status 403 and 0 are matched before any code test, so a permission or connection failure
        // is never read as a self-approval or conflict.
        DecisionText.Text = failed.Status switch
        {
            403 => "You don't have permission to approve ledger entries. Ask your administrator if you need it.",
            FailureStatus.Transport => "The company server could not be reached. Check the internet connection and try again.",
            _ when failed.Code.Contains("self", StringComparison.Ordinal) || failed.Code == "posting_approval_invalid"
                => "Someone other than the person who prepared this entry must approve it. Ask a colleague who approves entries.",
            _ when failed.Code.Contains("conflict", StringComparison.Ordinal) || failed.Code.Contains("version", StringComparison.Ordinal)
                => "Someone else decided this entry meanwhile. Refresh to see where it stands.",
            _ => $"This entry could not be {(approve ? "approved" : "sent back")}. Refresh and try again; if it happens again, contact support.",
        };
        DecisionText.ToolTip = string.Create(CultureInfo.InvariantCulture, $"{failed.Code} (HTTP {failed.Status})");
        RenderDecisionButtons();
    }
}
