/*
 * Shows the finished transactions of the current shift in a table and lets the cashier filter
 * them, inspect them, cancel them, change their customer or attributes, and issue duplicates or
 * invoices. RefreshData refills one DataTable in place through ShiftServiceManager, using the
 * filter and attributes that ShowFilter stored after a filter dialog closed with OK.
 * UpdateSelectedOperation records the selected transaction and operation, and UpdateEnabledActions
 * turns that selection into the flags the base window offers. Cancellations are passed to an
 * attached CashDeskWindowManager. Its TransactionWasClosed event recounts the shift, reloads the
 * rows and enables actions again. The header always starts with the localized prefix and the
 * shift's total count, and a filter section is added only while a filter name is set.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Printing;
using System.Reflection;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using TorvoZo.Windows.Forms;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Helpers;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;

#endregion

namespace Torvozo.CashDeskApplication {
   #region ShiftHistoryWindowManager

   /// <summary>
   /// The base class is fully qualified because it has the same simple name as this class. Its
   /// members raise the refresh and secondary-window events that a view reacts to.
   /// </summary>
   internal class ShiftHistoryWindowManager : Torvozo.CashDeskPresentationLayer.ShiftHistoryWindowManager
   {

      #region Constants

      /// <summary>
      /// Domain number used by every FindMessage lookup. The LocalizationEnum values are message
      /// numbers inside this domain.
      /// </summary>
      private const int _cLocalizationDomain = 16;

      /// <summary>
      /// Filter ids that ShowFilter compares with the id it receives, each choosing one filter
      /// dialog. An id that matches none of them opens no dialog but still rebuilds the header.
      /// </summary>
      private const string _cTransactionFilter = "TransactionFilter";
      private const string _cB2BCustomerFilter = "B2BCustomerFilter";
      private const string _cB2CCustomerFilter = "B2CCustomerFilter";
      private const string _cAttributeFilter = "AttributeFilter";
      private const string _cPaymentFilter = "PaymentFilter";
      private const string _cPermissionFilter = "PermissionFilter";
      private const string _cOrderFilter = "OrderFilter";
      private const string _cStartValidityDateFilter = "StartValidityDateFilter";

      private const string _cB2BCustomerId = "B2BCustomer";
      private const string _cPriceCategoryId = "PriceCategory";
      private const string _cVoucherId = "Voucher";

      #endregion Constants

      #region Enums

      /// <summary>
      /// Each value is cast to int and passed as the message number, so the numbers must match the
      /// entries of the localization domain above.
      /// </summary>
      private enum LocalizationEnum
      {
         ShiftHistory = 0,
         ControlsHeader = 1,
         DefinitionText = 2,
         PageText = 3,
         FilterText = 4,
         ProductCancellationOK = 5,
         NoOperationAttribute = 6,
         HeaderSelection = 7,
         HeaderSeizure = 8,
         ErrorPrinter = 9,
         NoTransactionAttribute = 10
      }

      #endregion Enums

      #region Private Fields

      /// <summary>
      /// Supplies the login, shift, current transaction and product operation to every service call
      /// and to each child window manager created here.
      /// </summary>
      private Context _currentContext;

      /// <summary>
      /// Both resources are loaded once per instance and disposed in Dispose.
      /// </summary>
      private Icon _defaultIcon = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Shift-History");
      private Image _defaultImage = TorvoZo.Resources.ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Shift-History", 32, 32);

      /// <summary>
      /// Invoice definitions that DoInvoiceOfTransaction iterates. The constructor sets them for
      /// the end of a transaction, and each invoice action replaces them with on-demand reports for
      /// the selected transaction just before printing.
      /// </summary>
      private InvoiceReportView[] _invoiceReports;

      /// <summary>
      /// Count of finished transactions in the shift, shown in the header. It is reloaded only in
      /// the constructor and when a transaction is closed.
      /// </summary>
      private int _transactionsNumber;
      /// <summary>
      /// Number returned by the last GetShiftHistory call, shown only next to a filter name.
      /// ResetFilter sets it to zero after its refresh.
      /// </summary>
      private int _displayTransactionsNumber;

      /// <summary>
      /// While true, UpdateEnabledActions offers no actions at all. CancelTransaction sets it, and
      /// it is cleared when the cancellation fails or when the cash desk reports that the
      /// transaction was closed.
      /// </summary>
      private bool _transactionCancellationInProgress;

      private CurrencyView _mainCurrency;

      /// <summary>
      /// Table the view binds to. It starts as _initialObjectTable and RefreshData clears and
      /// refills it without replacing it.
      /// </summary>
      private DataTable _objectTable;
      /// <summary>
      /// Kept as object and cast to FilterView and AttributeView[] in RefreshData. Null means the
      /// history is loaded unfiltered.
      /// </summary>
      private object _filter;
      private object[] _attributes;
      private DataTable _initialObjectTable = new DataTable();

      /// <summary>
      /// Selection state written by UpdateSelectedOperation. _selectedTransaction is a fresh
      /// service copy, not a row of the table.
      /// </summary>
      private TransactionView _selectedTransaction;
      private string _selectedOperationId;
      /// <summary>
      /// Tells whether _selectedOperationId names a product operation or a payment operation.
      /// ShowOperationDetails, ModifyAttributes and duplicate issuing branch on it.
      /// </summary>
      private bool _isProductOperation = true;

      /// <summary>
      /// The pad is filled in the constructor from the main action pad for the shift-history role.
      /// _actionPadStartPanel remembers the panel shown right after loading.
      /// </summary>
      private ActionPad _shiftHistoryPad = new ActionPad();
      private Control _actionPadStartPanel;

      /// <summary>
      /// Localized prefix with colon. Counts and the filter section are appended each time the
      /// header is rebuilt, and the header is left untouched while this is empty.
      /// </summary>
      private string _controlHeader = string.Empty;

      /// <summary>
      /// Text of the applied filter. When it is non-empty, ShowFilter appends the filter section to
      /// the header.
      /// </summary>
      private string _filterName = string.Empty;

      /// <summary>
      /// Backing field of CashDeskWindowManager. Assign through the property so the event
      /// subscription moves with it.
      /// </summary>
      private CashDeskWindowManager _cashDeskWindowManager;

      /// <summary>
      /// Created on first read of Filters and filled by BuildFilters.
      /// </summary>
      private BindingList<Filter> _filters;

      #endregion Private Fields

      #region Private Static Methods

      /// <summary>
      /// Looks up one message of this window's domain in the localization file. Callers check for
      /// null or empty text before replacing defaults with it.
      /// </summary>
      private static string FindMessage(LocalizationEnum localizationNumber)
      {
         return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
      }

      #endregion Private Static Methods

      #region Constructors

      /// <summary>
      /// Order matters here. RefreshData runs before the currency, pad, invoice reports and filters
      /// are set, so the first load is unfiltered. It also leaves the header alone, because
      /// _controlHeader is still empty at that point. The header is set only at the end, once the
      /// prefix and total count are known. If the shift has no rows, RefreshData already calls
      /// UpdateEnabledActions before the pad is loaded.
      /// </summary>
      public ShiftHistoryWindowManager(Context context)
         : base()
      {
         _currentContext = context;

         _objectTable = _initialObjectTable;

         // Without a stored touch-screen right, the touch extension is enabled. Otherwise the
         // right's Value decides.
         ValidationView touchRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
         UseTouchScreenExtension = (touchRight == null ? true : touchRight.Value);

         TitleIcon = _defaultIcon;
         string titleText = FindMessage(LocalizationEnum.ShiftHistory);
         if (!string.IsNullOrEmpty(titleText))
            TitleText = titleText;

         string definitionText = FindMessage(LocalizationEnum.DefinitionText);
         if (!string.IsNullOrEmpty(definitionText))
            DefinitionText = definitionText;

         DefinitionImage = _defaultImage;

         ValidationLayout = ValidationLayoutEnum.AllowValidateAndOptionalReject;

         Size = PresentationLayerHelper.cSecondaryWindowBigSize;

         // Initial load into _initialObjectTable with no filter or attributes.
         RefreshData();

         _mainCurrency = CurrencyServiceManager.MyInstance.GetMainCurrency(_currentContext.Login);

         // The pad is cleared before loading, so buttons are not doubled. The services login comes
         // from the context, or is null when the context or its login is missing.
         HelperClass.ClearActionPad(ShiftHistoryPad);
         HelperClass.LoadActionPadView(ActionPadServiceManager.MyInstance.GetMainActionPad(_currentContext != null && _currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null, ActionPadRoleEnum.ShiftHistory), ShiftHistoryPad);

         // Default invoice reports. The invoice actions in DoAction overwrite them before
         // printing.
         _invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsForEndTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);

         // Every pad click is routed to ShiftHistoryPad_ButtonClicked. Dispose removes this
         // handler.
         _shiftHistoryPad.ButtonClicked += new EventHandler(ShiftHistoryPad_ButtonClicked);
         _actionPadStartPanel = ShiftHistoryPad.CurrentPanel;

         // Loads the shift's filter list into Filters. UpdateEnabledActions offers
         // ModificationFilter only when this list is not empty.
         BuildFilters();

         HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, ShiftHistoryPad);

         // Total for the header. It stays fixed while filters change, because filtering only
         // alters _displayTransactionsNumber.
         _transactionsNumber = ShiftServiceManager.MyInstance.GetFinishedTransactionCount(_currentContext.Login, _currentContext.Shift); ;

         // For example, with a prefix P, the colon and 12 finished transactions, the header reads
         // P, the colon, a space and 12.
         _controlHeader = FindMessage(LocalizationEnum.ControlsHeader) + LocalizedText.Colon;
         if (!string.IsNullOrEmpty(_controlHeader))
            ControlHeader = _controlHeader + ' ' + _transactionsNumber.ToString();
      }

      #endregion Constructors

      #region Internals

      /// <summary>
      /// The setter detaches the handler from the old manager before attaching it to the new one,
      /// so reassigning never leaves a subscription behind, and assigning null only detaches.
      /// Cancellation does nothing while no manager is attached.
      /// </summary>
      internal CashDeskWindowManager CashDeskWindowManager
      {
         get
         {
            return _cashDeskWindowManager;
         }
         set
         {
            // The property is read rather than the field, and both still hold the previous manager
            // at this point.
            if (CashDeskWindowManager != null)
               CashDeskWindowManager.TransactionWasClosed -= new EventHandler(CashDeskWindowManager_TransactionWasClosed);

            _cashDeskWindowManager = value;

            if (CashDeskWindowManager != null)
               CashDeskWindowManager.TransactionWasClosed += new EventHandler(CashDeskWindowManager_TransactionWasClosed);
         }
      }

      /// <summary>
      /// Replacing the table raises ObjectTableChanged. RefreshData changes rows of the current
      /// table without the setter, and signals with the refreshing and refreshed events instead.
      /// </summary>
      public override DataTable ObjectTable
      {
         get
         {
            return _objectTable;
         }
         set
         {
            _objectTable = value;
            OnObjectTableChanged(EventArgs.Empty);
         }
      }

      #endregion Internal Properties

      #region Public Properties

      /// <summary>
      /// Created on first access, so it never returns null. BuildFilters relies on that before
      /// adding to the field directly.
      /// </summary>
      public override System.ComponentModel.BindingList<Torvozo.CashDeskPresentationLayer.Filter> Filters
      {
         get
         {
            if (_filters == null)
               _filters = new BindingList<Torvozo.CashDeskPresentationLayer.Filter>();

            return _filters;
         }
      }

      #region ShiftHistoryPad

      public override ActionPad ShiftHistoryPad
      {
         get
         {
            return _shiftHistoryPad;
         }
      }

      #endregion ShiftHistoryPad

      /// <summary>
      /// After the base stores the flags, the pad buttons are evaluated again, so every
      /// UpdateEnabledActions call also refreshes the pad.
      /// </summary>
      public override EnabledActions4ShiftHistoryWindowEnum EnabledActions
      {
         get
         {
            return base.EnabledActions;
         }
         set
         {
            base.EnabledActions = value;
            HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, ShiftHistoryPad);
         }
      }

      #endregion Public Properties

      #region Public Methods

      /// <summary>
      /// Reloads the transaction from the service for a non-empty id and clears it otherwise. The
      /// operation id is stored unchanged, null included, and the allowed actions are then
      /// recomputed from the new selection.
      /// </summary>
      public override void UpdateSelectedOperation(string transactionId, string operationId, bool isProductOperation)
      {
         // A null or empty id clears the transaction, which disables the invoice actions and the
         // transaction-level ModifyAttributes.
         if (!string.IsNullOrEmpty(transactionId))
         {
            _selectedTransaction = TransactionServiceManager.MyInstance.GetTransaction(_currentContext.Login, transactionId);
         }
         else
         {
            _selectedTransaction = null;
         }
         _selectedOperationId = operationId;
         _isProductOperation = isProductOperation;

         UpdateEnabledActions();
      }

      /// <summary>
      /// Reloads the history rows with the current filter. The table is wrapped in BeginInit and
      /// BeginLoadData, so change notification and constraint checks stay suspended while rows are
      /// cleared and filled, and the view is told before and after the reload.
      /// </summary>
      public override void RefreshData()
      {
         OnObjectTableRefreshing(EventArgs.Empty);

         // EndLoadData and EndInit below must pair with these calls. An exception from the service
         // in between would leave the table in load mode.
         _objectTable.BeginInit();
         _objectTable.BeginLoadData();
         _objectTable.Rows.Clear();

         // The service fills _objectTable directly and returns how many rows it added, which the
         // filter section of the header shows.
         _displayTransactionsNumber = ShiftServiceManager.MyInstance.GetShiftHistory(_currentContext.Login, _currentContext.Shift, (FilterView)_filter, (AttributeView[])_attributes, _objectTable);
         // This resets the header to the total only, dropping any filter section. ShowFilter and
         // ResetFilter rebuild the header after calling this.
         if (!string.IsNullOrEmpty(_controlHeader))
            ControlHeader = _controlHeader + ' ' + _transactionsNumber.ToString();

         _objectTable.EndLoadData();
         _objectTable.EndInit();

         OnObjectTableRefreshed(EventArgs.Empty);

         // An empty result clears the selection, so actions that need a transaction or operation
         // are disabled.
         if (_objectTable.Rows.Count == 0)
            UpdateSelectedOperation(null, null, false);
      }

      /// <summary>
      /// Formats with the main currency loaded in the constructor. It must not be called before the
      /// constructor has set _mainCurrency.
      /// </summary>
      public override string FormatUnitPrice(decimal amount)
      {
         return CurrencyServiceManager.MyInstance.Format(amount, _mainCurrency);
      }

      /// <summary>
      /// Opens the dialog for the given filter id. Only an OK result stores the loaded filter with
      /// the dialog's attributes and reloads the rows, while Cancel keeps the previous filter and
      /// rows. A null id returns false with nothing changed, and any other id returns true.
      /// </summary>
      public override bool ShowFilter(string filterId)
      {
         bool invoked = true;

         // Checked before the cursor changes, so nothing has to be restored on this path.
         if (filterId == null)
            return false;

         // The cursor is set back to Default at the end, not to its previous value.
         Cursor = Cursors.WaitCursor;

         // The filter is loaded and filled with the shift's attribute types before any branch, so
         // every dialog receives a fully prepared FilterView.
         FilterView filter = ShiftServiceManager.MyInstance.GetShiftFilter(_currentContext.Login, filterId);
         ShiftServiceManager.MyInstance.GetShiftFilterAttributeTypes(_currentContext.Login, _currentContext.Shift, filter);

         // The filter ids all differ, so at most one of these branches runs for a given id.
         if (filterId.CompareTo(_cAttributeFilter) == 0)
         {
            using (AttributeFilterWindowManager manager = new AttributeFilterWindowManager(_currentContext, filter))
            {
               // DialogResult is read right after this call returns, and the using block disposes
               // the manager afterwards.
               OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
               if (manager.DialogResult == DialogResult.OK)
               {
                  // Filter and attributes are replaced together so RefreshData never combines a
                  // new filter with old attributes.
                  _filter = filter;
                  _attributes = manager.Attributes;

                  RefreshData();
               }
            }
         }

         if (filterId.CompareTo(_cB2BCustomerFilter) == 0)
         {
            using (B2BCustomerFilterWindowManager manager = new B2BCustomerFilterWindowManager(_currentContext, filter))
            {
               OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
               if (manager.DialogResult == DialogResult.OK)
               {
                  _filter = filter;
                  _attributes = manager.Attributes;

                  RefreshData();
               }
            }
         }

         if (filterId.CompareTo(_cB2CCustomerFilter) == 0)
         {
            using (B2CCustomerFilterWindowManager manager = new B2CCustomerFilterWindowManager(_currentContext, filter))
            {
               OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
               if (manager.DialogResult == DialogResult.OK)
               {
                  _filter = filter;
                  _attributes = manager.Attributes;

                  RefreshData();
               }
            }
         }

         if (filterId.CompareTo(_cOrderFilter) == 0)
         {
            using (OrderFilterWindowManager manager = new OrderFilterWindowManager(_currentContext, filter))
            {
               OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
               if (manager.DialogResult == DialogResult.OK)
               {
                  _filter = filter;
                  _attributes = manager.Attributes;

                  RefreshData();
               }
            }
         }

         // This dialog exposes its selection as FilterAttributes instead of Attributes.
         if (filterId.CompareTo(_cPaymentFilter) == 0)
         {
            using (PaymentTypeFilterWindowManager manager =
             new PaymentTypeFilterWindowManager(_currentContext, filter))
            {
               OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
               if (manager.DialogResult == DialogResult.OK)
               {
                  _filter = filter;
                  _attributes = manager.FilterAttributes;

                  RefreshData();
               }
            }
         }

         if (filterId.CompareTo(_cPermissionFilter) == 0)
         {
            using (PermissionFilterWindowManager manager =
             new PermissionFilterWindowManager(_currentContext, filter))
            {
               OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
               if (manager.DialogResult == DialogResult.OK)
               {
                  _filter = filter;
                  _attributes = manager.Attributes;

                  RefreshData();
               }
            }
         }

         // The start-validity-date id is handled the same way as the permission id, with the same
         // dialog type.
         if (filterId.CompareTo(_cStartValidityDateFilter) == 0)
         {
            using (PermissionFilterWindowManager manager =
             new PermissionFilterWindowManager(_currentContext, filter))
            {
               OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
               if (manager.DialogResult == DialogResult.OK)
               {
                  _filter = filter;
                  _attributes = manager.Attributes;

                  RefreshData();
               }
            }
         }

         if (filterId.CompareTo(_cTransactionFilter) == 0)
         {
            using (TransactionFilterWindowManager manager =
             new TransactionFilterWindowManager(_currentContext, filter))
            {
               OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
               if (manager.DialogResult == DialogResult.OK)
               {
                  _filter = filter;
                  _attributes = manager.Attributes;

                  RefreshData();
               }
            }
         }

         // Because invoked keeps its initial true value, _filterName takes the loaded filter's
         // text here.
         if (!invoked)
            _filterName = string.Empty;
         else
            _filterName = filter.StringRepresentation;

         // For example, with prefix P, a total of 12, filter message F, 5 displayed rows and
         // filter name N, the header is P, a space, 12, a hyphen, then F with the colon, 5 and N.
         if (!string.IsNullOrEmpty(_controlHeader))
            ControlHeader = _controlHeader + ' ' + _transactionsNumber.ToString() + ((_filterName.Length > 0) ? (" - " + FindMessage(LocalizationEnum.FilterText) + LocalizedText.Colon + ' ' + _displayTransactionsNumber.ToString() + ' ' + _filterName) : string.Empty);

         // Restores Default rather than the cursor in use before the call.
         Cursor = Cursors.Default;

         return invoked;
      }

      /// <summary>
      /// Clears the filter, reloads the unfiltered history and rebuilds the header with the total
      /// only.
      /// </summary>
      public override void ResetFilter()
      {
         _filter = null;
         _attributes = null;

         RefreshData();

         // These are cleared after RefreshData, because that call overwrites
         // _displayTransactionsNumber with the unfiltered row count.
         _filterName = string.Empty;
         _displayTransactionsNumber = 0;

         if (!string.IsNullOrEmpty(_controlHeader))
            ControlHeader = _controlHeader + ' ' + _transactionsNumber.ToString();
      }

      #region Cancellation Methods

      /// <summary>
      /// Cancels a product operation of the selected transaction as a default refund. It needs a
      /// non-empty id, an attached CashDeskWindowManager and a set _selectedTransaction, whose Id
      /// is used. A payment operation is left as it is, and the allowed actions are only
      /// recomputed.
      /// </summary>
      public override void CancelOperation(string operationId)
      {
         if (string.IsNullOrEmpty(operationId) || CashDeskWindowManager == null)
            return;

         Cursor oldCursor = Cursor;

         Cursor = Cursors.WaitCursor;

         // An id that resolves to a payment operation skips the whole cancellation branch.
         Torvozo.CashDeskServices.PaymentOperationView paymentOperation = PaymentOperationServiceManager.MyInstance.GetPaymentOperation(operationId);
         if (paymentOperation == null)
         {
            Torvozo.CashDeskServices.ProductOperationView productOperation = ProductOperationServiceManager.MyInstance.GetProductOperation(_currentContext.Login, operationId);
            if (productOperation != null) 
            {
               // Validated against the selected transaction, not the context's current one.
               ValidationView validationView = Torvozo.CashDeskServices.TransactionServiceManager.MyInstance.ValidateCancelProductOperation(_currentContext.Login, _currentContext.Shift, _selectedTransaction, productOperation, ProductCancellationModeEnum.DefaultRefund);

               // The default cursor is shown while the message may be on screen, and the wait
               // cursor comes back before deletion.
               Cursor = Cursors.Default;
               Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
               Cursor = Cursors.WaitCursor;
               // A null validation counts as allowed, and only an explicit false blocks the
               // deletion.
               if (validationView == null || validationView.Value)
                  CashDeskWindowManager.DeleteProductOperationView(_selectedTransaction.Id, productOperation, ProductCancellationModeEnum.DefaultRefund);
            }
         }

         UpdateEnabledActions();

         Cursor = oldCursor;
      }

      /// <summary>
      /// Cancels a whole transaction through the cash desk. All actions stay disabled from before
      /// validation until the outcome is known. On success the flag stays set until
      /// TransactionWasClosed clears it. On refusal or on an error reported by
      /// CancelTransactionView it is cleared here.
      /// </summary>
      public override void CancelTransaction(string transactionId)
      {
         if (string.IsNullOrEmpty(transactionId) || CashDeskWindowManager == null)
            return;

         Cursor oldCursor = Cursor;

         Cursor = Cursors.WaitCursor;

         TransactionView transaction = TransactionServiceManager.MyInstance.GetTransaction(_currentContext.Login, transactionId);
         if (transaction != null)
         {
            // The flag is set before UpdateEnabledActions, so that call disables every action
            // during validation and cancellation.
            _transactionCancellationInProgress = true;
            UpdateEnabledActions();

            bool errorOccurred = false;

            ValidationView validationView = ShiftServiceManager.MyInstance.ValidateCancelTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, transaction);

            Cursor = Cursors.Default;
            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
            Cursor = Cursors.WaitCursor;

            // A null validation means no objection. Only an explicit false counts as an error and
            // skips the cancellation.
            errorOccurred = (validationView != null && !validationView.Value);
            if (!errorOccurred)
            {
               // The cash desk reports failure through errorOccurred, which then takes the same
               // path as a refused validation.
               CashDeskWindowManager.CancelTransactionView(transaction, true, out errorOccurred);
            }

            // Only failures re-enable actions here. Success waits for the TransactionWasClosed
            // handler.
            if (errorOccurred)
            {
               _transactionCancellationInProgress = false;
               UpdateEnabledActions();
            }
         }

         Cursor = oldCursor;
      }

      #endregion Cancellation Methods

      #region CashDeskWindowManager Events
      /// <summary>
      /// Recounts the shift before RefreshData, so the next header shows the new total. The flag is
      /// cleared only after the reload, so the actions are computed for the refreshed selection.
      /// </summary>
      private void CashDeskWindowManager_TransactionWasClosed(object sender, EventArgs e)
      {
         _transactionsNumber = ShiftServiceManager.MyInstance.GetFinishedTransactionCount(_currentContext.Login, _currentContext.Shift); ;

         RefreshData();

         _transactionCancellationInProgress = false;

         UpdateEnabledActions();
      }

      #endregion CashDeskWindowManager Events

      /// <summary>
      /// Nothing is shown for a null or empty id, an unknown transaction or a missing report.
      /// </summary>
      public override void ShowTransactionDetails(string transactionId)
      {
         if (transactionId != null && transactionId.Length > 0)
         {
            TransactionView transaction = TransactionServiceManager.MyInstance.GetTransaction(_currentContext.Login, transactionId);
            if (transaction != null)
            {
               using (CrystalDecisions.CrystalReports.Engine.ReportDocument report = TransactionServiceManager.MyInstance.GetTransactionReport(_currentContext.Login, _currentContext.Shift, transaction))
               {
                  if (report != null)
                  {
                     HelperClass.ShowReportWindow(_currentContext, this, ReportTypeEnum.Transaction, report);
                     // The document's data is detached and the document closed before the using
                     // block disposes it.
                     report.SetDataSource((DataSet)null);
                     report.Close();
                  }
               }
            }
         }
      }

      /// <summary>
      /// Shows a product or payment report depending on _isProductOperation from the last
      /// UpdateSelectedOperation, not on the ids passed in. An empty transaction id passes a null
      /// transaction to the report service, and an empty operation id does nothing.
      /// </summary>
      public override void ShowOperationDetails(string transactionId, string operationId)
      {
         TransactionView transaction = null;
         if (operationId != null && operationId.Length > 0)
         {
            Cursor = Cursors.WaitCursor;

            if (transactionId != null && transactionId.Length > 0)
            {
               transaction = TransactionServiceManager.MyInstance.GetTransaction(_currentContext.Login, transactionId);
            }

            // A product id with _isProductOperation false is looked up as a payment operation and
            // shows nothing when not found.
            if (_isProductOperation)
            {
               ProductOperationView productOperation = ProductOperationServiceManager.MyInstance.GetProductOperation(_currentContext.Login, operationId);
               if (productOperation != null)
               {
                  using (CrystalDecisions.CrystalReports.Engine.ReportDocument report = ProductOperationServiceManager.MyInstance.GetProductReport(_currentContext.Login, _currentContext.Shift, transaction, productOperation))
                  {
                     if (report != null)
                     {
                        HelperClass.ShowReportWindow(_currentContext, this, ReportTypeEnum.Transaction, report);
                        report.SetDataSource((DataSet)null);
                        report.Close();
                     }
                  }
               }
            }
            else
            {
               PaymentOperationView paymentOperation = PaymentOperationServiceManager.MyInstance.GetPaymentOperation(operationId);
               if (paymentOperation != null)
               {
                  using (CrystalDecisions.CrystalReports.Engine.ReportDocument report = PaymentOperationServiceManager.MyInstance.GetPaymentReport(_currentContext.Login, _currentContext.Shift, transaction, paymentOperation))
                  {
                     if (report != null)
                     {
                        HelperClass.ShowReportWindow(_currentContext, this, ReportTypeEnum.Transaction, report);
                        report.SetDataSource((DataSet)null);
                        report.Close();
                     }
                  }
               }
            }

            Cursor = Cursors.Default;
         }
      }

      #region Protected Methods

      /// <summary>
      /// Releases the resources this instance created, and detaches it from the cash desk and the
      /// pad so neither keeps calling it after disposal.
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            _defaultIcon.Dispose();
            _defaultImage.Dispose();

            // Disposes the table created at construction. A table assigned later through
            // ObjectTable is not disposed here.
            if (_initialObjectTable != null)
               _initialObjectTable.Dispose();

            // Setting the property to null removes the TransactionWasClosed handler through the
            // setter.
            CashDeskWindowManager = null;

            if (_shiftHistoryPad != null)
            {
               _shiftHistoryPad.ButtonClicked -= ShiftHistoryPad_ButtonClicked;
               _shiftHistoryPad.Dispose();
               _shiftHistoryPad = null;
            }
         }
         base.Dispose(disposing);
      }

      #endregion Protected Methods

      #region Private Methods

      /// <summary>
      /// Only clicks raised by an ActionButton are passed to HelperClass, and other senders are
      /// ignored.
      /// </summary>
      private void ShiftHistoryPad_ButtonClicked(object sender, EventArgs e)
      {
         if (sender is ActionButton)
         {
            ActionButton actionButton = (ActionButton)sender;
            HelperClass.DoActionGeneric(_currentContext.Login, this, ShiftHistoryPad, actionButton);
         }
      }

      /// <summary>
      /// Returns the pad panel saved right after loading, not the panel shown now.
      /// </summary>
      private Control GetActionPadStartPanel()
      {
         return _actionPadStartPanel;
      }

      /// <summary>
      /// Quantity, list-item and close actions are handled elsewhere and return false here. Every other
      /// action counts as done, including ones this switch does not handle. The cursor is restored
      /// and tracing is closed in the finally block on every path, the early return included.
      /// </summary>
      private bool DoAction(ActionInfoView actionInfo, bool buttonUsesBlocked)
      {
         if (actionInfo == null)
            return false;

         if ((actionInfo.Action == ActionPadActionEnum.ListItem) || (actionInfo.Action == ActionPadActionEnum.IncreaseQuantity) || (actionInfo.Action == ActionPadActionEnum.DecreaseQuantity) || (actionInfo.Action == ActionPadActionEnum.UpdateQuantity) || (actionInfo.Action == ActionPadActionEnum.Close))
            return false;

         Cursor oldCursor = Cursor;
         Cursor = Cursors.WaitCursor;

         bool doActionDone = true;

         // Entry trace with the action and the blocked flag. The finally block writes the matching
         // exit trace.
         if (TraceHelper.UseMethodCallTracking)
            TraceHelper.TraceMethodEntered(System.Reflection.MethodInfo.GetCurrentMethod(), String.Format("{0};usesBlocked={1}", actionInfo.Action, buttonUsesBlocked));

         try
         {
            switch (actionInfo.Action)
            {
               // Needs a selected transaction and the right to change its price category. After
               // the dialog, the new customer, price category and voucher are validated before
               // anything is persisted.
               case ActionPadActionEnum.ModifyB2BCustomer:
                  {
                     if (_selectedTransaction != null)
                     {
                        // The right is checked against the selected transaction, whereas
                        // GetActionInfoEnabledValue checks the customer right against the current
                        // one.
                        ValidationView validationView = B2BCustomerServiceManager.MyInstance.GetTransactionPriceCategoryModificationRight(_currentContext.Login, _currentContext.Shift, _selectedTransaction);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

                        if (validationView == null || validationView.Value)
                        {
                           using (B2BCustomerModificationWindowManager manager = new B2BCustomerModificationWindowManager(_currentContext, _selectedTransaction))
                           {
                              OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
                              if (manager.DialogResult == DialogResult.OK)
                              {
                                 Torvozo.CashDeskServices.B2BCustomerView b2bCustomer = null;
                                 Torvozo.CashDeskServices.PriceCategoryView priceCategory = null;
                                 string voucherId = null;

                                 // Each selected object is a ListItemView whose Id is resolved to
                                 // a service view. No selection leaves that value null.
                                 if (manager.FirstOneToOneSelectedObject.RelatedObject != null)
                                    b2bCustomer = Torvozo.CashDeskServices.B2BCustomerServiceManager.MyInstance.GetB2BCustomer(_currentContext.Login, ((ListItemView)manager.FirstOneToOneSelectedObject.RelatedObject).Id);
                                 if (manager.SecondOneToOneSelectedObject.RelatedObject != null)
                                    priceCategory = Torvozo.CashDeskServices.ProductOperationServiceManager.MyInstance.GetPriceCategory(_currentContext.Login, ((ListItemView)manager.SecondOneToOneSelectedObject.RelatedObject).Id);

                                 // Empty text leaves the voucher null instead of passing an empty
                                 // string.
                                 if (manager.FirstTextBoxValue.Length > 0)
                                    voucherId = manager.FirstTextBoxValue;

                                 validationView =
                                    Torvozo.CashDeskServices.B2BCustomerServiceManager.MyInstance.ValidateTransactionB2BCustomerModification(
                                       _currentContext.Login, _currentContext.Shift, _selectedTransaction, b2bCustomer, priceCategory, voucherId);

                                 Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

                                 // An explicit refusal returns before persistence. The finally
                                 // block still restores the cursor, but the pad buttons are not
                                 // refreshed on this path.
                                 if (validationView != null && !validationView.Value)
                                    return doActionDone;

                                 // Issuing follow-up stays off for the whole persistence bracket
                                 // and is switched back on after EndPersistence.
                                 IssuingManager.EnableIssuingFollowUp(false, this);

                                 ValidationView validation = null;
                                 Torvozo.CashDeskServices.TransactionView transaction = null;

                                 validation = TransactionServiceManager.MyInstance.BeginPersistence(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                                 Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);

                                 if (validation == null || validation.Value)
                                    transaction = Torvozo.CashDeskServices.B2BCustomerServiceManager.MyInstance.ModifyTransactionB2BCustomer(_currentContext.Login, _currentContext.Shift, _selectedTransaction, b2bCustomer, priceCategory, voucherId);

                                 // EndPersistence runs even when BeginPersistence refused. Its
                                 // argument is true only when the modification returned a
                                 // transaction, so a refused begin or a null result ends with
                                 // false.
                                 validation = TransactionServiceManager.MyInstance.EndPersistence(transaction != null);
                                 Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);

                                 IssuingManager.EnableIssuingFollowUp(true, this);

                                 RefreshData();

                                 if (CashDeskWindowManager != null)
                                    CashDeskWindowManager.UpdateSaleBeforeB2BCustomerModification();
                              }
                           }
                        }
                     }
                     break;
                  }

               // Builds an additional-data window for one of three cases. A product operation is
               // validated and its attribute edition started. A payment operation gets a window
               // without validation. With no operation, the window is for the selected
               // transaction.
               case ActionPadActionEnum.ModifyAttributes:
                  {
                     Cursor = Cursors.WaitCursor;

                     ProductOperationView operation = null;
                     ValidationView editionValidation = null;
                     AdditionalDataWindowManager manager = null;

                     ValidationView validation = null;

                     // The operation is preferred over the transaction when both are selected.
                     if (_selectedOperationId != null)
                     {
                        if (_isProductOperation)
                        {
                           operation = ProductOperationServiceManager.MyInstance.GetProductOperation(_currentContext.Login, _selectedOperationId);
                           validation = TransactionServiceManager.MyInstance.ValidateProductOperation(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, operation);

                           if (validation == null || validation.Value)
                           {
                              editionValidation = ProductAdditionalDataServiceManager.MyInstance.StartProductAttributesEdition(_currentContext.Login, _currentContext.Shift, _selectedTransaction, operation, AttributeEditionModeEnum.Manual);
                              Torvozo.Application.HelperClass.ShowValidationViewMessage(this, editionValidation);

                              if (editionValidation == null || editionValidation.Value)
                              {
                                 // The child context carries the selected transaction in place of
                                 // the current one.
                                 Context context = new Context(_currentContext.Login, _currentContext.Shift, _selectedTransaction, _currentContext.ProductOperation);
                                 manager = new AdditionalDataWindowManager(context, operation, true, false);
                              }
                           }
                        }
                        else
                        {
                           Torvozo.CashDeskServices.PaymentOperationView operationPayment = PaymentOperationServiceManager.MyInstance.GetPaymentOperation(_selectedOperationId);
                           Context context = new Context(_currentContext.Login, _currentContext.Shift, _selectedTransaction, _currentContext.ProductOperation);
                           manager = new AdditionalDataWindowManager(context, operationPayment, true);
                        }
                     }
                     else if (_selectedTransaction != null)
                     {
                        Context context = new Context(_currentContext.Login, _currentContext.Shift, _selectedTransaction, _currentContext.ProductOperation);
                        manager = new AdditionalDataWindowManager(context);
                     }

                     // validation is set only on the product-operation path. On the other paths it
                     // stays null and the block below runs.
                     Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                     if (validation == null || validation.Value)
                     {
                        if ((manager != null) && (manager.ShowTheWindow()))
                        {
                           OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
                        }
                        else
                        {
                           // Reached when no manager was built or ShowTheWindow returned false.
                           // The message names the operation or the transaction according to what
                           // is selected.
                           string missingAttributeMessage = null;
                           if (_selectedOperationId != null)
                              missingAttributeMessage = FindMessage(LocalizationEnum.NoOperationAttribute);
                           else if (_selectedTransaction != null)
                              missingAttributeMessage = FindMessage(LocalizationEnum.NoTransactionAttribute);

                           Torvozo.Application.HelperClass.ShowInformationMessageBox(this, missingAttributeMessage, String.Empty);
                        }

                        // Only a transaction-level edit confirmed with OK reloads the rows, since
                        // that may change what the table shows.
                        if ((manager != null) && (_selectedOperationId == null) && (_selectedTransaction != null) && (manager.DialogResult == DialogResult.OK))
                        {
                           RefreshData();
                        }

                        Cursor = Cursors.Default;

                        // The edition started for a product operation is stopped after the window
                        // closes, using the same manual mode.
                        if (operation != null)
                        {
                           editionValidation = ProductAdditionalDataServiceManager.MyInstance.StopProductAttributesEdition(_currentContext.Login, _currentContext.Shift, _selectedTransaction, operation, AttributeEditionModeEnum.Manual);
                           Torvozo.Application.HelperClass.ShowValidationViewMessage(this, editionValidation);
                        }
                     }

                     // Disposed here rather than with using, because the manager is created in one
                     // of three branches or not at all.
                     if (manager != null)
                        manager.Dispose();

                     break;
                  }

               case ActionPadActionEnum.IssueDuplicate:
                  {
                     DoDuplicateOfOperation();
                     break;
                  }

               // Both invoice actions need a selected transaction. They replace _invoiceReports
               // with on-demand reports in the requested format before issuing.
               case ActionPadActionEnum.IssueInvoiceWithReducedFormat:
                  if (_selectedTransaction != null)
                  {
                     _invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsOnDemandWithReducedFormat(_currentContext.Login, _currentContext.Shift, _selectedTransaction);
                     DoInvoiceOfTransaction();
                  }
                  break;

               case ActionPadActionEnum.IssueInvoiceWithStandardFormat:
                  if (_selectedTransaction != null)
                  {
                     _invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsOnDemandWithStandardFormat(_currentContext.Login, _currentContext.Shift, _selectedTransaction);
                     DoInvoiceOfTransaction();
                  }
                  break;
            }

            // Pad buttons are evaluated again after any action, including ones the switch does not
            // handle.
            HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, ShiftHistoryPad);

            return doActionDone;
         }
         finally
         {
            Cursor = oldCursor;
            if (TraceHelper.UseMethodCallTracking)
               TraceHelper.TraceMethodLeft(System.Reflection.MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
         }
      }

      /// <summary>
      /// Duplicates only product operations, and not in remote manual login mode. These are the
      /// same conditions GetActionInfoEnabledValue checks before enabling the duplicate action.
      /// </summary>
      private void DoDuplicateOfOperation()
      {
         if (_currentContext.Login.LoginMode == LoginModeEnum.RemoteManual ||
             _selectedOperationId == null ||
             !_isProductOperation)
            return;
       
         ProductOperationView selectedProductOperation = ProductOperationServiceManager.MyInstance.GetProductOperation(_currentContext.Login, _selectedOperationId);
         if (selectedProductOperation == null)
            return;
  
         IssuingManager.DoDuplicateOfOperation(_currentContext, selectedProductOperation);
      }

      /// <summary>
      /// Issues each report in _invoiceReports for _selectedTransaction, which must be set. For
      /// reports that capture an addressee, the address is chosen first and then validated, and the
      /// user may correct or cancel it. Each report is then printed directly, blocked when no
      /// printer is installed, or shown in an invoice window.
      /// </summary>
      private void DoInvoiceOfTransaction()
      {
         Cursor = Cursors.WaitCursor;

         // These are declared outside the loop, so a choice made for one report carries over to
         // the following ones. Once discarded is true, every later report is skipped as well.
         Torvozo.Services.ListAttributeTypeView b2cCustomer = null;
         AttributeView[] attributes = null;
         string invoiceAddressId = string.Empty;
         bool discarded = false;

         if (_invoiceReports != null && _invoiceReports.Length > 0)
         {
            foreach (InvoiceReportView invoiceReport in _invoiceReports)
            {
               // The B2C address lookup runs only when the report captures an addressee and the
               // transaction has no B2B customer.
               if (invoiceReport.AddresseeCapture &&
                   string.IsNullOrEmpty(_selectedTransaction.B2BCustomerId))
               {
                  b2cCustomer = B2CCustomerServiceManager.MyInstance.GetTransactionB2CCustomers(_currentContext.Login, _currentContext.Shift, _selectedTransaction);

                  if (b2cCustomer != null &&
                      b2cCustomer.List != null &&
                      b2cCustomer.List.Length > 0)
                  {
                     // A single address is used without asking. Its list item becomes the
                     // attribute and its id becomes the invoice address id.
                     if (b2cCustomer.List.Length == 1)
                     {
                        attributes = new AttributeView[] { new AttributeView(string.Empty, string.Empty, b2cCustomer.Id, b2cCustomer.List[0], 0) };
                        invoiceAddressId = b2cCustomer.List[0].Id;
                     }
                     else
                     {
                        // With several addresses, a list control built from the customer data is
                        // shown. The three disposables are released once the dialog has been read.
                        using (IListDataControlManager dataControlManager = Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(b2cCustomer))
                        using (ControlListData controlData = new ControlListData(dataControlManager))
                        using (InvoiceAddresseeWindowManager manager = new InvoiceAddresseeWindowManager(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, invoiceReport, string.Empty, false))
                        {
                           manager.ControlHeader = FindMessage(LocalizationEnum.HeaderSelection) + LocalizedText.Colon;
                           manager.Size = PresentationLayerHelper.cSecondaryWindowBigSize;

                           Cursor = Cursors.Default;
                           OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager, controlData));
                           Cursor = Cursors.WaitCursor;

                           if (manager.DialogResult == DialogResult.OK)
                           {
                              // The list control's current value is the chosen item, converted to
                              // a ListItemView for the attribute.
                              ListItem listItem = (ListItem)dataControlManager.Value;
                              ListItemView listItemView = null;
                              if (listItem != null)
                              {
                                 listItemView = new ListItemView(listItem.Id, listItem.Name);
                              }
                              attributes = new AttributeView[] { new AttributeView(string.Empty, string.Empty, b2cCustomer.Id, listItemView, 0) };
                              // When no item was chosen, listItemView stays null and the addressee
                              // id is left empty.
                              invoiceAddressId = (listItemView != null) ? listItemView.Id : string.Empty;
                           }
                           else
                           {
                              discarded = true;
                           }
                        }
                     }
                  }
               }

               // Validation runs for every report that captures an addressee, including B2B
               // transactions, where invoiceAddressId stays empty unless an earlier report set it.
               if (!discarded && invoiceReport.AddresseeCapture)
               {
                  ValidationView validation = TransactionServiceManager.MyInstance.ValidateInvoiceAttribute(_currentContext.Login, _currentContext.Shift, _selectedTransaction, invoiceAddressId, invoiceReport);
                  // Only an explicit false opens the capture window, which is seeded with the
                  // address id found so far. OK replaces the attributes and Cancel discards.
                  if (validation != null && !validation.Value)
                  {
                     using (InvoiceAddresseeWindowManager manager = new InvoiceAddresseeWindowManager(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, invoiceReport, invoiceAddressId, true))
                     {
                        OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
                        if (manager.DialogResult == DialogResult.OK)
                        {
                           attributes = manager.Attributes;
                        }
                        else
                        {
                           discarded = true;
                        }
                     }
                  }
               }

               // With no installed printers even the preview path is skipped and only the printer
               // error is shown.
               if (!discarded)
               {
                  // Uses System.Drawing.Printing to check the printers installed on this machine.
                  if (PrinterSettings.InstalledPrinters.Count == 0)
                  {
                     Torvozo.Application.HelperClass.ShowInformationMessageBox(this, FindMessage(LocalizationEnum.ErrorPrinter), string.Empty);
                  }
                  else if (invoiceReport != null && invoiceReport.ProductionMode == InvoiceProductionModeEnum.Print)
                  {
                     ValidationView validation = TransactionServiceManager.MyInstance.PrintInvoiceReport(_currentContext.Login, _currentContext.Shift, _selectedTransaction, attributes, invoiceReport);
                     Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                  }
                  else
                  {
                     // Reports not in Print production mode are built here and shown in the
                     // invoice window.
                     using (CrystalDecisions.CrystalReports.Engine.ReportDocument report = TransactionServiceManager.MyInstance.GetInvoiceReport(_currentContext.Login, _currentContext.Shift, _selectedTransaction, attributes, invoiceReport))
                     {
                        if (report != null)
                        {
                           Cursor = Cursors.Default;
                           // The window receives the report's copy count, and the data source is
                           // detached and the report closed before disposal.
                           HelperClass.ShowInvoiceWindow(this, report, invoiceReport.CopiesQuantity);
                           report.SetDataSource((DataSet)null);
                           report.Close();
                        }
                     }
                  }
               }
            }
         }

         Cursor = Cursors.Default;
      }

      /// <summary>
      /// Reloads the filter list from the shift service. List-change events are off while clearing
      /// and adding, and a single reset notification follows.
      /// </summary>
      private void BuildFilters()
      {
         // Reading Filters here creates _filters if needed, so the loop below can add to the field
         // directly.
         Filters.RaiseListChangedEvents = false;
         Filters.Clear();

         Torvozo.CashDeskPresentationLayer.Filter filter = null;

         Torvozo.CashDeskServices.FilterView[] filters = Torvozo.CashDeskServices.ShiftServiceManager.MyInstance.GetShiftFilters(_currentContext.Login, _currentContext.Shift);
         if (filters != null && filters.Length > 0)
         {
            foreach (Torvozo.CashDeskServices.FilterView justFilter in filters)
            {
               // Each presentation filter keeps the service FilterView along with its id, text and
               // image.
               filter = new Torvozo.CashDeskPresentationLayer.Filter(justFilter.Id, justFilter.StringRepresentation, justFilter.Image, justFilter);
               _filters.Add(filter);
            }
         }

         // Events are switched back on before ResetBindings, so bound controls receive the reset.
         Filters.RaiseListChangedEvents = true;
         Filters.ResetBindings();
      }

      /// <summary>
      /// Decides whether a pad action is available. Everything is off while the pad is disabled or
      /// no action is given. Each action then has its own rule from the selection, the login mode
      /// and service rights, and any action not listed is off.
      /// </summary>
      private bool GetActionInfoEnabledValue(ActionInfoView actionInfo)
      {
         if (TraceHelper.UseMethodCallTracking)
            TraceHelper.TraceMethodEntered(System.Reflection.MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());

         try
         {
            // Checked inside try, so the exit trace in finally still runs on this path.
            if (actionInfo == null || !ShiftHistoryPad.Enabled)
               return false;

            switch (actionInfo.Action)
            {
               case ActionPadActionEnum.ModifyB2BCustomer:
                  {
                     // Enabled only outside remote automatic mode, with an attached cash desk and
                     // a selected transaction that has a B2B customer. The modify right is not
                     // denied when its validation is null or true.
                     ValidationView validationView = B2BCustomerServiceManager.MyInstance.GetB2BCustomerRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, B2BCustomerFunctionEnum.Modify);
                     return _currentContext.Login.LoginMode != LoginModeEnum.RemoteAutomatic &&
                           _selectedTransaction != null &&
                           !string.IsNullOrEmpty(_selectedTransaction.B2BCustomerId) &&
                           (validationView == null || validationView.Value) &&
                           CashDeskWindowManager != null;
                  }

               case ActionPadActionEnum.ModifyAttributes:
                  {
                     return _currentContext.Login.LoginMode != LoginModeEnum.RemoteAutomatic && (!string.IsNullOrEmpty(_selectedOperationId) || _selectedTransaction != null);
                  }

               case ActionPadActionEnum.IssueInvoiceWithReducedFormat:
                  return _selectedTransaction != null;

               case ActionPadActionEnum.IssueDuplicate:
                  {
                     // The issuing right is fetched first. The selection and login checks below
                     // still decide before the operation is loaded.
                     ValidationView validationView = IssuingServiceManager.MyInstance.GetIssuingRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, IssuingFunctionEnum.Duplicate);

                     if (_selectedOperationId == null ||
                         !_isProductOperation ||
                         _currentContext.Login.LoginMode == LoginModeEnum.RemoteManual ||
                         (validationView != null && !validationView.Value))
                        return false;

                     ProductOperationView productOperation =
                        ProductOperationServiceManager.MyInstance.GetProductOperation(_currentContext.Login, _selectedOperationId);

                     if (productOperation == null)
                        return false;

                     // The final validation is specific to the selected product operation, and
                     // null counts as allowed.
                     validationView = IssuingServiceManager.MyInstance.ValidateDuplicateTicketIssuing(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, productOperation);

                     return validationView == null || validationView.Value;
                  }

               case ActionPadActionEnum.IssueInvoiceWithStandardFormat:
                  return _selectedTransaction != null;

               // A list item is available only when its first reference id is non-empty.
               case ActionPadActionEnum.ListItem:
                  return actionInfo.ReferenceIds != null &&
                      actionInfo.ReferenceIds.Length > 0 &&
                      !string.IsNullOrEmpty(actionInfo.ReferenceIds[0]);

               // Always available. UpdateQuantity is not listed and falls to the default.
               case ActionPadActionEnum.IncreaseQuantity:
               case ActionPadActionEnum.DecreaseQuantity:
               case ActionPadActionEnum.Close:
                  return true;

               // Any action not listed, including new enum values, starts disabled.
               default:
                  return false;
            }
         }
         finally
         {
            if (TraceHelper.UseMethodCallTracking)
               TraceHelper.TraceMethodLeft(System.Reflection.MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
         }
      }

      /// <summary>
      /// For example, with filters loaded, a transaction selected, a cash desk attached, no payment
      /// operation selected and no cancel refusal, the result is ModificationFilter, HistoryDetail
      /// and Cancel. Each assignment goes through the EnabledActions setter, which also refreshes
      /// the pad.
      /// </summary>
      private void UpdateEnabledActions()
      {
         Cursor oldCursor = Cursor;
         Cursor = Cursors.WaitCursor;
         try
         {
            // During a transaction cancellation every action is withdrawn, whatever the selection.
            if (_transactionCancellationInProgress)
            {
               EnabledActions = EnabledActions4ShiftHistoryWindowEnum.None;
            }
            else
            {
               // Flags are combined in a local variable and assigned once, so the pad is refreshed
               // a single time.
               EnabledActions4ShiftHistoryWindowEnum tempEnabledActions = EnabledActions4ShiftHistoryWindowEnum.None;
               if (Filters != null && Filters.Count > 0)
                  tempEnabledActions |= EnabledActions4ShiftHistoryWindowEnum.ModificationFilter;

               // Details are offered for either a transaction or an operation id, even an empty
               // id.
               if (_selectedTransaction != null || _selectedOperationId != null)
                  tempEnabledActions |= EnabledActions4ShiftHistoryWindowEnum.HistoryDetail;

               // Cancel is never offered without a cash desk, because both cancellation methods
               // return early without one.
               if (CashDeskWindowManager == null)
               {
                  EnabledActions = tempEnabledActions;
               }
               else
               {
                  if (_selectedTransaction == null && string.IsNullOrEmpty(_selectedOperationId))
                  {
                     EnabledActions = tempEnabledActions;
                  }
                  else
                  {
                     // A selected payment operation withholds Cancel, matching CancelOperation,
                     // which cancels only product operations.
                     Torvozo.CashDeskServices.PaymentOperationView pay = Torvozo.CashDeskServices.PaymentOperationServiceManager.MyInstance.GetPaymentOperation(_selectedOperationId);
                     if (pay != null)
                     {
                        EnabledActions = tempEnabledActions;
                     }
                     else
                     {
                        // The cancel right is checked against the context's current transaction,
                        // and only an explicit false withholds Cancel.
                        ValidationView validationView = Torvozo.CashDeskServices.TransactionServiceManager.MyInstance.GetTransactionRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, TransactionFunctionEnum.Cancel);

                        if (validationView == null || validationView.Value)
                           tempEnabledActions |= EnabledActions4ShiftHistoryWindowEnum.Cancel;

                        EnabledActions = tempEnabledActions;
                     }
                  }
               }
            }
         }
         finally
         {
            Cursor = oldCursor;
         }
      }

      #endregion Private Methods

      #endregion Public Methods
   }

   #endregion ShiftHistoryWindowManager
} 
