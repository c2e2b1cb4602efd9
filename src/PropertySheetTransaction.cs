/*
 * Shows one cash-desk transaction as a grouped grid of its shift items, next to a report viewer
 * and above an action pad whose buttons depend on the focused row. BindProperties takes the bound
 * Transaction; its property setter calls RefreshData, which loads the item table from
 * ShiftServiceManager, and then UpdateDisplayColumns binds and shapes the grid. BindProperties
 * then builds and places the action pad. Focusing a row sets _levelType and _selectedId, which
 * drive which actions are fetched, which report the timer loads and which service resolves report
 * hyperlinks. Invoice, operation-cancellation and ticket-cancellation work is held in the private
 * Do* methods. A successful cancellation stores the cancelled operations in
 * CancelProductOperations and closes this form and its owner with OK.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Drawing;
using TorvoZo.Windows.Forms;
using Torvozo.Helpers;

namespace Torvozo.CashDeskApplication
{
	/// <summary>
	/// Summary description for PropertySheetTransaction.
	/// </summary>
	internal class PropertySheetTransaction : PropertySheetControl
	{
		#region Localization

		/// <summary>
		/// Domain number passed with every message lookup; FindMessage combines it with the
		/// position of a LocalizationEnum member.
		/// </summary>
		private const int _cLocalizationDomain = 63;

		/// <summary>
		/// Casts the enum member to its ordinal and asks LocalizedText for that entry of the
		/// domain; for example ErrorPrinter becomes message 2 of domain 63.
		/// </summary>
		private static String FindMessage(LocalizationEnum localizationNumber)
		{
			return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
		}

		/// <summary>
		/// Member order is the message number: TotalAmount is 0 and MassiveTicketsCancellationError
		/// is 5, so inserting or reordering members shifts every later message.
		/// </summary>
		private enum LocalizationEnum
		{
			TotalAmount,
			HeaderSelection,
			ErrorPrinter,
			GlossaryDefinitionForTicketsMassiveCancellation,
			SingularTextForTicketsMassiveCancellation,
			MassiveTicketsCancellationError
		} 
		#endregion

		/// <summary>
		/// These names must match the columns of the table returned by GetShiftItems, because
		/// UpdateDisplayColumns, the draw and focus handlers and GetTicketIndex all look columns up
		/// by these strings.
		/// </summary>
		private const String _cFilteredColumn = "Filtered"; //don't localize
		private const String _cQtyColumn = "Qty"; //don't localize
		private const String _cB2BCustomerColumn = "B2BCustomer"; //don't localize
		private const String _cTransactionIdentifierColumn = "TransactionIdentifier"; //don't localize
		private const String _cTransactionLabelColumn = "TransactionLabel"; //don't localize
		private const String _cTransactionCodeColumn = "TransactionCode"; //don't localize
		private const String _cInternalRefColumn = "InternalRef"; //don't localize
		private const String _cIdentifierColumn = "Identifier"; //don't localize
		private const String _cTicketIdentifierColumn = "TicketIdentifier"; //don't localize
		private const String _cDataCarrierNumberColumn = "DataCarrierNumber"; //don't localize
		private const String _cPermissionNumberColumn = "PermissionNumber"; //don't localize
		private const String _cStatusColumn = "Status"; //don't localize 
		private const String _cQuantityColumn = "Quantity"; //don't localize
		private const String _cTypeColumn = "Type"; //don't localize 
		private const String _cOperationDataColumn = "OperationData"; //don't localize 
		private const String _cSaleStatusColumn = "SaleStatus"; //don't localize
		private const String _cPermissionStatusColumn = "PermissionStatus"; //don't localize
		private const String _cIsCancelableColumn = "IsCancelable"; //don't localize
		private const String _cUnitPriceColumn = "UnitPrice"; //don't localize 
		private const String _cPriceColumn = "Price"; //don't localize
		private const String _cAmountColumn = "Amount"; //don't localize

		/// <summary>
		/// Compared with TransactionActionView.Id in DoAction to tell a single product-operation
		/// cancellation from a mass ticket cancellation at the ProductOperation level.
		/// </summary>
		private const String _cCancellationId = "CancellationId"; //don't localize
		private const String _cTicketsMassiveCancellationId = "TicketsMassiveCancellationId"; //don't localize

		/// <summary>
		/// FocusedRowHandle value for which gridView_FocusedRowChanged does nothing.
		/// </summary>
		private const int _cWrongSelectedRowIndex = -999999;

		/// <summary>
		/// Separator inside TransactionLabel values; gridView_CustomColumnDisplayText shows only
		/// the text after its first occurrence. For example "A #@# Sale" is shown as "Sale".
		/// Without a separator, IndexOf gives -1, so the text starts at index 4.
		/// </summary>
		private const String _cTransactionSplitter = " #@# "; //don't localize

		/// <summary>
		/// Minimum milliseconds between two report loads in timerReport_Tick; it equals the timer
		/// interval, 600.
		/// </summary>
		private const int minNodeSelectionDelay = 600;

		/// <summary>
		/// Actions offered for the current selection, keyed by Id; rebuilt by
		/// UpdateTransactionViewPad and consulted by GetActionInfoEnabledValue and DoAction for
		/// StatusAction buttons.
		/// </summary>
		private Dictionary<String, TransactionActionView> _actions = new Dictionary<String, TransactionActionView>();
		/// <summary>
		/// The pad that BindProperties puts into panelActionPad after clearing it, so the
		/// designer's actionPad is no longer shown there.
		/// </summary>
		private ActionPad _transactionViewPad = new ActionPad();
		/// <summary>
		/// Starts with the schema from InitObjectTable, but RefreshData replaces it with the table
		/// from GetShiftItems whenever a transaction is set.
		/// </summary>
		private DataTable _dataTable = new DataTable();
		/// <summary>
		/// Images sized from the grid row font are created in LoadImages and disposed one by one in
		/// Dispose.
		/// </summary>
		private Image _imgStatusPrint;
		private Image _imgBlank;
		private Image _imgTypeProduct;
		private Image _imgTypeProductCancelled;
		private Image _imgTypeKeycardTicket;
		private Image _imgTypeKeycardTicketCancelled;
		private Image _imgTypeBarcodeTicket;
		private Image _imgTypeBarcodeTicketCancelled;
		private Image _imgTypeSwatchTicket;
		private Image _imgTypeSwatchTicketCancelled;
		private Image _imgTypeMerchandise;
		private Image _imgTypeMerchandiseCancelled;
		private Image _imgTypePackage;
		private Image _imgTypePackageCancelled;
		private Image _imgTypePayment;
		private ActionPad _defaultEmptyActionPad;
		/// <summary>
		/// Cancelable tickets offered by DoTicketsMassiveCancellation; FillGlobalTicketsList adds
		/// to it while cells are painted and RefreshData clears it.
		/// </summary>
		private List<ListItemView> _tickets = new List<ListItemView>();
		/// <summary>
		/// Ticket ids already added to _tickets; cells are repainted many times, and this check
		/// keeps each ticket in the list once.
		/// </summary>
		private Dictionary<String, String> _ticketIds = new Dictionary<String, String>();
		/// <summary>
		/// Transaction reports cached by transaction id, so selecting the group row again reuses
		/// the document; Dispose closes and disposes each one.
		/// </summary>
		private Dictionary<String, ReportDocument> _openedReports = new Dictionary<String, ReportDocument>();

		private readonly IWindowManager _windowManagerOwner;
		private readonly Context _currentContext;
		private bool _isReadOnly = true;
		private Control _actionPadStartPanel;
		/// <summary>
		/// Time of the last report load; with minNodeSelectionDelay it limits how often
		/// timerReport_Tick loads a report.
		/// </summary>
		DateTime lastNodeSelection = DateTime.Now;

		/// <summary>
		/// Service view of the transaction passed to nearly every service call; BindProperties sets
		/// it when one object is bound, and OnLoad reloads it by id.
		/// </summary>
		private TransactionView _selectedTransaction;
		/// <summary>
		/// With _selectedId, describes the focused row: a group row gives Transaction and the
		/// transaction id, a ticket row gives Ticket and the ticket id, and other rows give
		/// ProductOperation or PaymentOperation and the row's Identifier.
		/// </summary>
		private LevelTypeEnum _levelType;
		private String _selectedId;
		/// <summary>
		/// Filled in DoAction right before DoInvoiceOfTransaction reads it, so the two calls must
		/// stay in that order.
		/// </summary>
		private InvoiceReportView[] _invoiceReports;
		/// <summary>
		/// Column filters from the constructor; GetTicketIndex uses the DataCarrierNumber and
		/// PermissionNumber filters to choose the row focused in OnLoad.
		/// </summary>
		private ColumnFilter[] _myFilters;

		/// <summary>
		/// Member names, such as "ProductCancelled", are used as string keys into
		/// treeViewItemImageList.
		/// </summary>
		private enum OperationImageKeyEnum
		{
			Blank,
			StatusPrint,
			Product,
			ProductCancelled,
			KeycardTicket,
			KeycardTicketCancelled,
			BarcodeTicket,
			BarcodeTicketCancelled,
			SwatchTicket,
			SwatchTicketCancelled,
			Merchandise,
			MerchandiseCancelled,
			Package,
			PackageCancelled,
			Payment
		}

		/// <summary>
		/// Kind of the focused row; it selects which service supplies actions, reports and linked
		/// reports.
		/// </summary>
		private enum LevelTypeEnum
		{
			Transaction,
			ProductOperation,
			Ticket,
			PaymentOperation
		}

		/// <summary>
		/// Stays false until UpdateDisplayColumns has finished, so focus changes raised while the
		/// grid is being bound are ignored.
		/// </summary>
		private bool _updateDisplayIsOk = false;
		private Transaction _transaction = null;
		/// <summary>
		/// Result of the last cancellation, exposed through CancelProductOperations.
		/// </summary>
		ProductOperationView[] _cancelProductOperations;
		private Torvozo.CashDeskApplication.CashDeskWindowManager _cashDeskWindowManager;
		/// <summary>
		/// Panel width divided by splitter position, kept at 0 until the user moves the splitter.
		/// For example, width 700 with split 280 gives 2.5, and after a resize to 800 the split
		/// becomes 320.
		/// </summary>
		private double _proportionFactor = 0;
		/// <summary>
		/// Id whose report was loaded last; timerReport_Tick compares it with _selectedId so the
		/// same report is not loaded twice in a row.
		/// </summary>
		private String _selectedLevelId = null;

		private System.ComponentModel.IContainer components;
		private TorvoZo.Windows.Forms.Grid grid;
		private DevExpress.XtraGrid.Views.Grid.GridView gridView;
		private System.Windows.Forms.Panel panelActionPad;
		private TorvoZo.Windows.Forms.ActionPad actionPad;
		private System.Windows.Forms.Panel panelTransactionView;
		private TorvoZo.Windows.Forms.Splitter splitter;
		private System.Windows.Forms.Panel panelRight;
		private System.Windows.Forms.Panel panelGridView;
		private System.Windows.Forms.Panel panelFill;
		private TorvoZo.Windows.Forms.ReportViewerControl controlReportViewer;
		private System.Windows.Forms.TreeView treeViewItems;
		private System.Windows.Forms.ImageList treeViewItemImageList;
		private System.Windows.Forms.Timer timerReport;

		/// <summary>
		/// Forwards to the full constructor with no window managers, context or filters, read-only
		/// and without item navigation.
		/// </summary>
		public PropertySheetTransaction()
			: this(null, null, null, true, false, HelperClass.TransactionTypeDisplay, null)
		{}

		/// <summary>
		/// InitializeComponent must run first, because LoadImages reads the grid row font. The
		/// window manager is stored in the field directly, not through the CashDeskWindowManager
		/// property, so no TransactionWasClosed handler is attached here.
		/// </summary>
		public PropertySheetTransaction(IWindowManager windowManagerOwner, CashDeskWindowManager cashDeskWindowManager, Context currentContext, bool isReadOnly, bool allowNavigation, TypeDisplay typeDisplay, ColumnFilter[] myFilters)
		{
			InitializeComponent();
			grid.DefaultImageDisplay = true;
			if (!DesignMode)
			{
				this.LoadImages();
				this.TypeDisplay = typeDisplay;
			}

			_currentContext = currentContext;
			_windowManagerOwner = windowManagerOwner;
			_cashDeskWindowManager = cashDeskWindowManager;
			_isReadOnly = isReadOnly;
			_myFilters = myFilters;
			AllowItemNavigation = allowNavigation;
			this.InitObjectTable();
			// The list is cleared before the images are added under the OperationImageKeyEnum
			// names, so each key is added only once per construction.
			this.treeViewItemImageList.Images.Clear();
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.Blank.ToString(), _imgBlank);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.Product.ToString(), _imgTypeProduct);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.ProductCancelled.ToString(), _imgTypeProductCancelled);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.KeycardTicket.ToString(), _imgTypeKeycardTicket);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.KeycardTicketCancelled.ToString(), _imgTypeKeycardTicketCancelled);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.BarcodeTicket.ToString(), _imgTypeBarcodeTicket);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.BarcodeTicketCancelled.ToString(), _imgTypeBarcodeTicketCancelled);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.SwatchTicket.ToString(), _imgTypeSwatchTicket);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.SwatchTicketCancelled.ToString(), _imgTypeSwatchTicketCancelled);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.Merchandise.ToString(), _imgTypeMerchandise);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.MerchandiseCancelled.ToString(), _imgTypeMerchandiseCancelled);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.Package.ToString(), _imgTypePackage);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.PackageCancelled.ToString(), _imgTypePackageCancelled);
			this.treeViewItemImageList.Images.Add(OperationImageKeyEnum.Payment.ToString(), _imgTypePayment);
		}

		/// <summary>
		/// The setter stores the transaction, mirrors it into Tag and calls RefreshData, so every
		/// assignment reloads the grid from the service.
		/// </summary>
		private Transaction Transaction
		{
			get
			{
				return _transaction;
			}

			set
			{
				_transaction = value;
				Tag = this.Transaction;
				RefreshData();
			}
		}

		/// <summary>
		/// Get Last Cancel ProductOperationView
		/// </summary>
		public ProductOperationView[] CancelProductOperations
		{
			// Null until a cancellation succeeds. DoCancellationOperation stores a one-element
			// array, and the ticket cancellations store what the service returns.
			get
			{
				return _cancelProductOperations;
			}
		}

		internal Torvozo.CashDeskApplication.CashDeskWindowManager CashDeskWindowManager
		{
			get
			{
				return _cashDeskWindowManager;
			}

			set
			{
				// The handler is removed from the old manager before the new one is stored, so at
				// most one subscription exists; assigning null only detaches.
				if (this.CashDeskWindowManager != null)
					this.CashDeskWindowManager.TransactionWasClosed -= new EventHandler(CashDeskWindowManager_TransactionWasClosed);
				_cashDeskWindowManager = value;
				if (this.CashDeskWindowManager != null)
					this.CashDeskWindowManager.TransactionWasClosed += new EventHandler(CashDeskWindowManager_TransactionWasClosed);
			}
		}

		/// <summary>
		/// Reloads the grid from the service whenever the manager reports that a transaction was
		/// closed.
		/// </summary>
		void CashDeskWindowManager_TransactionWasClosed(object sender, EventArgs e)
		{
			this.RefreshData();
		}

		/// <summary>
		/// Only ActionButton senders are forwarded; the helper receives the login, this control and
		/// the pad that raised the click.
		/// </summary>
		private void TransactionViewPad_ButtonClicked(object sender, EventArgs e)
		{
			if (sender is ActionButton)
			{
				ActionButton button = (ActionButton)sender;
				HelperClass.DoActionGeneric(_currentContext.Login, this, _transactionViewPad, button);
			}
		}

		/// <summary>
		/// Returns false whenever the pad is disabled. StatusAction is enabled only if its first
		/// reference id is a key of _actions; for example, ReferenceIds {"X"} needs an "X" action.
		/// DuplicateAction needs a non-empty first id, Close and Help are always enabled, and any
		/// other action is disabled.
		/// </summary>
		private bool GetActionInfoEnabledValue(ActionInfoView actionInfo)
		{
			if (TraceHelper.UseMethodCallTracking) TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
			// The finally block writes the leave trace on every return path, so entry and leave
			// traces stay paired.
			try
			{
				if ((actionInfo == null) || !_transactionViewPad.Enabled)
					return false;

				switch (actionInfo.Action)
				{
					case ActionPadActionEnum.StatusAction:
						return ((actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0) && (!String.IsNullOrEmpty(actionInfo.ReferenceIds[0])) && (_actions.ContainsKey(actionInfo.ReferenceIds[0])));

					case ActionPadActionEnum.DuplicateAction:
						return ((actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0)
							&& (!String.IsNullOrEmpty(actionInfo.ReferenceIds[0])));

					case ActionPadActionEnum.CloseAction:
					case ActionPadActionEnum.HelpAction:
						return true;

					default:
						return false;
				}
			}
			finally
			{
				if (TraceHelper.UseMethodCallTracking) TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
			}
		}

		/// <summary>
		/// Returns the panel that UpdateTransactionViewPad recorded right after computing the pad.
		/// </summary>
		private Control GetActionPadStartPanel()
		{
			return _actionPadStartPanel;
		}

		/// <summary>
		/// Duplicate, Close, Help and Back return false without acting. Only a StatusAction whose
		/// first reference id is a key of _actions does work, chosen by _levelType. Every other
		/// path returns true.
		/// </summary>
		private bool DoAction(ActionInfoView actionInfo, bool buttonUsesBlocked)
		{
			if (actionInfo == null)
				return false;

			if ((actionInfo.Action == ActionPadActionEnum.DuplicateAction) || (actionInfo.Action == ActionPadActionEnum.CloseAction)
				|| (actionInfo.Action == ActionPadActionEnum.HelpAction)
				|| (actionInfo.Action == ActionPadActionEnum.BackAction))
				return false;

			// The previous cursor is restored in the finally block, including on the early return
			// for a null action entry.
			Cursor oldCursor = Cursor;
			Cursor = Cursors.WaitCursor;
			bool result = true;

			if (TraceHelper.UseMethodCallTracking) TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod(), String.Format(
				"{0};usesBlocked={1}", // don't localize
				actionInfo.Action, buttonUsesBlocked));
			try
			{
				if ((actionInfo.Action == ActionPadActionEnum.StatusAction)
					 && (actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0)
					 && (_actions.ContainsKey(actionInfo.ReferenceIds[0])))
				{
					TransactionActionView action = _actions[actionInfo.ReferenceIds[0]];
					if (action == null)
						return result;

					switch (_levelType)
					{
						// Invoice reports are fetched for the selected transaction and then
						// printed or shown by DoInvoiceOfTransaction, which reads them from
						// _invoiceReports.
						case LevelTypeEnum.Transaction:
							if (_selectedTransaction != null)
							{
								_invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsOnDemandWithStandardFormat(
									_currentContext.Login, _currentContext.Shift, _selectedTransaction);
								this.DoInvoiceOfTransaction();
							}
							break;
						case LevelTypeEnum.ProductOperation:
							// At product-operation level, the action id decides between cancelling
							// the selected operation and choosing tickets to cancel in bulk; other
							// ids do nothing.
							if (action.Id == _cCancellationId)
							{
								if (!String.IsNullOrEmpty(_selectedId))
								{
									if (this.DoCancellationOperation())
									{
										// Both this dialog and its owner are closed with OK after
										// a successful cancellation.
										this.ParentForm.DialogResult = DialogResult.OK;
										this.ParentForm.Close();
										this.ParentForm.Owner.DialogResult = DialogResult.OK;
										this.ParentForm.Owner.Close();
									}
								}
							}
							else if (action.Id == _cTicketsMassiveCancellationId)
							{
								if (!String.IsNullOrEmpty(_selectedId))
								{
									DialogResult dialogResult = this.DoTicketsMassiveCancellation();
									if (dialogResult == DialogResult.OK)
									{
										this.ParentForm.DialogResult = DialogResult.OK;
										this.ParentForm.Close();
										this.ParentForm.Owner.DialogResult = DialogResult.OK;
										this.ParentForm.Owner.Close();
									}
								}
							}
							break;
						// At ticket level, any StatusAction cancels the selected ticket; the
						// action id is not checked.
						case LevelTypeEnum.Ticket:
							if (!String.IsNullOrEmpty(_selectedId))
							{
								if (this.DoCancelTicket())
								{
									this.ParentForm.DialogResult = DialogResult.OK;
									this.ParentForm.Close();
									this.ParentForm.Owner.DialogResult = DialogResult.OK;
									this.ParentForm.Owner.Close();
								}
							}
							break;
						
					}
				}

				return result;
			}
			finally
			{
				Cursor = oldCursor;
				if (TraceHelper.UseMethodCallTracking) TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
			}
		}

		/// <summary>
		/// Closes the top-level form that hosts this control; does nothing when the control is not
		/// on a form.
		/// </summary>
		private void OnCloseWindowRequired(EventArgs e)
		{
			Form topLevelForm = FindForm();

			if (topLevelForm != null)
			{
				topLevelForm.Close();
			}
		}

		private void DoDuplicateOfOperation()
		{
			// Does nothing when logged in without a transaction, when nothing is selected, or when
			// the focused row is not a product operation.
			if ((_currentContext.Login.LoginMode == LoginModeEnum.WithoutTransaction) 
				|| (_selectedId == null) 
				|| (_levelType != LevelTypeEnum.ProductOperation))
				return;

			ProductOperationView productOperationView = ProductOperationServiceManager.MyInstance.GetProductOperation(_currentContext.Login, _selectedId);
			if (productOperationView == null)
				return;
			// The duplicate is issued by IssuingManager from the freshly fetched operation view,
			// not from the grid row.
			IssuingManager.DoDuplicateOfOperation(_currentContext, productOperationView);

		}
		
		/// <summary>
		/// Handles each invoice report in turn: first the addressee is captured and validated when
		/// the report asks for it, then the report is printed. If no printer is installed, a
		/// message is shown instead. On-demand reports are printed by the service; all other
		/// reports are shown in a window.
		/// </summary>
		private void DoInvoiceOfTransaction()
		{
			this.Cursor = Cursors.WaitCursor;

			// These are declared outside the loop, so their values carry from one report to the
			// next: once addresseeNotOk is set, every later report is skipped as well.
			ListAttributeTypeView addresseeListAtt = null;
			AttributeView[] attrs = null;
			string addresseeId = string.Empty;
			bool addresseeNotOk = false;

			if (_invoiceReports != null && _invoiceReports.Length > 0)
			{
				foreach (InvoiceReportView inv in _invoiceReports)
				{
					#region Addressee
					// An addressee is captured only when the transaction has no B2B customer id.
					if (inv.AddresseeCapture && String.IsNullOrEmpty(_selectedTransaction.B2BCustomerId))
					{
						addresseeListAtt = B2CCustomerServiceManager.MyInstance.GetTransactionB2CCustomers(
							_currentContext.Login, _currentContext.Shift, _selectedTransaction);

						if ((addresseeListAtt != null) && (addresseeListAtt.List != null) && (addresseeListAtt.List.Length > 0))
						{
							// With exactly one B2C customer, it becomes the addressee without
							// asking the user.
							if (addresseeListAtt.List.Length == 1)
							{
								attrs = new AttributeView[] { new AttributeView(string.Empty, string.Empty, addresseeListAtt.Id, addresseeListAtt.List[0], 0) };
								addresseeId = addresseeListAtt.List[0].Id;
							}
							else
							{
								// With several customers, a selection window is shown. The nested
								// using blocks dispose the window manager, the list control and
								// its manager in reverse order.
								using (IListDataControlManager controlManager = Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(addresseeListAtt))
								{
									using (ControlListData control = new ControlListData(controlManager))
									{
										using (InvoiceAddresseeWindowManager wm = new InvoiceAddresseeWindowManager(_currentContext.Login, _currentContext.Shift, _selectedTransaction,
										   inv, string.Empty, false))
										{
											wm.ControlHeader = PropertySheetTransaction.FindMessage(LocalizationEnum.HeaderSelection) + Torvozo.Internationalization.LocalizedText.Colon;
											wm.Size = PresentationLayerHelper.cSecondaryWindowBigSize;
											// The cursor is set to default while the modal window
											// is open and back to wait afterwards.
											this.Cursor = Cursors.Default;
											CashDeskPresentationLayer.HelperClass.OnWindowRequired(this.FindForm(),
												new SecondaryWindowEventArgs(wm, control));
											this.Cursor = Cursors.WaitCursor;
											if (wm.DialogResult == DialogResult.OK)
											{
												// A null selection gives a null addressee and a null
												// addresseeId, which are still passed to validation.
												ListItem val = (ListItem)((IDataControlManager)controlManager).Value;
												ListItemView addressee = null;
												if (val != null)
													addressee = new ListItemView(val.Id, val.Name);

												attrs = new AttributeView[] { new AttributeView(string.Empty, string.Empty, addresseeListAtt.Id, addressee, 0) };
												addresseeId = addressee == null ? null : addressee.Id;
											}
											else
												addresseeNotOk = true;
										}
									}
								}
							}
						}
					}

					// Validation runs for every report that captures an addressee, including when
					// a B2B customer made the capture above skip; addresseeId may then still be
					// empty.
					if (!addresseeNotOk && inv.AddresseeCapture)
					{
						ValidationView validate = TransactionServiceManager.MyInstance.ValidateInvoiceAttribute(
							_currentContext.Login, _currentContext.Shift, _selectedTransaction, addresseeId, inv);
						// A null answer counts as valid. Only an explicit false opens the edit
						// window, and on OK its Attributes replace attrs.
						if ((validate != null) && (!validate.Value))
						{
							using (InvoiceAddresseeWindowManager wm = new InvoiceAddresseeWindowManager(_currentContext.Login,
								_currentContext.Shift, _selectedTransaction, inv, addresseeId, true))
							{
								Torvozo.CashDeskPresentationLayer.HelperClass.OnWindowRequired(this.FindForm(),
									new SecondaryWindowEventArgs(wm, null));
								if (wm.DialogResult == DialogResult.OK)
								{
									attrs = wm.Attributes;
								}
								else
									addresseeNotOk = true;
							}
						}
					}
					#endregion
					
					if (!addresseeNotOk)
					{
						// The printer check comes before both printing paths, so without an
						// installed printer nothing is printed or shown.
						if (PrinterSettings.InstalledPrinters.Count == 0)
						{
							Torvozo.Application.HelperClass.ShowInformationMessageBox(_windowManagerOwner,
								PropertySheetTransaction.FindMessage(LocalizationEnum.ErrorPrinter), String.Empty);
						}
						else if ((inv != null) && (inv.ProductionMode == InvoiceProductionModeEnum.OnDemand))
						{
							// The service prints the on-demand invoice itself; its answer is shown
							// as a validation message.
							ValidationView serviceAnswer = TransactionServiceManager.MyInstance.PrintInvoiceReport(
								_currentContext.Login, _currentContext.Shift, _selectedTransaction, attrs, inv);
							Torvozo.Application.HelperClass.ShowValidationViewMessage(_windowManagerOwner, serviceAnswer);
							
						}
						else
						{
							// This report is requested with a null login. After the invoice window
							// closes, the data source is cleared and the document closed before
							// the using block disposes it.
							using (ReportDocument document = TransactionServiceManager.MyInstance.GetInvoiceReport(
								null, _currentContext.Shift, _selectedTransaction, attrs, inv))
							{
								if (document != null)
								{
									this.Cursor = Cursors.Default;
									HelperClass.ShowInvoiceWindow(_windowManagerOwner, document, inv.CopiesQuantity);
									document.SetDataSource((DataSet)null);
									document.Close();
								}
							}
						}
					}
				}
			}
			// The cursor returns to Default, not to the cursor in use before the call.
			this.Cursor = Cursors.Default;
		}

		/// <summary>
		/// The selected id is cancelled only if it is not a payment operation and resolves to a
		/// product operation. The service validates it, the message is shown, and the operation is
		/// removed through the window manager in ProductException mode. Returns true only when that
		/// removal ran.
		/// </summary>
		private bool DoCancellationOperation()
		{
			String productOperationId = _selectedId;
			bool returnValue = false;

			// Returns false without doing anything when nothing is selected or no owner window
			// manager exists.
			if (String.IsNullOrEmpty(productOperationId) || (_windowManagerOwner == null))
			{
				return returnValue;
			}

			Cursor oldCursor = this.Cursor;
			this.Cursor = Cursors.WaitCursor;

			// A payment operation with this id excludes the cancellation entirely.
			PaymentOperationView paymentOperationView = PaymentOperationServiceManager.MyInstance.GetPaymentOperation(productOperationId);
			if (paymentOperationView == null)
			{
				ProductOperationView productOperationView = ProductOperationServiceManager.MyInstance.GetProductOperation(_currentContext.Login, productOperationId);
				if (productOperationView != null)
				{
					ValidationView validationView = TransactionServiceManager.MyInstance.ValidateCancelProductOperation(_currentContext.Login, _currentContext.Shift, _selectedTransaction, productOperationView, ProductCancellationModeEnum.ProductException);
					this.Cursor = Cursors.Default;
					Torvozo.Application.HelperClass.ShowValidationViewMessage(_windowManagerOwner, validationView);

					// The removal proceeds when the service returned no validation at all, or
					// returned true while a window manager is attached.
					if ((validationView == null) || (validationView.Value && (this.CashDeskWindowManager != null)))
					{
						this.Cursor = Cursors.WaitCursor;
						this.CashDeskWindowManager.DeleteProductOperationView(_selectedTransaction.Id, productOperationView, ProductCancellationModeEnum.ProductException);
						// Only the single removed operation is recorded for the
						// CancelProductOperations property.
						_cancelProductOperations = new ProductOperationView[] { productOperationView };
						returnValue = true;
					}
				}
			}
			// The pad is refreshed whether or not anything was cancelled, so the buttons reflect
			// the new state.
			HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login,
						this, _transactionViewPad);
			this.Cursor = oldCursor;
			return returnValue;
		}

		/// <summary>
		/// Fetches the selected ticket, validates its cancellation, shows the message and cancels
		/// it on a true answer. Returns true only when the cancel call ran; a null validation
		/// counts as a refusal here.
		/// </summary>
		private bool DoCancelTicket()
		{
			bool returnValue = false;

			if (String.IsNullOrEmpty(_selectedId) || (_windowManagerOwner == null))
			{
				return returnValue;
			}

			Cursor oldCursor = this.Cursor;
			this.Cursor = Cursors.WaitCursor;
			TicketView ticket = TicketServiceManager.MyInstance.GetTicket(_currentContext.Login, _selectedId);
			if (ticket != null)
			{
				ValidationView validationView = ProductOperationServiceManager.MyInstance.ValidateCancelTicket(_currentContext.Login, 
					_currentContext.Shift, _selectedTransaction, ticket);
				this.Cursor = Cursors.Default;
				Torvozo.Application.HelperClass.ShowValidationViewMessage(_windowManagerOwner, validationView);

				if ((validationView != null) && validationView.Value)
				{		
					this.Cursor = Cursors.WaitCursor;
					// Validation uses _selectedTransaction, while the cancel call passes the
					// context's current transaction.
					_cancelProductOperations = ProductOperationServiceManager.MyInstance.CancelTicket(_currentContext.Login,
						_currentContext.Shift, _currentContext.Transaction, ticket);
					returnValue = true;
				}
				// The pad is refreshed whenever _cancelProductOperations holds entries, including
				// entries left by an earlier cancellation.
				if ((_cancelProductOperations != null) && (_cancelProductOperations.Length > 0))
				{
					HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login,
							this, _transactionViewPad);
				}
			}
			this.Cursor = oldCursor;
			return returnValue;
		}

		/// <summary>
		/// Lets the user pick tickets from _tickets and cancels each validated one. Returns Cancel
		/// with a message when the list is empty, the window's result when it is not confirmed, and
		/// OK otherwise, even if no ticket passed validation; DoAction closes the forms on OK.
		/// </summary>
		private DialogResult DoTicketsMassiveCancellation()
		{
			Cursor oldCursor = this.Cursor;
			this.Cursor = Cursors.WaitCursor;
			if ((_tickets != null) && (_tickets.Count > 0))
			{
				ListAttributeTypeView ticketsList = new ListAttributeTypeView();
				// Only listed tickets can be chosen, and several may be chosen at once.
				ticketsList.ValueOutsideListAuthorized = false;
				ticketsList.MultiSelectionAuthorized = true;
				if ((_tickets != null) && (_tickets.Count > 0))
				{
					ticketsList.List = _tickets.ToArray();
				}
				using (IListDataControlManager controlManager = Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(ticketsList))
				{
					using (ControlListData control = new ControlListData(controlManager))
					{
						using (SecondaryWindowManager wm = new SecondaryWindowManager())
						{
							wm.TitleIcon = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Actions.Ticket-Delete");
							wm.DefinitionImage = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Actions.Ticket-Delete", 32, 32);
							wm.DefinitionText = PropertySheetTransaction.FindMessage(LocalizationEnum.GlossaryDefinitionForTicketsMassiveCancellation);
							wm.TitleText = PropertySheetTransaction.FindMessage(LocalizationEnum.SingularTextForTicketsMassiveCancellation);
							wm.Size = PresentationLayerHelper.cSecondaryWindowSmallSize;

							PresentationLayerHelper.OnSecondaryWindowRequired(this.FindForm(), new SecondaryWindowEventArgs(wm, control));
							// The title icon and definition bitmap come from the resource accessor
							// and are disposed here once the window has closed.
							wm.TitleIcon.Dispose();
							wm.DefinitionImage.Dispose();
							if (wm.DialogResult != DialogResult.OK)
							{
								// The cursor is restored before returning the window's result.
								this.Cursor = oldCursor;
								return wm.DialogResult;
							}
						}
						if ((control != null) && (controlManager != null) && (((IDataControlManager)controlManager).Value != null))
						{
							this.Cursor = Cursors.WaitCursor;
							// The selection is a ListItem array when several tickets are picked,
							// or a single ListItem otherwise.
							if (((IDataControlManager)controlManager).Value is ListItem[])
							{
								ListItem[] vals = (ListItem[])((IDataControlManager)controlManager).Value;
								// Each ticket is validated and its message shown separately;
								// _cancelProductOperations is overwritten each time, so it keeps
								// only the last successful cancellation.
								foreach (ListItem val in vals)
								{
									TicketView ticket = TicketServiceManager.MyInstance.GetTicket(_currentContext.Login, val.Id);
									if (ticket != null)
									{
										ValidationView validationView = ProductOperationServiceManager.MyInstance.ValidateCancelTicket(_currentContext.Login,
											_currentContext.Shift, _selectedTransaction, ticket);
										Torvozo.Application.HelperClass.ShowValidationViewMessage(_windowManagerOwner, validationView);
										if ((validationView != null) && validationView.Value)
										{
											_cancelProductOperations = ProductOperationServiceManager.MyInstance.CancelTicket(_currentContext.Login,
												_currentContext.Shift, _currentContext.Transaction, ticket);
										}
									}
								}
							}
							else if (((IDataControlManager)controlManager).Value is ListItem)
							{
								ListItem val = (ListItem)((IDataControlManager)controlManager).Value;
								TicketView ticket = TicketServiceManager.MyInstance.GetTicket(_currentContext.Login, val.Id);
								ValidationView validationView = ProductOperationServiceManager.MyInstance.ValidateCancelTicket(_currentContext.Login,
									_currentContext.Shift, _selectedTransaction, ticket);
								Torvozo.Application.HelperClass.ShowValidationViewMessage(_windowManagerOwner, validationView);
								// The validation message is shown, and the ticket is then
								// cancelled only when it exists and the validation passed.
								if ((ticket != null) && (validationView != null) && validationView.Value)
								{
									_cancelProductOperations = ProductOperationServiceManager.MyInstance.CancelTicket(_currentContext.Login,
										_currentContext.Shift, _currentContext.Transaction, ticket);
								}
							}
							if ((_cancelProductOperations != null) && (_cancelProductOperations.Length > 0))
							{
								HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login,
									this, _transactionViewPad);
							}
						}
					}
				}
			}
			else
			{
				// An empty ticket list ends the action with a message, and DoAction does not close
				// any form.
				Torvozo.Application.HelperClass.ShowInformationMessageBox(_windowManagerOwner, FindMessage(LocalizationEnum.MassiveTicketsCancellationError), "");
				this.Cursor = Cursors.Default;
				return DialogResult.Cancel;
			}
			this.Cursor = oldCursor;
			return DialogResult.OK;
		}

		/// <summary>
		/// Load Images
		/// </summary>
		private void LoadImages()
		{
			// Every icon is square, with a side equal to the grid row font height; only _imgBlank
			// uses the default custom text font height.
			_imgStatusPrint = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.CodingUnit", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			int size = Torvozo.PresentationLayer.CustomText.DefaultCustomText.Font.Height;
			// An empty bitmap used as the Blank tree image.
			_imgBlank = new Bitmap(size, size);
			_imgTypeProduct = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Product", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypeProductCancelled = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Actions.Product-Delete", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypeKeycardTicket = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Keycard", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypeKeycardTicketCancelled = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Actions.Keycard-Delete", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypeBarcodeTicket = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Barcode", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypeBarcodeTicketCancelled = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Actions.Barcode-Delete", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypeSwatchTicket = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Swatch", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypeSwatchTicketCancelled = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Actions.Swatch-Delete", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypeMerchandise = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Merchandise", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypeMerchandiseCancelled = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Actions.Merchandise-Delete", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypePackage = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Package", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypePackageCancelled = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Actions.Package-Delete", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
			_imgTypePayment = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Payment", gridView.Appearance.Row.Font.Height, gridView.Appearance.Row.Font.Height);
		}

		/// <summary>
		/// Init Object Table
		/// </summary>
		private void InitObjectTable()
		{
			// Reset drops rows and columns before the schema is rebuilt. The draw handlers unbox
			// with matching types (int for Filtered, short for Qty and Status, byte for Type,
			// double for Amount and UnitPrice), so any table bound to the grid needs these column
			// types.
			_dataTable.Reset();
			_dataTable.Columns.Add(new DataColumn(_cFilteredColumn, System.Type.GetType("System.Int32")));
			_dataTable.Columns.Add(new DataColumn(_cQtyColumn, System.Type.GetType("System.Int16")));
			_dataTable.Columns.Add(new DataColumn(_cB2BCustomerColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cTransactionIdentifierColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cTransactionLabelColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cTransactionCodeColumn, System.Type.GetType("System.Int32")));
			_dataTable.Columns.Add(new DataColumn(_cInternalRefColumn, System.Type.GetType("System.Double")));
			_dataTable.Columns.Add(new DataColumn(_cIdentifierColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cTicketIdentifierColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cDataCarrierNumberColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cPermissionNumberColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cStatusColumn, System.Type.GetType("System.Int16")));
			_dataTable.Columns.Add(new DataColumn(_cQuantityColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cTypeColumn, System.Type.GetType("System.Byte")));
			_dataTable.Columns.Add(new DataColumn(_cOperationDataColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cSaleStatusColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cPermissionStatusColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cIsCancelableColumn, System.Type.GetType("System.Boolean")));
			_dataTable.Columns.Add(new DataColumn(_cUnitPriceColumn, System.Type.GetType("System.Double")));
			_dataTable.Columns.Add(new DataColumn(_cPriceColumn, System.Type.GetType("System.String")));
			_dataTable.Columns.Add(new DataColumn(_cAmountColumn, System.Type.GetType("System.Double")));
		}

		/// <summary>
		/// Refresh Data
		/// </summary>
		private void RefreshData()
		{
			// Loading is wrapped in Begin and End calls so the table does not raise change
			// notifications row by row.
			_dataTable.BeginInit();
			_dataTable.BeginLoadData();

			// The rows and the collected cancelable tickets are cleared together, because the
			// tickets are collected again when the new rows are painted.
			_dataTable.Rows.Clear();
			_tickets.Clear();

			if (this.Transaction != null)
			{
				// The service returns a complete table for the transaction, and that table
				// replaces _dataTable.
				_dataTable = ShiftServiceManager.MyInstance.GetShiftItems(_currentContext.Login, 
					null, Transaction.TransactionToTransactionView(this.Transaction));
			}

			_dataTable.EndLoadData();
			_dataTable.EndInit();

			// Rebinds and reshapes the grid every time the data is refreshed.
			this.UpdateDisplayColumns();
		}

		/// <summary>
		/// Update Display Columns
		/// </summary>
		private void UpdateDisplayColumns()
		{
			// Binding creates one grid column per table column. The ones removed below stay in the
			// data source, and the handlers still read them by field name.
			grid.DataSource = _dataTable;
			grid.RefreshDataSource();

			//Remove Hidden Columns
			GridColumn gridColumn;

			//Filtered
			gridColumn = gridView.Columns[_cFilteredColumn];
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			//Qty
			gridColumn = gridView.Columns[_cQtyColumn];
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			//B2BCustomer
			gridColumn = gridView.Columns[_cB2BCustomerColumn];
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			//TransactionIdentifier	
			gridColumn = gridView.Columns[_cTransactionIdentifierColumn];
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));
	
			//TransactionLabel	
			gridColumn = gridView.Columns[_cTransactionLabelColumn];
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			//TransactionCode
			gridColumn = gridView.Columns[_cTransactionCodeColumn];
			// Rows are grouped by TransactionCode in ascending order.
			gridColumn.GroupIndex = 0;
			gridColumn.SortOrder = ColumnSortOrder.Ascending;
			// Reuses the Count summary created in InitializeComponent as a Max over
			// TransactionLabel; with GroupFormat "{2}", the group row shows that summary text.
			gridView.GroupSummary[0].FieldName = _cTransactionLabelColumn;
			gridView.GroupSummary[0].DisplayFormat = "{0}";
			gridView.GroupSummary[0].SummaryType = SummaryItemType.Max;

			//InternalRef
			gridColumn = gridView.Columns[_cInternalRefColumn];
			// Sort order and width are set on InternalRef before the column is removed from the
			// view.
			gridColumn.Width = 0;
			gridColumn.SortOrder = ColumnSortOrder.Ascending;
			gridColumn.OptionsColumn.FixedWidth = true;
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			//Identifier
			gridColumn = gridView.Columns[_cIdentifierColumn];
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			//TicketIdentifier
			gridColumn = gridView.Columns[_cTicketIdentifierColumn];
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			//Status
			gridColumn = gridView.Columns[_cStatusColumn];
			// The narrow fixed columns hold only images or short text: the print mark in Status
			// and the operation icon in Type.
			gridColumn.Width = 16;
			gridColumn.OptionsColumn.FixedWidth = true;
			gridColumn.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
			gridColumn.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;

			//Quantity
			gridColumn = gridView.Columns[_cQuantityColumn];
			gridColumn.Width = 55;
			gridColumn.OptionsColumn.FixedWidth = true;
			gridColumn.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
			gridColumn.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;

			//Type
			gridColumn = gridView.Columns[_cTypeColumn];
			gridColumn.Width = 20;
			gridColumn.OptionsColumn.FixedWidth = true;
			gridColumn.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
			gridColumn.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;

			//Operation Data
			gridColumn = gridView.Columns[_cOperationDataColumn];
			gridColumn.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Default;
			gridColumn.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;

			//SaleStatus
			gridColumn = gridView.Columns[_cSaleStatusColumn];
			gridColumn.Width = 20;
			gridColumn.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
			gridColumn.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;

			//PermissionStatus
			gridColumn = gridView.Columns[_cPermissionStatusColumn];
			gridColumn.Width = 20;
			gridColumn.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Center;
			gridColumn.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;

			//IsCancelable
			gridColumn = gridView.Columns[_cIsCancelableColumn];
			// IsCancelable is hidden but read by FillGlobalTicketsList when ticket rows are
			// painted.
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			//Unit Price
			gridColumn = gridView.Columns[_cUnitPriceColumn];
			gridColumn.Width = 70;
			gridColumn.OptionsColumn.FixedWidth = true;
			gridColumn.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
			gridColumn.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;

			//Price
			gridColumn = gridView.Columns[_cPriceColumn];
			gridColumn.Width = 75;
			gridColumn.OptionsColumn.FixedWidth = true;
			gridColumn.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
			gridColumn.AppearanceCell.TextOptions.VAlignment = VertAlignment.Center;

			//Amount
			gridColumn = gridView.Columns[_cAmountColumn];
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			//Data Carrier Number
			gridColumn = gridView.Columns[_cDataCarrierNumberColumn];
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			//Permission Number
			gridColumn = gridView.Columns[_cPermissionNumberColumn];
			gridView.Columns.RemoveAt(gridView.Columns.IndexOf(gridColumn));

			// All groups are expanded, and only then is the flag set, so
			// gridView_FocusedRowChanged ignores any focus change raised while the grid is built.
			gridView.ExpandAllGroups();

			_updateDisplayIsOk = true;
		}

		/// <summary>
		/// Update transaction view action pad buttons 
		/// </summary>
		private void UpdateTransactionViewPad()
		{
			_actions.Clear();

			TransactionActionView[] actions = null;

			switch (_levelType)
			{
				case LevelTypeEnum.Transaction:
					if (_selectedTransaction != null)
					{
						actions = TransactionServiceManager.MyInstance.GetTransactionActions(_currentContext.Login, _currentContext.Shift, _selectedTransaction);
					}
					break;
				case LevelTypeEnum.ProductOperation:
					if (!String.IsNullOrEmpty(_selectedId))
					{
						ProductOperationView productOperationView = ProductOperationServiceManager.MyInstance.GetProductOperation(_currentContext.Login, _selectedId);
						if (productOperationView != null)
						{
							actions = ProductOperationServiceManager.MyInstance.GetProductOperationActions(_currentContext.Login, _currentContext.Shift, _selectedTransaction, productOperationView);
						}
					}
					break;
				case LevelTypeEnum.Ticket:
					if (!String.IsNullOrEmpty(_selectedId))
					{
						TicketView ticketView = TicketServiceManager.MyInstance.GetTicket(_currentContext.Login, _selectedId);
						if (ticketView != null)
						{
							actions = TicketServiceManager.MyInstance.GetTicketActions(_currentContext.Login, _currentContext.Shift, ticketView);
						}
					}
					break;
			}

			if ((actions != null) && (actions.Length > 0))
			{
				foreach (TransactionActionView action in actions)
				{
					// Indexer assignment lets a later action with a duplicate id replace the
					// earlier one instead of throwing as Add would.
					_actions[action.Id] = action;
				}
			}
			// The pad is recomputed as a small pad with StatusAction as the action type, and the
			// resulting panel is recorded as the start panel.
			HelperClass.ComputesActionPad(_currentContext != null && _currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null,
				HelperClass.ActionPadTypeToComputeEnum.SmallSizeActionPad, actions, Torvozo.Services.ActionPadActionEnum.StatusAction, 
				_transactionViewPad, false);
			_actionPadStartPanel = _transactionViewPad.CurrentPanel;

			// The enabled state of each button is then reevaluated for this control.
			HelperClass.UpdateActionPadButtonsGeneric(
				_currentContext != null ? _currentContext.Login : null,
				this, _transactionViewPad);
		}

		/// <summary>
		/// Formats the amount in the main currency of the current login.
		/// </summary>
		private string AmountToDisplay(decimal amount)
		{
			return CurrencyServiceManager.MyInstance.Format(amount, CurrencyServiceManager.MyInstance.GetMainCurrency(_currentContext.Login));
		}

		/// <summary>
		/// Runs only while WorkingObject is not yet a Transaction, so binding again does nothing.
		/// </summary>
		protected override void BindProperties()
		{
			if (!(this.WorkingObject is Transaction))
			{
				// A single bound object is used as is, and its service view becomes
				// _selectedTransaction. With several objects, the first is cloned and
				// _selectedTransaction is left unchanged.
				if (this.boundObjects.Count == 1)
				{
					this.WorkingObject = (IStorableObject)boundObjects[0];
					_selectedTransaction = Torvozo.CashDeskApplication.Transaction.TransactionToTransactionView((Transaction)this.WorkingObject);
				}
				else
				{
					Transaction transaction = (Transaction)this.boundObjects[0];
					this.WorkingObject = (IStorableObject)transaction.Clone();
				}
				// Assigning the property triggers RefreshData and grid setup before the pad is
				// built.
				this.Transaction = (Transaction)this.WorkingObject;

				UpdateTransactionViewPad();
				// The panel is cleared and the transaction pad is sized to fill it and anchored to
				// all four edges.
				panelActionPad.Controls.Clear();
				ActionPad actionPad = _transactionViewPad;
				if (actionPad != null)
				{
					panelActionPad.Controls.Add(actionPad);
					actionPad.Size = panelActionPad.ClientSize;
					actionPad.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
				}
				else
					panelActionPad.Controls.Add(_defaultEmptyActionPad);

				// Dispose removes this handler before disposing the pad.
				_transactionViewPad.ButtonClicked += new EventHandler(TransactionViewPad_ButtonClicked);

				// Touch-screen helpers are attached when the right is granted or no answer is
				// returned, and removed otherwise.
				ValidationView touchScreenView = Torvozo.Services.TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
				if (touchScreenView == null || touchScreenView.Value == true)
				{
					TouchScreenExtension.Add(grid, PresentationLayerHelper.GridPad);
					TouchScreenExtension.Add(controlReportViewer);
				}
				else
				{
					TouchScreenExtension.Remove(grid);
					TouchScreenExtension.Remove(controlReportViewer);
				}
			}
		}

		public override bool ShowAsModalDialog
		{
			get
			{
				return true;
			}
		}

		public override bool IsReadOnly
		{
			get
			{
				return _isReadOnly;
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// The transaction is reloaded from the service, and its id becomes the initial
			// selection, so the first report the timer loads is the transaction report; _levelType
			// starts at its default, Transaction.
			if (!String.IsNullOrEmpty(_transaction.Id))
			{
				_selectedTransaction = TransactionServiceManager.MyInstance.GetTransaction(_currentContext.Login, _transaction.Id);
				_selectedId = _transaction.Id;
			}
			// Selects and focuses the first row matching the constructor filters; -1 means no
			// match and leaves the selection alone.
			int rowIndex = this.GetTicketIndex();
			if (rowIndex > -1)
			{
				gridView.SelectRow(rowIndex);
				gridView.FocusedRowHandle = rowIndex;
			}
			// Enabling the timer starts report loading; until then no report is shown.
			timerReport.Enabled = true;
		}

		/// <summary>
		/// Customizes each painted cell from its row data. The InternalRef text is blanked, Status
		/// shows a print image when it is above 0, and Type shows an icon for the operation type.
		/// Data cells are tinted for filtered rows, cancelled quantities are re-signed, unit prices
		/// are shown as currency, and Top-type rows get an italic underline font.
		/// </summary>
		private void gridView_CustomDrawCell(object sender, RowCellCustomDrawEventArgs e)
		{
			byte optype = 0;
			// A DBNull Type leaves optype at 0.
			if (!(gridView.GetRowCellValue(e.RowHandle, _cTypeColumn) is DBNull))
			{
				optype = (byte)gridView.GetRowCellValue(e.RowHandle, _cTypeColumn);
			}

			if (e.Column == gridView.Columns[_cInternalRefColumn])
			{
				e.Appearance.BeginUpdate();
				// The text is blanked while Handled stays false, so the grid still paints the cell
				// normally.
				e.DisplayText = string.Empty;
				e.Appearance.EndUpdate();
				e.Handled = false;
			}
			else if (e.Column == gridView.Columns[_cStatusColumn])
			{
				if (!(gridView.GetRowCellValue(e.RowHandle, _cStatusColumn) is DBNull))
				{
					short status = (short)gridView.GetRowCellValue(e.RowHandle, _cStatusColumn);

					e.Appearance.BeginUpdate();
					e.DisplayText = string.Empty;
					// A status of 0 or below leaves the cell with no text and no image.
					if (status > 0)
					{
						e.CellValue = _imgStatusPrint;
					}
					e.Appearance.EndUpdate();
					e.Handled = false;
				}
			}
			else if (e.Column == gridView.Columns[_cTypeColumn])
			{
				if (!(gridView.GetRowCellValue(e.RowHandle, _cTypeColumn) is DBNull))
				{
					e.Appearance.BeginUpdate();
					e.DisplayText = string.Empty;

					if ((optype == (byte)ProductOperationType.Issue) || (optype == (byte)ProductOperationType.Top))
					{
						e.CellValue = _imgTypeProduct;
					}
					else if ((optype == (byte)ProductOperationType.Payment) || (optype == (byte)ProductOperationType.Refund))
					{
						e.CellValue = _imgTypePayment;
					}
					else if ((optype == (byte)ProductOperationType.Cancellation) || (optype == (byte)ProductOperationType.CancellationTop))
					{
						e.CellValue = _imgTypeProductCancelled;
					}
					else if (optype == (byte)ProductOperationType.KeycardTicket)
					{
						e.CellValue = _imgTypeKeycardTicket;
					}
					else if (optype == (byte)ProductOperationType.KeycardTicketCancellation)
					{
						e.CellValue = _imgTypeKeycardTicketCancelled;
					}
					else if (optype == (byte)ProductOperationType.BarcodeTicket)
					{
						e.CellValue = _imgTypeBarcodeTicket;
					}
					else if (optype == (byte)ProductOperationType.BarcodeTicketCancellation)
					{
						e.CellValue = _imgTypeBarcodeTicketCancelled;
					}
					else if (optype == (byte)ProductOperationType.SwatchTicket)
					{
						e.CellValue = _imgTypeSwatchTicket;
					}
					else if (optype == (byte)ProductOperationType.SwatchTicketCancellation)
					{
						e.CellValue = _imgTypeSwatchTicketCancelled;
					}
					else if (optype == (byte)ProductOperationType.Merchandise)
					{
						e.CellValue = _imgTypeMerchandise;
					}
					else if (optype == (byte)ProductOperationType.MerchandiseCancellation)
					{
						e.CellValue = _imgTypeMerchandiseCancelled;
					}
					else if (optype == (byte)ProductOperationType.PackageTicket)
					{
						e.CellValue = _imgTypePackage;
					}
					else if (optype == (byte)ProductOperationType.PackageTicketCancellation)
					{
						e.CellValue = _imgTypePackageCancelled;
					}
					else if (optype == (byte)ProductOperationType.OffLineOperation)
					{
						// Off-line operation rows get no icon; painting their Type cell is where
						// the row's ticket is collected for mass cancellation. A ticket row is
						// therefore offered only once this cell has been painted.
						FillGlobalTicketsList(e);
					}
					e.Appearance.EndUpdate();
					e.Handled = false;
				}
			}
			else if (e.Column == gridView.Columns[_cQuantityColumn] 
				  || e.Column == gridView.Columns[_cOperationDataColumn] 
				  || e.Column == gridView.Columns[_cUnitPriceColumn] 
				  || e.Column == gridView.Columns[_cPriceColumn])
			{
				// A non-zero Filtered value paints the text of these four columns in MelonYellow.
				if (!(gridView.GetRowCellValue(e.RowHandle, _cFilteredColumn) is DBNull))
				{
					e.Appearance.BeginUpdate();
					int filtered = (int)gridView.GetRowCellValue(e.RowHandle, _cFilteredColumn);
					if (filtered != 0)
					{
						e.Appearance.ForeColor = TorvoZo.Drawing.Colors.MelonYellow;
					}
					e.Appearance.EndUpdate();
					e.Handled = false;
				}

				if (e.Column == gridView.Columns[_cQuantityColumn])
				{
					// The quantity is rewritten only when both Status and Amount are present.
					if ((!(gridView.GetRowCellValue(e.RowHandle, _cStatusColumn) is DBNull))
						&& (!(gridView.GetRowCellValue(e.RowHandle, _cAmountColumn) is DBNull)))
					{
						short status = (short)gridView.GetRowCellValue(e.RowHandle, _cStatusColumn);
						double amount = (double)gridView.GetRowCellValue(e.RowHandle, _cAmountColumn);
						e.Appearance.BeginUpdate();
						if (status == (short)ProductOperationSaleStatuses.Canceled)
						{
							// For cancellation types, the sign comes from Amount. For example, Qty
							// -2 with Amount 30 shows "-2", and with Amount -30 it shows "2".
							short quantity = Math.Abs((short)gridView.GetRowCellValue(e.RowHandle, _cQtyColumn)); 
							string strQuantity = quantity.ToString(); 
							if ((optype == (byte)ProductOperationType.Cancellation) || (optype == (byte)ProductOperationType.CancellationTop)
								|| (optype == (byte)ProductOperationType.CancellationExtension) || (optype == (byte)ProductOperationType.CancellationTopExtension))
							{
								if (amount < 0)
									e.DisplayText = strQuantity;
								else
									e.DisplayText = "-" + strQuantity;	
							}
							else
							{
								// Other cancelled rows show Qty with its stored sign.
								e.DisplayText = ((short)gridView.GetRowCellValue(e.RowHandle, _cQtyColumn)).ToString();
							}
						}
						// Top and cancellation-of-Top rows, including their extension types, are
						// drawn in italic underline.
						if ((optype == (byte)ProductOperationType.Top) || (optype == (byte)ProductOperationType.TopExtension)
							|| (optype == (byte)ProductOperationType.CancellationTop) || (optype == (byte)ProductOperationType.CancellationTopExtension))
						{
							e.Appearance.Font = PresentationLayerHelper.cFont_Family8ItalicUnderline;
						}
						e.Appearance.EndUpdate();
						e.Handled = false;
					}
				}
				else if (e.Column == gridView.Columns[_cUnitPriceColumn])
				{
					if (!(gridView.GetRowCellValue(e.RowHandle, _cUnitPriceColumn) is DBNull))
					{
						double unitprice = (double)gridView.GetRowCellValue(e.RowHandle, _cUnitPriceColumn);
						e.Appearance.BeginUpdate();
						// The double is converted to a string and parsed back as a decimal, both
						// with the current culture, then formatted in the main currency.
						e.DisplayText = AmountToDisplay(Decimal.Parse(unitprice.ToString()));
						if ((optype == (byte)ProductOperationType.Top) || (optype == (byte)ProductOperationType.TopExtension)
							|| (optype == (byte)ProductOperationType.CancellationTop) || (optype == (byte)ProductOperationType.CancellationTopExtension))
						{
							e.Appearance.Font = PresentationLayerHelper.cFont_Family8ItalicUnderline;
						}
						e.Appearance.EndUpdate();
						e.Handled = false;
					}
				}
				else if ((optype == (byte)ProductOperationType.Top) || (optype == (byte)ProductOperationType.TopExtension)
						|| (optype == (byte)ProductOperationType.CancellationTop) || (optype == (byte)ProductOperationType.CancellationTopExtension))
				{
					// OperationData and Price cells of Top-type rows get the same italic underline
					// font.
					e.Appearance.BeginUpdate();
					e.Appearance.Font = PresentationLayerHelper.cFont_Family8ItalicUnderline;
					e.Appearance.EndUpdate();
					e.Handled = false;
				}
			}
		}

		private void FillGlobalTicketsList(RowCellCustomDrawEventArgs e)
		{
			// A ticket is collected only when the ticket id, permission number, carrier number and
			// cancelable flag are all present.
			if (!(gridView.GetRowCellValue(e.RowHandle, _cTicketIdentifierColumn) is DBNull)
			&& !(gridView.GetRowCellValue(e.RowHandle, _cPermissionNumberColumn) is DBNull)
			&& !(gridView.GetRowCellValue(e.RowHandle, _cDataCarrierNumberColumn) is DBNull)
			&& !(gridView.GetRowCellValue(e.RowHandle, _cIsCancelableColumn) is DBNull))
			{
				String ticketId = (string)gridView.GetRowCellValue(e.RowHandle, _cTicketIdentifierColumn);
				// Label shown in the selection list, for example "C1 / P7" for carrier C1 and
				// permission P7.
				String ticketLabel = (string)gridView.GetRowCellValue(e.RowHandle, _cDataCarrierNumberColumn) + " / " + (string)gridView.GetRowCellValue(e.RowHandle, _cPermissionNumberColumn);
				bool cancelable = (bool)gridView.GetRowCellValue(e.RowHandle, _cIsCancelableColumn);
				ListItemView ticket = null;
				if (!String.IsNullOrEmpty(ticketId))
				{
					ticket = new ListItemView(ticketId, ticketLabel);
				}
				// Only cancelable tickets with a non-empty id that has not been collected before
				// are added.
				if (cancelable && (ticket != null) && (!_ticketIds.ContainsKey(ticketId)))
				{
					_ticketIds[ticketId] = ticketId;
					_tickets.Add(ticket);
				}
			}
		}

		private void gridView_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
		{
			// Ignored until the grid has been set up, and for the special row handle.
			if (_updateDisplayIsOk && (gridView.FocusedRowHandle != _cWrongSelectedRowIndex))
			{
				// A group row selects the whole transaction.
				if (gridView.IsGroupRow(gridView.FocusedRowHandle))
				{
					_levelType = LevelTypeEnum.Transaction;
					_selectedId = _selectedTransaction.Id;
				}
				else if (!String.IsNullOrEmpty(gridView.GetFocusedRowCellValue(_cTicketIdentifierColumn) as string))
				{
					// A row with a non-empty ticket identifier selects that ticket.
					_levelType = LevelTypeEnum.Ticket;
					_selectedId = (string)gridView.GetFocusedRowCellValue(_cTicketIdentifierColumn);
				}
				else if (gridView.GetSelectedRows().Length > 0)
				{
					// Other rows take the type and identifier from the first selected row; Payment
					// and Refund types select the PaymentOperation level.
					_levelType = LevelTypeEnum.ProductOperation;
					byte optype = (byte)gridView.GetRowCellValue(gridView.GetSelectedRows()[0], _cTypeColumn);
					if ((optype == (byte)ProductOperationType.Payment) || (optype == (byte)ProductOperationType.Refund))
					{
						_levelType = LevelTypeEnum.PaymentOperation;
					}
					_selectedId = (string)gridView.GetRowCellValue(gridView.GetSelectedRows()[0], _cIdentifierColumn);
				}
				// Only the pad is rebuilt here; the report follows on a later timer tick.
				UpdateTransactionViewPad();
			}
		}

		private void gridView_CustomColumnDisplayText(object sender, CustomColumnDisplayTextEventArgs e)
		{
			if (e.Column == gridView.Columns[_cTransactionLabelColumn])
			{
				// Group rows show the label text after the separator.
				string s = (string)e.Value;
				e.DisplayText = (s.Substring(s.IndexOf(_cTransactionSplitter) + _cTransactionSplitter.Length));
			}
		}

		private void ReportsRefreshing()
		{
			// Transaction reports come from the _openedReports cache. Product, ticket and payment
			// reports are fetched again on every refresh; nothing changes when the lookup returns
			// null.
			if (!String.IsNullOrEmpty(_selectedId))
			{
				this.Cursor = Cursors.WaitCursor;
				switch (_levelType)
				{
					case LevelTypeEnum.Transaction:
						if ((_selectedTransaction != null) && (!String.IsNullOrEmpty(_selectedTransaction.Id)))
						{
							if (_openedReports != null && !_openedReports.ContainsKey(_selectedTransaction.Id))
							{
								_openedReports.Add(_selectedTransaction.Id, TransactionServiceManager.MyInstance.GetTransactionReport(_currentContext.Login, _currentContext.Shift, _selectedTransaction));
							}
							controlReportViewer.ReportDocument = _openedReports[_selectedTransaction.Id];
						}
						break;
					case LevelTypeEnum.ProductOperation:
						ProductOperationView productOperationView = ProductOperationServiceManager.MyInstance.GetProductOperation(_currentContext.Login, _selectedId);
						if (productOperationView != null)
						{
							controlReportViewer.ReportDocument = ProductOperationServiceManager.MyInstance.GetProductReport(_currentContext.Login, _currentContext.Shift, _selectedTransaction, productOperationView);
						}
						break;
					case LevelTypeEnum.Ticket:
						TicketView ticketView = TicketServiceManager.MyInstance.GetTicket(_currentContext.Login, _selectedId);
						if (ticketView != null)
						{
							controlReportViewer.ReportDocument = TicketServiceManager.MyInstance.GetTicketReport(_currentContext.Login, _currentContext.Shift, _selectedTransaction, ticketView);
						}
						break;
					case LevelTypeEnum.PaymentOperation:
						PaymentOperationView paymentOperationView = PaymentOperationServiceManager.MyInstance.GetPaymentOperation(_selectedId);
						if (paymentOperationView != null)
						{
							controlReportViewer.ReportDocument = PaymentOperationServiceManager.MyInstance.GetPaymentReport(_currentContext.Login, _currentContext.Shift, _selectedTransaction, paymentOperationView);
						}
						break;
				}
				// After loading, focus goes back to the grid so keyboard navigation keeps working.
				this.Cursor = Cursors.Default;
				grid.Focus();
			}
		}

		private void panelTransactionView_SizeChanged(object sender, EventArgs e)
		{
			// Until the splitter has been moved, the panel is split in half: width 711 gives
			// 355.5, which Convert.ToInt32 rounds to the even 356. With a factor of 2.5, 711 gives
			// 284.
			if (_proportionFactor == 0)
					splitter.SplitPosition = System.Convert.ToInt32(panelTransactionView.Width / 2d);
			else
				splitter.SplitPosition = System.Convert.ToInt32(panelTransactionView.Width / _proportionFactor);
		}

		private void splitter_SplitterMoved(object sender, SplitterEventArgs e)
		{
			if (splitter.SplitPosition != 0)
			{
				// A zero position is skipped so the factor stays finite.
				_proportionFactor = (double)panelTransactionView.Width / (double)splitter.SplitPosition;
			}
		}

		/// <summary>
		/// Returns the first data-table row matching a filter, or -1. Each filter is checked in
		/// turn, and a later filter that matches replaces the result of an earlier one. Only the
		/// DataCarrierNumber and PermissionNumber filters are considered.
		/// </summary>
		private int GetTicketIndex()
		{
			int returnValue = -1;
			if (_myFilters.Length > 0)
			{
				foreach (ColumnFilter columnFilter in _myFilters)
				{
					switch (columnFilter.ColumnName)
					{
						case _cDataCarrierNumberColumn:
							for (int i = 0; i < _dataTable.Rows.Count; i++)
							{
								string field = (string)_dataTable.Rows[i][_cDataCarrierNumberColumn];
								if (!String.IsNullOrEmpty(field))
								{
									// A carrier number starting with "Barcode-" has that prefix
									// replaced by "12-" before it is compared with the filter as a
									// prefix.
									if (field.StartsWith("Barcode-"))
									{
										field = field.Replace("Barcode-", "12-");
									}
									if (field.StartsWith(columnFilter.FilterObject.ToString()))
									{
										returnValue = i;
										break;
									}
								}
							}
							break;
						case _cPermissionNumberColumn:
							for (int i = 0; i < _dataTable.Rows.Count; i++)
							{
								string field = (string)_dataTable.Rows[i][_cPermissionNumberColumn];
								// Permission numbers must equal the filter text in full under
								// culture-aware, case-sensitive comparison.
								if (!String.IsNullOrEmpty(field) && (String.Compare(field, columnFilter.FilterObject.ToString()) == 0))
								{
									returnValue = i;
									break;
								}
							}
							break;
					}
				}
			}
			return returnValue;
		}

		private void timerReport_Tick(object sender, EventArgs e)
		{
			// Loads a report only when something is selected, the selection differs from the last
			// loaded id and at least 600 ms have passed since the last load. On the first tick,
			// _selectedLevelId is null, and CompareTo(null) returns 1, so the first selection
			// loads.
			if (!String.IsNullOrEmpty(_selectedId) && (_selectedId.CompareTo(_selectedLevelId) != 0) && (lastNodeSelection.AddMilliseconds(minNodeSelectionDelay) < DateTime.Now))
			{
				// The timer is stopped while the report loads so ticks do not pile up behind a
				// slow service call, and it is restarted afterwards.
				timerReport.Stop();
				_selectedLevelId = _selectedId;
				ReportsRefreshing();
				lastNodeSelection = DateTime.Now;
				timerReport.Start();
			}
		}

		private void controlReportViewer_HyperLinkClick(object sender, HyperLinkClickEventArgs e)
		{
			// The service matching the focused level builds the document for the clicked link;
			// with no selection, no new document is set.
			if (!String.IsNullOrEmpty(_selectedId))
			{
				switch (_levelType)
				{
					case LevelTypeEnum.Transaction:
						e.NewReportDocument = TransactionServiceManager.MyInstance.GetLinkedReportDocument(_currentContext.Login, _currentContext.Shift, e);
						break;
					case LevelTypeEnum.ProductOperation:
						e.NewReportDocument = ProductOperationServiceManager.MyInstance.GetLinkedReportDocument(_currentContext.Login, _currentContext.Shift, e);
						break;
					case LevelTypeEnum.PaymentOperation:
						e.NewReportDocument = PaymentOperationServiceManager.MyInstance.GetLinkedReportDocument(_currentContext.Login, _currentContext.Shift, e);
						break;
					case LevelTypeEnum.Ticket:
						e.NewReportDocument = TicketServiceManager.MyInstance.GetLinkedReportDocument(_currentContext.Login, _currentContext.Shift, e);
						break;
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			// Touch-screen helpers are detached before anything else is disposed.
			TouchScreenExtension.Remove(grid);
			TouchScreenExtension.Remove(controlReportViewer);

			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			// The image, pad, manager and report cleanup below runs whether or not disposing is
			// true.
			base.Dispose(disposing);
			if (_imgBlank != null)
			{
				_imgBlank.Dispose();
				_imgBlank = null;
			}
			if (_imgStatusPrint != null)
			{
				_imgStatusPrint.Dispose();
				_imgStatusPrint = null;
			}
			if (_imgTypeProduct != null)
			{
				_imgTypeProduct.Dispose();
				_imgTypeProduct = null;
			}
			if (_imgTypeProductCancelled != null)
			{
				_imgTypeProductCancelled.Dispose();
				_imgTypeProductCancelled = null;
			}
			if (_imgTypeKeycardTicket != null)
			{
				_imgTypeKeycardTicket.Dispose();
				_imgTypeKeycardTicket = null;
			}
			if (_imgTypeKeycardTicketCancelled != null)
			{
				_imgTypeKeycardTicketCancelled.Dispose();
				_imgTypeKeycardTicketCancelled = null;
			}
			if (_imgTypeBarcodeTicket != null)
			{
				_imgTypeBarcodeTicket.Dispose();
				_imgTypeBarcodeTicket = null;
			}
			if (_imgTypeBarcodeTicketCancelled != null)
			{
				_imgTypeBarcodeTicketCancelled.Dispose();
				_imgTypeBarcodeTicketCancelled = null;
			}
			if (_imgTypeSwatchTicket != null)
			{
				_imgTypeSwatchTicket.Dispose();
				_imgTypeSwatchTicket = null;
			}
			if (_imgTypeSwatchTicketCancelled != null)
			{
				_imgTypeSwatchTicketCancelled.Dispose();
				_imgTypeSwatchTicketCancelled = null;
			}
			if (_imgTypeMerchandise != null)
			{
				_imgTypeMerchandise.Dispose();
				_imgTypeMerchandise = null;
			}
			if (_imgTypeMerchandiseCancelled != null)
			{
				_imgTypeMerchandiseCancelled.Dispose();
				_imgTypeMerchandiseCancelled = null;
			}
			if (_imgTypePackage != null)
			{
				_imgTypePackage.Dispose();
				_imgTypePackage = null;
			}
			if (_imgTypePackageCancelled != null)
			{
				_imgTypePackageCancelled.Dispose();
				_imgTypePackageCancelled = null;
			}
			if (_imgTypePayment != null)
			{
				_imgTypePayment.Dispose();
				_imgTypePayment = null;
			}
			if (this.gridView != null)
			{
				this.gridView.Dispose();
				this.gridView = null;
			}
			if (_transactionViewPad != null)
			{
				// The click handler is removed before the pad is disposed.
				_transactionViewPad.ButtonClicked -= new EventHandler(TransactionViewPad_ButtonClicked);
				_transactionViewPad.Dispose();
				_transactionViewPad = null;
			}
			if (this.CashDeskWindowManager != null)
			{
				// Assigning null through the property detaches the TransactionWasClosed handler
				// from the manager.
				this.CashDeskWindowManager = null;
			}
			if (_openedReports.Count > 0)
			{
				// Cached transaction reports are closed and disposed, and the cache is emptied.
				foreach (ReportDocument report in _openedReports.Values)
				{
					report.Close();
					report.Dispose();
				}
				_openedReports.Clear();
			}
			// The viewer is cleared and disposed only if it still holds a document; exceptions
			// from both steps are swallowed so Dispose does not throw here.
			if (controlReportViewer.ReportDocument != null)
			{
				try
				{
					controlReportViewer.ReportDocument = null;
				}
				catch
				{
				}
				try
				{
					controlReportViewer.Dispose();
				}
				catch
				{
				}
			}
		}

		#region Component Designer generated code
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertySheetTransaction));
			this.grid = new TorvoZo.Windows.Forms.Grid();
			this.gridView = new DevExpress.XtraGrid.Views.Grid.GridView();
			this.panelActionPad = new System.Windows.Forms.Panel();
			this.actionPad = new TorvoZo.Windows.Forms.ActionPad();
			this.panelTransactionView = new System.Windows.Forms.Panel();
			this.panelFill = new System.Windows.Forms.Panel();
			this.controlReportViewer = new TorvoZo.Windows.Forms.ReportViewerControl();
			this.treeViewItems = new System.Windows.Forms.TreeView();
			this.treeViewItemImageList = new System.Windows.Forms.ImageList(this.components);
			this.splitter = new TorvoZo.Windows.Forms.Splitter();
			this.panelRight = new System.Windows.Forms.Panel();
			this.panelGridView = new System.Windows.Forms.Panel();
			this.timerReport = new System.Windows.Forms.Timer(this.components);
			this.panelUserControl.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.gridView)).BeginInit();
			this.panelActionPad.SuspendLayout();
			this.panelTransactionView.SuspendLayout();
			this.panelFill.SuspendLayout();
			this.panelRight.SuspendLayout();
			this.panelGridView.SuspendLayout();
			this.SuspendLayout();
			// 
			// panelUserControl
			// 
			this.panelUserControl.Controls.Add(this.panelTransactionView);
			this.panelUserControl.Controls.Add(this.panelActionPad);
			this.panelUserControl.Location = new System.Drawing.Point(0, 34);
			this.panelUserControl.Size = new System.Drawing.Size(727, 506);
			this.panelUserControl.TabIndex = 0;
			// 
			// grid
			// 
			this.grid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.grid.DefaultImageAlignment = TorvoZo.Windows.Forms.Grid.ImageAlignment.FlatTop;
			// 
			// grid.EmbeddedNavigator
			// 
			this.grid.EmbeddedNavigator.Name = "";
			this.grid.Location = new System.Drawing.Point(0, 0);
			this.grid.MainView = this.gridView;
			this.grid.Name = "grid";
			this.grid.Size = new System.Drawing.Size(279, 326);
			this.grid.TabIndex = 0;
			this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView});
			// 
			// gridView
			// 
			this.gridView.ActiveFilterEnabled = false;
			this.gridView.Appearance.Empty.BackColor = System.Drawing.Color.White;
			this.gridView.Appearance.Empty.Options.UseBackColor = true;
			this.gridView.Appearance.HorzLine.BorderColor = System.Drawing.Color.Black;
			this.gridView.Appearance.HorzLine.Options.UseBorderColor = true;
			this.gridView.Appearance.Row.BackColor = System.Drawing.Color.Transparent;
			this.gridView.Appearance.Row.BorderColor = System.Drawing.Color.Black;
			this.gridView.Appearance.Row.Options.UseBackColor = true;
			this.gridView.Appearance.Row.Options.UseBorderColor = true;
			this.gridView.Appearance.RowSeparator.BorderColor = System.Drawing.Color.Black;
			this.gridView.Appearance.RowSeparator.Options.UseBorderColor = true;
			this.gridView.Appearance.VertLine.BorderColor = System.Drawing.Color.Black;
			this.gridView.Appearance.VertLine.Options.UseBorderColor = true;
			this.gridView.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
			this.gridView.FocusRectStyle = DevExpress.XtraGrid.Views.Grid.DrawFocusRectStyle.RowFocus;
			this.gridView.GridControl = this.grid;
			this.gridView.GroupFooterShowMode = DevExpress.XtraGrid.Views.Grid.GroupFooterShowMode.VisibleIfExpanded;
			this.gridView.GroupFormat = "{2}";
			this.gridView.GroupSummary.AddRange(new DevExpress.XtraGrid.GridSummaryItem[] {
            new DevExpress.XtraGrid.GridGroupSummaryItem(DevExpress.Data.SummaryItemType.Count, "", null, "")});
			this.gridView.Name = "gridView";
			this.gridView.OptionsBehavior.Editable = false;
			this.gridView.OptionsCustomization.AllowColumnMoving = false;
			this.gridView.OptionsCustomization.AllowColumnResizing = false;
			this.gridView.OptionsCustomization.AllowFilter = false;
			this.gridView.OptionsCustomization.AllowSort = false;
			this.gridView.OptionsPrint.UsePrintStyles = true;
			this.gridView.OptionsSelection.EnableAppearanceFocusedCell = false;
			this.gridView.OptionsSelection.EnableAppearanceHideSelection = false;
			this.gridView.OptionsSelection.UseIndicatorForSelection = false;
			this.gridView.OptionsView.RowAutoHeight = true;
			this.gridView.OptionsView.ShowColumnHeaders = false;
			this.gridView.OptionsView.ShowDetailButtons = false;
			this.gridView.OptionsView.ShowFilterPanelMode = DevExpress.XtraGrid.Views.Base.ShowFilterPanelMode.Never;
			this.gridView.OptionsView.ShowGroupPanel = false;
			this.gridView.OptionsView.ShowIndicator = false;
			this.gridView.PaintStyleName = "WindowsXP";
			this.gridView.ScrollStyle = DevExpress.XtraGrid.Views.Grid.ScrollStyleFlags.LiveHorzScroll;
			this.gridView.CustomDrawCell += new DevExpress.XtraGrid.Views.Base.RowCellCustomDrawEventHandler(this.gridView_CustomDrawCell);
			this.gridView.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.gridView_FocusedRowChanged);
			this.gridView.CustomColumnDisplayText += new DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventHandler(this.gridView_CustomColumnDisplayText);
			// 
			// panelActionPad
			// 
			this.panelActionPad.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelActionPad.Controls.Add(this.actionPad);
			this.panelActionPad.Location = new System.Drawing.Point(8, 344);
			this.panelActionPad.Name = "panelActionPad";
			this.panelActionPad.Size = new System.Drawing.Size(711, 152);
			this.panelActionPad.TabIndex = 14;
			// 
			// actionPad
			// 
			this.actionPad.BackColor = System.Drawing.Color.Transparent;
			this.actionPad.CutHorizontal = 11;
			this.actionPad.CutVertical = 11;
			this.actionPad.Dock = System.Windows.Forms.DockStyle.Fill;
			this.actionPad.FileName = "";
			this.actionPad.Font = new System.Drawing.Font("Tahoma", 8.25F);
			this.actionPad.Location = new System.Drawing.Point(0, 0);
			this.actionPad.Margin = 8;
			this.actionPad.Name = "actionPad";
			this.actionPad.Size = new System.Drawing.Size(711, 152);
			this.actionPad.TabIndex = 0;
			// 
			// panelTransactionView
			// 
			this.panelTransactionView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelTransactionView.Controls.Add(this.panelFill);
			this.panelTransactionView.Controls.Add(this.splitter);
			this.panelTransactionView.Controls.Add(this.panelRight);
			this.panelTransactionView.Location = new System.Drawing.Point(8, 6);
			this.panelTransactionView.Name = "panelTransactionView";
			this.panelTransactionView.Size = new System.Drawing.Size(711, 332);
			this.panelTransactionView.TabIndex = 25;
			this.panelTransactionView.SizeChanged += new System.EventHandler(this.panelTransactionView_SizeChanged);
			// 
			// panelFill
			// 
			this.panelFill.Controls.Add(this.controlReportViewer);
			this.panelFill.Controls.Add(this.treeViewItems);
			this.panelFill.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panelFill.Location = new System.Drawing.Point(286, 0);
			this.panelFill.Name = "panelFill";
			this.panelFill.Size = new System.Drawing.Size(425, 332);
			this.panelFill.TabIndex = 2;
			// 
			// controlReportViewer
			// 
			this.controlReportViewer.Cursor = System.Windows.Forms.Cursors.Default;
			this.controlReportViewer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.controlReportViewer.Location = new System.Drawing.Point(0, 0);
			this.controlReportViewer.Name = "controlReportViewer";
			this.controlReportViewer.ReportDocument = null;
			this.controlReportViewer.Size = new System.Drawing.Size(425, 332);
			this.controlReportViewer.TabIndex = 3;
			this.controlReportViewer.HyperLinkClick += new EventHandler<TorvoZo.Windows.Forms.HyperLinkClickEventArgs>(controlReportViewer_HyperLinkClick);
			// 
			// treeViewItems
			// 
			this.treeViewItems.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.treeViewItems.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.treeViewItems.ImageIndex = 0;
			this.treeViewItems.ImageList = this.treeViewItemImageList;
			this.treeViewItems.Location = new System.Drawing.Point(6, 0);
			this.treeViewItems.Name = "treeViewItems";
			this.treeViewItems.SelectedImageIndex = 0;
			this.treeViewItems.Size = new System.Drawing.Size(280, 305);
			this.treeViewItems.TabIndex = 27;
			this.treeViewItems.Visible = false;
			// 
			// treeViewItemImageList
			// 
			this.treeViewItemImageList.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
			this.treeViewItemImageList.ImageSize = new System.Drawing.Size(16, 16);
			this.treeViewItemImageList.TransparentColor = System.Drawing.Color.Transparent;
			// 
			// splitter
			// 
			this.splitter.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("splitter.BackgroundImage")));
			this.splitter.ImageHorizontalDown = ((System.Drawing.Image)(resources.GetObject("splitter.ImageHorizontalDown")));
			this.splitter.ImageHorizontalUp = ((System.Drawing.Image)(resources.GetObject("splitter.ImageHorizontalUp")));
			this.splitter.ImageVerticalLeft = ((System.Drawing.Image)(resources.GetObject("splitter.ImageVerticalLeft")));
			this.splitter.ImageVerticalRight = ((System.Drawing.Image)(resources.GetObject("splitter.ImageVerticalRight")));
			this.splitter.Location = new System.Drawing.Point(281, 0);
			this.splitter.MinExtra = 0;
			this.splitter.MinSize = 0;
			this.splitter.Name = "splitter";
			this.splitter.ShadowColor = System.Drawing.Color.FromArgb(((int)(((byte)(38)))), ((int)(((byte)(45)))), ((int)(((byte)(52)))));
			this.splitter.Size = new System.Drawing.Size(5, 332);
			this.splitter.TabIndex = 16;
			this.splitter.TabStop = false;
			this.splitter.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.splitter_SplitterMoved);
			// 
			// panelRight
			// 
			this.panelRight.Controls.Add(this.panelGridView);
			this.panelRight.Dock = System.Windows.Forms.DockStyle.Left;
			this.panelRight.Location = new System.Drawing.Point(0, 0);
			this.panelRight.Name = "panelRight";
			this.panelRight.Size = new System.Drawing.Size(281, 332);
			this.panelRight.TabIndex = 1;
			// 
			// panelGridView
			// 
			this.panelGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.panelGridView.BackColor = System.Drawing.Color.White;
			this.panelGridView.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panelGridView.Controls.Add(this.grid);
			this.panelGridView.Location = new System.Drawing.Point(0, 0);
			this.panelGridView.Name = "panelGridView";
			this.panelGridView.Size = new System.Drawing.Size(281, 332);
			this.panelGridView.TabIndex = 3;
			// 
			// timerReport
			// 
			this.timerReport.Interval = 600;
			this.timerReport.Tick += new System.EventHandler(this.timerReport_Tick);
			// 
			// PropertySheetTransaction
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.Name = "PropertySheetTransaction";
			this.NextEnabled = true;
			this.PreviousEnabled = true;
			this.Size = new System.Drawing.Size(727, 540);
			this.panelUserControl.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.gridView)).EndInit();
			this.panelActionPad.ResumeLayout(false);
			this.panelTransactionView.ResumeLayout(false);
			this.panelFill.ResumeLayout(false);
			this.panelRight.ResumeLayout(false);
			this.panelGridView.ResumeLayout(false);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
