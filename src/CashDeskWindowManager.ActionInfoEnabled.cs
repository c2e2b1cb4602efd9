/*
 * Decides whether one action pad button should be enabled, given the current state of the cash
 * desk. GetActionInfoEnabledValue first applies global gates, then switches on the button's
 * action, and each case returns its own answer. Most cases combine shared window state with
 * answers from service managers: rights returned as ValidationView objects, lists of catalogs,
 * categories, products or customers, and issuing status. The shared state it reads includes
 * _currentContext (login, shift, transaction, product operation), _showTransactionEnd,
 * _operationsToDisplay, _b2cCustomer, _b2bEnabled and _actionPadAllowEmptyListOfData. Nothing here
 * is cached, so every call asks the services again. When method call tracking is on, entry and
 * exit are traced around the whole decision.
 */
namespace Torvozo.CashDeskApplication {
    using Torvozo.CashDeskPresentationLayer;
    using Torvozo.CashDeskServices;
    using Torvozo.CRMApplication;
    using Torvozo.Helpers;
    using Torvozo.PresentationLayer;
    using Torvozo.Services;
    using TorvoZo.Windows.Forms;
    using System;
    using System.IO;
    using System.Reflection;

    internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
    {
        /// <summary>
        /// Returns true when the button for actionInfo should be enabled. The result is computed
        /// fresh on each call from window fields and service calls. A null ValidationView does not
        /// mean the same thing in every case: some cases treat it as granted and others as denied.
        /// Check the case you are changing before copying its pattern to another action.
        /// </summary>
        private bool GetActionInfoEnabledValue(ActionInfoView actionInfo)
        {
            // Entry tracing runs only when the global tracking switch is on, so normal runs do not
            // pay for the reflection in GetCurrentMethod.
            if (TraceHelper.UseMethodCallTracking)
            {
                // The action name is passed to the trace so the entry and exit records of this
                // method can be matched per button.
                TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
            }
            // The try/finally wraps the whole decision, so the exit trace in the finally block
            // runs after whichever of the many return statements below is taken.
            try
            {
                // This first gate turns off every button, ClearCurrentSale included, when there is
                // no action info or the whole pad is disabled. It is checked before the busy-state
                // gate, so a disabled pad wins over everything else.
                if ((actionInfo == null) || !CashDeskPad.Enabled)
                {
                    return false;
                }
                else if ((_showTransactionEnd && !IssuingManager.IsIssuingDone()) || (_waitClearIssuingDone || _closingOrders))
                {
                    // While a finished transaction is shown but issuing has not completed, or
                    // while the window waits for issuing to be cleared or orders are closing, only
                    // ClearCurrentSale is enabled. Here it is enabled without the login mode check
                    // it gets in its switch case. For example, in Load1 mode with _closingOrders
                    // set, ClearCurrentSale returns true here, although the switch would return
                    // false.
                    return actionInfo.Action == Torvozo.Services.ActionPadActionEnum.ClearCurrentSale;
                }
                // A transaction counts as current only if it has a non-empty order id; a null or
                // empty OrderId means none. Many cases below use this flag to block actions while
                // an order is open. Transaction is dereferenced here, so it must be set before
                // this method runs.
                bool currentTransactionExist = !string.IsNullOrEmpty(_currentContext.Transaction.OrderId);

                // Each case returns directly and no case falls through to code after the switch.
                // Any action not listed reaches the default branch and is disabled.
                switch (actionInfo.Action)
                {
                    case Torvozo.Services.ActionPadActionEnum.SelectValidityStartDate:
                        // The validity start date filter comes from the product operation service
                        // for the current login, shift, transaction and product operation. It
                        // describes how the start date of the current product may be chosen.
                        Torvozo.Services.DateAttributeTypeView dateAttributeType = Torvozo.CashDeskServices.ProductOperationServiceManager.MyInstance.GetValidityStartDateFilter(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                        // The button is enabled only for a non-relative, non-fixed date whose
                        // allowed range contains tomorrow at midnight. The bounds are inclusive
                        // and compare full DateTime values. For example, if MaxValue is today at
                        // 23:59, tomorrow at 00:00 is greater than it and the button is disabled.
                        // If MinValue is two days ahead, tomorrow is below it and the button is
                        // also disabled.
                        return ((dateAttributeType != null) && (dateAttributeType.DateType != DateAttributeTypeEnum.Relative) && (dateAttributeType.AttributeValueRestrictions != Torvozo.Services.AttributeValueRestrictionsEnum.Fixed) && (DateTime.Today.AddDays(1.0) >= dateAttributeType.MinValue) && (DateTime.Today.AddDays(1.0) <= dateAttributeType.MaxValue));
                    case Torvozo.Services.ActionPadActionEnum.TomorrowValidityStartDate:
                        Torvozo.Services.DateAttributeTypeView dateAttributeType2 = Torvozo.CashDeskServices.ProductOperationServiceManager.MyInstance.GetValidityStartDateFilter(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                        // Same filter as SelectValidityStartDate and the same type and restriction
                        // checks, but without the check that tomorrow lies in MinValue..MaxValue.
                        return ((dateAttributeType2 != null) && (dateAttributeType2.DateType != DateAttributeTypeEnum.Relative) && (dateAttributeType2.AttributeValueRestrictions != Torvozo.Services.AttributeValueRestrictionsEnum.Fixed));
                    case Torvozo.Services.ActionPadActionEnum.SelectValidityStartTime:
                        // The start time uses its own filter from GetValidityStartTimeFilter
                        // rather than the start date filter.
                        Torvozo.Services.DateAttributeTypeView dateAttributeType3 = Torvozo.CashDeskServices.ProductOperationServiceManager.MyInstance.GetValidityStartTimeFilter(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                        // For the time, Absolute date types are excluded instead of Relative ones.
                        // A fixed restriction or a missing filter disables the button, as for the
                        // date.
                        return ((dateAttributeType3 != null) && (dateAttributeType3.DateType != DateAttributeTypeEnum.Absolute) && (dateAttributeType3.AttributeValueRestrictions != Torvozo.Services.AttributeValueRestrictionsEnum.Fixed));
                    case Torvozo.Services.ActionPadActionEnum.SelectProductRightMode:
                        Torvozo.Services.ValidationView productRight = Torvozo.CashDeskServices.ProductOperationServiceManager.MyInstance.GetProductRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, ProductFunctionEnum.GetModes);
                        // Asks for the GetModes product right. A null right counts as granted
                        // here, so only an explicit false disables mode selection.
                        return ((productRight == null) || productRight.Value);

                    case Torvozo.Services.ActionPadActionEnum.ExecuteWindowPopupTransactions:
                        return true;
                    case Torvozo.Services.ActionPadActionEnum.ManageCustomer:
                        // Enabling depends only on the CRM helper's check for the B2C customer
                        // object pad and the services login. It does not depend on any transaction
                        // state.
                        return (CRMApplicationHelper.IsB2CCustomerObjectPadAllowed(_currentContext.Login.GetServicesLogin()));
                    case Torvozo.Services.ActionPadActionEnum.ManageCustomerLinks:
                        // Managing links needs the same pad permission plus a selected B2C
                        // customer that has a non-empty FamilyId. With no customer selected, the
                        // null check stops evaluation before FamilyId is read.
                        return (CRMApplicationHelper.IsB2CCustomerObjectPadAllowed(_currentContext.Login.GetServicesLogin()) && (_b2cCustomer != null) && (!string.IsNullOrEmpty(_b2cCustomer.FamilyId)));
                    case Torvozo.Services.ActionPadActionEnum.ManageCustomerGroup:
                        return (CRMApplicationHelper.IsGroupWizardAllowed(_currentContext.Login.GetServicesLogin()));
                    case Torvozo.Services.ActionPadActionEnum.SelectB2CC:
                    case Torvozo.Services.ActionPadActionEnum.NewB2CC:
                    case Torvozo.Services.ActionPadActionEnum.SelectB2CCWithCCard:
                    case Torvozo.Services.ActionPadActionEnum.ConfirmB2CC:
                        // The customer selection permission is fetched once for these four grouped
                        // actions. The inner switch then decides per action, so the CRM helper is
                        // called a single time per evaluation.
                        bool isB2CCustomerSelectionAllowed = CRMApplicationHelper.IsB2CCustomerSelectionAllowed(_currentContext.Login.GetServicesLogin());
                        switch (actionInfo.Action)
                        {
                            case Torvozo.Services.ActionPadActionEnum.SelectB2CC:
                            case Torvozo.Services.ActionPadActionEnum.NewB2CC:
                            case Torvozo.Services.ActionPadActionEnum.SelectB2CCWithCCard:
                                return (isB2CCustomerSelectionAllowed);
                            case Torvozo.Services.ActionPadActionEnum.ConfirmB2CC:
                                // Confirming a customer also needs a non-Load1 login, no open
                                // order id and completed issuing. The other three selection
                                // actions need only the permission.
                                return (isB2CCustomerSelectionAllowed && (_currentContext.Login.LoginMode != LoginModeEnum.Load1) && (!currentTransactionExist) && IssuingManager.IsIssuingDone());
                            case Torvozo.Services.ActionPadActionEnum.NewB2CCWithCCard:
                            // Reached only by actions outside the outer case list, so these return
                            // false.
                            default:
                                return (false);
                        }
                    case Torvozo.Services.ActionPadActionEnum.ManageB2BSystemUsers:
                        // B2B user management is considered only when B2B is enabled and the
                        // selected customer, if any, has no B2B customer id. A customer already
                        // tied to a B2B customer disables it.
                        if (_b2bEnabled && ((_b2cCustomer == null) || string.IsNullOrEmpty(_b2cCustomer.B2BCustomerId)))
                        {
                            Torvozo.Services.ValidationView b2bCustomerRight = CashDeskServices.B2BCustomerServiceManager.MyInstance.GetB2BCustomerRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, B2BCustomerFunctionEnum.ManageB2BSystemUsers);
                            // A null or granted ManageB2BSystemUsers right enables the button
                            // immediately, without asking for the second right.
                            if (((b2bCustomerRight == null) || b2bCustomerRight.Value))
                            {
                                return (true);
                            }
                            // If the system users right is explicitly denied, the ManageB2BReaders
                            // right is tried as a fallback. Either right, or a null answer, is
                            // enough to enable the button.
                            b2bCustomerRight = CashDeskServices.B2BCustomerServiceManager.MyInstance.GetB2BCustomerRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, B2BCustomerFunctionEnum.ManageB2BReaders);
                            if (((b2bCustomerRight == null) || b2bCustomerRight.Value))
                            {
                                return (true);
                            }
                        }
                        // Reached when B2B is off, the customer already has a B2B id, or both
                        // rights are explicitly denied.
                        return (false);
                    case Torvozo.Services.ActionPadActionEnum.AssignB2BCustomer:
                        if (_b2bEnabled && ((_b2cCustomer == null) || string.IsNullOrEmpty(_b2cCustomer.B2BCustomerId)))
                        {
                            Torvozo.Services.ValidationView b2bCustomerRight = CashDeskServices.B2BCustomerServiceManager.MyInstance.GetB2BCustomerRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, B2BCustomerFunctionEnum.ManageB2BSystemUsers);
                            // Assigning uses the same B2B gate but checks only
                            // ManageB2BSystemUsers; there is no reader fallback. Null counts as
                            // granted.
                            return ((b2bCustomerRight == null) || b2bCustomerRight.Value);
                        }
                        return (false);
                    case Torvozo.Services.ActionPadActionEnum.SelectB2BCustomer:
                    case Torvozo.Services.ActionPadActionEnum.NewB2BCustomer:
                        // A data carrier id on either the product operation or the transaction
                        // blocks choosing or creating a B2B customer, before any right is fetched.
                        if (!string.IsNullOrEmpty(_currentContext.ProductOperation.DataCarrierId) || !string.IsNullOrEmpty(_currentContext.Transaction.DataCarrierId))
                        {
                            return (false);
                        }
                        Torvozo.Services.ValidationView b2bCustomerRight2 = CashDeskServices.B2BCustomerServiceManager.MyInstance.GetB2BCustomerRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, B2BCustomerFunctionEnum.ManageB2BSystemUsers);
                        // Only an explicit denial of ManageB2BSystemUsers disables here; a null
                        // right lets the checks continue.
                        if ((b2bCustomerRight2 != null) && !b2bCustomerRight2.Value)
                        {
                            return (false);
                        }
                        else if (!_b2bEnabled || ((_b2cCustomer != null) && !string.IsNullOrEmpty(_b2cCustomer.B2BCustomerId)))
                        {
                            return (false);
                        }
                        else if ((actionInfo.ReferenceIds == null) || (actionInfo.ReferenceIds.Length == 0))
                        {
                            // The variable is reused for the ManageB2BCustomers right, which only
                            // sets the size threshold below.
                            b2bCustomerRight2 = CashDeskServices.B2BCustomerServiceManager.MyInstance.GetB2BCustomerRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, B2BCustomerFunctionEnum.ManageB2BCustomers);
                            B2BCustomerView[] b2bCustomerList2 = CashDeskServices.B2BCustomerServiceManager.MyInstance.GetB2BCustomers(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            // If ManageB2BCustomers is explicitly denied, one customer is enough
                            // (length > 0); otherwise more than one is required (length > 1). For
                            // example, with a single customer, a denied right gives 1 > 0,
                            // enabled, while a null or granted right gives 1 > 1, disabled. A null
                            // list disables.
                            return ((b2bCustomerList2 != null) && (b2bCustomerList2.Length > (((b2bCustomerRight2 != null) && !b2bCustomerRight2.Value) ? 0 : 1)));
                        }
                        // A button that carries reference ids already names its target, so it is
                        // enabled without looking at the customer list.
                        return (true);
                    case Torvozo.Services.ActionPadActionEnum.NextCatalog:
                    case Torvozo.Services.ActionPadActionEnum.PreviousCatalog:
                        // Stepping through catalogs is always offered; the select cases below
                        // decide whether a list is worth showing.
                        return (true);
                    case Torvozo.Services.ActionPadActionEnum.SelectCatalog:
                    case Torvozo.Services.ActionPadActionEnum.SelectFastCatalog:
                        // When the pad allows empty lists, select buttons are enabled without
                        // fetching any data. This shortcut appears in each of the select cases
                        // that follow.
                        if (this._actionPadAllowEmptyListOfData)
                        {
                            return true;
                        }
                        // Without reference ids the button opens a chooser, which is enabled only
                        // when more than one catalog exists. With zero or one catalog there is
                        // nothing to choose and the button is disabled.
                        if ((actionInfo.ReferenceIds == null) || (actionInfo.ReferenceIds.Length == 0))
                        {
                            CatalogView[] catalogs = CashDeskServices.ProductOperationServiceManager.MyInstance.GetCatalogs(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            return ((catalogs != null) && (catalogs.Length > 1));
                        }
                        // A button bound to a specific catalog through its reference ids is
                        // enabled without fetching the catalog list.
                        return (true);
                    case Torvozo.Services.ActionPadActionEnum.NextPriceCategory:
                    case Torvozo.Services.ActionPadActionEnum.PreviousPriceCategory:
                        return true;
                    case Torvozo.Services.ActionPadActionEnum.SelectPriceCategory:
                    case Torvozo.Services.ActionPadActionEnum.SelectFastPriceCategory:
                        if (this._actionPadAllowEmptyListOfData)
                        {
                            return true;
                        }
                        if ((actionInfo.ReferenceIds == null) || (actionInfo.ReferenceIds.Length == 0))
                        {
                            // Unlike the other category lists, price categories are counted by
                            // their Enabled flag, not by array length.
                            PriceCategoryView[] priceCategories = CashDeskServices.ProductOperationServiceManager.MyInstance.GetPriceCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            if (priceCategories != null)
                            {
                                int enabledCount = 0;
                                // The loop stops at the second enabled entry. For example,
                                // [enabled, disabled, enabled] returns true on the third item, and
                                // [enabled, disabled, disabled] ends with a count of 1 and falls
                                // through to false.
                                foreach (var priceCategory in priceCategories)
                                {
                                    if (priceCategory.Enabled)
                                    {
                                        enabledCount++;
                                    }
                                    if (enabledCount > 1)
                                    {
                                        return true;
                                    }
                                }
                            }
                            // Reached with a null list or with at most one enabled price category.
                            return (false);

                        }
                        return (true);
                    case Torvozo.Services.ActionPadActionEnum.NextProductCategory:
                    case Torvozo.Services.ActionPadActionEnum.PreviousProductCategory:
                        return true;
                    case Torvozo.Services.ActionPadActionEnum.SelectProductCategory:
                    case Torvozo.Services.ActionPadActionEnum.SelectFastProductCategory:
                        if (this._actionPadAllowEmptyListOfData)
                        {
                            return true;
                        }
                        if ((actionInfo.ReferenceIds == null) || (actionInfo.ReferenceIds.Length == 0))
                        {
                            ProductCategoryView[] productCategories = CashDeskServices.ProductOperationServiceManager.MyInstance.GetProductCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            // Product categories use the plain length rule: a null list or at most
                            // one entry disables the chooser.
                            return ((productCategories != null) && (productCategories.Length > 1));
                        }
                        return (true);
                    case Torvozo.Services.ActionPadActionEnum.NextConsumerCategory:
                    case Torvozo.Services.ActionPadActionEnum.PreviousConsumerCategory:
                        return true;
                    case Torvozo.Services.ActionPadActionEnum.SelectConsumerCategory:
                    case Torvozo.Services.ActionPadActionEnum.SelectFastConsumerCategory:
                        if (this._actionPadAllowEmptyListOfData)
                        {
                            return true;
                        }
                        if ((actionInfo.ReferenceIds == null) || (actionInfo.ReferenceIds.Length == 0))
                        {
                            ConsumerCategoryView[] consumerCategories = CashDeskServices.ProductOperationServiceManager.MyInstance.GetConsumerCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            // Consumer categories follow the same rule: more than one entry is
                            // needed.
                            return ((consumerCategories != null) && (consumerCategories.Length > 1));
                        }
                        return (true);
                    case Torvozo.Services.ActionPadActionEnum.NextValidityCategory:
                    case Torvozo.Services.ActionPadActionEnum.PreviousValidityCategory:
                        return true;
                    case Torvozo.Services.ActionPadActionEnum.SelectValidityCategory:
                    case Torvozo.Services.ActionPadActionEnum.SelectFastValidityCategory:
                        if (this._actionPadAllowEmptyListOfData)
                        {
                            return true;
                        }
                        if ((actionInfo.ReferenceIds == null) || (actionInfo.ReferenceIds.Length == 0))
                        {
                            ValidityCategoryView[] validityCategories = CashDeskServices.ProductOperationServiceManager.MyInstance.GetValidityCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            // Validity categories follow the same rule: more than one entry is
                            // needed.
                            return ((validityCategories != null) && (validityCategories.Length > 1));
                        }
                        return (true);
                    case Torvozo.Services.ActionPadActionEnum.NextProduct:
                    case Torvozo.Services.ActionPadActionEnum.PreviousProduct:
                        return true;
                    case Torvozo.Services.ActionPadActionEnum.SelectProduct:
                    case Torvozo.Services.ActionPadActionEnum.SelectFastProduct:
                        if (this._actionPadAllowEmptyListOfData)
                        {
                            return true;
                        }
                        if ((actionInfo.ReferenceIds == null) || (actionInfo.ReferenceIds.Length == 0))
                        {
                            ProductView[] products = CashDeskServices.ProductOperationServiceManager.MyInstance.GetProducts(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            // Products follow the same rule, using the full product list for the
                            // current product operation.
                            return ((products != null) && (products.Length > 1));
                        }
                        return (true);
                    case Torvozo.Services.ActionPadActionEnum.NextFastProduct:
                    case Torvozo.Services.ActionPadActionEnum.PreviousFastProduct:
                    case Torvozo.Services.ActionPadActionEnum.NextMultipleTicket:
                    case Torvozo.Services.ActionPadActionEnum.NextEntranceRight:
                        // Navigation through fast products, multiple tickets and entrance rights
                        // is enabled without checks.
                        return true;
                    case Torvozo.Services.ActionPadActionEnum.SelectSingleTicket:
                    case Torvozo.Services.ActionPadActionEnum.SelectSingleTicketSet:
                    case Torvozo.Services.ActionPadActionEnum.SelectMultipleTicket:
                    case Torvozo.Services.ActionPadActionEnum.SelectFastMultipleTicket:
                    case Torvozo.Services.ActionPadActionEnum.SelectEntranceRight:
                    case Torvozo.Services.ActionPadActionEnum.SelectFastEntranceRight:
                    case Torvozo.Services.ActionPadActionEnum.SelectMembership:
                    case Torvozo.Services.ActionPadActionEnum.SelectFastMembership:
                        // These ticket, entrance right and membership cases do not look at
                        // reference ids; they depend only on the empty-list setting and on the
                        // product count.
                        if (this._actionPadAllowEmptyListOfData)
                        {
                            return true;
                        }
                        // The filter stays None for SelectSingleTicket and SelectSingleTicketSet,
                        // because the inner switch maps only the multiple ticket, entrance right
                        // and membership actions.
                        ProductTypeFilterEnum productTypeFilter = Torvozo.CashDeskServices.ProductTypeFilterEnum.None;
                        switch (actionInfo.Action)
                        {
                            case Torvozo.Services.ActionPadActionEnum.SelectMultipleTicket:
                            case Torvozo.Services.ActionPadActionEnum.SelectFastMultipleTicket:
                                productTypeFilter = Torvozo.CashDeskServices.ProductTypeFilterEnum.MultipleTicket;
                                break;
                            case Torvozo.Services.ActionPadActionEnum.SelectEntranceRight:
                            case Torvozo.Services.ActionPadActionEnum.SelectFastEntranceRight:
                                productTypeFilter = Torvozo.CashDeskServices.ProductTypeFilterEnum.EntranceRight;
                                break;
                            case Torvozo.Services.ActionPadActionEnum.SelectMembership:
                            case Torvozo.Services.ActionPadActionEnum.SelectFastMembership:
                                productTypeFilter = ProductTypeFilterEnum.Membership;
                                break;
                        }
                        ProductView[] productsFromCategories = CashDeskServices.ProductOperationServiceManager.MyInstance.GetProductsFromCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, productTypeFilter);
                        // The button is enabled when the filtered products from the categories
                        // number more than one; a null list or a single product disables it.
                        return ((productsFromCategories != null) && (productsFromCategories.Length > 1));
                    case Torvozo.Services.ActionPadActionEnum.ConfirmCurrentSale:
                        // When the transaction end is shown, or no operations are displayed, and
                        // issuing is done, only the validity of the current operation decides.
                        if ((_showTransactionEnd || (_operationsToDisplay == null) || (_operationsToDisplay.Count == 0)) && IssuingManager.IsIssuingDone())
                        {
                            return (_isCurrentOperationValid);
                        }
                        // Otherwise the last displayed operation must not be a cancellation, and
                        // the current operation must be valid. For example, with operations [sale,
                        // cancellation], the button stays disabled until something else is added.
                        return ((_operationsToDisplay != null) && (_operationsToDisplay.Count > 0) && (_operationsToDisplay[_operationsToDisplay.Count - 1].Type != OperationTypeEnum.Cancellation) && _isCurrentOperationValid);
                    case Torvozo.Services.ActionPadActionEnum.NewTransaction:
                        // Creating a transaction is allowed by a null or granted CreateTransaction
                        // shift right. Both this right and the product operations are fetched
                        // before the result is decided.
                        Torvozo.Services.ValidationView shiftRight = CashDeskServices.ShiftServiceManager.MyInstance.GetShiftRight(_currentContext.Login, _currentContext.Shift, Torvozo.CashDeskServices.ShiftFunctionEnum.CreateTransaction);
                        ProductOperationView[] productOperations2 = CashDeskServices.TransactionServiceManager.MyInstance.GetProductOperations(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                        // Even without the right, the button stays enabled while a transaction
                        // with at least one product operation is open and its end is not shown.
                        return ((shiftRight == null) || shiftRight.Value || ((_currentContext.Transaction != null) && (productOperations2 != null) && (productOperations2.Length > 0) && !_showTransactionEnd));
                    case Torvozo.Services.ActionPadActionEnum.ModifyProductOperation:
                    case Torvozo.Services.ActionPadActionEnum.CancelCurrentProduct:
                    case Torvozo.Services.ActionPadActionEnum.ForceCancellation:
                        ProductOperationView[] productOperations = CashDeskServices.TransactionServiceManager.MyInstance.GetProductOperations(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                        // Modifying, cancelling the current product or forcing a cancellation
                        // needs a transaction with at least one product operation, while the
                        // transaction end is not shown.
                        return ((_currentContext.Transaction != null) && (productOperations != null) && (productOperations.Length > 0) && !_showTransactionEnd);
                    case Torvozo.Services.ActionPadActionEnum.AbortTransaction:
                        // Aborting is never offered in Load1 mode or while issuing is still
                        // running; in those cases the Abort right is not even fetched.
                        if ((_currentContext.Login.LoginMode == LoginModeEnum.Load1) || !IssuingManager.IsIssuingDone())
                        {
                            return (false);
                        }
                        Torvozo.Services.ValidationView issuingRight = CashDeskServices.IssuingServiceManager.MyInstance.GetIssuingRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, Torvozo.CashDeskServices.IssuingFunctionEnum.Abort);
                        // A null Abort issuing right counts as granted.
                        return ((issuingRight == null) || issuingRight.Value);
                    case Torvozo.Services.ActionPadActionEnum.ClearCurrentSale:
                        // Outside the busy states handled by the early gate, clearing the sale is
                        // offered only while issuing is not done, and never in Load1 mode.
                        return ((_currentContext.Login.LoginMode != LoginModeEnum.Load1) && !IssuingManager.IsIssuingDone());
                    case Torvozo.Services.ActionPadActionEnum.ArchiveOrder:
                        // _operationsToDisplay is read only after _showTransactionEnd is true,
                        // because && stops at the first false operand.
                        return _showTransactionEnd && (_operationsToDisplay.Count > 0);
                    case Torvozo.Services.ActionPadActionEnum.StoreOrder:
                        // StoreOrder uses exactly the rule of ArchiveOrder.
                        return _showTransactionEnd && (_operationsToDisplay.Count > 0);
                    case Torvozo.Services.ActionPadActionEnum.AssignProductsToDataCarrier:
                    case Torvozo.Services.ActionPadActionEnum.ReprintDataCarrierLabel:
                        // Both data carrier actions are blocked in Load1 mode and while issuing is
                        // running.
                        if ((_currentContext.Login.LoginMode == LoginModeEnum.Load1) || !IssuingManager.IsIssuingDone())
                        {
                            return (false);
                        }
                        // Both actions check the AssignProducts right, reprinting the label
                        // included; a null right counts as granted.
                        Torvozo.Services.ValidationView dataCarrierRight = CashDeskServices.DataCarrierServiceManager.MyInstance.GetDataCarrierRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, DataCarrierFunctionEnum.AssignProducts);
                        return ((dataCarrierRight == null) || dataCarrierRight.Value);
                    case Torvozo.Services.ActionPadActionEnum.DeleteTransaction:
                    case Torvozo.Services.ActionPadActionEnum.PrintLetter:
                    case Torvozo.Services.ActionPadActionEnum.PrintReceipt:
                        // Deleting the transaction and printing a letter or receipt need a
                        // non-Load1 login, no open order id and completed issuing.
                        return ((_currentContext.Login.LoginMode != LoginModeEnum.Load1) && !currentTransactionExist && IssuingManager.IsIssuingDone());
                    case Torvozo.Services.ActionPadActionEnum.Checkout:
                        // Pay also ends the capture of a loaded order (DoAction's issuing case).
                        return ((_currentContext.Login.LoginMode != LoginModeEnum.Load1) && IssuingManager.IsIssuingDone());
                    case Torvozo.Services.ActionPadActionEnum.ReprintLast:
                        // Reprinting needs a selected operation and a non-Load1 login before the
                        // ReprintLast right is asked for.
                        if ((_currentContext.Login.LoginMode == LoginModeEnum.Load1) || (SelectedOperation == null))
                        {
                            return (false);
                        }
                        Torvozo.Services.ValidationView rightIssuingAbilityForReprint = CashDeskServices.IssuingServiceManager.MyInstance.GetIssuingRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, Torvozo.CashDeskServices.IssuingFunctionEnum.ReprintLast);
                        return ((rightIssuingAbilityForReprint == null) || rightIssuingAbilityForReprint.Value);
                    case Torvozo.Services.ActionPadActionEnum.InputQuantity:
                        // A quantity key without reference ids has no character to enter and is
                        // disabled.
                        if ((actionInfo.ReferenceIds == null) || (actionInfo.ReferenceIds.Length == 0))
                        {
                            return (false);
                        }
                        else
                        {
                            // The key's character is taken from its first reference id; any
                            // further ids are ignored.
                            var refId = HelperClass.GetCharFromReferenceId(actionInfo.ReferenceIds[0]);
                            // The minus key depends on the quantity filter of the current product
                            // operation rather than on character validity.
                            if (refId == '-')
                            {
                                Torvozo.Services.NumericAttributeTypeView numericAttributeType = Torvozo.CashDeskServices.ProductOperationServiceManager.MyInstance.GetQuantityFilter(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                                // The minus key is enabled when there is no filter or its MinValue
                                // is below zero. For example, MinValue -5 enables it, while
                                // MinValue 0 disables it.
                                return ((numericAttributeType == null) || numericAttributeType.MinValue < 0);
                            }
                            else
                            {
                                // Other keys must pass the numeric character check and must not be
                                // the decimal separator. Only whole quantities can be typed.
                                return HelperClass.IsOKForNumbers(refId) && (refId != HelperClass.CharDecimal);
                            }
                        }
                    case Torvozo.Services.ActionPadActionEnum.EditCustomerCardNumber:
                    case Torvozo.Services.ActionPadActionEnum.EditItemLabel:
                    case Torvozo.Services.ActionPadActionEnum.ConfiguratorPreferences:
                        // These editing and preference actions need no open order id plus the
                        // configurator helper's display preference pad permission.
                        return ((!currentTransactionExist) && Torvozo.ConfiguratorApplication.ConfiguratorApplicationHelper.IsDisplayPreferenceObjectPadAllowed(_currentContext.Login.GetServicesLogin()));
                    case Torvozo.Services.ActionPadActionEnum.ShowShell:
                        // The shell is never offered in Load1 mode, whatever the ShowShell login
                        // right says.
                        if (_currentContext.Login.LoginMode == LoginModeEnum.Load1)
                        {
                            return (false);
                        }
                        Torvozo.Services.ValidationView commandInterpreterRight = CashDeskServices.LoginServiceManager.MyInstance.GetLoginRight(_currentContext.Login, LoginFunctionEnum.ShowShell);
                        // A null ShowShell right counts as granted.
                        return ((commandInterpreterRight == null) || commandInterpreterRight.Value);
                    case Torvozo.Services.ActionPadActionEnum.Execute:
                    case Torvozo.Services.ActionPadActionEnum.B2CCustomerList:
                    case Torvozo.Services.ActionPadActionEnum.PrinterSelection:
                    case Torvozo.Services.ActionPadActionEnum.TicketVendorSelection:
                    case Torvozo.Services.ActionPadActionEnum.TerminalSelection:
                    case Torvozo.Services.ActionPadActionEnum.UserSelection:
                    case Torvozo.Services.ActionPadActionEnum.ZoneSelection:
                    case Torvozo.Services.ActionPadActionEnum.FareClassSelection:
                    case Torvozo.Services.ActionPadActionEnum.BackdatingReasonSelection:
                    case Torvozo.Services.ActionPadActionEnum.ExecuteB2BCustomer:
                    case Torvozo.Services.ActionPadActionEnum.CashDeskSelection:
                    case Torvozo.Services.ActionPadActionEnum.StaffTypeSelection:
                    case Torvozo.Services.ActionPadActionEnum.ReprintReasonSelection:
                    case Torvozo.Services.ActionPadActionEnum.IndividualPriceReasonSelection:
                    case Torvozo.Services.ActionPadActionEnum.ReducedJourneyReasonSelection:
                        // Selection and execute buttons of this group are enabled whenever their
                        // first reference id is non-empty. Nothing else is checked.
                        return ((actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0) && !string.IsNullOrEmpty(actionInfo.ReferenceIds[0]));
                    case Torvozo.Services.ActionPadActionEnum.PrintReport:
                        // A report button with a non-empty first reference id is matched by
                        // comparing that id to report type names produced by ToString.
                        if ((actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0) && !string.IsNullOrEmpty(actionInfo.ReferenceIds[0]))
                        {
                            if (actionInfo.ReferenceIds[0] == Torvozo.Services.ReportTypeEnum.ShiftReport.ToString())
                            {
                                Torvozo.Services.ValidationView rightShiftReportForPrint = CashDeskServices.ShiftServiceManager.MyInstance.GetShiftRight(_currentContext.Login, _currentContext.Shift, Torvozo.CashDeskServices.ShiftFunctionEnum.PrintShiftReport);
                                // For the shift report, a null right counts as denied, so the
                                // PrintShiftReport right must be present and true.
                                return ((rightShiftReportForPrint != null) && rightShiftReportForPrint.Value);
                            }
                            else if (actionInfo.ReferenceIds[0] == Torvozo.Services.ReportTypeEnum.ListOfSoldProducts.ToString())
                            {
                                // The list of sold products depends only on the CRM order report
                                // permission.
                                return (CRMApplicationHelper.IsOrderReportAllowed(_currentContext.Login.GetServicesLogin()));
                            }
                            else if (actionInfo.ReferenceIds[0] == Torvozo.Services.ReportTypeEnum.CombinedShiftReportAndListOfSoldProducts.ToString())
                            {
                                Torvozo.Services.ValidationView rightShiftReportForPrint2 = CashDeskServices.ShiftServiceManager.MyInstance.GetShiftRight(_currentContext.Login, _currentContext.Shift, Torvozo.CashDeskServices.ShiftFunctionEnum.PrintShiftReport);
                                // The combined report needs both the non-null, granted shift
                                // report right and the order report permission.
                                return ((rightShiftReportForPrint2 != null) && rightShiftReportForPrint2.Value && CRMApplicationHelper.IsOrderReportAllowed(_currentContext.Login.GetServicesLogin()));
                            }
                        }
                        // Reached when the report button has no reference id or names another
                        // report type; such buttons stay enabled.
                        return true;
                    case Torvozo.Services.ActionPadActionEnum.ShowShiftReport:
                    case Torvozo.Services.ActionPadActionEnum.ShowList:
                        // Both shift views are blocked while an order id is open.
                        if (currentTransactionExist)
                        {
                            return (false);
                        }
                        // ShowList checks the ListOfSoldProducts shift right and ShowShiftReport
                        // checks Preview.
                        Torvozo.Services.ValidationView shiftFunctionRight = CashDeskServices.ShiftServiceManager.MyInstance.GetShiftRight(_currentContext.Login, _currentContext.Shift, actionInfo.Action == Torvozo.Services.ActionPadActionEnum.ShowList ? ShiftFunctionEnum.ListOfSoldProducts : ShiftFunctionEnum.Preview);
                        // Here a null shift right counts as denied.
                        return ((shiftFunctionRight != null) && (shiftFunctionRight.Value));
                    case Torvozo.Services.ActionPadActionEnum.ShowCurrentSalesReport:
                    case Torvozo.Services.ActionPadActionEnum.CreateCurrentSalesReport:
                    case Torvozo.Services.ActionPadActionEnum.ChangeItemLabel:
                    case Torvozo.Services.ActionPadActionEnum.ChangeCustomerCardNumber:
                    case Torvozo.Services.ActionPadActionEnum.OpenMediaAssignmentObjectPad:
                    case Torvozo.Services.ActionPadActionEnum.OrderCapturingStart:
                        // These order related actions need no open order id, a non-Load1 login, an
                        // idle display (transaction end shown, or no displayed operations) and the
                        // CRM order object pad permission. For example, with two operations
                        // displayed and no transaction end shown, they stay disabled.
                        return (!currentTransactionExist && (_currentContext.Login.LoginMode != LoginModeEnum.Load1) && (_showTransactionEnd || (_operationsToDisplay == null) || (_operationsToDisplay.Count == 0)) && Torvozo.CRMApplication.CRMApplicationHelper.IsOrderObjectPadAllowed(_currentContext.Login.GetServicesLogin()));
                    case Torvozo.Services.ActionPadActionEnum.OpenDataCarrierObjectPad:
                    case Torvozo.Services.ActionPadActionEnum.StorefrontSelectCash:
                    case Torvozo.Services.ActionPadActionEnum.StorefrontSelectBarcode:
                        // These actions are blocked while an order id is open or in Load1 mode,
                        // before any right is fetched.
                        if (currentTransactionExist || (_currentContext.Login.LoginMode == LoginModeEnum.Load1))
                        {
                            return (false);
                        }
                        // They reuse the cash drawer Open right; null counts as granted.
                        Torvozo.Services.ValidationView cashBoxFunctionRight = CashDeskServices.CashDrawerServiceManager.MyInstance.GetCashDrawerRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, CashDrawerFunctionEnum.Open);
                        return ((cashBoxFunctionRight == null) || cashBoxFunctionRight.Value);
                    case Torvozo.Services.ActionPadActionEnum.SmartLogin:
                        IssuingDeviceCapabilityEnum issuingDeviceCapabilities = CashDeskServices.IssuingServiceManager.MyInstance.GetIssuingDeviceCapabilities();
                        // Smart login is offered when the issuing device reports any capability
                        // other than None.
                        return (issuingDeviceCapabilities != Torvozo.CashDeskServices.IssuingDeviceCapabilityEnum.None);
                    case Torvozo.Services.ActionPadActionEnum.SoftwareUpdate:
                        Torvozo.Services.ValidationView applicationSoftwareUpdateRight = ApplicationServiceManager.MyInstance.IsApplicationSoftwareUpdateAllowed(_currentContext.Login.GetServicesLogin());
                        // The software update right comes from the application service for the
                        // services login; null counts as granted.
                        return ((applicationSoftwareUpdateRight == null) || applicationSoftwareUpdateRight.Value);
                    case Torvozo.Services.ActionPadActionEnum.ShowHelp:
                        string helpFilePath = ApplicationServiceManager.MyInstance.GetHelpFilePath(_currentContext.Login.GetServicesLogin());
                        // Help is offered only when a path is configured and the file exists on
                        // disk at the moment of the check, so a file removed later disables the
                        // button the next time this is evaluated.
                        return (!string.IsNullOrEmpty(helpFilePath) && File.Exists(helpFilePath));
                    case Torvozo.Services.ActionPadActionEnum.PrintChequeCard:
                    case Torvozo.Services.ActionPadActionEnum.PrintTag:
                    case Torvozo.Services.ActionPadActionEnum.PrintDataCarrier:
                        // The media type starts as None and is replaced by the inner switch for
                        // each of the three print actions.
                        IssuingMediaTypeEnum issuingMediaType = Torvozo.CashDeskServices.IssuingMediaTypeEnum.None;
                        switch (actionInfo.Action)
                        {
                            case Torvozo.Services.ActionPadActionEnum.PrintChequeCard:
                                issuingMediaType = Torvozo.CashDeskServices.IssuingMediaTypeEnum.Cheque;
                                break;

                            case Torvozo.Services.ActionPadActionEnum.PrintTag:
                                issuingMediaType = Torvozo.CashDeskServices.IssuingMediaTypeEnum.Tag;
                                break;

                            case Torvozo.Services.ActionPadActionEnum.PrintDataCarrier:
                                issuingMediaType = Torvozo.CashDeskServices.IssuingMediaTypeEnum.DataCarrier;
                                break;
                        }

                        Torvozo.Services.ValidationView preferredIssuingMediaTypeValidation = Torvozo.CashDeskServices.ProductOperationServiceManager.MyInstance.ValidatePreferredIssuingMediaType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, issuingMediaType);
                        // The validation comes from the product operation service for the chosen
                        // media type, and a null answer counts as denied.
                        return ((preferredIssuingMediaTypeValidation != null) && preferredIssuingMediaTypeValidation.Value);
                    case Torvozo.Services.ActionPadActionEnum.ManageIssuingSystemConfiguration:
                        Torvozo.Services.ValidationView issuingConfigurationModification = CashDeskServices.IssuingServiceManager.MyInstance.IsIssuingConfigurationModificationAllowed(_currentContext.Login);
                        // Issuing configuration needs a non-null, granted answer; null denies.
                        return ((issuingConfigurationModification != null) && issuingConfigurationModification.Value);
                    case Torvozo.Services.ActionPadActionEnum.ManageApplicationConfiguration:
                        Torvozo.Services.ValidationView applicationConfigurationModification = CashDeskServices.LoginServiceManager.MyInstance.GetLoginRight(_currentContext.Login, Torvozo.CashDeskServices.LoginFunctionEnum.ManageApplicationConfiguration);
                        // Unlike the other configuration checks, the application configuration
                        // right treats null as granted.
                        return ((applicationConfigurationModification == null) || applicationConfigurationModification.Value);
                    case Torvozo.Services.ActionPadActionEnum.ManageFiscalDeviceConfiguration:
                        Torvozo.Services.ValidationView fiscalDeviceConfigurationModification = CashDeskServices.FiscalDeviceConfigurationServiceManager.MyInstance.IsFiscalDeviceConfigurationModificationAllowed(_currentContext.Login);
                        // Fiscal device configuration needs a non-null, granted answer; null
                        // denies.
                        return ((fiscalDeviceConfigurationModification != null) && (fiscalDeviceConfigurationModification.Value));
                    case Torvozo.Services.ActionPadActionEnum.ManagePaymentTerminalConfiguration:
                        Torvozo.Services.ValidationView paymentTerminalConfigurationModification = CashDeskServices.PaymentTerminalConfigurationServiceManager.MyInstance.IsPaymentTerminalConfigurationModificationAllowed(_currentContext.Login);
                        // Payment terminal configuration needs a non-null, granted answer; null
                        // denies.
                        return ((paymentTerminalConfigurationModification != null) && paymentTerminalConfigurationModification.Value);
                    case Torvozo.Services.ActionPadActionEnum.ManageCustomerDisplayConfiguration:
                        Torvozo.Services.ValidationView customerDisplayConfigurationModification = CashDeskServices.CustomerDisplayConfigurationServiceManager.MyInstance.IsCustomerDisplayConfigurationModificationAllowed(_currentContext.Login);
                        // Customer display configuration needs a non-null, granted answer; null
                        // denies.
                        return ((customerDisplayConfigurationModification != null) && customerDisplayConfigurationModification.Value);
                    case Torvozo.Services.ActionPadActionEnum.ManageTraceConfiguration:
                        Torvozo.Services.ValidationView traceConfigurationModification = CashDeskServices.TraceServiceManager.MyInstance.IsTraceConfigurationModificationAllowed(_currentContext.Login);
                        // Trace configuration needs a non-null, granted answer; null denies.
                        return ((traceConfigurationModification != null) && traceConfigurationModification.Value);
                    case Torvozo.Services.ActionPadActionEnum.ManageEMailConfiguration:
                        Torvozo.Services.ValidationView emailConfigurationModification = Torvozo.Services.EMailServiceManager.MyInstance.IsEMailConfigurationModificationAllowed(_currentContext.Login.GetServicesLogin());
                        // The e-mail check goes through the services login, not the cash desk
                        // login object, and null denies.
                        return ((emailConfigurationModification != null) && emailConfigurationModification.Value);
                    case Torvozo.Services.ActionPadActionEnum.ManageLetterConfiguration:
                        // Letter configuration depends only on the CRM helper's permission.
                        return (CRMApplication.CRMApplicationHelper.IsLetterConfigurationModificationAllowed(_currentContext.Login.GetServicesLogin()));
                    case Torvozo.Services.ActionPadActionEnum.ManageReceiptConfiguration:
                        Torvozo.Services.ValidationView receiptConfigurationModification = CashDeskServices.ReceiptConfigurationServiceManager.MyInstance.IsReceiptConfigurationModificationAllowed(_currentContext.Login);
                        // Receipt configuration needs a non-null, granted answer; null denies.
                        return ((receiptConfigurationModification != null) && (receiptConfigurationModification.Value));
                    case Torvozo.Services.ActionPadActionEnum.ManagePreferences:
                        Torvozo.Services.ValidationView preferencesModification = CashDeskServices.PreferencesServiceManager.MyInstance.IsPreferencesModificationAllowed(_currentContext.Login);
                        // Preference changes need a non-null, granted answer; null denies.
                        return ((preferencesModification != null) && (preferencesModification.Value));
                    case Torvozo.Services.ActionPadActionEnum.MoveFavoritePanel:
                        // Moving is possible only once a favorite custom panel exists.
                        return (_actionPadFavoriteCustomPanel != null);
                    case Torvozo.Services.ActionPadActionEnum.ReprintOfTicket:
                    case Torvozo.Services.ActionPadActionEnum.RecreateOfTicket:
                    case Torvozo.Services.ActionPadActionEnum.OperationIssuingStop:
                        // These share the payment's issuing handler and so its rule.
                        return ((_currentContext.Login.LoginMode != LoginModeEnum.Load1) && !currentTransactionExist && IssuingManager.IsIssuingDone());
                    case Torvozo.Services.ActionPadActionEnum.ProductOperationDuplicate:
                        // The handler duplicates the selected operation, never in latest edition mode.
                        return ((_currentContext.Login.LoginMode != LoginModeEnum.LastEditionMode) && (SelectedOperation != null));
                    case Torvozo.Services.ActionPadActionEnum.FreeOfChargeReceipt:
                        // The receipt is made for the last transaction only.
                        return (_lastTransaction != null);
                    case Torvozo.Services.ActionPadActionEnum.CashDrawerOpening:
                    case Torvozo.Services.ActionPadActionEnum.OpenMoneyInputWindow:
                    case Torvozo.Services.ActionPadActionEnum.OpenMoneyOutputWindow:
                        // The drawer and the money movements need the cash drawer Open right. A
                        // null right counts as granted.
                        Torvozo.Services.ValidationView cashDrawerRight = CashDeskServices.CashDrawerServiceManager.MyInstance.GetCashDrawerRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, CashDrawerFunctionEnum.Open);
                        return ((cashDrawerRight == null) || cashDrawerRight.Value);
                    // disabled sub action pads
                    case Torvozo.Services.ActionPadActionEnum.SelectProductOption:
                    case Torvozo.Services.ActionPadActionEnum.SelectProductMain:
                    case Torvozo.Services.ActionPadActionEnum.ManageB2BSystemUserGroups_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.CreateB2BSystemUserGroup_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.ManageB2BSystemUser_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.CreateB2BSystemUser_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.ManageB2BCustomerLinks_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.ConfirmCash_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.ConfirmEcCard_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.ConfirmHealthCard_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.ConfirmExternalCard_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.ConfirmCreditCard_OBSOLETED:
                        // These actions are named explicitly but return false, the same result the
                        // default branch gives.
                        return (false);
                    // enabled sub action pads
                    case Torvozo.Services.ActionPadActionEnum.ShowArchivalReportOfSoldProducts:
                    case Torvozo.Services.ActionPadActionEnum.Windows:
                    case Torvozo.Services.ActionPadActionEnum.ShowCommandInterpreter_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.ShowCommandInterpreterObjectPad_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.ManageB2BSystemUserConfiguration_OBSOLETED:
                    case Torvozo.Services.ActionPadActionEnum.ExportPreferences:
                    case Torvozo.Services.ActionPadActionEnum.ImportPreferences:
                    case Torvozo.Services.ActionPadActionEnum.UndoCancellation:
                    case Torvozo.Services.ActionPadActionEnum.SelectLangauge:
                    case Torvozo.Services.ActionPadActionEnum.SwitchActionPad:
                    case Torvozo.Services.ActionPadActionEnum.BackToMainActionPad:
                    case Torvozo.Services.ActionPadActionEnum.CashDeskList:
                    case Torvozo.Services.ActionPadActionEnum.PrinterList:
                    case Torvozo.Services.ActionPadActionEnum.TicketVendorList:
                    case Torvozo.Services.ActionPadActionEnum.TerminalList:
                    case Torvozo.Services.ActionPadActionEnum.UserList:
                    case Torvozo.Services.ActionPadActionEnum.ZoneList:
                    case Torvozo.Services.ActionPadActionEnum.FareClassList:
                    case Torvozo.Services.ActionPadActionEnum.BackdatingReasonList:
                    case Torvozo.Services.ActionPadActionEnum.ReprintReasonList:
                    case Torvozo.Services.ActionPadActionEnum.IndividualPriceReasonList:
                    case Torvozo.Services.ActionPadActionEnum.ReducedJourneyReasonList:
                    case Torvozo.Services.ActionPadActionEnum.CashDesk:
                    case Torvozo.Services.ActionPadActionEnum.Printer:
                    case Torvozo.Services.ActionPadActionEnum.TicketVendor:
                    case Torvozo.Services.ActionPadActionEnum.Terminal:
                    case Torvozo.Services.ActionPadActionEnum.Zone:
                    case Torvozo.Services.ActionPadActionEnum.FareClass:
                    case Torvozo.Services.ActionPadActionEnum.StaffType:
                    case Torvozo.Services.ActionPadActionEnum.BackdatingReason:
                    case Torvozo.Services.ActionPadActionEnum.ReprintReason:
                    case Torvozo.Services.ActionPadActionEnum.IndividualPriceReason:
                    case Torvozo.Services.ActionPadActionEnum.ReducedJourneyReason:
                    case Torvozo.Services.ActionPadActionEnum.B2BCustomerPreference:
                    case Torvozo.Services.ActionPadActionEnum.Letter:
                    case Torvozo.Services.ActionPadActionEnum.CashDeskView:
                    case Torvozo.Services.ActionPadActionEnum.PrinterView:
                    case Torvozo.Services.ActionPadActionEnum.TicketVendorView:
                    case Torvozo.Services.ActionPadActionEnum.TerminalView:
                    case Torvozo.Services.ActionPadActionEnum.UserView:
                    case Torvozo.Services.ActionPadActionEnum.ZoneView:
                    case Torvozo.Services.ActionPadActionEnum.FareClassView:
                    case Torvozo.Services.ActionPadActionEnum.MailingList:
                    case Torvozo.Services.ActionPadActionEnum.SearchB2CCustomer:
                    case Torvozo.Services.ActionPadActionEnum.SearchB2BCustomer:
                    case Torvozo.Services.ActionPadActionEnum.BackdatingReasonView:
                    case Torvozo.Services.ActionPadActionEnum.ReprintReasonView:
                    case Torvozo.Services.ActionPadActionEnum.IndividualPriceReasonView:
                    case Torvozo.Services.ActionPadActionEnum.ReducedJourneyReasonView:
                    case Torvozo.Services.ActionPadActionEnum.ManualLetter:
                    case Torvozo.Services.ActionPadActionEnum.GoSetDeposit:
                    case Torvozo.Services.ActionPadActionEnum.GoSetMediaTypeKeycard:
                    case Torvozo.Services.ActionPadActionEnum.GoSetMediaTypeBarcode:
                    case Torvozo.Services.ActionPadActionEnum.GoSetMediaTypeSwatchPass:
                    case Torvozo.Services.ActionPadActionEnum.GoSetFrontalFeeding:
                    case Torvozo.Services.ActionPadActionEnum.LatestEditionModeSupervisorOn:
                    case Torvozo.Services.ActionPadActionEnum.AboutBox:
                    case Torvozo.Services.ActionPadActionEnum.Trace:
                    case Torvozo.Services.ActionPadActionEnum.EMail:
                    case Torvozo.Services.ActionPadActionEnum.ResetOffLineServer:
                        // These sub pads, lists, views and settings buttons are enabled without
                        // any state or right check.
                        return (true);
                    case Torvozo.Services.ActionPadActionEnum.UpdateLangauge:
                        // Language updates are enabled without checks.
                        return (true);
                    case Torvozo.Services.ActionPadActionEnum.UpdateMessageIndicator:
                        // Message indicator updates are enabled without checks.
                        return true;
                    default:
                        // Any action value not handled above, including values added to the enum
                        // later, is disabled.
                        return (false);
                }
            }
            finally
            {
                // The exit trace runs after the return value has been decided, also when a service
                // call throws, as long as tracking is on.
                if (TraceHelper.UseMethodCallTracking)
                {
                    // The exit record carries the same action name as the entry record.
                    TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
                }
            }
        }
    }
}
