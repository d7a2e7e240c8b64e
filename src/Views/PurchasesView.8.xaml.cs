/*
 * Runs the single recording card for the buying cycle. Each button handler checks the selected
 * document row, sets formTarget to the document the write will act on (or null), and calls
 * OpenForm. OpenForm refuses when sample data is shown or a role is missing, resets the card,
 * awaits the catalog, then runs the preparation step for the chosen form. The form field records
 * which form owns the card, and after each await OpenForm checks it is still the requested kind,
 * so a later click or a close wins. CloseForm and HideRows put the card back into its default
 * state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>The buying document cycle — order → goods receipt → supplier bill
/// → payment — and the return and reversal writes that sit beside it.</summary>
public partial class PurchasesView : UserControl
{
    /// <summary>
    /// Which form currently owns the card; None while the card is closed.
    /// </summary>
    private PurchaseForm form = PurchaseForm.None;
    private bool referencesLoaded;
    /// <summary>
    /// Id of the document the open form acts on, or null when the form starts with nothing chosen.
    /// </summary>
    private Guid? formTarget;
    /// <summary>
    /// Item and store preloaded by BeginReceipt; every other receive entry point clears them.
    /// </summary>
    private ItemChoice? pendingItem;
    private Guid? pendingStore;
    private int previewGeneration;
    private BillPreview? preview;
    private string? previewTotalText;
    private string supplierState = "state-nonstock";
    private int billLinesAsOrdered;

    // Segoe MDL2 glyphs.
    private const string EverythingGlyph = "\uE71D";
    private const string OrderGlyph = "\uE7BF";
    private const string ReceiptGlyph = "\uE7B8";
    private const string BillGlyph = "\uE8A5";
    private const string PaymentGlyph = "\uE8C7";
    private const string ReturnGlyph = "\uE7A7";
    private const string WaitingGlyph = "\uE787";
    private const string OverdueGlyph = "\uE7BA";
    private const string SupplierGlyph = "\uE716";

    /// <summary>
    /// Reader and permission state that OpenForm consults before any form opens.
    /// </summary>
    private TenantSnapshot? snapshot;
    private SamplePurchases? sample;
    private IPurchaseReader? reader;
    private IMastersReader? masters;
    private ILedgerReader? ledger;
    private LegalEntity? entity;
    /// <summary>
    /// Role flags: OpenForm maps Receive and UndoReceipt to canReceive, Pay to canPay, and all
    /// other forms to canBuy.
    /// </summary>
    private bool canBuy;
    private bool canReceive;
    private bool canPay;
    /// <summary>
    /// False while sample data is shown, in which case no form opens.
    /// </summary>
    private bool live;
    private PurchaseBook? book;
    private PurchaseSettings? settings;
    private CellFailure? failure;
    private DateTimeOffset? readAt;
    private bool loading;
    private int loadGeneration;
    private int detailGeneration;
    private object? detail;
    private (string Kind, Guid Id)? selectAfterLoad;

    /// <summary>
    /// Opens the receive form with one item preselected and no order attached. Only itemCode must
    /// be non-null: a null name falls back to the code, a null unit to "NOS" and a null tracking
    /// mode to "none".
    /// </summary>
    public void BeginReceipt(Guid itemId, string itemCode, string itemName,
                             string unit, string trackingMode, Guid? warehouseId)
    {
        ArgumentNullException.ThrowIfNull(itemCode);
        pendingItem = new ItemChoice(itemId, itemCode, itemName ?? itemCode,
                                     unit ?? "NOS", trackingMode ?? "none", null);
        pendingStore = warehouseId;
        formTarget = null;
        OpenForm(PurchaseForm.Receive);
    }

    private void OnSettingsClicked(object sender, RoutedEventArgs e)
    {
        formTarget = null;
        OpenForm(PurchaseForm.Settings);
    }

    private void OnNewOrderClicked(object sender, RoutedEventArgs e)
    {
        formTarget = null;
        OpenForm(PurchaseForm.NewOrder);
    }

    private void OnReceiveClicked(object sender, RoutedEventArgs e)
    {
        // Attaches the receipt to the selected order only if it is an order still open; otherwise
        // the form opens without an order rather than refusing.
        formTarget = DocumentList.SelectedItem is PurchaseRow { Data: { Kind: "order" } order }
                     && order.IsOpenOrder ? order.Id : null;
        // Drops any item left by BeginReceipt so it does not carry into this receipt.
        pendingItem = null;
        pendingStore = null;
        OpenForm(PurchaseForm.Receive);
    }

    private void OnReceiveHereClicked(object sender, RoutedEventArgs e)
    {
        // Unlike the plain Receive button, this one refuses with a note instead of opening
        // unattached.
        if (DocumentList.SelectedItem is not PurchaseRow { Data: { } row }
            || row.Kind != "order" || row.IsOpenOrder is false)
        {
            ActionNote.Text = "Select an order that is still awaiting delivery.";
            return;
        }
        formTarget = row.Id;
        pendingItem = null;
        pendingStore = null;
        OpenForm(PurchaseForm.Receive);
    }

    private void OnBillClicked(object sender, RoutedEventArgs e)
    {
        // Same rule as receiving: only an unbilled receipt becomes the target, anything else opens
        // the form with none.
        formTarget = DocumentList.SelectedItem is PurchaseRow { Data: { Kind: "receipt" } receipt }
                     && receipt.IsUnbilled ? receipt.Id : null;
        OpenForm(PurchaseForm.Bill);
    }

    private void OnBillHereClicked(object sender, RoutedEventArgs e)
    {
        if (DocumentList.SelectedItem is not PurchaseRow { Data: { } row }
            || row.Kind != "receipt" || row.IsUnbilled is false)
        {
            ActionNote.Text = "Select a receipt that is not on a bill yet.";
            return;
        }
        formTarget = row.Id;
        OpenForm(PurchaseForm.Bill);
    }

    private void OnPayClicked(object sender, RoutedEventArgs e)
    {
        formTarget = DocumentList.SelectedItem is PurchaseRow { Data: { Kind: "bill" } bill }
                     && bill.IsUnpaid ? bill.Id : null;
        OpenForm(PurchaseForm.Pay);
    }

    private void OnPayHereClicked(object sender, RoutedEventArgs e)
    {
        if (DocumentList.SelectedItem is not PurchaseRow { Data: { } row }
            || row.Kind != "bill" || row.IsUnpaid is false)
        {
            ActionNote.Text = "Select a bill with something still owing.";
            return;
        }
        formTarget = row.Id;
        OpenForm(PurchaseForm.Pay);
    }

    private void OnReturnClicked(object sender, RoutedEventArgs e)
    {
        // A return needs a receipt row whose StateTone is not "muted".
        if (DocumentList.SelectedItem is not PurchaseRow { Data: { } row }
            || row.Kind != "receipt" || row.StateTone == "muted")
        {
            ActionNote.Text = "Select the receipt the goods came in on.";
            return;
        }
        formTarget = row.Id;
        OpenForm(PurchaseForm.Return);
    }

    private void OnCloseOrderClicked(object sender, RoutedEventArgs e)
    {
        // The pattern binds the whole row, so the Id is read through row.Data.
        if (DocumentList.SelectedItem is not PurchaseRow { Data: { Kind: "order", IsOpenOrder: true } } row)
        {
            ActionNote.Text = "Select an order that is still open.";
            return;
        }
        formTarget = row.Data.Id;
        OpenForm(PurchaseForm.CloseOrder);
    }

    private void OnCancelOrderClicked(object sender, RoutedEventArgs e)
    {
        if (DocumentList.SelectedItem is not PurchaseRow { Data: { Kind: "order", IsOpenOrder: true } } row)
        {
            ActionNote.Text = "Select an order that is still open.";
            return;
        }
        formTarget = row.Data.Id;
        OpenForm(PurchaseForm.CancelOrder);
    }

    private void OnUndoClicked(object sender, RoutedEventArgs e)
    {
        if (DocumentList.SelectedItem is not PurchaseRow { Data: { } row } || !Undoable(row))
        {
            // The note asks for the later document to be undone first.
            ActionNote.Text = "Only a receipt that is neither billed nor returned, or a "
                              + "bill nothing has been paid against, can be undone. "
                              + "Undo the later document first.";
            return;
        }
        formTarget = row.Id;
        // Any row that passes Undoable and is not a receipt is undone as a bill.
        OpenForm(row.Kind == "receipt" ? PurchaseForm.UndoReceipt : PurchaseForm.UndoBill);
    }

    private void OnFormCancel(object sender, RoutedEventArgs e) => CloseForm();

    /// <summary>
    /// Setting form to None also makes an OpenForm still awaiting the catalog abandon its work.
    /// </summary>
    private void CloseForm()
    {
        form = PurchaseForm.None;
        FormCard.Visibility = Visibility.Collapsed;
        RecordActions.Visibility = Visibility.Visible;
        PreviewNote.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Clears the cached catalog and marks it not loaded, so the next form reads it again.
    /// </summary>
    private void ForgetReferences()
    {
        referencesLoaded = false;
        suppliers = [];
        items = [];
        stores = [];
        accounts = [];
        receiptCache.Clear();
    }

    /// <summary>
    /// async void because it is started straight from click handlers. The early returns leave the
    /// card untouched and explain why in ActionNote.
    /// </summary>
    private async void OpenForm(PurchaseForm kind)
    {
        if (!live || reader is null || entity is null)
        {
            ActionNote.Text = "This screen shows sample data. Sign in to a tenant on "
                              + "the Session screen to record purchases.";
            return;
        }
        // Example: kind Pay with canPay false gives the finance-role message below, whatever
        // canBuy holds.
        bool permitted = kind is PurchaseForm.Receive or PurchaseForm.UndoReceipt
                             ? canReceive
                             : kind == PurchaseForm.Pay ? canPay : canBuy;
        if (!permitted)
        {
            ActionNote.Text = kind is PurchaseForm.Receive or PurchaseForm.UndoReceipt
                ? "Receiving goods needs the stores operator or purchase officer role."
                : kind == PurchaseForm.Pay
                    ? "Paying a supplier needs the finance role that settles bills."
                    : "Orders, bills and returns need the purchase officer role.";
            return;
        }
        // Set before the await so the check after it can spot a newer form or a close.
        form = kind;
        WriteResult.Visibility = Visibility.Collapsed;
        ActionNote.Text = string.Empty;
        PreviewNote.Visibility = Visibility.Collapsed;
        preview = null;
        HideRows();
        // Forms not listed here (close, cancel and the two undos) get the placeholder title "One
        // moment".
        FormTitle.Text = kind switch
        {
            PurchaseForm.NewOrder => "New order",
            PurchaseForm.Receive => "Receive goods",
            PurchaseForm.Bill => "Record a supplier's invoice",
            PurchaseForm.Pay => "Pay a supplier",
            PurchaseForm.Return => "Send goods back",
            PurchaseForm.Settings => "Where purchases post",
            _ => "One moment",
        };
        FormNote.Text = "Reading the catalog…";
        FormCard.Visibility = Visibility.Visible;
        RecordActions.Visibility = Visibility.Collapsed;
        // Submitting stays off while the catalog is read.
        FormSubmit.IsEnabled = false;
        bool readable = await EnsureReferencesAsync();
        // Another OpenForm or CloseForm ran during the read; that newer call owns the card now, so
        // this one stops.
        if (form != kind)
        {
            return;
        }
        // Re-enabled before the readable check; on failure the card is closed anyway.
        FormSubmit.IsEnabled = true;
        if (!readable)
        {
            CloseForm();
            ShowWriteResult("The catalog could not be read from the cell, so nothing can be "
                            + "recorded just now. Try again in a moment.", error: true,
                            tone: "unreachable");
            return;
        }
        switch (kind)
        {
            case PurchaseForm.NewOrder:
                PrepareNewOrder();
                break;
            case PurchaseForm.Receive:
                PrepareReceive();
                break;
            case PurchaseForm.Bill:
                PrepareBill();
                break;
            case PurchaseForm.Pay:
                PreparePay();
                break;
            case PurchaseForm.Return:
                await PrepareReturnAsync();
                break;
            case PurchaseForm.Settings:
                PrepareSettings();
                break;
            default:
                // CloseOrder, CancelOrder, UndoReceipt and UndoBill all take the reason-only
                // layout.
                PrepareReasonOnly(kind);
                break;
        }
        // PrepareReturnAsync awaits, so the owner is checked again before touching the card.
        if (form == kind)
        {
            // Runs after preparation, since the label texts it copies may have been set there.
            NameInputs();
            FormCard.BringIntoView();
        }
    }

    private void NameInputs()
    {
        // Gives each input the current text of its visible label as its accessible name.
        AutomationProperties.SetName(Text1Input, Text1Label.Text);
        AutomationProperties.SetName(StoreInput, StoreLabel.Text);
        AutomationProperties.SetName(Date1Input, Date1Label.Text);
        AutomationProperties.SetName(Date2Input, Date2Label.Text);
        AutomationProperties.SetName(AmountInput, AmountLabel.Text);
        AutomationProperties.SetName(ReasonInput, ReasonLabel.Text);
        AutomationProperties.SetName(ChecksHost, ChecksLabel.Text);
    }

    /// <summary>
    /// Collapses every row, then clears values left by the previous form so nothing leaks between
    /// forms.
    /// </summary>
    private void HideRows()
    {
        foreach (var row in FormRows)
        {
            row.Visibility = Visibility.Collapsed;
        }
        // Turned on by default but only seen once their containing row is shown again.
        Date1Row.Visibility = Visibility.Visible;
        Date2Row.Visibility = Visibility.Visible;
        AddLineButton.Visibility = Visibility.Visible;
        ChecksNote.Text = string.Empty;
        AmountHint.Text = string.Empty;
        Text1Input.Text = string.Empty;
        AmountInput.Text = string.Empty;
        ReasonInput.Text = string.Empty;
        NotesInput.Text = string.Empty;
        TransporterInput.Text = string.Empty;
        VehicleInput.Text = string.Empty;
        EwayInput.Text = string.Empty;
        SupplierHint.Text = string.Empty;
        // Default store label, restored because a form may have changed it.
        StoreLabel.Text = "Into store";
        orderTermsText = string.Empty;
    }

    /// <summary>
    /// Every row HideRows collapses; a new array is built on each read.
    /// </summary>
    private FrameworkElement[] FormRows =>
    [
        SupplierRow, OrderRow, StoreRow, ChecksRow, DatesRow, Text1Row, TaxRow,
        AccountRow, AmountRow, TransporterRow, VehicleRow, EwayRow, LinesRow,
        ReturnLinesRow, SettingsRows, ReasonRow, NotesRow, DueOnRow,
    ];

    /// <summary>
    /// Counterpart to HideRows: sets each given row visible and leaves the rest collapsed.
    /// </summary>
    private static void Show(params FrameworkElement[] rows)
    {
        foreach (var row in rows)
        {
            row.Visibility = Visibility.Visible;
        }
    }
}
