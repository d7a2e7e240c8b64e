/*
 * Holds the purchases screen's named controls as internal fields so the rest of the partial class
 * can reach them directly. These are the header buttons, the view and document lists with their
 * record actions, the entry form with its input rows, line hosts and settings rows, and the form's
 * submit and cancel buttons. The submit handlers read their inputs and toggle FormSubmit through
 * these fields.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Markup;
using Dalvodor.Windows.ClientGate.Auth;
using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Finance;
using Dalvodor.Windows.ClientGate.Domain.Ledger;
using Dalvodor.Windows.ClientGate.Domain.Masters;
using Dalvodor.Windows.ClientGate.Domain.Purchase;
using Dalvodor.Windows.ClientGate.Domain.Sales;
using Dalvodor.Windows.ClientGate.Print;
using Dalvodor.Windows.ClientGate.Shell;
using Dalvodor.Windows.ClientGate.Views.Masters;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>Out of the build: the decompiled control fields of PurchasesView.xaml.cs; the markup compiler generates them from the x:Name of PurchasesView.xaml.</summary>
public partial class PurchasesView
{
	internal TextBlock SubtitleText;

	internal StackPanel FindPlaceholder;

	internal TextBox FindBox;

	internal Button SettingsButton;

	internal Button RefreshButton;

	internal Button NewOrderButton;

	internal Button BillButton;

	internal Button PayButton;

	internal Button ReceiveButton;

	internal StackPanel InsightHost;

	internal TextBlock StateNote;

	internal ListBox ViewList;

	internal TextBlock ViewTitle;

	internal TextBlock ViewNote;

	internal ComboBox SortBox;

	internal ListBox DocumentList;

	internal TextBlock EmptyNote;

	internal WrapPanel RecordActions;

	internal Button ReceiveHereButton;

	internal Button BillHereButton;

	internal Button PayHereButton;

	internal Button ReturnButton;

	internal Button CloseOrderButton;

	internal Button CancelOrderButton;

	internal Button UndoButton;

	internal Button PrintButton;

	internal Button CopyNumberButton;

	internal TextBlock ActionNote;

	internal ScrollViewer DetailScroller;

	internal Border WriteResult;

	internal TextBlock WriteResultText;

	internal Border FormCard;

	internal TextBlock FormTitle;

	internal TextBlock FormNote;

	internal TextBlock SetupNote;

	internal StackPanel SupplierRow;

	/// <summary>
	/// Holds SupplierChoice items. The submit handlers cast SelectedItem to that type and refuse to
	/// save while nothing is chosen.
	/// </summary>
	internal ComboBox SupplierInput;

	internal TextBlock SupplierHint;

	internal StackPanel OrderRow;

	internal ComboBox OrderInput;

	internal StackPanel StoreRow;

	internal TextBlock StoreLabel;

	/// <summary>
	/// Holds StoreChoice items. A receipt or a bill is not sent until a store is chosen here.
	/// </summary>
	internal ComboBox StoreInput;

	internal StackPanel ChecksRow;

	internal TextBlock ChecksLabel;

	internal ItemsControl ChecksHost;

	internal TextBlock ChecksNote;

	internal Grid DatesRow;

	internal StackPanel Date1Row;

	internal TextBlock Date1Label;

	internal TextBox Date1Input;

	internal StackPanel Date2Row;

	internal TextBlock Date2Label;

	internal TextBox Date2Input;

	internal StackPanel Text1Row;

	internal TextBlock Text1Label;

	internal TextBox Text1Input;

	internal StackPanel DueOnRow;

	internal TextBox DueOnInput;

	internal StackPanel TaxRow;

	/// <summary>
	/// Its SelectedValue is passed on as a string, or as null when it is not one.
	/// </summary>
	internal ComboBox TaxInput;

	internal StackPanel AccountRow;

	internal ComboBox AccountInput;

	internal StackPanel AmountRow;

	internal TextBlock AmountLabel;

	/// <summary>
	/// The payment handler treats blank text as missing. It then reads the text through TryRupees
	/// and refuses any value that is not above zero.
	/// </summary>
	internal TextBox AmountInput;

	internal TextBlock AmountHint;

	internal StackPanel TransporterRow;

	internal TextBox TransporterInput;

	internal StackPanel VehicleRow;

	internal TextBox VehicleInput;

	internal StackPanel EwayRow;

	internal TextBox EwayInput;

	internal StackPanel LinesRow;

	internal Border OrderLinesHeader;

	internal Border ReceiptLinesHeader;

	internal ItemsControl LinesHost;

	internal Button AddLineButton;

	internal StackPanel ReturnLinesRow;

	internal ItemsControl ReturnLinesHost;

	internal StackPanel SettingsRows;

	internal ComboBox PurchasesAccountInput;

	internal ComboBox CgstAccountInput;

	internal ComboBox SgstAccountInput;

	internal ComboBox IgstAccountInput;

	internal ComboBox PayablesAccountInput;

	internal ComboBox PaymentAccountInput;

	internal TextBox DueDaysInput;

	internal StackPanel ReasonRow;

	internal TextBlock ReasonLabel;

	/// <summary>
	/// Its text, passed through Blank, goes with each cancellation and return.
	/// </summary>
	internal TextBox ReasonInput;

	internal StackPanel NotesRow;

	internal TextBox NotesInput;

	internal TextBlock PreviewNote;

	/// <summary>
	/// Serves as the busy sign. Each handler disables it and shows Saving... while the write is
	/// awaited, then puts its earlier label back in a finally block.
	/// </summary>
	internal Button FormSubmit;

	internal Button FormCancel;

	internal Button StatementButton;

	internal StackPanel DetailHost;

	/// <summary>
	/// The markup compiler's InitializeComponent pattern uses this flag so the markup loads only
	/// once per instance.
	/// </summary>
	private bool _contentLoaded;

}
