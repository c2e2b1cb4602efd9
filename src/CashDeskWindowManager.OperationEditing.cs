/*
 * Adds, edits, deletes and cancels product operations and whole transactions at the cash desk, and
 * shows operation and transaction reports. Adding goes from AddProductOperations, which may fix a
 * single B2B customer first, to AddProductOperation for each item, which validates the item and
 * runs an additional-data window either on screen or silently. Editing copies a listed operation's
 * settings back into _currentContext and then removes it through DeleteOperation and
 * DeleteProductOperationView. Deletion and transaction cancellation both disable issuing follow-up
 * and wrap their service calls between BeginPersistence and EndPersistence, committing only when
 * the last validation passed. The _waitEnabledActionsRefreshFromUserAction and
 * _refreshEnabledActionsNeeded fields let nested calls defer the enabled-actions refresh to the
 * outermost caller.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Torvozo.Internationalization;
using Torvozo.CashDeskServices;
using WindowManager = TorvoZo.Windows.Forms.WindowManager;
using IWindowManager = TorvoZo.Windows.Forms.IWindowManager;
using AppHelperClass = Torvozo.Application.HelperClass;
using IssuingMediaTypeEnum = Torvozo.CashDeskServices.IssuingMediaTypeEnum;
using Operation = Torvozo.CashDeskPresentationLayer.Operation;
using LocalizationEnum = Torvozo.CashDeskPresentationLayer.CashDeskWindowManager.LocalizationEnum;
using Torvozo.Services;
using StandardMessageBoxEventArgs = TorvoZo.Windows.Forms.StandardMessageBoxEventArgs;
using StandardMessageBoxEventHandler = TorvoZo.Windows.Forms.StandardMessageBoxEventHandler;
using ReportDocument = CrystalDecisions.CrystalReports.Engine.ReportDocument;

namespace Torvozo.CashDeskApplication
{
    internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
    {
        #region Private Methods

        /// <summary>
        /// Adds one product operation and returns true only when its additional-data step ends with
        /// DialogResult.OK. User interaction is blocked under a fresh Guid and released with the
        /// same Guid at the end. If the operation is the one already in the current context, it is
        /// built with the current price calculator and not validated again. Otherwise the service
        /// validates it first, and a failed validation skips the window and leaves the result
        /// false.
        /// </summary>
        private bool AddProductOperation(ProductOperationView productOperation, bool forceIssuing, bool discountOperation)
        {
            Guid identifier = Guid.NewGuid();
            BlockUserInteraction(identifier);
            bool result = false;

            AdditionalDataWindowManager additionalDataWindowManager = null;

            if (productOperation == _currentContext.ProductOperation)
            {
                additionalDataWindowManager = new AdditionalDataWindowManager(_currentContext, _currentProductOperationPriceCalculator, discountOperation);
            }
            else
            {
                ValidationView validationView = TransactionServiceManager.MyInstance.ValidateProductOperation(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, productOperation);

                AppHelperClass.ShowValidationViewMessage(this, validationView);

                // Only an explicit false blocks the operation; a null validation result counts as
                // a pass.
                if ((validationView == null) || validationView.Value)
                {
                    additionalDataWindowManager = new AdditionalDataWindowManager(_currentContext, productOperation, false, discountOperation);
                }
            }
            if (additionalDataWindowManager != null)
            {
                // When issuing is forced, the user cannot cancel the additional-data step.
                additionalDataWindowManager.CancelEnabled = (forceIssuing ? false : true);
                additionalDataWindowManager.ForceIssuing = forceIssuing;
                // When the window is shown, the cursor goes to Default for the dialog and back to
                // WaitCursor afterwards.
                if (additionalDataWindowManager.ShowTheWindow() == true)
                {
                    this.Cursor = Cursors.Default;
                    ShowAdditionalDataWindowManager(additionalDataWindowManager, false);
                    this.Cursor = Cursors.WaitCursor;
                }
                else
                {
                    // When no window is needed, the process is finished directly. The handler is
                    // attached only for that call, so any message box raised during FinishProcess
                    // appears with a normal cursor. It is detached again right afterwards.
                    additionalDataWindowManager.StandardMessageBoxRequired += new StandardMessageBoxEventHandler(AdditionalDataWindowManager_StandardMessageBoxRequired);
                    if (additionalDataWindowManager.FinishProcess(false) == true)
                    {
                        // DialogResult is set by hand so that the OK check below treats the silent
                        // path the same as the shown window.
                        additionalDataWindowManager.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        additionalDataWindowManager.DialogResult = DialogResult.Cancel;
                    }
                    additionalDataWindowManager.StandardMessageBoxRequired -= new StandardMessageBoxEventHandler(AdditionalDataWindowManager_StandardMessageBoxRequired);
                }
                // Only on OK is the transaction-end display hidden, the operation list rebuilt and
                // the B2B customer info change raised. The action pad is refreshed in either case.
                if (additionalDataWindowManager.DialogResult == DialogResult.OK)
                {
                    _showTransactionEnd = false;
                    UpdateOperationsToShowWithTransactionData();
                    OnPropertyChanged(new PropertyChangedEventArgs("B2BCustomerInfo"));
                }
                UpdateActionPad();

                result = (additionalDataWindowManager.DialogResult == DialogResult.OK);

                // After Dispose, the collection runs twice with WaitForPendingFinalizers between
                // the two passes. This lets objects released by finalizers be reclaimed in the
                // second pass.
                additionalDataWindowManager.Dispose();
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
            }
            // The method has no early return, so the block taken at the top is always released,
            // including after a failed validation.
            RestoreUserInteraction(identifier);
            return result;
        }

        /// <summary>
        /// Adds several product operations in order. A null or empty array counts as success and
        /// changes nothing. The loop stops at the first operation that does not end with OK and
        /// returns false; operations added before it stay in the transaction. The cursor is
        /// restored on every return.
        /// </summary>
        private bool AddProductOperations(ProductOperationView[] productOperations, bool forceIssuing)
        {
            if ((productOperations == null) || (productOperations.Length == 0))
            {
                return true;
            }

            Cursor initialCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            // B2B customers are looked up for the first operation only. A customer is set
            // automatically only when exactly one is returned; with zero or two matches, the
            // context customer is left as it is.
            B2BCustomerView[] b2bCustomers = B2BCustomerServiceManager.MyInstance.GetB2BCustomers(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, productOperations[0]);

            if ((b2bCustomers != null) && (b2bCustomers.Length == 1))
            {
                ValidationView validationView = B2BCustomerServiceManager.MyInstance.ValidateB2BCustomer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, productOperations[0], b2bCustomers[0]);

                AppHelperClass.ShowValidationViewMessage(this, validationView);

                // A failed customer validation aborts before any operation is added.
                if ((validationView != null) && !validationView.Value)
                {
                    this.Cursor = initialCursor;
                    return false;
                }

                // The customer is set against a new Context built from the current login, shift
                // and transaction together with the first operation.
                SetCurrent(b2bCustomers[0], new Context(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, productOperations[0]), true);
            }
           
            foreach (ProductOperationView productOperation in productOperations)
            {
                if (AddProductOperation(productOperation, forceIssuing, false) == false)
                {
                    this.Cursor = initialCursor;
                    return false;
                }
            }
            this.Cursor = initialCursor;
            return true;
        }

        private void AdditionalDataWindowManager_StandardMessageBoxRequired(object sender, StandardMessageBoxEventArgs e)
        {
            // The cursor is saved and switched to Default while the message box is up, then
            // restored to whatever it was before.
            Cursor initialCursor = this.Cursor;
            this.Cursor = Cursors.Default;

            OnStandardMessageBoxRequired(e);

            this.Cursor = initialCursor;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Edits a listed operation by loading its customer, catalog, price category, product and
        /// settings into the current context, then deleting the listed entry. The edit is validated
        /// with ValidateRemoveProductOperation, because the entry is removed. Operations whose Tag
        /// is not a ProductOperationView, and unknown ids, change nothing.
        /// </summary>
        public override void EditOperation(string operationId)
        {
            if (_withQuantityConcat)
            {
                _withQuantityConcat = false;
            }

            // Only the outermost caller owns the refresh guard. When the wait flag is already set,
            // this call leaves the refresh to that caller. When it owns the guard,
            // UpdateEnabledActions(false) runs at most once, at the end, and only if
            // _refreshEnabledActionsNeeded is true by then.
            Boolean manageEnableActionsRefresh = !_waitEnabledActionsRefreshFromUserAction;

            if (manageEnableActionsRefresh)
            {
                _refreshEnabledActionsNeeded = false;
                _waitEnabledActionsRefreshFromUserAction = true;
            }

            // A null operation map, a missing key and a null entry all give null, so the body is
            // skipped but the guard is still released below.
            Operation operation = _operations != null && _operations.ContainsKey(operationId) && _operations[operationId] != null ? _operations[operationId] : null;

            if (operation != null)
            {
                ProductOperationView productOperationView = operation.Tag as ProductOperationView;
                if (productOperationView != null)
                {
                    ValidationView validationView = TransactionServiceManager.MyInstance.ValidateRemoveProductOperation(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, productOperationView);

                    AppHelperClass.ShowValidationViewMessage(this, validationView);

                    if ((validationView == null) || validationView.Value)
                    {                        
                        // The context is rebuilt in this order: B2C customer, catalog, price
                        // category, then product.
                        SetCurrent(B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, productOperationView.B2CCustomerId));                       
                        SetCurrent(ProductOperationServiceManager.MyInstance.GetCatalog(_currentContext.Login, productOperationView.CatalogId), false);
                        SetCurrent(ProductOperationServiceManager.MyInstance.GetPriceCategory(_currentContext.Login, productOperationView.PriceCategoryId), true);
                        SetCurrent(ProductOperationServiceManager.MyInstance.GetProduct(_currentContext.Login, productOperationView.ProductId));

                        if (productOperationView.Deposit == true)
                        {
                            // The mode fields follow one rule: an "AndBlocked" value is kept, and
                            // otherwise the plain value is set. For example, DepositAndBlocked
                            // with Deposit true stays DepositAndBlocked, while None becomes
                            // Deposit. Deposit false always gives None, even from a blocked value.
                            _depositMode = (_depositMode == DepositMode.DepositAndBlocked) ? DepositMode.DepositAndBlocked : DepositMode.Deposit;
                        }
                        else
                        {
                            _depositMode = DepositMode.None;
                        }
                        _currentContext.ProductOperation.Deposit = productOperationView.Deposit;

                        // Only the date part is kept. A start date of today gives Today, tomorrow
                        // gives Tomorrow, and any other date, past or later, gives SpecificDate.
                        _lastSelectedValidityStartDate = productOperationView.ValidityStartDate.Date;

                        if (_lastSelectedValidityStartDate == DateTime.Today)
                        {
                            _dateMode = DateMode.Today;
                        }
                        else if (_lastSelectedValidityStartDate == DateTime.Today.AddDays(1))
                        {
                            _dateMode = _dateMode == DateMode.TomorrowAndBlocked ? DateMode.TomorrowAndBlocked : DateMode.Tomorrow;
                        }
                        else
                        {
                            _dateMode = _dateMode == DateMode.SpecificDateAndBlocked ? DateMode.SpecificDateAndBlocked : DateMode.SpecificDate;
                        }

                        _lastSelectedValidityStartTime = productOperationView.ValidityStartDate.TimeOfDay;

                        // Because && binds tighter than ||, there are two ways to get Now. One is
                        // tomorrow mode with a midnight start time. The other is any start time
                        // within one minute of the current clock time, whatever the date. For
                        // example, at 10:00:30 a start of 10:00 differs by 0.5 minutes and gives
                        // Now. The difference does not wrap at midnight, so 23:59:50 against
                        // 00:00:10 counts as about 1439.7 minutes.
                        if (((_dateMode == DateMode.Tomorrow) || (_dateMode == DateMode.TomorrowAndBlocked)) && (_lastSelectedValidityStartTime == TimeSpan.Zero)
                            || (Math.Abs((DateTime.Now.TimeOfDay - _lastSelectedValidityStartTime).TotalMinutes) < 1))
                        {
                            _timeMode = TimeMode.Now;
                        }
                        else
                        {
                            _timeMode = _timeMode == TimeMode.SpecificTimeAndBlocked ? TimeMode.SpecificTimeAndBlocked : TimeMode.SpecificTime;
                        }

                        // NoPreference is mapped the same way as Keycard. Any value not listed in
                        // the switch leaves _ticketMediumTypeMode unchanged, but the preference is
                        // still copied into the context below.
                        switch (productOperationView.PreferredIssuingMediaType)
                        {
                            case IssuingMediaTypeEnum.KeycardMediaType:
                                _ticketMediumTypeMode = (_ticketMediumTypeMode == TicketMediumTypeMode.KeycardAndBlocked) ? TicketMediumTypeMode.KeycardAndBlocked : TicketMediumTypeMode.Keycard;
                                break;
                            case IssuingMediaTypeEnum.BarcodeMediaType:
                                _ticketMediumTypeMode = (_ticketMediumTypeMode == TicketMediumTypeMode.BarcodeAndBlocked) ? TicketMediumTypeMode.BarcodeAndBlocked : TicketMediumTypeMode.Barcode;
                                break;
                            case IssuingMediaTypeEnum.SwatchMediaType:
                                _ticketMediumTypeMode = (_ticketMediumTypeMode == TicketMediumTypeMode.SwatchAndBlocked) ? TicketMediumTypeMode.SwatchAndBlocked : TicketMediumTypeMode.Swatch;
                                break;
                            case IssuingMediaTypeEnum.NoPreference:
                                _ticketMediumTypeMode = (_ticketMediumTypeMode == TicketMediumTypeMode.KeycardAndBlocked) ? TicketMediumTypeMode.KeycardAndBlocked : TicketMediumTypeMode.Keycard;
                                break;
                        }
                        _currentContext.ProductOperation.PreferredIssuingMediaType = productOperationView.PreferredIssuingMediaType;

                        // Forced manual feed selects frontal feeding and keeps a blocked
                        // frontal-feeding value. Otherwise frontal feeding is turned off.
                        if (productOperationView.ForceManualFeed == true)
                        {
                            _frontalFeedingMode = (_frontalFeedingMode == FrontalFeedingMode.FrontalFeedingAndBlocked) ? FrontalFeedingMode.FrontalFeedingAndBlocked : FrontalFeedingMode.FrontalFeeding;
                        }
                        else
                        {
                            _frontalFeedingMode = FrontalFeedingMode.None;
                        }
                        _currentContext.ProductOperation.ForceManualFeed = productOperationView.ForceManualFeed;

                        _currentContext.ProductOperation.Quantity = productOperationView.Quantity;
                        // The quantity is copied first, so the notification reports the edited
                        // operation's quantity.
                        OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationQuantity"));

                        UpdateCurrentOperation();

                        // Deletion runs only after the context is filled. At this point the wait
                        // flag is already set, so DeleteOperation does not refresh the enabled
                        // actions itself.
                        DeleteOperation(operationId);
                    }
                }
            }

            if (manageEnableActionsRefresh)
            {
                _waitEnabledActionsRefreshFromUserAction = false;
                if (_refreshEnabledActionsNeeded)
                {
                    UpdateEnabledActions(false);
                }
            }
        }

        /// <summary>
        /// Shows a report for one listed operation. The transaction is loaded only when the
        /// operation carries a non-empty transaction identifier; otherwise null is passed to the
        /// report service. The report comes from the product or payment service depending on the
        /// Tag type. For any other Tag, a null report is passed to ShowReportWindow.
        /// </summary>
        public override void ShowOperationDetails(string operationId)
        {
            if (_withQuantityConcat)
            {
                _withQuantityConcat = false;
            }

            ReportDocument report = null;
            TransactionView transaction = null;
            Operation operation = _operations[operationId];
            if (operation != null)
            {
                this.Cursor = Cursors.WaitCursor;
                if ((operation.TransactionIdentifier != null) && (operation.TransactionIdentifier.Length > 0))
                {
                    transaction = TransactionServiceManager.MyInstance.GetTransaction(_currentContext.Login, operation.TransactionIdentifier);
                }
                if (operation.Tag is ProductOperationView)
                {
                    report = ProductOperationServiceManager.MyInstance.GetProductReport(_currentContext.Login, _currentContext.Shift, transaction, (ProductOperationView)operation.Tag);
                }
                else if (operation.Tag is PaymentOperationView)
                {
                    report = PaymentOperationServiceManager.MyInstance.GetPaymentReport(_currentContext.Login, _currentContext.Shift, transaction, (PaymentOperationView)operation.Tag);
                }
                HelperClass.ShowReportWindow(_currentContext, this, ReportTypeEnum.ReportToForward, report);
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Shows the report of a transaction found by id. A null or empty id does nothing. An
        /// unknown transaction opens no window, but the cursor is still reset.
        /// </summary>
        public override void ShowTransactionDetails(string transactionId)
        {
            ReportDocument report = null;
            if ((transactionId != null) && (transactionId.Length > 0))
            {
                this.Cursor = Cursors.WaitCursor;
                TransactionView transaction = TransactionServiceManager.MyInstance.GetTransaction(_currentContext.Login, transactionId);
                if (transaction != null)
                {
                    report = TransactionServiceManager.MyInstance.GetTransactionReport(_currentContext.Login, _currentContext.Shift, transaction);
                    HelperClass.ShowReportWindow(_currentContext, this, ReportTypeEnum.ReportToForward, report);
                }
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Deletes a listed product operation from the current transaction in MoneyWithTicket mode.
        /// Passing the current transaction id means no B2B customer is restored. Quantity
        /// concatenation is always reset, even when the id does not match a product operation.
        /// </summary>
        public override void DeleteOperation(string operationId)
        {
            _withQuantityConcat = false;

            if ((!string.IsNullOrEmpty(operationId)) && (_operations != null) && _operations.ContainsKey(operationId) && (_operations[operationId] != null) && (_operations[operationId].Tag is ProductOperationView))
            {
                // This is the same outermost-caller refresh guard as in EditOperation.
                Boolean manageEnableActionsRefresh = !_waitEnabledActionsRefreshFromUserAction;

                if (manageEnableActionsRefresh)
                {
                    _refreshEnabledActionsNeeded = false;
                    _waitEnabledActionsRefreshFromUserAction = true;
                }

                DeleteProductOperationView(_currentContext.Transaction.Id, (ProductOperationView)_operations[operationId].Tag, ProductCancellationModeEnum.MoneyWithTicket);

                if (manageEnableActionsRefresh)
                {
                    _waitEnabledActionsRefreshFromUserAction = false;
                    if (_refreshEnabledActionsNeeded)
                    {
                        UpdateEnabledActions(false);
                    }
                }
            }
        }

        /// <summary>
        /// Removes or cancels a product operation inside a persistence bracket. Issuing follow-up
        /// is disabled first and re-enabled at the end, and the cursor is restored. EndPersistence
        /// always runs, and it commits only when the last validation is null or true. Each later
        /// step replaces validationView, so a failure at any stage rolls back the whole bracket and
        /// skips the list refresh.
        /// </summary>
        internal void DeleteProductOperationView(string initialTransactionId, ProductOperationView operationToDelete, ProductCancellationModeEnum mode)
        {
            if (operationToDelete == null)
            {
                return;
            }
            
            Cursor initialCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            IssuingManager.EnableIssuingFollowUp(false, this);

            ValidationView validationView = TransactionServiceManager.MyInstance.BeginPersistence(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);

            AppHelperClass.ShowValidationViewMessage(this, validationView);
            
            if (validationView == null || validationView.Value == true)
            {
                // A different id means the operation belongs to an earlier transaction. That
                // transaction's B2B customer is revalidated and put back into the context, or the
                // customer is cleared when the transaction had none. If this revalidation fails,
                // the deletion below is skipped.
                if (initialTransactionId != _currentContext.Transaction.Id)
                {
                    // Restore the contexted B2B customer of the initial transaction.
                    TransactionView initialTransaction = TransactionServiceManager.MyInstance.GetTransaction(_currentContext.Login, initialTransactionId);
                    if ((initialTransaction != null) && !string.IsNullOrEmpty(initialTransaction.B2BCustomerId))
                    {
                        B2BCustomerView initialB2BCustomer = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(_currentContext.Login, initialTransaction.B2BCustomerId);

                        // Revalidate
                        validationView = B2BCustomerServiceManager.MyInstance.ValidateB2BCustomer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, initialB2BCustomer);

                        AppHelperClass.ShowValidationViewMessage(this, validationView);

                        if (validationView == null || validationView.Value == true)
                        {
                            SetCurrent(initialB2BCustomer, _currentContext, true);
                        }
                    }
                    else
                    {
                        // The cast picks the SetCurrent overload that takes a B2BCustomerView.
                        SetCurrent((B2BCustomerView)null, _currentContext, true);
                    }
                }

                if (validationView == null || validationView.Value == true)
                {
                    // The operation is removed outright only when it is in the current
                    // transaction, is the selected operation, and the service reports
                    // DeleteFromTransactionInProgress. A null deletion mode, or any other value,
                    // leads to cancellation instead.
                    bool dossierCustomerSelectedOperationGetsDeleted = (initialTransactionId == _currentContext.Transaction.Id && SelectedOperation != null && operationToDelete.Id == SelectedOperation.Identifier);
                    if (dossierCustomerSelectedOperationGetsDeleted)
                    {
                        ProductOperationDeletionModeEnum? productOperationDeletionMode = TransactionServiceManager.MyInstance.GetProductOperationDeletionMode(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, operationToDelete);

                        dossierCustomerSelectedOperationGetsDeleted = productOperationDeletionMode.HasValue && productOperationDeletionMode.Value == ProductOperationDeletionModeEnum.DeleteFromTransactionInProgress;
                    }

                    if (dossierCustomerSelectedOperationGetsDeleted)
                    {
                        // Delete the operation
                        validationView = TransactionServiceManager.MyInstance.ValidateRemoveProductOperation(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, operationToDelete);

                        AppHelperClass.ShowValidationViewMessage(this, validationView);

                        if ((validationView == null) || validationView.Value)
                        {
                            // The removal result replaces the validation result, so a refused
                            // removal rolls back the persistence bracket.
                            validationView = TransactionServiceManager.MyInstance.RemoveProductOperation(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, operationToDelete);

                            AppHelperClass.ShowValidationViewMessage(this, validationView);
                        }
                    }
                    else
                    {
                        // Cancel the operation
                        validationView = TransactionServiceManager.MyInstance.ValidateCancelProductOperation(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, operationToDelete, mode);

                        AppHelperClass.ShowValidationViewMessage(this, validationView);

                        // The cancellation itself may return follow-up operations, which go
                        // through the additional-data step. If the user cancels there,
                        // validationView is forced to false, so EndPersistence rolls back and the
                        // refresh below is skipped.
                        if ((validationView == null) || validationView.Value)
                        {
                            // Cancellation with/without ticket
                            ProductOperationView[] cancelledOperations = TransactionServiceManager.MyInstance.CancelProductOperation(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, operationToDelete, mode);

                            if (cancelledOperations != null && cancelledOperations.Length > 0)
                            {
                                bool cancelWasClicked;
                                HandleAdditionalDataForCancellation(cancelledOperations, out cancelWasClicked);

                                // Cancel in progress => the transaction status must be Cancelled
                                if (cancelWasClicked)
                                {
                                    validationView = new ValidationView(false);
                                }
                            }
                        }
                    }

                    // If the deleted operation had an order voucher and the context does not, the
                    // flag is set back on the context, but only while validation still passes.
                    if (operationToDelete.OrderVoucher == true && _currentContext.ProductOperation.OrderVoucher == false)
                    {
                        if ((validationView == null) || validationView.Value)
                        {
                            _currentContext.ProductOperation.OrderVoucher = true;
                        }
                    }
                }
            }

            // The commit flag is true for a null or true validation result, and false otherwise.
            ValidationView endPersistenceValidationView = TransactionServiceManager.MyInstance.EndPersistence(validationView == null || validationView.Value == true);

            AppHelperClass.ShowValidationViewMessage(this, endPersistenceValidationView);
            
            if ((validationView == null) || validationView.Value)
            {
                _showTransactionEnd = false;
                UpdateOperationsToShowWithTransactionData();
                UpdateActionPad();

                // The customer info is raised only when the transaction differed, because only
                // then can the customer have changed above.
                if (initialTransactionId != _currentContext.Transaction.Id)
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("B2BCustomerInfo"));
                }
            }

            IssuingManager.EnableIssuingFollowUp(true, this);
            this.Cursor = initialCursor;
        }        

        /// <summary>
        /// Runs the additional-data step for cancelled operations, either shown or finished
        /// silently as in AddProductOperation, and reports through the out flag whether the user
        /// cancelled. The flag is set on both branches. On OK with automatic end of operation,
        /// ticket issuing starts for each cancelled operation in array order.
        /// </summary>
        private void HandleAdditionalDataForCancellation(ProductOperationView[] cancelledOperations, out bool cancelWasClicked)
        {
            using (AdditionalDataWindowManager additionalDataWindowManager = new AdditionalDataWindowManager(_currentContext, cancelledOperations, false))
            {
                if (additionalDataWindowManager.ShowTheWindow() == true)
                {
                    this.Cursor = Cursors.Default;
                    ShowAdditionalDataWindowManager(additionalDataWindowManager, false);
                    this.Cursor = Cursors.WaitCursor;
                }
                else
                {
                    // The message-box handler is attached only while FinishProcess runs, as in
                    // AddProductOperation.
                    additionalDataWindowManager.StandardMessageBoxRequired += new StandardMessageBoxEventHandler(AdditionalDataWindowManager_StandardMessageBoxRequired);

                    // Cancel with additional data is done immediatly
                    if (additionalDataWindowManager.FinishProcess(false) == true)
                    {
                        additionalDataWindowManager.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        additionalDataWindowManager.DialogResult = DialogResult.Cancel;
                    }
                    additionalDataWindowManager.StandardMessageBoxRequired -= new StandardMessageBoxEventHandler(AdditionalDataWindowManager_StandardMessageBoxRequired);
                }

                // Cancel wasn't pressed => start issuing
                if (additionalDataWindowManager.DialogResult == DialogResult.OK)
                {
                    cancelWasClicked = false;
                    if (IssuingManager.IsAutomaticEndOfOperation(_currentContext))
                    {
                        foreach (ProductOperationView cancelledOperation in cancelledOperations)
                        {
                            IssuingManager.StartTicketsIssuing(_currentContext, cancelledOperation);
                        }
                    }
                }
                else
                {
                    cancelWasClicked = true;
                }
            }
            // The same double collection as in AddProductOperation runs after the using block has
            // disposed the manager.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            System.GC.Collect();
        }

        /// <summary>
        /// Cancels a whole transaction after choosing a cancellation mode from the user's rights
        /// and answers. The out flag is true for a null transaction, a failed validation, a Cancel
        /// answer, or no operations and no payments when askIfCancelPayments is set. These early
        /// exits happen before BeginPersistence, so they need no EndPersistence. The flag also
        /// comes back true when the user cancels the additional-data step.
        /// </summary>
        internal void CancelTransactionView(TransactionView transactionToCancel, bool askIfCancelPayments, out bool cancellationWasCancelled)
        {
            cancellationWasCancelled = false;

            if (transactionToCancel == null)
            {
                cancellationWasCancelled = true;
                return;
            }

            Cursor initialCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            ValidationView validationView = ShiftServiceManager.MyInstance.ValidateCancelTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, transactionToCancel);

            AppHelperClass.ShowValidationViewMessage(this, validationView);

            if ((validationView != null) && !validationView.Value)
            {
                cancellationWasCancelled = true;
                this.Cursor = initialCursor;
                return;
            }

            // MixedWithTickets is the default mode; the questions below can only narrow it.
            TransactionCancellationModeEnum transactionCancellationMode = TransactionCancellationModeEnum.MixedWithTickets;

            // Only a privileged login holding the CreditSalesNegative right is asked. Yes keeps
            // MixedWithTickets, No switches to NegativeSalesWithTickets, and Cancel aborts.
            if (_currentContext.Login.LoginMode == LoginModeEnum.WithPrivilege)
            {
                validationView = LoginServiceManager.MyInstance.GetLoginRight(_currentContext.Login, LoginFunctionEnum.CreditSalesNegative);

                if (validationView.Value == true)
                {
                    // Ask the user if the cancellation is a negative income, a negative sale or -nothing-
                    StandardMessageBoxEventArgs eventArgsAskForNegativeSales = new StandardMessageBoxEventArgs(
                                                        FindMessage(LocalizationEnum.AskForNegativeSales),
                                                        ApplicationServiceManager.MyInstance.GetApplicationTitle(),
                                                        (StandardMessageBoxButtons.Yes | StandardMessageBoxButtons.No | StandardMessageBoxButtons.Cancel),
                                                        System.Windows.Forms.StandardMessageBoxIcon.Question);
                    OnStandardMessageBoxRequired(eventArgsAskForNegativeSales);

                    if (eventArgsAskForNegativeSales.Result == StandardMessageBoxButtons.Cancel)
                    {
                        cancellationWasCancelled = true;
                        this.Cursor = initialCursor;
                        return;
                    }
                    else if (eventArgsAskForNegativeSales.Result == StandardMessageBoxButtons.No)
                    {
                        transactionCancellationMode = TransactionCancellationModeEnum.NegativeSalesWithTickets;
                    }
                }
            }

            // With both operations and payments, the user is asked. A No answer turns
            // MixedWithTickets into WithTickets and NegativeSalesWithTickets into
            // NegativeSalesOnly, while Yes keeps the mode. With operations only, the same
            // narrowing applies without a question. With payments only, the mode is WithTickets
            // whatever was chosen before. With neither, the cancellation aborts.
            if (askIfCancelPayments)
            {
                ProductOperationView[] cancelledOperations = TransactionServiceManager.MyInstance.GetProductOperations(_currentContext.Login, _currentContext.Shift, transactionToCancel);
                PaymentOperationView[] cancelledPayments = TransactionServiceManager.MyInstance.GetPaymentOperations(_currentContext.Login, _currentContext.Shift, transactionToCancel);

                // Operations and payments
                if ((cancelledOperations != null && cancelledOperations.Length > 0) && (cancelledPayments != null && cancelledPayments.Length > 0))
                {
                    StandardMessageBoxEventArgs eventArgsAskForCancelledPayments = new StandardMessageBoxEventArgs(
                                                                                        FindMessage(LocalizationEnum.AskForCancellingTransactionWithPayments),
                                                                                        ApplicationServiceManager.MyInstance.GetApplicationTitle(),
                                                                                        (StandardMessageBoxButtons.Yes | StandardMessageBoxButtons.No | StandardMessageBoxButtons.Cancel),
                                                                                        System.Windows.Forms.StandardMessageBoxIcon.Question);
                    OnStandardMessageBoxRequired(eventArgsAskForCancelledPayments);

                    if (eventArgsAskForCancelledPayments.Result == StandardMessageBoxButtons.Cancel)
                    {
                        cancellationWasCancelled = true;

                        this.Cursor = initialCursor;
                        return;
                    }
                    else if (eventArgsAskForCancelledPayments.Result == StandardMessageBoxButtons.No)
                    {
                        if (transactionCancellationMode == TransactionCancellationModeEnum.MixedWithTickets)
                        {
                            transactionCancellationMode = TransactionCancellationModeEnum.WithTickets;
                        }
                        else if (transactionCancellationMode == TransactionCancellationModeEnum.NegativeSalesWithTickets)
                        {
                            transactionCancellationMode = TransactionCancellationModeEnum.NegativeSalesOnly;
                        }
                    }
                }
                // Operations only
                else if (cancelledOperations != null && cancelledOperations.Length > 0)
                {
                    if (transactionCancellationMode == TransactionCancellationModeEnum.MixedWithTickets)
                    {
                        transactionCancellationMode = TransactionCancellationModeEnum.WithTickets;
                    }
                    else if (transactionCancellationMode == TransactionCancellationModeEnum.NegativeSalesWithTickets)
                    {
                        transactionCancellationMode = TransactionCancellationModeEnum.NegativeSalesOnly;
                    }
                }
                // Payments only
                else if (cancelledPayments != null && cancelledPayments.Length > 0)
                {
                    transactionCancellationMode = TransactionCancellationModeEnum.WithTickets;
                }
                // No operations and no payments.
                else
                {
                    cancellationWasCancelled = true;
                    this.Cursor = initialCursor;
                    return;
                }
            }

            // The same persistence bracket as in DeleteProductOperationView follows.
            IssuingManager.EnableIssuingFollowUp(false, this);

            validationView = TransactionServiceManager.MyInstance.BeginPersistence(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);

            AppHelperClass.ShowValidationViewMessage(this, validationView);
            
            if (validationView == null || validationView.Value == true)
            {
                // Restore the contexted B2B customer before the transaction.
                if (!string.IsNullOrEmpty(transactionToCancel.B2BCustomerId))
                {
                    // The cancelled transaction's B2B customer is revalidated and restored, or
                    // cleared when it had none. A failed revalidation skips the cancellation.
                    B2BCustomerView b2bCustomer = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(_currentContext.Login, transactionToCancel.B2BCustomerId);

                    // Revalidate
                    validationView = B2BCustomerServiceManager.MyInstance.ValidateB2BCustomer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, b2bCustomer);
                    
                    AppHelperClass.ShowValidationViewMessage(this, validationView);
                    
                    if (validationView == null || validationView.Value == true)
                    {
                        SetCurrent(b2bCustomer, _currentContext, true);
                    }
                }
                else
                {
                    SetCurrent((B2BCustomerView)null, _currentContext, true);
                }

                if (validationView == null || validationView.Value == true)
                {
                    // Delete the transaction
                    ProductOperationView[] cancelledOperations = ShiftServiceManager.MyInstance.CancelTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, transactionToCancel, transactionCancellationMode);

                    // The current transaction is cleared right after the service call, before the
                    // additional-data step runs.
                    _showTransactionEnd = false;
                    ClearTransaction();

                    if (cancelledOperations != null && cancelledOperations.Length > 0)
                    {
                        // The out parameter is reused, so a Cancel in the additional-data window
                        // reaches the caller and forces a rollback.
                        HandleAdditionalDataForCancellation(cancelledOperations, out cancellationWasCancelled);

                        // Cancel in progress => the transaction status must be Cancelled
                        if (cancellationWasCancelled)
                        {
                            validationView = new ValidationView(false);
                        }
                    }
                }
            }

            // On an explicit failure, the context B2B customer is reset to the preferred data. A
            // null result counts as success here.
            if (validationView != null && validationView.Value == false)
            {
                UpdateContextWithPreferredData(PreferredDataEnum.B2BCustomer);
            }
            ValidationView endPersistenceValidationView = TransactionServiceManager.MyInstance.EndPersistence(validationView == null || validationView.Value == true);

            AppHelperClass.ShowValidationViewMessage(this, endPersistenceValidationView);

            IssuingManager.EnableIssuingFollowUp(true, this);

            // The transaction is ended here only on success in the WithTickets or
            // NegativeSalesOnly modes. MixedWithTickets and NegativeSalesWithTickets do not call
            // EndTransaction.
            if ((validationView == null) || validationView.Value)
            {
                if ((transactionCancellationMode == TransactionCancellationModeEnum.WithTickets) ||
                    (transactionCancellationMode == TransactionCancellationModeEnum.NegativeSalesOnly))
                {
                    EndTransaction();
                }
            }

            // The customer info, operation list and action pad are refreshed whether the
            // cancellation succeeded or not.
            OnPropertyChanged(new PropertyChangedEventArgs("B2BCustomerInfo"));
            UpdateOperationsToShowWithTransactionData();
            UpdateActionPad();
            this.Cursor = initialCursor;    
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns false while ticket issuing is unfinished, without asking for logout validation.
        /// Otherwise it returns the logout validation, where a null result counts as allowed.
        /// </summary>
        private bool CanExitApplicationNow()
        {
            if (!IssuingManager.IsIssuingDone())
            {
                return false;
            }

            ValidationView validationView = LogoutServiceManager.MyInstance.ValidateLogout(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
            return (validationView == null || validationView.Value == true);
        }

        #endregion
    }
}
