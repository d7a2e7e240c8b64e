/*
 * Creates every control the purchases screen uses, then connects them to their handlers and builds
 * the item templates for the checks and line lists. Each control field is created by its own
 * initializer, so all of them exist before ConnectLayout runs and can be wired without null
 * checks. ConnectLayout sends clicks, selection changes and text edits to handler methods on this
 * class. It also builds the document list's right-click menu from the same handlers the record
 * buttons use. Each call to ConnectLayout subscribes every handler again, so it should run once
 * per instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Purchases: orders, goods receipts, supplier bills, payments and returns to the supplier.
/// </summary>
public partial class PurchasesView : UserControl
{
    /// <summary>
    /// Day-first forms the date fields answer to.
    /// </summary>
    private static readonly string[] DateFormats =
    [
        "dd MMM yyyy", "d MMM yyyy", "yyyy-MM-dd", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "d-M-yyyy",
        "dd MMM", "d MMM"
    ];

    /// <summary>
    /// The tax structures the invoice forms offer: the everyday 18% first, then the rest of the
    /// GST range, then no tax.
    /// </summary>
    private static readonly TaxChoice[] TaxChoices =
    [
        new TaxChoice("inter", 1800, "18% GST  ·  supplier in another state (IGST 18%)"),
        new TaxChoice("intra", 1800, "18% GST  ·  supplier in this state (CGST 9% + SGST 9%)"),
        new TaxChoice("inter", 1200, "12% GST  ·  another state (IGST 12%)"),
        new TaxChoice("intra", 1200, "12% GST  ·  this state (CGST 6% + SGST 6%)"),
        new TaxChoice("inter", 500, "5% GST  ·  another state (IGST 5%)"),
        new TaxChoice("intra", 500, "5% GST  ·  this state (CGST 2.5% + SGST 2.5%)"),
        new TaxChoice("inter", 2800, "28% GST  ·  another state (IGST 28%)"),
        new TaxChoice("intra", 2800, "28% GST  ·  this state (CGST 14% + SGST 14%)"),
        new TaxChoice("none", 0, "No GST on this invoice")
    ];

    /// <summary>
    /// Where a return's line puts the stock.
    /// </summary>
    private static readonly StockStatusChoice[] ReturnStatuses =
    [
        new StockStatusChoice("quarantined", "In quarantine"),
        new StockStatusChoice("available", "Available"),
        new StockStatusChoice("on_hold", "On hold"),
        new StockStatusChoice("rejected", "Rejected")
    ];

    /// <summary>The ways the purchase lists can be ordered — the state behind the sort combo.</summary>
    private static readonly string[] SortOrders =
    [
        "Newest first", "Oldest first", "Largest first", "By supplier"
    ];

    /// <summary>
    /// Each initializer gives its field a new, empty control when the instance is constructed. The
    /// rest of the class reads and writes these controls by field name, and ConnectLayout hooks
    /// their events.
    /// </summary>
    internal TextBlock SubtitleText = new();
    internal StackPanel FindPlaceholder = new();
    internal TextBox FindBox = new();
    internal Button SettingsButton = new();
    internal Button RefreshButton = new();
    internal Button NewOrderButton = new();
    internal Button BillButton = new();
    internal Button PayButton = new();
    internal Button ReceiveButton = new();
    internal StackPanel InsightHost = new();
    internal TextBlock StateNote = new();
    internal ListBox ViewList = new();
    internal TextBlock ViewTitle = new();
    internal TextBlock ViewNote = new();
    internal ComboBox SortBox = new();
    internal ListBox DocumentList = new();
    internal TextBlock EmptyNote = new();
    internal WrapPanel RecordActions = new();
    internal Button ReceiveHereButton = new();
    internal Button BillHereButton = new();
    internal Button PayHereButton = new();
    internal Button ReturnButton = new();
    internal Button CloseOrderButton = new();
    internal Button CancelOrderButton = new();
    internal Button UndoButton = new();
    internal Button PrintButton = new();
    internal Button CopyNumberButton = new();
    internal TextBlock ActionNote = new();
    internal ScrollViewer DetailScroller = new();
    internal Border WriteResult = new();
    internal TextBlock WriteResultText = new();
    internal Border FormCard = new();
    internal TextBlock FormTitle = new();
    internal TextBlock FormNote = new();
    internal StackPanel SupplierRow = new();
    internal ComboBox SupplierInput = new();
    internal TextBlock SupplierHint = new();
    internal StackPanel OrderRow = new();
    internal ComboBox OrderInput = new();
    internal StackPanel StoreRow = new();
    internal TextBlock StoreLabel = new();
    internal ComboBox StoreInput = new();
    internal StackPanel ChecksRow = new();
    internal TextBlock ChecksLabel = new();
    internal ItemsControl ChecksHost = new();
    internal TextBlock ChecksNote = new();
    internal Grid DatesRow = new();
    internal StackPanel Date1Row = new();
    internal TextBlock Date1Label = new();
    internal TextBox Date1Input = new();
    internal StackPanel Date2Row = new();
    internal TextBlock Date2Label = new();
    internal TextBox Date2Input = new();
    internal StackPanel Text1Row = new();
    internal TextBlock Text1Label = new();
    internal TextBox Text1Input = new();
    internal StackPanel DueOnRow = new();
    internal TextBox DueOnInput = new();
    internal StackPanel TaxRow = new();
    internal ComboBox TaxInput = new();
    internal StackPanel AccountRow = new();
    internal ComboBox AccountInput = new();
    internal StackPanel AmountRow = new();
    internal TextBlock AmountLabel = new();
    internal TextBox AmountInput = new();
    internal TextBlock AmountHint = new();
    internal StackPanel TransporterRow = new();
    internal TextBox TransporterInput = new();
    internal StackPanel VehicleRow = new();
    internal TextBox VehicleInput = new();
    internal StackPanel EwayRow = new();
    internal TextBox EwayInput = new();
    internal StackPanel LinesRow = new();
    internal Border OrderLinesHeader = new();
    internal Border ReceiptLinesHeader = new();
    internal ItemsControl LinesHost = new();
    internal Button AddLineButton = new();
    internal StackPanel ReturnLinesRow = new();
    internal ItemsControl ReturnLinesHost = new();
    internal StackPanel SettingsRows = new();
    internal ComboBox PurchasesAccountInput = new();
    internal ComboBox CgstAccountInput = new();
    internal ComboBox SgstAccountInput = new();
    internal ComboBox IgstAccountInput = new();
    internal ComboBox PayablesAccountInput = new();
    internal ComboBox PaymentAccountInput = new();
    internal TextBox DueDaysInput = new();
    internal StackPanel ReasonRow = new();
    internal TextBlock ReasonLabel = new();
    internal TextBox ReasonInput = new();
    internal StackPanel NotesRow = new();
    internal TextBox NotesInput = new();
    internal TextBlock PreviewNote = new();
    internal Button FormSubmit = new();
    internal Button FormCancel = new();
    internal StackPanel DetailHost = new();

    /// <summary>
    /// Unlike the controls above, this button is private, so only code inside this class can reach
    /// it. ConnectLayout routes its Click to OnStatement.
    /// </summary>
    private readonly Button _statementButton = new();

    /// <summary>Hooks the screen's controls to their handlers.</summary>
    private void ConnectLayout()
    {
        // TextChanged fires on every edit to the find box, including each keystroke and each
        // programmatic change to Text, so OnFindTextChanged runs that often.
        FindBox.TextChanged += OnFindTextChanged;
        SettingsButton.Click += OnSettingsClicked;
        RefreshButton.Click += OnRefreshClicked;
        NewOrderButton.Click += OnNewOrderClicked;
        BillButton.Click += OnBillClicked;
        PayButton.Click += OnPayClicked;
        ReceiveButton.Click += OnReceiveClicked;
        // The three lists each send SelectionChanged to their own handler. A change in ViewList,
        // SortBox or DocumentList is handled separately, with no shared handler.
        ViewList.SelectionChanged += OnViewChanged;
        SortBox.SelectionChanged += OnSortChanged;
        DocumentList.SelectionChanged += OnRowSelectionChanged;
        // PreviewMouseRightButtonDown tunnels from the root down. OnRowRightButtonDown therefore
        // sees the right press on DocumentList before any row inside it handles the press, and
        // before the context menu below appears.
        DocumentList.PreviewMouseRightButtonDown += OnRowRightButtonDown;
        // Each menu entry reuses the handler of a record button: Copy number, Receive, Bill, Pay,
        // Return and Undo. Choosing an entry therefore acts exactly like clicking the matching
        // button. Close, Cancel and Print are wired only as buttons and have no menu entry.
        DocumentList.ContextMenu = new ContextMenu
        {
            Items =
            {
                MenuFor("Copy number", OnCopyNumberClicked),
                MenuFor("Receive", OnReceiveHereClicked),
                MenuFor("Bill", OnBillHereClicked),
                MenuFor("Pay", OnPayHereClicked),
                MenuFor("Return", OnReturnClicked),
                MenuFor("Undo", OnUndoClicked)
            }
        };
        ReceiveHereButton.Click += OnReceiveHereClicked;
        BillHereButton.Click += OnBillHereClicked;
        PayHereButton.Click += OnPayHereClicked;
        ReturnButton.Click += OnReturnClicked;
        CloseOrderButton.Click += OnCloseOrderClicked;
        CancelOrderButton.Click += OnCancelOrderClicked;
        UndoButton.Click += OnUndoClicked;
        PrintButton.Click += OnPrintClicked;
        CopyNumberButton.Click += OnCopyNumberClicked;
        SupplierInput.SelectionChanged += OnSupplierChanged;
        OrderInput.SelectionChanged += OnOrderChanged;
        TaxInput.SelectionChanged += OnTaxChanged;
        AmountInput.TextChanged += OnAmountChanged;
        AddLineButton.Click += OnAddLineClicked;
        FormSubmit.Click += OnFormSubmit;
        FormCancel.Click += OnFormCancel;
        // The statement button gets its handler here like the public buttons do, even though it is
        // a private field.
        _statementButton.Click += OnStatement;

        // Both LinesHost and ReturnLinesHost are given a template from LineTemplate. Rows in
        // either list raise the same OnLineItemChanged and OnRemoveLineClicked handlers, and
        // ChecksHost rows raise OnCheckChanged.
        ChecksHost.ItemTemplate = CheckTemplate();
        LinesHost.ItemTemplate = LineTemplate();
        ReturnLinesHost.ItemTemplate = LineTemplate();
    }

    /// <summary>
    /// Builds one menu entry with the given header and a single Click subscription. The six
    /// context-menu entries above are all made this way.
    /// </summary>
    private static MenuItem MenuFor(string header, RoutedEventHandler click)
    {
        // Header holds the plain text shown in the menu.
        MenuItem item = new() { Header = header };
        item.Click += click;
        return item;
    }

    /// <summary>
    /// Returns a template that renders each check item as a CheckBox.
    /// </summary>
    private DataTemplate CheckTemplate()
    {
        FrameworkElementFactory check = new(typeof(CheckBox));
        // ToggleButton.IsChecked binds two-way by default, so toggling the box writes the new
        // value back to the item's Checked property. Setting that property from code also updates
        // the box.
        check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Checked"));
        // Checked and Unchecked both go to OnCheckChanged, so the handler runs in either
        // direction. Because Checked fires whenever IsChecked becomes true, it also runs when the
        // binding first loads an item whose Checked value is already true.
        check.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnCheckChanged));
        check.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(OnCheckChanged));
        return new DataTemplate { VisualTree = check };
    }

    /// <summary>
    /// Returns a template for one line row: a ComboBox followed by a Remove button, laid out side
    /// by side. AddHandler on the factory attaches the handlers to every row the template
    /// generates, and all rows call the same two instance methods.
    /// </summary>
    private DataTemplate LineTemplate()
    {
        FrameworkElementFactory panel = new(typeof(StackPanel));
        // Horizontal orientation puts the ComboBox and the Remove button on one row rather than
        // stacking them.
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        FrameworkElementFactory item = new(typeof(ComboBox));
        // SelectionChangedEvent is attached as a routed handler on the ComboBox. A selection
        // change in any row's combo reaches OnLineItemChanged, and the sender is that row's combo.
        item.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OnLineItemChanged));
        panel.AppendChild(item);

        FrameworkElementFactory remove = new(typeof(Button));
        // The Remove button's content is fixed text, so every row shows the same caption.
        remove.SetValue(ContentControl.ContentProperty, "Remove");
        // Each row's Remove click reaches OnRemoveLineClicked through the routed ClickEvent. The
        // clicked button is the event's sender.
        remove.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(OnRemoveLineClicked));
        panel.AppendChild(remove);

        // VisualTree is the older factory-based way to build a template in code. Each item
        // rendered with this template gets a new StackPanel with its own ComboBox and Button.
        return new DataTemplate { VisualTree = panel };
    }
}
