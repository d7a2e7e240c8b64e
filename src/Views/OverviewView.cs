/*
 * Builds a dashboard view from three inputs that callers push in: a register summary through Show,
 * a tenant snapshot through ShowBusiness, and a ledger approval count through ShowLedgerQueue.
 * Each input is stored in a field and triggers a redraw. Render draws the register sections and
 * also redraws the business tiles, and RenderBusiness always ends by redrawing the ledger tile.
 * Every redraw clears a host panel and rebuilds its children. Theme changes and resizes of more
 * than 24 pixels cause redraws, and every chart or tile drill callback goes through Drill and is
 * raised as DrillRequested.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Design;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The operating overview: the tenant's business tiles, the ledger approval queue as read from
/// the cell, and the register's charts, each of which can drill into the queue beneath it.
/// This view posts nothing to the ledger; it only reports how many drafts await approval.
/// </summary>
public partial class OverviewView : UserControl
{
    /// <summary>
    /// A chart asked the shell to open the queue beneath it.
    /// </summary>
    public event EventHandler<RegisterDrill>? DrillRequested;

    /// <summary>
    /// Stays null until Show is called, and Render draws nothing while it is null.
    /// </summary>
    private RegisterSummary? summary;
    private TenantSnapshot? tenant;
    /// <summary>
    /// Null means the count is unknown, and RenderLive then shows a dash with a neutral tone.
    /// </summary>
    private int? ledgerAwaiting;
    /// <summary>
    /// Picks which of the two ledger tiles RenderLive builds, whatever the count is.
    /// </summary>
    private bool ledgerLive;
    /// <summary>
    /// Holds the width at the last full Render, and zero here makes the next size change past 24
    /// pixels redraw.
    /// </summary>
    private double lastRenderedWidth;

    /// <summary>
    /// Builds the view and keeps it honest about the theme it is drawn in.
    /// </summary>
    public OverviewView()
    {
        InitializeComponent();
        // Subscribes right away so a theme change before the first load still redraws.
        Theme.Changed += OnThemeChanged;
        // Unloaded detaches the handler so the view stops redrawing while it is out of the tree.
        Unloaded += (_, _) => Theme.Changed -= OnThemeChanged;
        // Removing before adding lets a reload after an unload resubscribe, and stops the first
        // load from adding a second handler on top of the constructor's.
        Loaded += (_, _) => { Theme.Changed -= OnThemeChanged; Theme.Changed += OnThemeChanged; };
        // Only width matters here, because both Render and the layout math read ActualWidth.
        SizeChanged += OnSizeChanged;
    }

    /// <summary>
    /// Draws what the summary projection computed. The rows are required but only the summary
    /// is drawn.
    /// </summary>
    public void Show(IReadOnlyList<CellUnitRow> register, RegisterSummary computed)
    {
        // The register list is checked for null and never read again.
        ArgumentNullException.ThrowIfNull(register);
        ArgumentNullException.ThrowIfNull(computed);
        summary = computed;
        // If Render returns early because the view is under 200 wide, this zero lets a later
        // resize trigger the draw.
        lastRenderedWidth = 0;
        Render();
    }

    /// <summary>
    /// Draws the business tiles for the given tenant.
    /// </summary>
    public void ShowBusiness(TenantSnapshot tenant)
    {
        ArgumentNullException.ThrowIfNull(tenant);
        this.tenant = tenant;
        RenderBusiness();
    }

    /// <summary>
    /// Records how many drafts await a ledger-approver, and whether the figure came from a live cell.
    /// </summary>
    public void ShowLedgerQueue(int? awaiting, bool online)
    {
        // A null count while online is true shows the "could not be read" tile.
        ledgerAwaiting = awaiting;
        ledgerLive = online;
        // RenderBusiness returns at once without a tenant, so the ledger tile appears only after
        // ShowBusiness has been called.
        RenderBusiness();
    }

    private void RenderBusiness()
    {
        // Returning here also skips RenderLive, so the ledger tile waits for a tenant as well.
        if (tenant is not { } snapshot)
        {
            return;
        }
        // Clearing first keeps repeated redraws from stacking duplicate tiles.
        BusinessHost.Children.Clear();
        var positions = InventoryQueries.Positions(snapshot);
        var belowReorder = InventoryQueries.BelowReorder(positions);
        var outstanding = SalesQueries.TotalOutstanding(snapshot.Invoices);
        var overdue = snapshot.Invoices.Count(invoice => invoice.IsOverdue(snapshot.AsAt));
        var late = ProductionQueries.Late(snapshot.WorkOrders, snapshot.AsAt);
        var irnAttention = SalesQueries.NeedingIrnAttention(snapshot.Invoices);
        var files = DocumentQueries.NeedingAttention(snapshot.Documents);

        // Business tiles go in the even columns 0 to 8, and each one turns Good only when its
        // count of problems is zero.
        PlaceBusiness(
            0,
            StatTile.Build(
                this,
                "Stock value",
                $"₹{InventoryQueries.StockValue(positions):N0}",
                $"{belowReorder.Count:N0} item(s) below reorder",
                belowReorder.Count == 0 ? TileTone.Good : TileTone.Warning,
                null));
        PlaceBusiness(
            2,
            StatTile.Build(
                this,
                "Outstanding",
                $"₹{outstanding:N0}",
                $"{overdue:N0} invoice(s) past due",
                overdue == 0 ? TileTone.Good : TileTone.Warning,
                null));
        PlaceBusiness(
            4,
            StatTile.Build(
                this,
                "Late jobs",
                late.Count.ToString("N0", CultureInfo.CurrentCulture),
                late.Count == 0 ? "The floor is on schedule" : "Open work orders past their date",
                late.Count == 0 ? TileTone.Good : TileTone.Warning,
                null));
        // Unlike the other business tiles, pending or failed e-invoices use the Critical tone.
        PlaceBusiness(
            6,
            StatTile.Build(
                this,
                "e-invoice",
                irnAttention.Count.ToString("N0", CultureInfo.CurrentCulture),
                irnAttention.Count == 0 ? "All registered" : "Pending or failed — dispatch blocked",
                irnAttention.Count == 0 ? TileTone.Good : TileTone.Critical,
                null));
        PlaceBusiness(
            8,
            StatTile.Build(
                this,
                "Files",
                files.Count.ToString("N0", CultureInfo.CurrentCulture),
                files.Count == 0 ? "Every file scanned clean" : "Quarantined or still scanning",
                files.Count == 0 ? TileTone.Good : TileTone.Warning,
                null));
        RenderLive();
    }

    private void RenderLive()
    {
        LiveHost.Children.Clear();
        // When not live, the dash and sign-in prompt are shown even if a count was recorded.
        var tile = ledgerLive
            ? StatTile.Build(
                this,
                "Ledger approvals",
                ledgerAwaiting is { } awaiting ? awaiting.ToString("N0", CultureInfo.CurrentCulture) : "—",
                ledgerAwaiting switch
                {
                    null => "The cell could not be read",
                    0 => "Nothing waiting for a ledger-approver",
                    _ => "Draft(s) awaiting a ledger-approver",
                },
                ledgerAwaiting switch
                {
                    null => TileTone.Neutral,
                    0 => TileTone.Good,
                    _ => TileTone.Warning,
                },
                null)
            : StatTile.Build(
                this,
                "Ledger approvals",
                "—",
                "Sign in to a development tenant to read the ledger from the cell",
                TileTone.Neutral,
                null);
        // Goes in column 0 of its own host, so redrawing it never disturbs the business grid.
        Place(LiveHost, tile, 0);
    }

    private void PlaceBusiness(int column, UIElement tile)
    {
        Grid.SetColumn(tile, column);
        BusinessHost.Children.Add(tile);
    }

    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Zeroing the width means the next resize of more than 24 pixels redraws even if this
        // Render returns early.
        lastRenderedWidth = 0;
        Render();
        // Render already redraws the business tiles when it runs, and this call covers the case
        // where it returns early for lack of a summary or width.
        RenderBusiness();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The charts resample to the width they are given, so a resize only needs a redraw once
        // it is large enough to matter; this keeps dragging the window edge cheap.
        if (Math.Abs(ActualWidth - lastRenderedWidth) <= 24)
        {
            // For example, with 800 last rendered, a resize to 820 is skipped and one to 830
            // redraws.
            return;
        }
        Render();
    }

    private void Render()
    {
        // Below 200 wide nothing is drawn and lastRenderedWidth stays as it was.
        if (summary is not { } s || ActualWidth < 200)
        {
            return;
        }
        lastRenderedWidth = ActualWidth;
        SubtitleText.Text = $"Site 01  ·  {s.TotalCells:N0} cell units on record  ·  {s.SupplierQuality.Count} suppliers  ·  generated sample data, no server";
        // Tenant tiles are rebuilt on every register redraw, so they also pick up resizes.
        RenderBusiness();
        RenderTiles(s);
        RenderMix(s);
        RenderDetail(s);
    }

    private void RenderTiles(RegisterSummary s)
    {
        TilesHost.Children.Clear();
        // Only this tile and the quarantine tile carry a drill action, and this one opens the
        // "graded" state under the label "Ready to match".
        var ready = StatTile.Build(
            this,
            "Ready to match",
            s.ReadyToMatch.ToString("N0", CultureInfo.CurrentCulture),
            "Graded, accepted and not yet allocated to a match group",
            TileTone.Neutral,
            null,
            (
                $"Show the {s.ReadyToMatch:N0} cells ready to match",
                () => Drill(new RegisterDrill(DrillDimension.State, "graded", "Ready to match"))));
        // The hero tile is a head section, not another stat: it gets the larger figure so the
        // eye lands on the stock waiting to be allocated first.
        if (ready.Child is StackPanel head && head.Children[1] is TextBlock figure)
        {
            // This depends on StatTile.Build returning a panel whose second child is the value
            // TextBlock; if that shape changes, the style is silently not applied.
            figure.Style = (Style)FindResource("HeroValue");
        }
        Place(TilesHost, ready, 0);
        Place(
            TilesHost,
            StatTile.Build(
                this,
                "Acceptance rate",
                s.AcceptanceRate.ToString("P1", CultureInfo.CurrentCulture),
                "Share of received cells passing grading",
                s.AcceptanceRate >= 0.85 ? TileTone.Good : TileTone.Warning,
                s.AcceptanceTrend),
            2);
        Place(
            TilesHost,
            StatTile.Build(
                this,
                "Quarantined",
                s.Quarantined.ToString("N0", CultureInfo.CurrentCulture),
                s.Quarantined > 0 ? "Held pending a disposition decision" : "Nothing held",
                s.Quarantined > 0 ? TileTone.Critical : TileTone.Good,
                null,
                s.Quarantined == 0
                    ? null
                    : (
                        $"Show the {s.Quarantined:N0} quarantined cells",
                        () => Drill(new RegisterDrill(DrillDimension.State, "quarantined")))),
            4);
        Place(
            TilesHost,
            StatTile.Build(
                this,
                "Capacity spread",
                $"{s.CapacitySpreadMilliampHours:N0} mAh",
                $"10th–90th percentile, median {s.MedianCapacityMilliampHours:N0} mAh",
                TileTone.Neutral),
            6);
    }

    private void RenderMix(RegisterSummary s)
    {
        MixHost.Children.Clear();
        // Content width never drops below 600, so narrower windows keep this layout. At 1256 wide:
        // content 1200, card (1186 × 1.25 / 2.25) ≈ 658.9, side ≈ 527.1, chart 658.9 − 76 ≈ 582.9.
        var content = Math.Max(600, ActualWidth - 56);
        var cardWidth = (content - 14) * 1.25 / 2.25;
        var sideWidth = content - 14 - cardWidth;
        var chartWidth = cardWidth - 2 * 38.0;

        // The flow sits beneath the donut inside the same card: together they answer
        // "what is the stock" — a composition and an ordering of the states it can be in.
        var composition = new StackPanel();
        // Drill is passed as the callback, so slices and steps raise DrillRequested through this
        // view.
        composition.Children.Add(GradeMixChart.Build(this, s.GradeMix, chartWidth, Drill));
        var rule = ChartPrimitives.HairLine(ChartPrimitives.Token(this, "Line"), false);
        rule.Margin = new Thickness(0, 20, 0, 16);
        composition.Children.Add(rule);
        var flowTitle = ChartPrimitives.Text(this, "Where the stock has got to", "CardTitle");
        flowTitle.FontSize = 12.5;
        composition.Children.Add(flowTitle);
        var flowNote = ChartPrimitives.Text(this, "In process order, not sorted by size — a bulge partway down means the step after it is behind.", "CardNote");
        flowNote.Margin = new Thickness(0, 3, 0, 12);
        composition.Children.Add(flowNote);
        composition.Children.Add(StateFlowChart.Build(this, s.StateFlow, chartWidth, Drill));

        // The grade card takes column 0 and the supplier card column 2, at the widths computed
        // above.
        Place(MixHost, ChartCard.Build(this, "Grade mix", "What the graded population is made of. Reject share is the number that moves the acceptance rate above.", composition), 0);
        Place(
            MixHost,
            ChartCard.Build(
                this,
                "Reject rate by supplier",
                "Sorted worst first, against the fleet average. This is the chart a purchase conversation starts from.",
                SupplierQualityChart.Build(this, s.SupplierQuality, s.FleetRejectRate, sideWidth - 2 * 38, Drill)),
            2);
    }

    private void RenderDetail(RegisterSummary s)
    {
        DetailHost.Children.Clear();
        // Uses the same split as RenderMix, so the capacity card matches the grade card's width.
        var content = Math.Max(600, ActualWidth - 56);
        var cardWidth = (content - 14) * 1.25 / 2.25;
        Place(
            DetailHost,
            ChartCard.Build(
                this,
                "Measured capacity",
                "How tightly the stock clusters decides how many usable match groups a lot yields. A wide spread strands cells.",
                CapacityDistributionChart.Build(this, s.CapacityHistogram, s.MedianCapacityMilliampHours, cardWidth - 2 * 38)),
            0);
        Place(
            DetailHost,
            ChartCard.Build(
                this,
                "Lots needing attention",
                $"Lots of {40}+ cells rejecting above {0.22:P0}.",
                BuildAlerts(s)),
            2);
    }

    private StackPanel BuildAlerts(RegisterSummary s)
    {
        var stack = new StackPanel();
        // An empty list shows a single note instead of rows.
        if (s.LotsNeedingAttention.Count == 0)
        {
            var clear = ChartPrimitives.Text(this, "No lot is above the threshold.", "CardNote");
            clear.Margin = new Thickness(0);
            stack.Children.Add(clear);
            return stack;
        }
        foreach (var alert in s.LotsNeedingAttention)
        {
            // Each row has a bottom rule, with the lot and supplier on the left and the reject
            // rate in an auto-sized column on the right.
            var row = new Border { Padding = new Thickness(0, 9, 0, 9), BorderThickness = new Thickness(0, 0, 0, 1) };
            row.SetResourceReference(Border.BorderBrushProperty, "Line");
            var textStack = new Grid();
            textStack.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            textStack.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labels = new StackPanel();
            var code = new StackPanel { Orientation = Orientation.Horizontal };
            var codeText = ChartPrimitives.Text(this, alert.MaterialLot, "MonoCell");
            codeText.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            code.Children.Add(codeText);
            var supplier = ChartPrimitives.Text(this, alert.Supplier, "AxisLabel");
            supplier.Margin = new Thickness(8, 0, 0, 0);
            code.Children.Add(supplier);
            labels.Children.Add(code);
            var reason = ChartPrimitives.Text(this, alert.Reason, "CardNote");
            reason.Margin = new Thickness(0, 1, 0, 0);
            labels.Children.Add(reason);
            Grid.SetColumn(labels, 0);
            textStack.Children.Add(labels);

            var rate = ChartPrimitives.Text(this, alert.RejectRate.ToString("P0", CultureInfo.CurrentCulture), "Figure");
            rate.FontWeight = FontWeights.SemiBold;
            rate.FontSize = 15;
            rate.VerticalAlignment = VerticalAlignment.Center;
            rate.SetResourceReference(TextBlock.ForegroundProperty, "Crit");
            Grid.SetColumn(rate, 1);
            textStack.Children.Add(rate);

            row.Child = textStack;
            // Captured by the drill lambda so each row opens its own lot.
            var lot = alert.MaterialLot;
            // The whole row becomes the clickable element, and it drills by lot rather than by
            // state.
            stack.Children.Add(ChartPrimitives.Action(
                this,
                row,
                $"Show the {alert.Cells:N0} cells in lot {alert.MaterialLot} from {alert.Supplier}",
                $"Show the {alert.Cells:N0} cells in lot {alert.MaterialLot} from {alert.Supplier}",
                () => Drill(new RegisterDrill(DrillDimension.Lot, lot))));
        }
        return stack;
    }

    /// <summary>
    /// With no subscriber the request is dropped without error.
    /// </summary>
    private void Drill(RegisterDrill requested) => DrillRequested?.Invoke(this, requested);

    private static void Place(Grid host, UIElement element, int column)
    {
        // The column is set before the element is added, so it lands in its cell on the first
        // layout pass.
        Grid.SetColumn(element, column);
        host.Children.Add(element);
    }
}
