/*
 * Shows a tenant's work orders as a list that can be narrowed by a view, a search term and a sort
 * order, with summary tiles above it and a detail pane for the selected row. Show must run first:
 * it stores the snapshot, turns each order into a row, rebuilds the view list and tiles, then
 * calls ApplyFilter. ApplyFilter selects a row, and that selection drives RenderDetail. Every
 * change handler returns early while no snapshot is stored, and a theme change simply runs Show
 * again. The action buttons only post a note and never change an order.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Production work orders: which jobs are open, which are late, and which are stopped.
/// </summary>
/// <remarks>
/// The Complete and Release buttons write nothing, and say so. Both would write a lifecycle
/// event, and the only writer of those events is MFG-01, which is not built. The note under
/// them names what would have to be built first.
/// </remarks>
public partial class ProductionView : UserControl
{
    private const string AllGlyph = "\uE71D";

    private const string JobGlyph = "\uE7B8";

    private const string WaitingGlyph = "\uE7BA";

#pragma warning disable CA1861
    /// <summary>
    /// ApplyFilter switches on the selected index of this list (1 scheduled date, 2 largest, 3 by
    /// product, anything else most urgent), so reordering or inserting entries changes which sort
    /// each label runs.
    /// </summary>
    private static readonly string[] SortOrders =
    [
        "Most urgent first",
        "Scheduled date",
        "Largest first",
        "By product",
    ];
#pragma warning restore CA1861

    /// <summary>
    /// Every row built from the current snapshot. Each view's count and filter reads from this
    /// list.
    /// </summary>
    private IReadOnlyList<WorkOrderRow> rows = [];

    /// <summary>
    /// The rows left after the view, the search term and the sort are applied, in display order.
    /// This is what the grid shows and what the list note totals.
    /// </summary>
    private IReadOnlyList<WorkOrderRow> visible = [];

    /// <summary>
    /// Rebuilt with new option objects on every Show, so Open finds views by name rather than by
    /// reference.
    /// </summary>
    private List<WorkOrderViewOption> views = [];

    private TenantSnapshot? snapshot;

    public ProductionView()
    {
        InitializeComponent();
        // Setting the index here raises the sort change event before any snapshot exists, which is
        // why OnSortChanged returns when the snapshot is null.
        SortBox.ItemsSource = SortOrders;
        SortBox.SelectedIndex = 0;

        Theme.Changed += OnThemeChanged;
        // Removing the handler on unload stops this view from rebuilding after it has left the
        // tree.
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
    }

    public void Show(TenantSnapshot tenant)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        snapshot = tenant;

        // ToDictionary throws if two items share a code, and the lookup below throws if an order
        // names a product code that has no item, so every order's product must be present exactly
        // once.
        var items = tenant.Items.ToDictionary(item => item.Code, StringComparer.Ordinal);
        rows = [.. tenant.WorkOrders.Select(order => new WorkOrderRow(
            order,
            items[order.ProductItemCode],
            tenant.AsAt,
            ChartPrimitives.Token(this, order.IsLate(tenant.AsAt) ? "Crit" : "Ink")))];

        // BuildViews must come before ApplyFilter, because ApplyFilter does nothing until the view
        // list has a selected item.
        BuildViews();
        RenderInsight(tenant);
        ApplyFilter();
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        if (snapshot is not null)
        {
            // Running Show again rebuilds rows, views and tiles, so every brush fetched through
            // ChartPrimitives.Token is fetched again under the new theme.
            Show(snapshot);
        }
    }

    /// <remarks>
    /// The grid is grouped by stage only under the broad views, All and Open. Filtered to one
    /// status the rows would otherwise land under headings that all read the same.
    /// </remarks>
    private void BuildViews()
    {
        views =
        [
            new WorkOrderViewOption("All work orders", AllGlyph, "Ink2", _ => true, grouped: true),
            new WorkOrderViewOption(
                "Open",
                JobGlyph,
                "Accent",
                row => row.Order.Status != WorkOrderStatus.Completed,
                grouped: true),
            new WorkOrderViewOption("Late", WaitingGlyph, "Warn", row => row.IsLate),
            new WorkOrderViewOption(
                "Held",
                WaitingGlyph,
                "Crit",
                row => row.Order.Status == WorkOrderStatus.Held),
            new WorkOrderViewOption(
                "Completed",
                JobGlyph,
                "Ok",
                row => row.Order.Status == WorkOrderStatus.Completed),
        ];

        foreach (var view in views)
        {
            // Each count is taken against the full row set, not the current search, so the numbers
            // beside the views stay the same while the user types.
            view.Count = rows.Count(view.Match);
            view.GlyphBrush = ChartPrimitives.Token(this, view.BrushKey);
        }

        // The index is read before ItemsSource is replaced, since replacing it clears the
        // selection. On the first build the index is -1 and Math.Max turns it into 0, which
        // selects All; after a rebuild with Late selected, index 3 stays selected.
        var previous = Math.Max(0, ViewList.SelectedIndex);
        ViewList.ItemsSource = views;
        ViewList.SelectedIndex = previous;
    }

    private void RenderInsight(TenantSnapshot tenant)
    {
        var open = ProductionQueries.Open(tenant.WorkOrders);
        var late = ProductionQueries.Late(tenant.WorkOrders, tenant.AsAt);
        var outstanding = ProductionQueries.OutstandingQuantity(tenant.WorkOrders);
        var scrapRate = ProductionQueries.ScrapRate(tenant.WorkOrders);
        var held = tenant.WorkOrders.Count(order => order.Status == WorkOrderStatus.Held);

        // Three tiles jump to a view by name through Open; the scrap tile has no action.
        var items = new List<InsightItem>
        {
            new(
                outstanding.ToString("N0", CultureInfo.CurrentCulture),
                $"packs still to build across {open.Count:N0} open orders",
                TileTone.Neutral,
                () => Open("Open"),
                "Show the open work orders"),
            new(
                late.Count.ToString("N0", CultureInfo.CurrentCulture),
                "late",
                late.Count == 0 ? TileTone.Good : TileTone.Warning,
                () => Open("Late"),
                "Show the jobs behind their schedule"),
            new(
                held.ToString("N0", CultureInfo.CurrentCulture),
                "held",
                held == 0 ? TileTone.Good : TileTone.Critical,
                () => Open("Held"),
                "Show the jobs stopped on a quality or material problem"),
            new(
                scrapRate.ToString("P1", CultureInfo.CurrentCulture),
                "scrap across completed jobs",
                scrapRate <= 0.05 ? TileTone.Good : TileTone.Warning),
        };

        // Clearing first keeps the tiles from stacking up on each theme change or new snapshot.
        InsightHost.Children.Clear();
        InsightHost.Children.Add(InsightStrip.Build(this, items));
    }

    private void Open(string viewName)
    {
        // The name has to match a view name from BuildViews exactly; if none does, the selection
        // is left as it is.
        var match = views.Find(view => view.Name == viewName);
        if (match is not null)
        {
            // Setting the selection raises OnViewChanged, and that handler refreshes the list.
            ViewList.SelectedItem = match;
        }
    }

    private void OnViewChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection events can fire while the control is still being built, before Show has stored
        // a snapshot.
        if (snapshot is not null)
        {
            ApplyFilter();
        }
    }

    private void OnSortChanged(object sender, SelectionChangedEventArgs e)
    {
        if (snapshot is not null)
        {
            ApplyFilter();
        }
    }

    private void OnFindTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // The placeholder follows the raw text, so typing only spaces hides it even though the
        // trimmed term is empty and nothing is filtered.
        FindPlaceholder.Visibility = FindBox.Text.Length == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        if (snapshot is not null)
        {
            ApplyFilter();
        }
    }

    /// <remarks>
    /// The default sort puts the most urgent job first, because the question this screen
    /// answers is what to do next.
    /// </remarks>
    private void ApplyFilter()
    {
        if (snapshot is null || ViewList.SelectedItem is not WorkOrderViewOption viewOption)
        {
            return;
        }

        // A term of only spaces trims to empty, which leaves the search filter off.
        var term = FindBox.Text.Trim();

        IEnumerable<WorkOrderRow> query = rows.Where(viewOption.Match);

        if (term.Length > 0)
        {
            // Matching is a case-insensitive substring test on the order number, product name or
            // supervisor, so "bak" matches a product named "Baked Oats".
            query = query.Where(row =>
                row.Order.Number.Contains(term, StringComparison.OrdinalIgnoreCase)
                || row.ProductName.Contains(term, StringComparison.OrdinalIgnoreCase)
                || row.Order.Supervisor.Contains(term, StringComparison.OrdinalIgnoreCase));
        }

        // Apart from the by-product sort, every branch ends with an ordinal tie-break on order
        // number, which keeps the order of equal rows the same from one refresh to the next.
        IOrderedEnumerable<WorkOrderRow> ordered = SortBox.SelectedIndex switch
        {
            1 => query.OrderBy(row => row.Order.ScheduledFor).ThenBy(row => row.Order.Number, StringComparer.Ordinal),
            2 => query.OrderByDescending(row => row.Order.PlannedQuantity).ThenBy(row => row.Order.Number, StringComparer.Ordinal),
            3 => query.OrderBy(row => row.ProductName, StringComparer.CurrentCulture).ThenBy(row => row.Order.ScheduledFor),
            _ => query.OrderBy(row => row.Urgency).ThenBy(row => row.Order.ScheduledFor).ThenBy(row => row.Order.Number, StringComparer.Ordinal),
        };

        visible = [.. ordered];

        // Group descriptions are cleared every time, so moving from a grouped view to a filtered
        // one drops the stage headings instead of keeping the old ones.
        OrderGrid.Items.GroupDescriptions.Clear();
        if (viewOption.Grouped)
        {
            OrderGrid.Items.GroupDescriptions.Add(new PropertyGroupDescription(nameof(WorkOrderRow.StageLabel)));
        }

        OrderGrid.ItemsSource = visible;

        ListTitle.Text = viewOption.Name;
        // Packs to build is planned minus completed, summed over the visible rows; orders of 500
        // planned with 200 built and 300 planned with 300 built give 300.
        ListNote.Text = string.Create(
            CultureInfo.CurrentCulture,
            $"{visible.Count:N0} work orders  ·  {visible.Sum(row => row.Order.PlannedQuantity - row.Order.CompletedQuantity):N0} packs to build");
        SubtitleText.Text = string.Create(
            CultureInfo.CurrentCulture,
            $"Which jobs are running, which are late, which are stopped  ·  as at {snapshot.AsAt:dd MMM yyyy}  ·  generated sample data, no server");
        EmptyNote.Visibility = visible.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

        if (visible.Count > 0)
        {
            // Selecting the first row raises the selection event, and that event renders the
            // detail pane.
            OrderGrid.SelectedIndex = 0;
        }
        else
        {
            // When nothing is visible no selection event arrives, so the pane is cleared and the
            // buttons disabled here directly.
            RenderDetail();
        }
    }

    private void OnOrderSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RenderDetail();
    }

    private void OnOrderRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement climbs from the clicked element to the list item that holds it. A
        // click outside any row returns null and leaves the selection as it was.
        var item = OrderGrid.ContainerFromElement((DependencyObject)e.OriginalSource) as ListBoxItem;
        if (item is not null)
        {
            // Selecting the row before its context menu opens means the menu's commands act on the
            // row that was clicked.
            item.IsSelected = true;
            item.Focus();
        }
    }

    private void RenderDetail()
    {
        // The pane is rebuilt from nothing on every selection change, so nothing from the
        // previously selected order stays behind.
        DetailHost.Children.Clear();

        if (OrderGrid.SelectedItem is not WorkOrderRow row)
        {
            CompletionButton.IsEnabled = false;
            ReleaseButton.IsEnabled = false;
            PaneFacts.Note(this, DetailHost, "Select a work order to see where it stands, what has been built, and why it is stopped if it is.");
            return;
        }

        // Only jobs that are planned or running can be completed, and only held jobs released; the
        // buttons still write nothing.
        CompletionButton.IsEnabled = row.Order.Status is WorkOrderStatus.Planned or WorkOrderStatus.InProgress;
        ReleaseButton.IsEnabled = row.Order.Status == WorkOrderStatus.Held;

        var head = ChartPrimitives.Text(this, row.ProductName, "CardTitle");
        head.FontSize = 15;
        head.TextWrapping = System.Windows.TextWrapping.Wrap;
        DetailHost.Children.Add(head);

        var number = ChartPrimitives.Text(this, row.Order.Number + row.JobLine, "CardSecondary");
        number.TextWrapping = System.Windows.TextWrapping.Wrap;
        DetailHost.Children.Add(number);

        // The hold box depends only on a hold reason being present, not on the status being Held.
        if (!string.IsNullOrEmpty(row.Order.HoldReason))
        {
            var held = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(10),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(12, 10, 12, 10),
                Margin = new System.Windows.Thickness(0, 14, 0, 0),
            };
            // Resource references rather than fetched brushes, so this box changes colour with the
            // theme without being rebuilt.
            held.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CritSoft");
            held.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "CritLine");

            var heldStack = new System.Windows.Controls.StackPanel();
            var heldTitle = ChartPrimitives.Text(this, "Held", "CardTitle");
            heldTitle.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Crit");
            heldStack.Children.Add(heldTitle);

            var reason = ChartPrimitives.Text(this, row.Order.HoldReason, "CardNote");
            reason.TextWrapping = System.Windows.TextWrapping.Wrap;
            reason.Margin = new System.Windows.Thickness(0, 4, 0, 0);
            heldStack.Children.Add(reason);

            held.Child = heldStack;
            DetailHost.Children.Add(held);
        }

        PaneFacts.Heading(this, DetailHost, "Job");
        PaneFacts.PillFact(
            this,
            DetailHost,
            "Status",
            row.StatusLabel,
            row.Order.Status switch
            {
                WorkOrderStatus.Held => TileTone.Critical,
                WorkOrderStatus.Completed => TileTone.Good,
                WorkOrderStatus.InProgress => TileTone.Neutral,
                _ => TileTone.Neutral,
            });

        if (row.IsLate)
        {
            PaneFacts.PillFact(
                this,
                DetailHost,
                "Scheduled",
                string.Create(
                    CultureInfo.CurrentCulture,
                    $"{row.Order.ScheduledFor:dd MMM yyyy}  ·  {row.DaysLate} days late"),
                TileTone.Warning);
        }
        else
        {
            PaneFacts.Fact(this, DetailHost, "Scheduled", row.Order.ScheduledFor.ToString("dd MMM yyyy", CultureInfo.CurrentCulture));
        }

        PaneFacts.Fact(this, DetailHost, "Started", row.Order.StartedOn?.ToString("dd MMM yyyy", CultureInfo.CurrentCulture) ?? "not started");
        PaneFacts.Fact(this, DetailHost, "Completed", row.Order.CompletedOn?.ToString("dd MMM yyyy", CultureInfo.CurrentCulture) ?? "—");
        PaneFacts.Fact(this, DetailHost, "Line", row.Order.Line);
        PaneFacts.Fact(this, DetailHost, "Supervisor", row.Order.Supervisor);
        PaneFacts.Fact(this, DetailHost, "BOM revision", row.Order.BomRevision);

        PaneFacts.Heading(this, DetailHost, "Progress");

        var barTrack = new System.Windows.Controls.Border
        {
            Height = 8,
            CornerRadius = new System.Windows.CornerRadius(4),
            Margin = new System.Windows.Thickness(0, 2, 0, 10),
        };
        barTrack.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "SeriesTrack");

        var bar = new System.Windows.Controls.Border
        {
            Height = 8,
            CornerRadius = new System.Windows.CornerRadius(4),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Width = Math.Max(0, row.Order.Progress) * 292,
        };
        // The bar is Ok for completed jobs, Crit for held jobs and Series1 for every other status.
        bar.SetResourceReference(
            System.Windows.Controls.Border.BackgroundProperty,
            row.Order.Status switch
            {
                WorkOrderStatus.Completed => "Ok",
                WorkOrderStatus.Held => "Crit",
                _ => "Series1",
            });

        barTrack.Child = bar;
        DetailHost.Children.Add(barTrack);

        PaneFacts.Fact(this, DetailHost, "Built", row.ProgressLabel);
        PaneFacts.Fact(
            this,
            DetailHost,
            "Still to build",
            Math.Max(0, row.Order.PlannedQuantity - row.Order.CompletedQuantity).ToString("N0", CultureInfo.CurrentCulture));
        PaneFacts.Fact(this, DetailHost, "Scrap", row.ScrapLabel);
    }

    /// <remarks>
    /// Raised from the row's context menu. A right click selects the row first, so the
    /// selection is the row the menu was raised on.
    /// </remarks>
    private void OnCopyNumberClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (OrderGrid.SelectedItem is not WorkOrderRow row)
        {
            return;
        }

        try
        {
            // Clipboard.SetText raises an ExternalException when another process holds the
            // clipboard open, which the catch below turns into a retry note.
            System.Windows.Clipboard.SetText(row.Order.Number);
            ActionNote.Text = string.Create(CultureInfo.CurrentCulture, $"{row.Order.Number} copied to the clipboard.");
        }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            ActionNote.Text = "The clipboard is busy; try again.";
        }
    }

    private void OnNewOrderClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        Inert("Raising a work order");
    }

    private void OnRecordCompletionClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        Inert("Recording a completion");
    }

    private void OnReleaseHoldClicked(object sender, System.Windows.RoutedEventArgs e)
    {
        Inert("Releasing the hold");
    }

    private void Inert(string action)
    {
        // The note names the selected order's number, or falls back to a general phrase when no
        // row is selected.
        var subject = OrderGrid.SelectedItem is WorkOrderRow row ? row.Order.Number : "a work order";
        ActionNote.Text = string.Create(
            CultureInfo.CurrentCulture,
            $"{action} on {subject} needs the production server, MFG-01, which is not built. Nothing was written.");
    }
}
