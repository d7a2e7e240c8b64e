/*
 * Fills a company's home screen from several domain services and turns what it reads into insight
 * tiles, a setup checklist and an attention list. Bind stores the sources and calls Load, which
 * the Refresh button also calls. Load starts every read at once, waits for all of them, then hands
 * the combined facts to HomeDigest and the Render methods. The generation counter lets a later
 * Load make an earlier, still-running one drop its results. Every row and tile built here ends in
 * Go, which raises NavigateRequested for the host, and LayoutCards rearranges the cards when the
 * width or the setup card's visibility changes.
 */
using System.Globalization;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Arap;
using Dalvodor.Windows.ClientGate.Domain.Home;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Domain.Sales;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Overview — the screen a company opens to.
/// </summary>
public partial class HomeView : UserControl
{
    /// <summary>
    /// Services for the bound company, or null when nothing is bound; Load copies it at the start
    /// of each pass, so a rebind takes effect on the next load.
    /// </summary>
    private HomeSources? sources;
    /// <summary>
    /// Counts Load passes; each pass keeps its own number and, after its awaits, carries on only
    /// while that number is still the latest.
    /// </summary>
    private int generation;

    public HomeView()
    {
        InitializeComponent();
    }

    /// <summary>Asked to open a place, from a watched item or a setup step. The host routes it.</summary>
    public event EventHandler<HomeTarget>? NavigateRequested;

    /// <summary>
    /// Passing null leaves the screen with just a greeting and the date; any other value triggers a
    /// full read straight away.
    /// </summary>
    public void Bind(HomeSources? bound)
    {
        sources = bound;
        Load();
    }

    private void OnRefreshClicked(object sender, RoutedEventArgs e) => Load();

    private void OnWorkAction(object sender, RoutedEventArgs e)
    {
        // The button's Tag names a HomeTarget member, such as "Sales"; a missing, non-string or
        // unparsable tag does nothing.
        if (sender is Button { Tag: string tag }
            && Enum.TryParse(tag, out HomeTarget target))
        {
            Go(target);
        }
    }

    /// <summary>
    /// Each resize of the cards grid chooses again between one and two columns from the new width.
    /// </summary>
    private void OnCardsSizeChanged(object sender, SizeChangedEventArgs e) => LayoutCards(e.NewSize.Width);

    /// <summary>
    /// Setup and work read as one column on a window someone drags small, and as two columns
    /// once there is room — so neither panel ends up narrow against a tall neighbour.
    /// </summary>
    private void LayoutCards(double width)
    {
        // Two columns appear only at 960 or wider and only while the setup card shows, since a
        // lone work card has nothing to sit beside. At 1200 wide, the 20-wide gap leaves 1180,
        // split 1.3 to 1, so setup gets about 667 and work about 513.
        bool sideBySide = width >= 960 && SetupCard.Visibility == Visibility.Visible;
        SetupColumn.Width = sideBySide ? new GridLength(1.3, GridUnitType.Star) : new GridLength(1, GridUnitType.Star);
        CardsGap.Width = new GridLength(sideBySide ? 20 : 0);
        WorkColumn.Width = sideBySide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);

        // The narrow layout moves the work section under the setup card, in column 0 and row 1,
        // with a 20-unit top margin taking the place of the gap column.
        Grid.SetColumn(WorkSection, sideBySide ? 2 : 0);
        Grid.SetRow(WorkSection, sideBySide ? 0 : 1);
        WorkSection.Margin = new Thickness(0, sideBySide ? 0 : 20, 0, 0);
    }

    private async void Load()
    {
        // checked makes the counter throw instead of wrapping, so a wrapped value can never match
        // an older pass.
        int mine = checked(generation + 1);
        generation = mine;

        // One timestamp drives the greeting, the date line, the day used for money due and the
        // "Read at" time, so they all agree.
        DateTime started = DateTime.Now;
        GreetingText.Text = HomeDigest.Greeting(started);

        HomeSources? bound = sources;
        if (bound is null)
        {
            // With nothing bound, the date stands alone and every company-specific panel is
            // cleared or hidden.
            ContextText.Text = started.ToString("dddd, d MMMM", CultureInfo.CurrentCulture);
            InsightHost.Children.Clear();
            SetupCard.Visibility = Visibility.Collapsed;
            AttentionSection.Visibility = Visibility.Collapsed;
            QuickActions.Visibility = Visibility.Collapsed;
            StatusText.Text = string.Empty;
            return;
        }

        ContextText.Text = $"{bound.CompanyName}  ·  {started:dddd, d MMMM}";
        StatusText.Text = "Reading your company…";
        // The button stays disabled until the latest pass finishes; a pass overtaken by a newer
        // one returns before re-enabling it and leaves that to the newer pass.
        RefreshButton.IsEnabled = false;

        DateOnly today = DateOnly.FromDateTime(started);

        // Everything is read at once and collected together. Each read is allowed to fail on its
        // own: one domain that is not set up yet must never stand between the user and the rest of
        // their company.
        Guid? tenant = bound.EntityId;
        // Stock, purchases, sales and money need the entity id. Without the id or the service, the
        // task is an already-completed null, and that tile and fact are left out.
        Task<CellResult<StockSummary>?> stock = bound.Inventory is { } inventory && tenant is { } stockTenant
            ? Read(inventory.SummarizeAsync(stockTenant))
            : Task.FromResult<CellResult<StockSummary>?>(null);
        Task<CellResult<PurchaseSummary>?> purchases = bound.Purchases is { } purchasing && tenant is { } purchaseTenant
            ? Read(purchasing.SummarizeAsync(purchaseTenant))
            : Task.FromResult<CellResult<PurchaseSummary>?>(null);
        Task<CellResult<SalesSummary>?> sales = bound.Sales is { } selling && tenant is { } salesTenant
            ? Read(selling.SummarizeAsync(salesTenant))
            : Task.FromResult<CellResult<SalesSummary>?>(null);
        Task<CellResult<ArapSummary>?> money = bound.Arap is { } ar && tenant is { } arTenant
            ? Read(ar.SummaryAsync(arTenant, today))
            : Task.FromResult<CellResult<ArapSummary>?>(null);
        // BOMs, items, sites and warehouses take no entity id; a null service yields a null task,
        // which Read turns into a null result.
        Task<CellResult<IReadOnlyList<Domain.Manufacturing.BomSummary>>?> boms =
            Read(bound.Boms?.ListAsync());
        // Only the first page of up to 200 items is read; the setup facts count that page and
        // learn from NextCursor whether more exist.
        Task<CellResult<Domain.Masters.ItemPage>?> items = Read(bound.Masters?.ListItemsAsync(
            new Domain.Masters.ItemFilter(Search: null, CategoryKey: null, State: null, Limit: 200)));
        Task<CellResult<IReadOnlyList<Domain.Masters.Site>>?> sites = Read(bound.Setup?.ListSitesAsync());
        Task<CellResult<IReadOnlyList<Domain.Masters.Warehouse>>?> warehouses = Read(bound.Setup?.ListWarehousesAsync());

        // All eight tasks were started above, so the reads overlap. ConfigureAwait(true) resumes
        // on the UI thread, which every control update below needs.
        await Task.WhenAll(stock, purchases, sales, money, boms, items, sites, warehouses).ConfigureAwait(true);

        // A newer Load started while this one waited; its results win, so these are discarded
        // without touching the screen.
        if (mine != generation) return;
        RefreshButton.IsEnabled = true;

        // Null or failed cells become null facts, and RenderInsights skips the tiles for those
        // facts.
        var facts = new HomeFacts(
            stock.Result?.Value, purchases.Result?.Value, sales.Result?.Value,
            money.Result?.Value, boms.Result?.Value);

        // Only a returned cell whose Ok is false marks the page incomplete; a null result, from an
        // unbound source or from Read catching an HttpRequestException, does not.
        bool incomplete =
            stock.Result is not (null or { Ok: true })
            || purchases.Result is not (null or { Ok: true })
            || sales.Result is not (null or { Ok: true })
            || money.Result is not (null or { Ok: true })
            || boms.Result is not (null or { Ok: true })
            || items.Result is not (null or { Ok: true })
            || sites.Result is not (null or { Ok: true })
            || warehouses.Result is not (null or { Ok: true });

        // Counts fall back to 0 when a read gives nothing, so a missing read counts as having
        // none.
        var setup = new SetupFacts(
            Companies: bound.Entities,
            Sites: sites.Result?.Value?.Count ?? 0,
            Warehouses: warehouses.Result?.Value?.Count ?? 0,
            Items: items.Result?.Value?.Items.Count ?? 0,
            Boms: boms.Result?.Value?.Count ?? 0,
            MoreItems: items.Result?.Value?.NextCursor is not null);

        RenderInsights(facts);
        RenderSetup(HomeDigest.Setup(setup), bound.SettingUp);

        // While the company is still being set up, attention and quick actions stay hidden and the
        // attention list is not computed.
        AttentionSection.Visibility = bound.SettingUp ? Visibility.Collapsed : Visibility.Visible;
        QuickActions.Visibility = bound.SettingUp ? Visibility.Collapsed : Visibility.Visible;
        if (!bound.SettingUp)
        {
            RenderAttention(HomeDigest.Attention(facts), incomplete);
        }

        // Incomplete takes priority over the setup note, so the user always learns that the page
        // may be partial.
        StatusText.Text = incomplete
            ? "Some parts could not be read just now, so this page may be missing something. Press Refresh to try again."
            : bound.SettingUp
                ? $"Purchasing, stock and sales open once setup is approved.  ·  Read at {started:t}"
                : $"Read at {started:t}  ·  F5 reads again";
    }

    private void RenderInsights(HomeFacts facts)
    {
        // At most four tiles are added, two of them from the money summary, so a capacity of 6 is
        // enough.
        var insights = new List<InsightItem>(6);

        if (facts.Stock is { } stock)
        {
            insights.Add(new InsightItem(
                LedgerJson.Rupees(stock.TotalValueMinor), "in stock", TileTone.Neutral,
                () => Go(HomeTarget.Stock), "Open stock"));
        }

        if (facts.Sales is { } selling)
        {
            insights.Add(new InsightItem(
                LedgerJson.Rupees(selling.InvoicedThisMonthMinor), "invoiced this month", TileTone.Neutral,
                () => Go(HomeTarget.Sales), "Open sales"));
        }

        // Receivable and payable each switch to the warning tone when their overdue part is above
        // zero; a single overdue minor unit is enough.
        if (facts.Money is { } balances)
        {
            insights.Add(new InsightItem(
                LedgerJson.Rupees(balances.ReceivableMinor), "customers owe you",
                balances.ReceivableOverdueMinor > 0 ? TileTone.Warning : TileTone.Neutral,
                () => Go(HomeTarget.Money), "Open money owed to you"));
            insights.Add(new InsightItem(
                LedgerJson.Rupees(balances.PayableMinor), "you owe suppliers",
                balances.PayableOverdueMinor > 0 ? TileTone.Warning : TileTone.Neutral,
                () => Go(HomeTarget.Money), "Open money you owe"));
        }

        // The strip is rebuilt on each pass; with no facts at all, the host stays empty rather
        // than showing a blank strip.
        InsightHost.Children.Clear();
        if (insights.Count > 0)
        {
            InsightHost.Children.Add(InsightStrip.Build(this, insights));
        }
    }

    private void RenderSetup(IReadOnlyList<SetupStep> steps, bool setupOnly)
    {
        // An empty list counts as complete (0 == 0), which hides the card unless the company is in
        // setup-only mode.
        int done = steps.Count(step => step.Done);
        bool complete = done == steps.Count;
        SetupCard.Visibility = setupOnly || !complete ? Visibility.Visible : Visibility.Collapsed;
        // The layout runs again now because showing or hiding the setup card changes whether two
        // columns apply, and no size change fires for that.
        LayoutCards(MainCards.ActualWidth);

        SetupTitle.Text = complete ? "Your company is set up" : "Finish setting up";
        SetupNote.Text = complete
            ? "Everything a first transaction needs is in place. You can change any of it later."
            : "A few steps get your company ready. Each one opens the screen where you do it.";
        // Formatting with the current culture writes the counts the way the user's locale writes
        // numbers, as in "2 of 5 done".
        SetupProgressText.Text = string.Create(CultureInfo.CurrentCulture, $"{done} of {steps.Count} done");

        // The bar is sized after layout, against the track it fills.
        SetupFill.Width = 0;
        // Loaded priority runs after layout, when the track has its real ActualWidth. A 300-wide
        // track with 2 of 5 done gives a 120-wide fill; with no steps the fill stays 0.
        SetupFill.Dispatcher.BeginInvoke(
            () =>
            {
                double track = ((System.Windows.FrameworkElement)SetupFill.Parent).ActualWidth;
                SetupFill.Width = steps.Count == 0 ? 0 : track * done / steps.Count;
            },
            DispatcherPriority.Loaded);

        SetupSteps.Children.Clear();
        int number = 0;
        foreach (SetupStep step in steps)
        {
            // Numbers follow position in the list, so the third step shows 3 even when the steps
            // before it are done.
            number++;
            bool stepDone = step.Done;
            // Done steps get a check glyph on the OK tint; open steps get their number on the
            // setup tint.
            Border marker = Chip(this, stepDone ? "OkSoft" : "TintSetupSoft");
            if (stepDone)
            {
                marker.Child = Glyph(this, "\uE73E", "Ok");
            }
            else
            {
                TextBlock numeral = ChartPrimitives.Text(this, number.ToString(CultureInfo.CurrentCulture), "CardPrimary");
                numeral.HorizontalAlignment = HorizontalAlignment.Center;
                numeral.VerticalAlignment = VerticalAlignment.Center;
                numeral.SetResourceReference(TextBlock.ForegroundProperty, "TintSetup");
                marker.Child = numeral;
            }

            SetupSteps.Children.Add(Row(marker,
                step.Title,
                step.Detail,
                word: stepDone ? "Done" : "Open",
                ink: stepDone ? "Ok" : "Accent",
                step.Target));
        }
    }

    private void RenderAttention(IReadOnlyList<AttentionItem> items, bool incomplete)
    {
        AttentionRows.Children.Clear();

        if (items.Count == 0)
        {
            // "Nothing is joined" is not the same as "everything is fine" — a domain that failed to
            // load may be holding an overdue invoice — so the two are not reported the same way.
            Border marker = Chip(this, incomplete ? "WarnSoft" : "OkSoft");
            marker.Child = Glyph(this, incomplete ? "\uE7BA" : "\uE73E", incomplete ? "Warn" : "Ok");
            Grid allClear = RowGrid(
                marker,
                incomplete ? "Some records could not be checked" : "All clear",
                incomplete
                    ? "Refresh before relying on this summary. Some parts of your company could not be read."
                    : "No overdue money, low-stock alerts or pending reviews in the records checked.",
                this);
            // This row is a plain grid, not a Row button, so it is not clickable and has no target
            // to open.
            allClear.Margin = new Thickness(18, 13, 18, 13);
            AttentionRows.Children.Add(allClear);
            return;
        }

        foreach (AttentionItem item in items)
        {
            (string glyph, string ink) = Look(item.Target);
            // The chip background adds a "Soft" suffix to the tint key, so TintMoney becomes
            // TintMoneySoft, while the glyph keeps the full tint.
            Border marker = Chip(this, ink + "Soft");
            marker.Child = Glyph(this, glyph, ink);

            (string word, string brush) = item.Tone switch
            {
                AttentionTone.Critical => ("Late", "Crit"),
                AttentionTone.Warning => ("To do", "Warn"),
                _ => ("Waiting", "Muted"),
            };

            // Each row gets a state word and brush from its tone and opens its item's target when
            // clicked.
            AttentionRows.Children.Add(Row(marker, item.Text, item.Detail, word, brush, item.Target));
        }
    }

    /// <summary>One row that opens the place it talks about — the whole point of the panel.</summary>
    private Button Row(Border chip, string title, string detail, string word, string ink, HomeTarget target)
    {
        // RowGrid supplies the chip and text in columns 0 and 1; the two auto columns added here
        // hold the state word and the arrow.
        Grid content = RowGrid(chip, title, detail, this);
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        TextBlock state = ChartPrimitives.Text(this, word, "CardSecondary");
        state.FontSize = 12.5;
        state.FontWeight = FontWeights.SemiBold;
        state.SetResourceReference(TextBlock.ForegroundProperty, ink);
        state.VerticalAlignment = VerticalAlignment.Center;
        state.Margin = new Thickness(16, 0, 10, 0);
        Grid.SetColumn(state, 2);
        content.Children.Add(state);

        TextBlock arrow = Glyph(this, "\uE76C", "Muted");
        arrow.FontSize = 11;
        Grid.SetColumn(arrow, 3);
        content.Children.Add(arrow);

        var row = new Button
        {
            Style = (Style)FindResource("HomeRow"),
            Content = content,
            ToolTip = detail,
        };
        // Screen readers hear the title, detail and state as one sentence, since on screen they
        // are separate text blocks.
        System.Windows.Automation.AutomationProperties.SetName(
            row,
            $"{title}. {detail} {word}.");
        // The lambda captures target, so each row opens its own place.
        row.Click += (_, _) => Go(target);
        return row;
    }

    /// <summary>The text and glyph grid shared by the work and setup rows, without the arrow.</summary>
    private static Grid RowGrid(Border chip, string title, string detail, FrameworkElement scope)
    {
        // The chip sits in column 0 by default; the text column takes the remaining width and
        // wraps long titles and details.
        var content = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        content.Children.Add(chip);

        var copy = new StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        TextBlock heading = ChartPrimitives.Text(scope, title, "CardPrimary");
        heading.FontSize = 14;
        heading.FontWeight = FontWeights.SemiBold;
        heading.TextWrapping = TextWrapping.Wrap;
        copy.Children.Add(heading);

        TextBlock body = ChartPrimitives.Text(scope, detail, "CardSecondary");
        body.FontSize = 12.5;
        body.Margin = new Thickness(0, 2, 0, 0);
        body.TextWrapping = TextWrapping.Wrap;
        copy.Children.Add(body);

        Grid.SetColumn(copy, 1);
        content.Children.Add(copy);
        return content;
    }

    private static Border Chip(FrameworkElement scope, string background)
    {
        var chip = new Border
        {
            Style = (Style)scope.FindResource("IconChip"),
            Width = 34,
            Height = 34,
            CornerRadius = new CornerRadius(9),
        };
        // A resource reference follows later changes to that resource instead of copying the brush
        // once.
        chip.SetResourceReference(Border.BackgroundProperty, background);
        return chip;
    }

    private static TextBlock Glyph(FrameworkElement scope, string glyph, string ink)
    {
        TextBlock icon = ChartPrimitives.Text(scope, glyph, "Glyph");
        icon.FontSize = 15;
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        // The colour comes from the ink resource key and is tracked the same way as the chip
        // background.
        icon.SetResourceReference(TextBlock.ForegroundProperty, ink);
        return icon;
    }

    /// <summary>Icon glyph and tint token for a tile or notice, by what it opens.</summary>
    private static (string Glyph, string Ink) Look(HomeTarget target) => target switch
    {
        HomeTarget.Stock => ("\uE7B8", "TintStock"),
        HomeTarget.Purchases => ("\uE7BF", "TintBuy"),
        HomeTarget.Sales => ("\uE8A1", "TintSell"),
        HomeTarget.Money => ("\uE8C7", "TintMoney"),
        HomeTarget.Boms => ("\uE8EC", "TintMake"),
        _ => ("\uE825", "TintSetup"),
    };

    /// <summary>
    /// With no subscriber, the request is dropped.
    /// </summary>
    private void Go(HomeTarget target) => NavigateRequested?.Invoke(this, target);

    /// <summary>A domain that could not be read today shows as the others, not as a broken screen.</summary>
    private static async Task<T?> Read<T>(Task<T>? read)
        where T : class
    {
        // A missing source gives a null task, which is reported as a null result, the same as a
        // request that failed over HTTP.
        if (read is null)
        {
            return null;
        }

        // Only HttpRequestException is absorbed here; any other exception passes on to whatever
        // awaits this task.
        try
        {
            // ConfigureAwait(true) returns the result on the UI thread that started the read.
            return await read.ConfigureAwait(true);
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }
}
