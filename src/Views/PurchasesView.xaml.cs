/*
 * Runs the purchases screen's action buttons and the one form card they share. Each button handler
 * checks the selected list row, sets formTarget and the pending item and store fields, and calls
 * OpenForm. OpenForm checks the live session and the role, resets the card and awaits the
 * reference read. It then runs the Prepare method for that kind of form, followed by DescribeSetup
 * and NameInputs. The counters formGeneration, referenceGeneration and previewGeneration let async
 * work notice that it has been overtaken. A FormRead or ReferenceRead captured before an await is
 * compared through IsCurrent before its results are applied, and CloseForm and ForgetReferences
 * bump those counters so that reads still in flight are ignored.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Shell;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class PurchasesView : UserControl, IComponentConnector, IStyleConnector
{
	private Guid receiptCommandId = Guid.NewGuid();
	private int serialModelReadGeneration;
	private PurchasesView.PurchaseForm form;
	private CellFailure? accountingReferenceFailure;
	private bool referencesLoaded;
	/// <summary>
	/// ForgetReferences increments this, and ReferenceRead carries it, so reference results that
	/// arrive after a forget fail IsCurrent.
	/// </summary>
	private int referenceGeneration;
	/// <summary>
	/// Incremented on every OpenForm and CloseForm, so a FormRead captured for an earlier form
	/// never matches again.
	/// </summary>
	private int formGeneration;
	/// <summary>
	/// Id of the selected order, receipt or bill that the open form acts on; null when the form
	/// starts without a chosen document.
	/// </summary>
	private Guid? formTarget;
	/// <summary>
	/// Set only by BeginReceipt; cleared by the other receive entry points and by ForgetReferences,
	/// so a prefilled item never leaks into an unrelated receipt.
	/// </summary>
	private ItemChoice? pendingItem;
	private Guid? pendingStore;
	private int previewGeneration;
	private BillPreview? preview;
	private string? previewTotalText;
	private string? supplierState;
	private int billLinesAsOrdered = 0;

	private const string EverythingGlyph = "\uE71D";

	private const string OrderGlyph = "\uE7BF";

	private const string ReceiptGlyph = "\uE7B8";

	private const string BillGlyph = "\uE8A5";

	private const string PaymentGlyph = "\uE8C7";

	private const string ReturnGlyph = "\uE7A7";

	private const string WaitingGlyph = "\uE787";

	private const string OverdueGlyph = "\uE7BA";

	private const string SupplierGlyph = "\uE716";

	private TenantSnapshot snapshot;

	private SamplePurchases sample;

	private IPurchaseReader? reader;

	private string? boundSubject;

	private IMastersReader? masters;

	private ILedgerReader? ledger;

	private LegalEntity? entity;

	private bool canBuy;

	private bool canReceive;

	private bool canPay;

	private bool canViewFinance;

	private bool live;

	private PurchaseBook? book;

	private PurchaseSettings? settings;

	private CellFailure? failure;

	private DateTimeOffset? readAt;

	private bool loading;

	private bool rebuildingRows;

	private int loadGeneration;

	private int detailGeneration;

	private object? detail;

	private (string Kind, Guid Id)? selectAfterLoad;

	/// <summary>
	/// Returns null unless both a reader and an entity are present. The snapshot pairs the current
	/// form generation with the readers and entity id, so IsCurrent can later reject stale results.
	/// </summary>
	private FormRead? CaptureFormRead()
	{
		if (reader is not { } purchaseReader || entity is not { } legalEntity)
		{
			return null;
		}
		return new FormRead(formGeneration, new ReferenceRead(referenceGeneration, purchaseReader, masters, ledger, legalEntity.LegalEntityId));
	}

	/// <summary>
	/// False once the form has been reopened or closed, because both bump formGeneration or set
	/// form to None. Otherwise it defers to the reference check.
	/// </summary>
	private bool IsCurrent(FormRead read)
	{
		if (formGeneration == read.Generation && form != PurchaseForm.None)
		{
			return IsCurrent(read.Access);
		}
		return false;
	}

	/// <summary>
	/// The readers are compared by reference, so swapping in any new reader instance invalidates
	/// older reads. When entity is null, the null-conditional gives null, which never equals a
	/// Guid, so the result is false.
	/// </summary>
	private bool IsCurrent(ReferenceRead read)
	{
		if (live && referenceGeneration == read.Generation && reader == read.Reader && masters == read.Masters && ledger == read.Ledger)
		{
			return entity?.LegalEntityId == read.EntityId;
		}
		return false;
	}

	/// <summary>
	/// Entry point for starting a receipt with a known item. The name falls back to the code, the
	/// unit to "NOS" and the tracking mode to "none". formTarget is cleared so the receipt is not
	/// tied to any order.
	/// </summary>
	public void BeginReceipt(Guid itemId, string itemCode, string itemName, string unit, string trackingMode, Guid? warehouseId)
	{
		ArgumentNullException.ThrowIfNull(itemCode, "itemCode");
		pendingItem = new ItemChoice(itemId, itemCode, itemName ?? itemCode, unit ?? "NOS", trackingMode ?? "none", null, string.Empty);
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
		// Targets the selected row only if it is an order still open for delivery. Any other
		// selection opens an untargeted receipt.
		formTarget = (DocumentList.SelectedItem as PurchaseRow)?.Data is { Kind: "order" } purchaseRowData && purchaseRowData.IsOpenOrder ? purchaseRowData.Id : null;
		pendingItem = null;
		pendingStore = null;
		OpenForm(PurchaseForm.Receive);
	}

	private void OnReceiveHereClicked(object sender, RoutedEventArgs e)
	{
		// Unlike OnReceiveClicked, this variant refuses with a note instead of opening an
		// untargeted form.
		if ((DocumentList.SelectedItem as PurchaseRow)?.Data is not { Kind: "order" } purchaseRowData || !purchaseRowData.IsOpenOrder)
		{
			ActionNote.Text = "Select an order that is still awaiting delivery.";
		}
		else
		{
			formTarget = purchaseRowData.Id;
			pendingItem = null;
			pendingStore = null;
			OpenForm(PurchaseForm.Receive);
		}
	}

	private void OnBillClicked(object sender, RoutedEventArgs e)
	{
		// Targets the selected row only when it is a receipt not yet on a bill; otherwise the bill
		// form opens with no target.
		formTarget = (DocumentList.SelectedItem as PurchaseRow)?.Data is { Kind: "receipt" } purchaseRowData && purchaseRowData.IsUnbilled ? purchaseRowData.Id : null;
		OpenForm(PurchaseForm.Bill);
	}

	private void OnBillHereClicked(object sender, RoutedEventArgs e)
	{
		if ((DocumentList.SelectedItem as PurchaseRow)?.Data is not { Kind: "receipt" } purchaseRowData || !purchaseRowData.IsUnbilled)
		{
			ActionNote.Text = "Select a receipt that is not on a bill yet.";
		}
		else
		{
			formTarget = purchaseRowData.Id;
			OpenForm(PurchaseForm.Bill);
		}
	}

	private void OnPayClicked(object sender, RoutedEventArgs e)
	{
		formTarget = (DocumentList.SelectedItem as PurchaseRow)?.Data is { Kind: "bill" } purchaseRowData && purchaseRowData.IsUnpaid ? purchaseRowData.Id : null;
		OpenForm(PurchaseForm.Pay);
	}

	private void OnPayHereClicked(object sender, RoutedEventArgs e)
	{
		if ((DocumentList.SelectedItem as PurchaseRow)?.Data is not { Kind: "bill" } purchaseRowData || !purchaseRowData.IsUnpaid)
		{
			ActionNote.Text = "Select a bill with something still owing.";
		}
		else
		{
			formTarget = purchaseRowData.Id;
			OpenForm(PurchaseForm.Pay);
		}
	}

	private void OnReturnClicked(object sender, RoutedEventArgs e)
	{
		// A receipt row whose StateTone is "muted" is refused, as is any row that is not a
		// receipt.
		if ((DocumentList.SelectedItem as PurchaseRow)?.Data is not { Kind: "receipt" } purchaseRowData || purchaseRowData.StateTone == "muted")
		{
			ActionNote.Text = "Select the receipt the goods came in on.";
			return;
		}
		formTarget = purchaseRowData.Id;
		OpenForm(PurchaseForm.Return);
	}

	private void OnCloseOrderClicked(object sender, RoutedEventArgs e)
	{
		if ((DocumentList.SelectedItem as PurchaseRow)?.Data is not { Kind: "order" } purchaseRowData || !purchaseRowData.IsOpenOrder)
		{
			ActionNote.Text = "Select an order that is still open.";
			return;
		}
		formTarget = purchaseRowData.Id;
		OpenForm(PurchaseForm.CloseOrder);
	}

	private void OnCancelOrderClicked(object sender, RoutedEventArgs e)
	{
		if ((DocumentList.SelectedItem as PurchaseRow)?.Data is not { Kind: "order" } purchaseRowData || !purchaseRowData.IsOpenOrder)
		{
			ActionNote.Text = "Select an order that is still open.";
			return;
		}
		formTarget = purchaseRowData.Id;
		OpenForm(PurchaseForm.CancelOrder);
	}

	private void OnUndoClicked(object sender, RoutedEventArgs e)
	{
		// Undoable decides eligibility. A receipt row opens UndoReceipt, and every other eligible
		// kind opens UndoBill.
		if ((DocumentList.SelectedItem as PurchaseRow)?.Data is not { } purchaseRowData || !Undoable(purchaseRowData))
		{
			ActionNote.Text = "Only a receipt that is neither billed nor returned, or a bill nothing has been paid against, can be undone. Undo the later document first.";
			return;
		}
		formTarget = purchaseRowData.Id;
		OpenForm(purchaseRowData.Kind == "receipt" ? PurchaseForm.UndoReceipt : PurchaseForm.UndoBill);
	}

	private void OnFormCancel(object sender, RoutedEventArgs e)
	{
		CloseForm();
	}

	/// <summary>
	/// Bumping both generations makes any OpenForm or preview still awaiting discard its results.
	/// Clearing serialModelReads drops per-form serial lookups.
	/// </summary>
	private void CloseForm()
	{
		formGeneration++;
		previewGeneration++;
		serialModelReads.Clear();
		form = PurchaseForm.None;
		FormCard.Visibility = Visibility.Collapsed;
		RecordActions.Visibility = Visibility.Visible;
		PreviewNote.Visibility = Visibility.Collapsed;
	}

	/// <summary>
	/// Empties every cached reference list and lookup and clears the targets. The next OpenForm
	/// therefore reads references afresh through EnsureReferencesAsync.
	/// </summary>
	private void ForgetReferences()
	{
		referenceGeneration++;
		referencesLoaded = false;
		suppliers = [];
		items = [];
		stores = [];
		accounts = [];
		accountingReferenceFailure = null;
		receiptCache.Clear();
		supplierCache.Clear();
		orderCache.Clear();
		supplierState = null;
		orderTermsText = string.Empty;
		pendingItem = null;
		pendingStore = null;
		formTarget = null;
	}

	/// <summary>
	/// async void, so exceptions after an await are not returned to the button handler. The
	/// generation checks after each await stop a superseded call from touching the card.
	/// </summary>
	private async void OpenForm(PurchaseForm kind)
	{
		if (!live || reader == null || entity == null)
		{
			ActionNote.Text = "This screen shows sample data. Sign in to a tenant on the Session screen to record purchases.";
			return;
		}
		// Receive and UndoReceipt need canReceive and Pay needs canPay. Every other kind,
		// including Settings, CloseOrder, CancelOrder and UndoBill, falls to canBuy.
		bool hasAccess = kind switch
		{
			PurchaseForm.Receive => canReceive,
			PurchaseForm.UndoReceipt => canReceive,
			PurchaseForm.Pay => canPay,
			_ => canBuy,
		};
		if (!hasAccess)
		{
			ActionNote.Text = kind switch
			{
				PurchaseForm.Receive or PurchaseForm.UndoReceipt => "Receiving goods needs the stores operator or purchase officer role.",
				PurchaseForm.Pay => "Paying a supplier needs the finance role that settles bills.",
				_ => "Orders, bills and returns need the purchase officer role.",
			};
			return;
		}
		// Captured after the increment. If the user opens another form or cancels during the
		// await, formGeneration moves on and this call stops at the check below.
		int openingFormGeneration = ++formGeneration;
		previewGeneration++;
		form = kind;
		WriteResult.Visibility = Visibility.Collapsed;
		ActionNote.Text = string.Empty;
		PreviewNote.Visibility = Visibility.Collapsed;
		preview = null;
		HideRows();
		// Kinds not listed here, such as the close, cancel and undo forms, get the placeholder
		// title "One moment" at this point.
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
		SetupNote.Text = string.Empty;
		FormNote.Text = "Reading the catalog…";
		FormCard.Visibility = Visibility.Visible;
		RecordActions.Visibility = Visibility.Collapsed;
		// Submit stays disabled while the references are read so nothing can be sent with an empty
		// form.
		FormSubmit.IsEnabled = false;
		bool referencesRead = await EnsureReferencesAsync();
		if (openingFormGeneration != formGeneration || form != kind)
		{
			return;
		}
		// Enabled provisionally; DescribeSetup later disables it again if any setup note applies.
		FormSubmit.IsEnabled = true;
		if (!referencesRead)
		{
			CloseForm();
			ShowWriteResult("The catalog could not be read from the cell, so nothing can be recorded just now. Try again in a moment.", refused: true, "unreachable");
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
				// The only Prepare step awaited here, which is why the generation and kind are
				// checked again afterwards.
				await PrepareReturnAsync();
				break;
			case PurchaseForm.Settings:
				PrepareSettings();
				break;
			default:
				PrepareReasonOnly(kind);
				break;
		}
		if (openingFormGeneration == formGeneration && form == kind)
		{
			DescribeSetup();
			NameInputs();
			FormCard.BringIntoView();
		}
	}

	private void DescribeSetup()
	{
		List<string> notes = [];
		// The is-pattern binds tighter than &&, so this reads as (form is one of the four) &&
		// suppliers.Count == 0, and the same holds for the checks below.
		if (form is PurchaseForm.NewOrder or PurchaseForm.Receive or PurchaseForm.Bill or PurchaseForm.Pay && suppliers.Count == 0)
		{
			notes.Add("Add an active supplier in Master data → Customers / suppliers.");
		}
		if (form is PurchaseForm.NewOrder or PurchaseForm.Receive && items.Count == 0)
		{
			notes.Add("Add an active item in Master data before entering lines.");
		}
		if (form == PurchaseForm.Receive && stores.Count == 0)
		{
			notes.Add("Add a warehouse in Company → Warehouses.");
		}
		if (form is PurchaseForm.Pay or PurchaseForm.Settings)
		{
			// A failed account read takes priority over an empty list, because an empty list after
			// a failure says nothing about the ledger.
			if (accountingReferenceFailure != null)
			{
				notes.Add("The account choices could not be verified. Close this form and try again.");
			}
			else if (accounts.Count == 0)
			{
				notes.Add("Ask the finance administrator to set up the company’s ledger accounts.");
			}
		}
		if (form == PurchaseForm.Bill && settings == null)
		{
			notes.Add("Refresh or complete Where purchases post before recording a bill.");
		}
		SetupNote.Text = string.Join(" ", notes);
		// Submit is enabled only when no blocking note was added. For example, a Receive form with
		// suppliers and items but zero stores gets the warehouse note and stays disabled.
		FormSubmit.IsEnabled = notes.Count == 0;
		// With no blocking notes and exactly one warehouse, the note names it instead, since the
		// store needs no choice.
		if (notes.Count == 0 && form is PurchaseForm.NewOrder or PurchaseForm.Receive && stores.Count == 1)
		{
			SetupNote.Text = "Warehouse: " + stores[0].Label + ".";
		}
	}

	/// <summary>
	/// Labels change with each form, so the accessible names are copied from the visible label text
	/// after the Prepare step has set them.
	/// </summary>
	private void NameInputs()
	{
		AutomationProperties.SetName(Text1Input, Text1Label.Text);
		AutomationProperties.SetName(StoreInput, StoreLabel.Text);
		AutomationProperties.SetName(Date1Input, Date1Label.Text);
		AutomationProperties.SetName(Date2Input, Date2Label.Text);
		AutomationProperties.SetName(AmountInput, AmountLabel.Text);
		AutomationProperties.SetName(ReasonInput, ReasonLabel.Text);
		AutomationProperties.SetName(ChecksHost, ChecksLabel.Text);
	}

	/// <summary>
	/// Collapses every form row and clears the shared inputs. The date rows and the add-line button
	/// are reset to visible as the default, and each Prepare step then shows the rows it needs.
	/// </summary>
	private void HideRows()
	{
		foreach (FrameworkElement row in FormRows)
		{
			row.Visibility = Visibility.Collapsed;
		}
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
		StoreLabel.Text = "Into store";
		orderTermsText = string.Empty;
	}

	/// <summary>
	/// Builds a new array on each access; HideRows iterates it to collapse every form row in one
	/// pass.
	/// </summary>
	private FrameworkElement[] FormRows => [SupplierRow, OrderRow, StoreRow, ChecksRow, DatesRow, Text1Row, TaxRow, AccountRow, AmountRow, TransporterRow, VehicleRow, EwayRow, LinesRow, ReturnLinesRow, SettingsRows, ReasonRow, NotesRow, DueOnRow];

	private static void Show(params FrameworkElement[] rows)
	{
		foreach (FrameworkElement row in rows)
		{
			row.Visibility = Visibility.Visible;
		}
	}
}
