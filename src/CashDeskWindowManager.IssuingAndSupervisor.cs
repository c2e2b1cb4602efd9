/*
 * Ends and replaces sales transactions at the cash desk, drives ticket issuing follow-up, and
 * handles supervisor login, supervisor logout and application locking. EndTransaction records the
 * finished transaction and its invoice reports. In cashier mode it closes that transaction at once
 * through MakeNewTransaction; in supervisor mode it starts issuing and sets a flag that the
 * half-second follow-up timer watches, so tmrFollowUp_Tick calls MakeNewTransaction only after
 * issuing is done. CheckAutomaticInvoice decides at which of these two points an automatic invoice
 * is produced. Supervisor mode swaps _currentContext.Login with the cashier login kept in
 * _cashierLogin, and reopens the shift on each switch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Resources;
using System.Security.Permissions;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using TorvoZo.Resources;
using TorvoZo.Resources.Application;
using TorvoZo.Resources.CashDeskApplication;
using TorvoZo.Resources.CashDeskServices;
using TorvoZo.Resources.Services;
using TorvoZo.Resources.PresentationLayer;
using TorvoZo.Windows.Forms;
using TorvoZo.Windows.Forms.GridControls;
using TorvoZo.Windows.Forms.TouchControls;
using Torvozo.Application;
using Torvozo.CashDeskApplication.Properties;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using LoginView = Torvozo.CashDeskServices.LoginView;
using Torvozo.CRMApplication;
using Torvozo.Helpers;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.ConfiguratorApplication;
using Torvozo.Services;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Windows.Forms;
using CrystalDecisions.Shared;
using TorvoZo.Windows.Forms.CrystalReportControls;
using CrystalDecisions.ReportSource;
using TorvoZo;

namespace Torvozo.CashDeskApplication
{
    internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
    {
        #region [ Methods ]

        #region [ Transaction ]

        /// <summary>
        /// Closes the current transaction. Cashier mode does it at once. Supervisor mode first
        /// issues tickets and a receipt, and the follow-up timer tick creates the next transaction
        /// later.
        /// </summary>
        void EndTransaction()
        {
            // Set first, before the invoice state below, so that the end-of-transaction view
            // applies whichever branch runs.
            _showTransactionEnd = true;
            // Production of invoice on last transaction must occurs before a new transaction is created
            _lastTransaction = _currentContext.Transaction;
            UpdateOperationsToShowWithTransactionData();
            // The reports fetched here are the only input of CheckAutomaticInvoice, both below and
            // in the timer tick, until the next EndTransaction replaces them.
            _invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsForEndTransaction(_currentContext.Login, _currentContext.Shift, _lastTransaction);
            // Cleared so that CheckAutomaticInvoice may produce an invoice automatically for this
            // transaction; while it is true, that check returns false.
            _invoiceOnDemand = false;

            if (_currentContext.Login.LoginMode == LoginModeEnum.Cashier)
            {
                // End Transaction
                MakeNewTransaction();
            }
            else
            {
                //Supervisor Mode no transaction are opened 
                IssuingManager.StartTransactionTicketsIssuing(_currentContext, false);
                // _currentContext.Transaction is still the ending transaction here, so the receipt
                // is issued for it.
                IssuingManager.StartReceiptIssuing(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                // Picked up by tmrFollowUp_Tick, which calls MakeNewTransaction once
                // IssuingManager reports issuing done.
                _waitIssuingDoneNewTransaction = true;

                // verify if automatic invoice production can be done now (invoice without printing or invoice with printing and no data carriers)
                // otherwise automatic invoice production will be done just before the next transaction is created                                        
                if (CheckAutomaticInvoice(false))
                {
                    // In this branch CheckAutomaticInvoice(false) is true only when no invoice
                    // report asks for a keycard serial number display. The invoice for such a
                    // transaction is made here; any other invoice is made in the timer tick after
                    // issuing.
                    DoInvoiceOfTransaction(_currentContext.Transaction, false);
                }

                // The top-right information area is refreshed only when the shift turnover is
                // shown there, because closing a transaction changes that figure.
                if (_displayShiftTurnover)
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("InformationDataTopRight"));
                }
            }
        }

        /// <summary>
        /// Closes the current transaction and opens the next one. If the close fails validation,
        /// the closed transaction is cancelled. While orders are being closed, the method advances
        /// to the next order or finishes the batch. Sales operations whose issuing ended with an
        /// unknown status and a partial quantity are carried over, with customer and attributes, to
        /// the new transaction.
        /// </summary>
        void MakeNewTransaction()
        {
            // Each transaction produced while closing orders joins the batch, so that batch
            // invoices can be printed once the last order is done.
            if (_closingOrders)
            {
                _transactionBatch.Add(_currentContext.Transaction);
            }

            // closedTransaction keeps the closed transaction after _currentContext.Transaction
            // is replaced; all later look-ups of its operations, customer and attributes go
            // through it.
            TransactionView closedTransaction = _currentContext.Transaction;
            // A returned ValidationView whose Value is false means the close did not go through. A
            // null result is treated as success by the test below.
            ValidationView validationView = TransactionServiceManager.MyInstance.CloseTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

            if (validationView != null && !validationView.Value)
            {
                // new transaction
                TransactionView localTransaction = _currentContext.Transaction;
                // The new transaction is created before the failed one is cancelled, so
                // _currentContext always holds an open transaction.
                _currentContext.Transaction = TransactionServiceManager.MyInstance.CreateTransaction(_currentContext.Login, _currentContext.Shift);

                if (_currentContext.Transaction == null)
                {
                    // An empty TransactionView stands in when the service returns none, so later
                    // code can still read _currentContext.Transaction without a null check.
                    _currentContext.Transaction = new TransactionView();
                }
                // cancel the produced transaction
                bool childToBeProcessed;
                // The childToBeProcessed output is not used here.
                CancelTransactionView(localTransaction, false, out childToBeProcessed);
                if (_transactionBatch.Contains(localTransaction))
                {
                    // A cancelled transaction must not be invoiced with the batch, so it is taken
                    // out again.
                    _transactionBatch.Remove(localTransaction);
                }
            }
            else
            {
                //If the transaction closing didn't provoke a cancellation, we prepare the next transaction
                UpdateOperationsToShowWithTransactionData();
                _currentContext.Transaction = TransactionServiceManager.MyInstance.CreateTransaction(_currentContext.Login, _currentContext.Shift);

                if (_currentContext.Transaction == null)
                {
                    _currentContext.Transaction = new TransactionView();
                }
            }
            // The transaction image binding is refreshed on both branches because
            // _currentContext.Transaction has just been replaced.
            OnPropertyChanged(new PropertyChangedEventArgs("TransactionImage"));

            // The flag tells later display code to clear the operations list for the new
            // transaction.
            _haveToEmptyOperationsToShow = true;
            if (_closingOrders && _currentIssuingOrder != null)
            {
                // produce letters for current order just produced
                Torvozo.CRMApplication.CRMApplicationHelper.ProduceLettersAfterEachProducedOrder(this, _currentContext.Login.GetServicesLogin(), ((BaseView)_currentIssuingOrder).Id);
                _currentIssuingOrder = null;
            }

            // Order closing goes on while either orders or order payments remain to be closed. If
            // both lists are null or empty, the batch is finished below.
            _closingOrders = _ordersToClose != null && _ordersToClose.Count > 0 || _orderPaymentsToClose != null && _orderPaymentsToClose.Count > 0;
            if (!_closingOrders)
            {
                // The order progress counters start again from zero for the next order run.
                _ordersIndex = 0;
                _ordersQuantity = 0;
                // Letters for all orders closed in this run are produced at once, then the id list
                // is dropped so a later run starts fresh.
                Torvozo.CRMApplication.CRMApplicationHelper.ProduceLettersAtOrdersProductionEnd(this, _currentContext.Login.GetServicesLogin(), (_closedOrderIdsToProduceLettersAndLabels != null ? _closedOrderIdsToProduceLettersAndLabels.ToArray() : null));
                _closedOrderIdsToProduceLettersAndLabels = null;

                // Print invoice reports for transaction batch                 
                InvoiceReportView[] invoiceReportsForTransactionBach = TransactionServiceManager.MyInstance.GetInvoiceReportsForTransactionBatch(_currentContext.Login, _currentContext.Shift, _transactionBatch.ToArray());
                // Only reports whose mode is PrintedWithoutDataCarrier are printed. Each such
                // report is printed for the whole batch, so three matching reports mean three
                // print calls over the same batch.
                if ((invoiceReportsForTransactionBach != null) && (invoiceReportsForTransactionBach.Length > 0))
                {
                    foreach (InvoiceReportView transactionInvoiceReport in invoiceReportsForTransactionBach)
                    {
                        if ((transactionInvoiceReport != null) && (transactionInvoiceReport.ProductionMode == InvoiceProductionModeEnum.PrintedWithoutDataCarrier))
                        {
                            ValidationView printValidationView = TransactionServiceManager.MyInstance.PrintInvoiceReports(_currentContext.Login, _currentContext.Shift, _transactionBatch.ToArray(), null, transactionInvoiceReport);
                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, printValidationView);
                        }
                    }
                }
                // The batch is emptied only after printing, because the print call reads it.
                _transactionBatch.Clear();

                // reinitialization to maintain preferences                                
                SetCurrent((B2BCustomerView)null, _currentContext, false);
                SetCurrent((B2CCustomerView)null);

                ValidityStartDatePreferenceView validityStartDatePreference = ProductOperationServiceManager.MyInstance.GetValidityStartDatePreference(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                // With the AutomaticToday preference, the validity start goes back to today unless
                // the cashier blocked a specific date or tomorrow. The time goes back to now
                // unless a specific time is blocked.
                if (validityStartDatePreference != null && validityStartDatePreference.AutomaticToday && _dateMode != DateMode.SpecificDateAndBlocked && _dateMode != DateMode.TomorrowAndBlocked)
                {
                    _dateMode = DateMode.Today;
                    _lastSelectedValidityStartDate = DateTime.Today;
                    if (_timeMode != CashDeskWindowManager.TimeMode.SpecificTimeAndBlocked)
                    {
                        _timeMode = TimeMode.Now;
                        _lastSelectedValidityStartTime = DateTime.Now.TimeOfDay;
                    }
                }
                // Quantity, date, both customers, price category, product, data carrier mode and
                // action type are refilled from preferences for the new transaction.
                UpdateContextWithPreferredData(PreferredDataEnum.Quantity | PreferredDataEnum.Date | PreferredDataEnum.B2CCustomer | PreferredDataEnum.B2BCustomer | PreferredDataEnum.PriceCategory | PreferredDataEnum.Product | PreferredDataEnum.DataCarrierMode | PreferredDataEnum.CurrentActionType);
                UpdateCurrentOperation();
                UpdateActionPad();
            }

            //Re-inject the operations after the closing of the last transaction
            List<ProductOperationView> operationsToReturn = new List<ProductOperationView>();
            // Operations are read from closedTransaction, because _currentContext.Transaction
            // already points to the new one.
            ProductOperationView[] operations = TransactionServiceManager.MyInstance.GetProductOperations(_currentContext.Login, _currentContext.Shift, closedTransaction);
            if (operations != null && operations.Length > 0)
            {
                // count in products in issue process
                foreach (ProductOperationView operation in operations)
                {
                    // Only sales operations are checked. Other operation types are never carried
                    // over.
                    if (operation.Type == ProductOperationTypeEnum.Sales)
                    {
                        ProductOperationIssuingStatusView issuingstatus = IssuingServiceManager.MyInstance.GetProductOperationIssuingStatus(_currentContext.Login, _currentContext.Shift, closedTransaction, operation);
                        if (issuingstatus != null)
                        {
                            // An operation is taken only when its issuing status is Unknown and
                            // the issued quantity differs from the sold one. For example, Quantity
                            // 5 with IssuingQuantity 3 is taken, while Quantity 5 with
                            // IssuingQuantity 5, or any operation whose status is not Unknown, is
                            // skipped.
                            if (
                                    (issuingstatus.Status == IssuingStatusEnum.Unknown) &&
                                    operation.Quantity != issuingstatus.IssuingQuantity
                               )
                            {
                                // A variation cancellation is validated against the new
                                // transaction. A null result counts as allowed, and only allowed
                                // operations are kept.
                                validationView = TransactionServiceManager.MyInstance.ValidateCancelProductOperation(_currentContext.Login,
                                                                                                                 _currentContext.Shift,
                                                                                                                 _currentContext.Transaction,
                                                                                                                 operation,
                                                                                                                 ProductCancellationModeEnum.Variation);
                                if (validationView == null || validationView.Value)
                                {
                                    operationsToReturn.Add(operation);
                                }
                            }
                        }
                    }
                }
            }

            // htandle the operations of the closed transaction 
            if (operationsToReturn.Count > 0)
            {
                // The closed transaction's B2B customer is copied to the new one only if it passes
                // validation there. Its attributes are then each validated and added in turn.
                if (!string.IsNullOrEmpty(closedTransaction.B2BCustomerId))
                {
                    B2BCustomerView customerView = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(_currentContext.Login, closedTransaction.B2BCustomerId);
                    validationView = B2BCustomerServiceManager.MyInstance.ValidateB2BCustomer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, customerView);
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                    if (validationView == null || validationView.Value)
                    {
                        SetCurrent(customerView, _currentContext, true);

                        // B2B Attribute
                        AttributeView[] attributeViews = B2BCustomerAdditionalDataServiceManager.MyInstance.GetB2BCustomerAttributes(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, _b2bCustomer);
                        if (attributeViews != null && attributeViews.Length > 0)
                        {
                            foreach (AttributeView attributeView in attributeViews)
                            {
                                validationView = B2BCustomerAdditionalDataServiceManager.MyInstance.ValidateB2BCustomerAttribute(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, customerView, attributeView);
                                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                                if (validationView == null || validationView.Value)
                                {
                                    validationView = B2BCustomerAdditionalDataServiceManager.MyInstance.AddB2BCustomerAttribute(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, customerView, attributeView);
                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without a B2B customer on the closed transaction, the new transaction's
                    // customer is cleared.
                    SetCurrent((B2BCustomerView)null, _currentContext, true);
                }

                // Transaction Attribute
                AttributeView[] transactionAttributes = TransactionAdditionalDataServiceManager.MyInstance.GetTransactionAttributes(_currentContext.Login, _currentContext.Shift, closedTransaction);
                // Transaction attributes are copied one by one. An attribute that fails validation
                // is skipped and the rest still go on.
                if (transactionAttributes != null && transactionAttributes.Length > 0)
                {
                    foreach (AttributeView attributeView in transactionAttributes)
                    {
                        validationView = TransactionAdditionalDataServiceManager.MyInstance.ValidateTransactionAttribute(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, attributeView);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                        if (validationView == null || validationView.Value)
                        {
                            validationView = TransactionAdditionalDataServiceManager.MyInstance.AddTransactionAttribute(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, attributeView);
                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                        }
                    }
                }


                // The customer info binding is refreshed once, after the customer and all
                // attributes are in place.
                OnPropertyChanged(new PropertyChangedEventArgs("B2BCustomerInfo"));

                foreach (ProductOperationView operation in operationsToReturn)
                {
                    // Each carried-over operation is passed to DeleteProductOperationView with the
                    // new transaction's id and Variation mode.
                    DeleteProductOperationView(((BaseView)_currentContext.Transaction).Id, operation, ProductCancellationModeEnum.Variation);
                }
            }

            // Operations on the new transaction are non-empty when the carry-over above produced
            // any. In that case order closing stops here, and the pending lists and counters are
            // dropped.
            operations = TransactionServiceManager.MyInstance.GetProductOperations(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
            if (operations != null && operations.Length > 0)
            {
                if (_closingOrders)
                {
                    _ordersIndex = 0;
                    _ordersQuantity = 0;
                    _endOrderTransactionLabel = null;
                    _ordersToClose = null;
                    _orderPaymentsToClose = null;
                    _closingOrders = false;
                    UpdateActionPad();
                }
            }
            else
            {
                if (_closingOrders)
                {
                    // An empty new transaction lets order closing move on to the next pending
                    // order.
                    StartFirstCloseOrder();
                }
            }

            if (_displayShiftTurnover)
            {
                OnPropertyChanged(new PropertyChangedEventArgs("InformationDataTopRight"));
            }
            // Raised last, after the new transaction, customer and attributes are all in place.
            OnTransactionWasClosed();
        }

        #endregion

        #region [ Issueing Operations ]

        /// <summary>
        /// Login loading after the window is shown runs on the background worker, which gets the
        /// current login, or null when there is no context yet.
        /// </summary>
        public override void OnShown()
        {
            _workerLoadApplicationAfterCashDeskOnShown.RunWorkerAsync(_currentContext != null ? _currentContext.Login : null);
        }

        private void _workerLoadApplicationAfterCashDeskOnShown_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument is passed on only when it is a LoginView. Any other value, including
            // null, is passed as null.
            LoginServiceManager.MyInstance.LoadCashDeskAfterOnShown(e.Argument is LoginView ? (LoginView)e.Argument : null);
        }

        /// <summary>
        /// Runs on each follow-up timer tick while issuing is enabled. It completes a pending stop,
        /// or creates the next transaction once supervisor-mode issuing is done, and refreshes both
        /// screen sides when anything changed.
        /// </summary>
        private void tmrFollowUp_Tick(object sender, EventArgs e)
        {
            // With issuing disabled the tick does nothing, and any pending wait flags stay set.
            if (!IssuingManager.IsIssuingEnabled)
                return;

            bool doUpdateActionPad = false;

            if (IssuingManager.DoFollowUp(_currentContext)) //requested to the Ticket Box (Left)
            {
                UpdateOperationsToShowWithTransactionData(); // initializaton of Left Side  
                doUpdateActionPad = true;
            }

            // A pending stop takes precedence, because of the else below: while both flags are
            // set, the stop is finished first and the new transaction waits for a later tick.
            if (_waitClearIssuingDone && (IssuingManager.IsIssuingPaused() || IssuingManager.IsIssuingDone()))
            {
                // Stopping issuing during order closing drops the pending orders and payments. The
                // flag itself is recomputed on the next MakeNewTransaction.
                if (_closingOrders)
                {
                    _ordersIndex = 0;
                    _ordersQuantity = 0;
                    _ordersToClose = null;
                    _orderPaymentsToClose = null;
                }

                _waitClearIssuingDone = false;
                doUpdateActionPad = true;
                IssuingManager.FinishStopIssuing(_currentContext);
            }
            else if (_waitIssuingDoneNewTransaction && IssuingManager.IsIssuingDone())
            {
                // The same guid is passed to Block and Restore, so this pairs with exactly its own
                // block.
                Guid guid = Guid.NewGuid();
                BlockUserInteraction(guid);

                _waitIssuingDoneNewTransaction = false;
                doUpdateActionPad = true;
                IssuingManager.BeforeNewTransaction();
                // The finished transaction is kept before MakeNewTransaction replaces
                // _currentContext.Transaction, because its invoice is produced afterwards.
                TransactionView finishedTransaction = _currentContext.Transaction;
                MakeNewTransaction();

                // Production of invoice (external media, no data carriers) for last transaction must occurs after the new transaction is created and before again a new transaction is created 
                if (CheckAutomaticInvoice(true))
                {
                    // CheckAutomaticInvoice(true) is true only when some invoice report asks for a
                    // keycard serial number display. These invoices are the ones skipped in
                    // EndTransaction and made here.
                    DoInvoiceOfTransaction(finishedTransaction, false);
                }
                RestoreUserInteraction(guid);
            }

            // The action pad, right side and enabled actions are refreshed together, and only when
            // follow-up, stop or new-transaction handling changed something.
            if (doUpdateActionPad)
            {
                UpdateActionPad();
                UpdateCurrentOperationOrderVoucher(); // (re-)initializaton of right side
                UpdateEnabledActions(false);
            }
        }

        // verify if automatic invoice production can be done now
        // (invoice without printing or invoice with printing and no data carriers)
        private bool CheckAutomaticInvoice(bool issuingDone)
        {
            // No reports, or an invoice requested on demand, means no automatic invoice at either
            // call site.
            if (_invoiceReports == null || _invoiceReports.Length == 0 || _invoiceOnDemand) return false;

            // Only reports whose mode is PrintedWithoutDataCarrier or
            // BlockingNotValidatedYieldsProduction count. Any one of them that shows a keycard
            // serial number switches the decision to after issuing.
            bool invoiceProduction = false;
            bool suppressDataCarrierProduction = true;
            foreach (InvoiceReportView invoiceReport in _invoiceReports)
            {
                if (invoiceReport != null)
                {
                    if (invoiceReport.ProductionMode == InvoiceProductionModeEnum.PrintedWithoutDataCarrier ||
                        invoiceReport.ProductionMode == InvoiceProductionModeEnum.BlockingNotValidatedYieldsProduction)
                    {
                        invoiceProduction = true;
                        if (invoiceReport.KeycardSerialNumberDisplay) suppressDataCarrierProduction = false;
                    }
                }
            }

            if (!invoiceProduction) return false;
            // For example, one PrintedWithoutDataCarrier report without a keycard serial display
            // returns true with issuingDone false and false with issuingDone true. If the report
            // does show the serial number, both results flip. Either way, an invoice is produced
            // at exactly one of the two call sites.
            if (issuingDone) return !suppressDataCarrierProduction;
            return suppressDataCarrierProduction;
        }

        /// <summary>
        /// Prepares issuing and the follow-up timer. It then restarts issuing for displayed product
        /// operations that end automatically, or whose issuing is still running or paused.
        /// </summary>
        void InitIssuing()
        {
            // A cashier working on a transaction without an order gets no issuing setup at all,
            // and no follow-up timer.
            if (_currentContext.Login.LoginMode == LoginModeEnum.Cashier && string.IsNullOrEmpty(_currentContext.Transaction.OrderId))
            {
                return;
            }
            IssuingManager.Init(this);

            tmrFollowUp = new Timer();
            // 1000 * 0.5 gives a 500 ms tick, so tmrFollowUp_Tick polls the issuing state twice a
            // second.
            tmrFollowUp.Interval = Convert.ToInt32(1000 * 0.5); // period for internal status updating, e.g perionic pull requrest towords the issuing module
            tmrFollowUp.Start();

            IssuingManager.EnableIssuingFollowUp(true, this);

            tmrFollowUp.Tick += new EventHandler(tmrFollowUp_Tick);

            // Summary rows carry no product operation, so they are skipped, as are rows whose Tag
            // is null.
            foreach (Operation operation in _operationsToDisplay)
            {
                if (operation.Type != OperationTypeEnum.BottomRightSummaries)
                {
                    ProductOperationView productOperation = (ProductOperationView)operation.Tag;
                    if (productOperation != null)
                    {
                        bool needStart = false;

                        // When the issuing manager reports automatic end of operation for the
                        // context, every product operation is restarted without looking at its
                        // stored issuing status.
                        if (IssuingManager.IsAutomaticEndOfOperation(_currentContext))
                        {
                            needStart = true;
                        }
                        else
                        {
                            ProductOperationIssuingStatusView status = IssuingServiceManager.MyInstance.GetProductOperationIssuingStatus(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, productOperation);
                            if (status != null)
                            {
                                // Without automatic end, only operations whose stored issuing
                                // status is Running or Paused are restarted.
                                if (status.Status == IssuingStatusEnum.Running || status.Status == IssuingStatusEnum.Paused)
                                {
                                    needStart = true;
                                }
                            }
                        }

                        if (needStart)
                        {
                            IssuingManager.StartTicketsIssuing(_currentContext, productOperation);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts stopping issuing and leaves completion to tmrFollowUp_Tick, which calls
        /// FinishStopIssuing once issuing is paused or done.
        /// </summary>
        void BeginStopIssuing()
        {
            // If the issuing manager refuses to begin the stop, no wait flag is set and the timer
            // never finishes a stop.
            if (!IssuingManager.BeginStopIssuing(_currentContext))
            {
                return;
            }

            _waitClearIssuingDone = true;
        }

        #endregion

        #region [ Supervisor Mode ]

        /// <summary>
        /// Asks for one string through the additional data window, limited to minLength to
        /// maxLength characters. It returns null when the user cancels or when there is not exactly
        /// one result, and an empty string when that single result is null.
        /// </summary>
        internal string InputStringMessage(string caption, string header, Icon icon, string definition, string prompt, int minLength, int maxLength)
        {
            AttributeTypeView attributeType = new StringAttributeTypeView("InputString",
                                                                          prompt,
                                                                          null,
                                                                          AttributeValueRestrictionsEnum.None,
                                                                          minLength,
                                                                          maxLength,
                                                                          CharacterCasingEnum.Normal);

            AttributeView result = null;

            // The window is built with exactly one attribute type, which is why exactly one result
            // is expected below.
            using (AdditionalDataWindowManager windowManager = new AdditionalDataWindowManager(_currentContext, new AttributeTypeView[] { attributeType }, caption, header, icon, definition, false))
            {
                if (windowManager.ShowTheWindow())
                {
                    // When the window can be shown, the user enters the value. Otherwise the
                    // process is finished without a window, and its outcome is mapped to OK or
                    // Cancel.
                    ShowAdditionalDataWindowManager(windowManager, false);
                }
                else
                {
                    // The message box handler is attached only while FinishProcess runs, so its
                    // messages reach this manager and the window manager does not keep a handler
                    // after disposal.
                    windowManager.StandardMessageBoxRequired += new StandardMessageBoxEventHandler(AdditionalDataWindowManager_StandardMessageBoxRequired);
                    if (windowManager.FinishProcess(false))
                    {
                        windowManager.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        windowManager.DialogResult = DialogResult.Cancel;
                    }
                    windowManager.StandardMessageBoxRequired -= new StandardMessageBoxEventHandler(AdditionalDataWindowManager_StandardMessageBoxRequired);
                }

                // Both early returns leave the using block before the garbage collection calls
                // below run.
                if (windowManager.DialogResult != DialogResult.OK)
                {
                    return null;
                }
                if (windowManager.AttributeViewResult == null || windowManager.AttributeViewResult.Length != 1)
                {
                    return null;
                }

                result = windowManager.AttributeViewResult[0];
            }

            // avoid randomly occuring data corruption in Service Manager 
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();

            if (result == null)
            {
                return string.Empty;
            }
            // The single result's Value is cast to string, so a non-string value throws
            // InvalidCastException.
            return (string)result.Value;
        }

        /// <summary>
        /// Shows the login window in supervisor-login mode and returns the validated login, or null
        /// when the user cancels or no login was validated. The caller's cursor is restored on
        /// return.
        /// </summary>
        internal LoginView GetSupervisorLogin()
        {
            Cursor cursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            // The model login copies company, culture and sale profile from the current login, but
            // not the user, so a supervisor has to identify themselves.
            LoginView modelLogin = new LoginView();
            modelLogin.CompanyId = _currentContext.Login.CompanyId;
            modelLogin.CultureId = _currentContext.Login.CultureId;
            modelLogin.LoginMode = LoginModeEnum.Supervisor;
            modelLogin.SaleProfileId = _currentContext.Login.SaleProfileId;
            modelLogin.SaleProfilePassword = _currentContext.Login.SaleProfilePassword;

            LoginView login = null;
            using (LoginWindowManager windowManager = new LoginWindowManager(_currentContext.Login, modelLogin, LoginWindowManager.LoginWindowManagerUsageEnum.SupervisorLogin))
            {
                // The normal cursor is shown while the login window is open, and the wait cursor
                // comes back for the result check.
                this.Cursor = Cursors.Default;
                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(windowManager, null));

                this.Cursor = Cursors.WaitCursor;
                if (windowManager.DialogResult == DialogResult.OK && windowManager.ValidatedLogin != null)
                {
                    login = windowManager.ValidatedLogin;
                }
            }
            this.Cursor = cursor;
            return login;
        }

        /// <summary>
        /// Switches the current context to a supervisor login. The shift is reopened under that
        /// login first, and the cashier login is kept for DisconnectSupervisor.
        /// </summary>
        void ConnectAsSupervisor()
        {
            Cursor cursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            LoginView login = GetSupervisorLogin();

            if (login != null)
            {
                // The validated login's Id is compared with the cashier's UserId. A match shows
                // the InvalidSupervisor message, and the cashier stays logged in.
                if (login.Id == _currentContext.Login.UserId)
                {
                    this.Cursor = cursor;
                    OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.InvalidSupervisor),
                                                                                 ApplicationServiceManager.MyInstance.GetApplicationTitle(),
                                                                                 StandardMessageBoxButtons.OK,
                                                                                 StandardMessageBoxIcon.Exclamation));
                    return;
                }

                this.Cursor = Cursors.WaitCursor;
                // The shift is reopened with the supervisor login before the context switches; on
                // failure the cashier login, kept here, is restored through DisconnectSupervisor.
                _cashierLogin = _currentContext.Login;
                ValidationView validationView = ShiftServiceManager.MyInstance.OpenShift(login, _currentContext.Shift);
                if (validationView != null && !validationView.Value)
                {
                    this.Cursor = Cursors.Default;
                    OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(validationView.Message,
                                                                                 ApplicationServiceManager.MyInstance.GetApplicationTitle(),
                                                                                 StandardMessageBoxButtons.OK,
                                                                                 StandardMessageBoxIcon.Exclamation));
                    this.Cursor = Cursors.WaitCursor;
                    // On failure, DisconnectSupervisor reopens the shift with the cashier login
                    // kept above and clears _cashierLogin. _currentContext.Login has not been
                    // changed at this point.
                    DisconnectSupervisor();
                    this.Cursor = cursor;
                    return;
                }

                // The context switches only after the shift was reopened for the supervisor.
                _currentContext.Login = login;

                // All preferred data is reloaded because preferences may differ for the supervisor
                // login.
                UpdateContextWithPreferredData(PreferredDataEnum.All);
                UpdateCurrentOperation();

                UserView user = LoginServiceManager.MyInstance.GetUser(_currentContext.Login, _currentContext.Login.UserId);
                string typeText = FindMessage(LocalizationEnum.Supervisor);
                // The supervisor's user name is shown when the user can be read, with the login Id
                // as a fallback.
                string userText = (user != null ? user.StringRepresentation : ((BaseView)_currentContext.Login).Id);
                UpdateInformationData(false,
                                      typeText,
                                      userText);

                // LightsMode is refreshed on both connect and disconnect, since it follows the
                // login mode.
                OnPropertyChanged(new PropertyChangedEventArgs("LightsMode"));

                UpdateActionPad();
            }
            this.Cursor = cursor;
        }

        /// <summary>
        /// Returns from supervisor mode to the kept cashier login. The shift is reopened under that
        /// login first, and on failure the supervisor login stays current.
        /// </summary>
        void DisconnectSupervisor()
        {
            Cursor cursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            ValidationView validationView = ShiftServiceManager.MyInstance.OpenShift(_cashierLogin, _currentContext.Shift);
            if (validationView != null && !validationView.Value)
            {
                this.Cursor = Cursors.Default;
                OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(validationView.Message,
                                                                                ApplicationServiceManager.MyInstance.GetApplicationTitle(),
                                                                                StandardMessageBoxButtons.OK,
                                                                                StandardMessageBoxIcon.Exclamation));
                return;
            }

            // _cashierLogin is cleared so that a later ConnectAsSupervisor stores the current
            // cashier again.
            _currentContext.Login = _cashierLogin;
            _cashierLogin = null;

            UpdateContextWithPreferredData(PreferredDataEnum.All);
            UpdateCurrentOperation();

            // Passing true with null texts lets UpdateInformationData restore the cashier display
            // instead of the supervisor labels.
            UpdateInformationData(true, null, null);

            OnPropertyChanged(new PropertyChangedEventArgs("LightsMode"));

            UpdateActionPad();
            this.Cursor = cursor;
        }

        /// <summary>
        /// Locks the application until some login is validated again through the unlock window. The
        /// Blocking login right is set for the duration and cleared afterwards.
        /// </summary>
        void RunLockApplication()
        {
            Cursor cursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            // The unlock window gets a copy of the current login's identity, profile and image
            // fields, so the login shown in the window starts out as the locked user's.
            LoginView unlockLogin = new LoginView();
            unlockLogin.CompanyId = _currentContext.Login.CompanyId;
            unlockLogin.CultureId = _currentContext.Login.CultureId;
            unlockLogin.Id = _currentContext.Login.Id;
            unlockLogin.Image = _currentContext.Login.Image;
            unlockLogin.ImagePlacement = _currentContext.Login.ImagePlacement;
            unlockLogin.LoginMode = _currentContext.Login.LoginMode;
            unlockLogin.SaleProfileId = _currentContext.Login.SaleProfileId;
            unlockLogin.SaleProfilePassword = _currentContext.Login.SaleProfilePassword;
            unlockLogin.StringRepresentation = _currentContext.Login.StringRepresentation;
            unlockLogin.UserId = _currentContext.Login.UserId;

            ValidationView validationView = LoginServiceManager.MyInstance.SetLoginRight(_currentContext.Login, LoginFunctionEnum.Blocking, true);
            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
            // A null result from SetLoginRight counts as success. If setting the right fails, the
            // lock is not entered and the cursor is restored.
            if (validationView == null || validationView.Value)
            {
                IsLocked = true;

                bool unlocked = false;
                // The outer loop shows the locked message again each time the user cancels the
                // login window, so the lock can be left only by a successful SetLogin.
                while (!unlocked)
                {
                    OneToOneRelationStruct unlockRelation = new OneToOneRelationStruct("cmdUnlock",
                                                                                       FindMessage(LocalizationEnum.UnlockApplicationButtonLabel));
                    Torvozo.Application.HelperClass.ShowInformationMessageBox(this,
                                                       FindMessage(LocalizationEnum.LockedApplicationMessage),
                                                       String.Empty,
                                                       new List<OneToOneRelationStruct>(new OneToOneRelationStruct[] { unlockRelation }),
                                                       unlockRelation);

                    bool cancelled = false;
                    // The inner loop repeats the login window after a rejected login. A null
                    // result from SetLogin neither unlocks nor cancels, so the window is simply
                    // shown again.
                    while (!cancelled && !unlocked)
                    {
                        using (LoginWindowManager windowManager = new LoginWindowManager(_currentContext.Login, unlockLogin, LoginWindowManager.LoginWindowManagerUsageEnum.UnlockApplicationLogin))
                        {
                            this.Cursor = Cursors.Default;

                            OnSecondaryWindowRequired(new SecondaryWindowEventArgs(windowManager, null));

                            this.Cursor = Cursors.WaitCursor;
                            cancelled = false;
                            if (windowManager.DialogResult == DialogResult.OK && windowManager.ValidatedLogin != null)
                            {
                                validationView = LoginServiceManager.MyInstance.SetLogin(windowManager.ValidatedLogin);
                                if (validationView != null && validationView.Value)
                                {
                                    unlocked = true;
                                }
                                else if (validationView != null)
                                {
                                    // A rejected login shows its message as a warning, and the
                                    // inner loop asks again.
                                    Torvozo.Application.HelperClass.ShowWarningMessageBox(this, validationView.Message, String.Empty);
                                }
                            }
                            else
                            {
                                cancelled = true;
                            }
                        }
                    }
                }

                // IsLocked is cleared before the Blocking right is removed. A failure of that
                // removal is only shown as a message.
                IsLocked = false;

                validationView = LoginServiceManager.MyInstance.SetLoginRight(_currentContext.Login, LoginFunctionEnum.Blocking, false);
                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

            }
            this.Cursor = cursor;
        }

        #endregion

        #endregion

    }
}
