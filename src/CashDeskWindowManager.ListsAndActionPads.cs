/*
 * Lets the cash desk operator choose catalogs, categories, customers, products and the desk's
 * fixed objects, either from a modal list or from the big action pad. ShowList loads the action's
 * objects, opens a list window with the last pick preselected, and on OK clears the transaction
 * and applies the pick to the current sale context. ShowActionPad turns an entry action into its
 * matching selection action, drops "$NONE$" reference ids for most kinds, and rebuilds CashDeskPad
 * from the objects of that selection action. SelectObject loads the object named by the first
 * reference id, validates it against the login, shift, transaction and product operation, falls
 * back to the current object when validation fails, and applies the result. All three read
 * _currentContext and the current-object fields, and keep the last chosen id per action through
 * GetLastSelectedId and SetLastSelectedId.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

using TorvoZo.Windows.Forms;

using Torvozo.Services;
using Torvozo.CashDeskServices;
using Torvozo.PresentationLayer;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.Application;
using HelperClass = Torvozo.Application.HelperClass;

namespace Torvozo.CashDeskApplication
{
    internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
    {
        #region Private Methods

        /// <summary>
        /// Gets the action's objects once, wraps them in a list window manager chosen by the
        /// action, and preselects the entry whose Id matches the id remembered for this action.
        /// After the window is handled, an OK result applies the pick and remembers it. An action
        /// that matches no case leaves windowManager null, so nothing is shown and only the cursor
        /// is reset.
        /// </summary>
        private void ShowList(ActionInfoView actionInfo)
        {
            Cursor = Cursors.WaitCursor;
            // The same untyped array feeds every case: the typed list managers get it converted by
            // HelperClass.ConvertArray<T>.FromArray, and the fixed-object list takes it as it is.
            object[] objects = GetObjectsArray(actionInfo);
            IListWindowManager windowManager = null;
            switch (actionInfo.Action)
            {
                case ActionPadActionEnum.B2BCustomersList:
                    // Each typed list manager gets the services login derived from the current
                    // login and the objects converted to its own view type.
                    windowManager = new ConfiguratorApplication.B2BCustomerListWindowManager
                    (_currentContext.Login.GetServicesLogin(), HelperClass.ConvertArray<B2BCustomerView>.FromArray(objects));
                    break;
                case ActionPadActionEnum.B2CCustomersList:
                    windowManager = new CRMApplication.B2CCustomerListWindowManager
                    (_currentContext.Login.GetServicesLogin(), HelperClass.ConvertArray<B2CCustomerView>.FromArray(objects));
                    break;
                case ActionPadActionEnum.CatalogList:
                    windowManager = new ConfiguratorApplication.CatalogListWindowManager
                    (_currentContext.Login.GetServicesLogin(), HelperClass.ConvertArray<CatalogView>.FromArray(objects));
                    break;
                case ActionPadActionEnum.PriceCategoryList:
                    windowManager = new ConfiguratorApplication.PriceCategoryListWindowManager
                    (_currentContext.Login.GetServicesLogin(), HelperClass.ConvertArray<PriceCategoryView>.FromArray(objects));
                    break;
                case ActionPadActionEnum.ProductCategoryList:
                    windowManager = new ConfiguratorApplication.ProductCategoryListWindowManager
                    (_currentContext.Login.GetServicesLogin(), HelperClass.ConvertArray<ProductCategoryView>.FromArray(objects));
                    break;
                case ActionPadActionEnum.ValidityCategoryList:
                    windowManager = new ConfiguratorApplication.ValidityCategoryListWindowManager
                    (_currentContext.Login.GetServicesLogin(), HelperClass.ConvertArray<ValidityCategoryView>.FromArray(objects));
                    break;
                case ActionPadActionEnum.ConsumerCategoryList:
                    windowManager = new ConfiguratorApplication.ConsumerCategoryListWindowManager
                    (_currentContext.Login.GetServicesLogin(), HelperClass.ConvertArray<ConsumerCategoryView>.FromArray(objects));
                    break;
                // These five product actions share one product list window and differ only in
                // which objects GetObjectsArray returned for the action.
                case ActionPadActionEnum.ProductsList:
                case ActionPadActionEnum.ProductCategoriesList:
                case ActionPadActionEnum.ProductChoicesList:
                case ActionPadActionEnum.ProductVariantsList:
                case ActionPadActionEnum.ProductConfigurationsList:
                    windowManager = new ConfiguratorApplication.ProductListWindowManager
                    (_currentContext.Login.GetServicesLogin(), HelperClass.ConvertArray<ProductView>.FromArray(objects));
                    break;
                // The desk's fixed-object kinds use the generic ListWindowManager with the raw
                // objects. Its title is the Name of the FixedObjectServiceManager entry for the
                // action.
                case ActionPadActionEnum.CashDeskList:
                case ActionPadActionEnum.PrinterList:
                case ActionPadActionEnum.TicketVendorList:
                case ActionPadActionEnum.TerminalList:
                case ActionPadActionEnum.UserList:
                case ActionPadActionEnum.ZoneList:
                case ActionPadActionEnum.FareClassList:
                case ActionPadActionEnum.BackdatingReasonList:
                case ActionPadActionEnum.ReprintReasonList:
                case ActionPadActionEnum.IndividualPriceReasonList:
                case ActionPadActionEnum.ReducedJourneyReasonList:
                    ListWindowManager fixedObjectList = new ListWindowManager(objects);
                    fixedObjectList.TitleText = FixedObjectServiceManager.Of(actionInfo.Action).Name;
                    windowManager = fixedObjectList;
                    break;
            }
            if (windowManager != null)
            {
                // GetLastSelectedId returns null when no id was remembered for this action. In
                // that case the preselection block is skipped and SelectedObject keeps whatever
                // the manager set itself.
                string lastSelectedId = GetLastSelectedId(actionInfo);
                if (lastSelectedId != null && windowManager != null && windowManager.Objects != null)
                {
                    object selectedObject = null;
                    // Linear scan in array order, so when several objects share the remembered Id,
                    // the first one is selected.
                    for (int i = 0; i < windowManager.Objects.GetLength(0); i++)
                    {
                        // Each view type is tried in turn, and the object matches when it is of
                        // that type and its Id equals the remembered id. For example, with
                        // remembered id "42" and objects [CatalogView "7", CatalogView "42"], i =
                        // 1 is selected. An object of a type not listed here never matches.
                        if (((((windowManager.Objects[i] as B2BCustomerView) != null &&
                            ((B2BCustomerView)windowManager.Objects[i]).Id == lastSelectedId) ||
                            ((windowManager.Objects[i] as B2CCustomerView) != null &&
                            ((B2CCustomerView)windowManager.Objects[i]).Id == lastSelectedId) ||
                            ((windowManager.Objects[i] as CatalogView) != null &&
                            ((CatalogView)windowManager.Objects[i]).Id == lastSelectedId)) ||
                            ((windowManager.Objects[i] as PriceCategoryView) != null &&
                            ((PriceCategoryView)windowManager.Objects[i]).Id == lastSelectedId) ||
                            ((windowManager.Objects[i] as ProductCategoryView) != null &&
                            ((ProductCategoryView)windowManager.Objects[i]).Id == lastSelectedId) ||
                            ((windowManager.Objects[i] as ConsumerCategoryView) != null &&
                            ((ConsumerCategoryView)windowManager.Objects[i]).Id == lastSelectedId) ||
                            ((windowManager.Objects[i] as ValidityCategoryView) != null &&
                            ((ValidityCategoryView)windowManager.Objects[i]).Id == lastSelectedId) ||
                            ((windowManager.Objects[i] as ProductView) != null &&
                            ((ProductView)windowManager.Objects[i]).Id == lastSelectedId) ||
                            ((windowManager.Objects[i] as ShortView) != null &&
                            ((ShortView)windowManager.Objects[i]).Id == lastSelectedId)))
                        {
                            selectedObject = windowManager.Objects[i];
                            break;
                        }
                    }
                    // Assigned even when nothing matched, so a remembered id that no longer
                    // appears in the list leaves no preselection.
                    windowManager.SelectedObject = selectedObject;
                }

                // The manager is handed to the event's handler to be shown. The lines below read
                // DialogResult and then dispose the manager, so the handler must be done with the
                // window by the time this call returns.
                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(windowManager, null));

                Cursor = Cursors.WaitCursor;
                // Only OK changes anything. Any other result just disposes the manager and
                // restores the cursor.
                if (windowManager.DialogResult == DialogResult.OK)
                {
                    // The transaction is cleared before the pick is applied, for every kind that
                    // reaches this switch, including the fixed objects that do not otherwise touch
                    // the sale.
                    ClearTransaction();
                    switch (actionInfo.Action)
                    {
                        case ActionPadActionEnum.B2BCustomersList:
                            // The id to remember is read back from _b2bCustomer after SetCurrent,
                            // not taken from the pick itself. It therefore records what SetCurrent
                            // actually kept, or an empty string when no customer is current.
                            SetCurrent((B2BCustomerView)windowManager.SelectedObject, _currentContext, true);
                            SetLastSelectedId(actionInfo, (_b2bCustomer != null) ? _b2bCustomer.Id : string.Empty);
                            break;
                        case ActionPadActionEnum.B2CCustomersList:
                            SetCurrent((B2CCustomerView)windowManager.SelectedObject);
                            // As with the other sale kinds below, the remembered id is read from
                            // the product operation after SetCurrent, so it reflects the value
                            // SetCurrent stored.
                            SetLastSelectedId(actionInfo, _currentContext.ProductOperation.B2CCustomerId);
                            break;
                        case ActionPadActionEnum.CatalogList:
                            SetCurrent((CatalogView)windowManager.SelectedObject, true);
                            SetLastSelectedId(actionInfo, _currentContext.ProductOperation.CatalogId);
                            break;
                        case ActionPadActionEnum.PriceCategoryList:
                            SetCurrent((PriceCategoryView)windowManager.SelectedObject, true);
                            SetLastSelectedId(actionInfo, _currentContext.ProductOperation.PriceCategoryId);
                            break;
                        case ActionPadActionEnum.ProductCategoryList:
                            SetCurrent((ProductCategoryView)windowManager.SelectedObject, true);
                            SetLastSelectedId(actionInfo, _currentContext.ProductOperation.ProductCategoryId);
                            break;
                        case ActionPadActionEnum.ConsumerCategoryList:
                            SetCurrent((ConsumerCategoryView)windowManager.SelectedObject, true);
                            SetLastSelectedId(actionInfo, _currentContext.ProductOperation.ConsumerCategoryId);
                            break;
                        case ActionPadActionEnum.ValidityCategoryList:
                            SetCurrent((ValidityCategoryView)windowManager.SelectedObject, true);
                            SetLastSelectedId(actionInfo, _currentContext.ProductOperation.ValidityCategoryId);
                            break;
                        case ActionPadActionEnum.ProductsList:
                        case ActionPadActionEnum.ProductCategoriesList:
                        case ActionPadActionEnum.ProductChoicesList:
                        case ActionPadActionEnum.ProductVariantsList:
                        case ActionPadActionEnum.ProductConfigurationsList:
                            // All five product list actions apply the pick the same way and
                            // remember the product operation's ProductId.
                            SetCurrent((ProductView)windowManager.SelectedObject);
                            SetLastSelectedId(actionInfo, _currentContext.ProductOperation.ProductId);
                            break;
                        // The desk's fixed objects have no place in the sale: the pick is kept as
                        // the last selected one of its kind.
                        default:
                            // The fixed-object lists are the only other actions that create a
                            // window. Their pick is cast to BaseView only to read its Id.
                            SetLastSelectedId(actionInfo, ((BaseView)windowManager.SelectedObject).Id);
                            break;
                    }
                }
                // A new manager is built on every call and disposed here once its result has been
                // applied.
                windowManager.Dispose();
            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Maps an entry action to the selection action whose pad will be shown, possibly rewriting
        /// ReferenceIds, then writes that selection action into actionInfo.Action and computes the
        /// big action pad from the objects GetObjectsArray returns for it. When no mapping exists,
        /// nextAction stays Default and the pad is left as it is.
        /// </summary>
        private void ShowActionPad(ActionInfoView actionInfo)
        {
            Cursor = Cursors.WaitCursor;
            ActionPadActionEnum nextAction = ActionPadActionEnum.Default;
            switch (actionInfo.Action)
            {
                case ActionPadActionEnum.B2BCustomersEntry:
                    nextAction = ActionPadActionEnum.SelectExistingB2BCustomers;
                    // For B2B customers, the "$NONE$" entries are removed only when the login
                    // holds the B2B customer Change right. If the right check returns null or
                    // false, they stay in the list.
                    if (actionInfo.ReferenceIds != null)
                    {
                        ValidationView validation = B2BCustomerServiceManager.MyInstance.GetB2BCustomerRight
                            (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, B2BCustomerFunctionEnum.Change);
                        if (validation != null && validation.Value == true)
                        {
                            List<string> references = new List<string>(actionInfo.ReferenceIds);
                            // List.Remove deletes only the first occurrence, so the loop repeats
                            // until none is left. For example, ["A", "$NONE$", "B", "$NONE$"]
                            // becomes ["A", "B"].
                            while (references.Contains("$NONE$"))
                            {
                                references.Remove("$NONE$");
                            }
                            actionInfo.ReferenceIds = references.ToArray();
                        }
                    }
                    break;
                case ActionPadActionEnum.B2CCustomersEntry:
                    // B2C customer entry leaves ReferenceIds untouched, so any "$NONE$" entries
                    // are kept.
                    nextAction = ActionPadActionEnum.SelectExistingB2CCustomers;
                    break;
                case ActionPadActionEnum.CatalogEntry:
                    nextAction = ActionPadActionEnum.SelectCatalog;
                    // From here through ProductsEntry, the "$NONE$" entries are removed without
                    // any rights check.
                    if (actionInfo.ReferenceIds != null)
                    {
                        List<string> references = new List<string>(actionInfo.ReferenceIds);
                        while (references.Contains("$NONE$"))
                        {
                            references.Remove("$NONE$");
                        }
                        actionInfo.ReferenceIds = references.ToArray();
                    }
                    break;
                case ActionPadActionEnum.PriceCategoryEntry:
                    nextAction = ActionPadActionEnum.SelectPriceCategory;
                    if (actionInfo.ReferenceIds != null)
                    {
                        List<string> references = new List<string>(actionInfo.ReferenceIds);
                        while (references.Contains("$NONE$"))
                        {
                            references.Remove("$NONE$");
                        }
                        actionInfo.ReferenceIds = references.ToArray();
                    }
                    break;
                case ActionPadActionEnum.ProductCategoryEntry:
                    nextAction = ActionPadActionEnum.SelectProductCategory;
                    if (actionInfo.ReferenceIds != null)
                    {
                        List<string> references = new List<string>(actionInfo.ReferenceIds);
                        while (references.Contains("$NONE$"))
                        {
                            references.Remove("$NONE$");
                        }
                        actionInfo.ReferenceIds = references.ToArray();
                    }
                    break;
                case ActionPadActionEnum.ConsumerCategoryEntry:
                    nextAction = ActionPadActionEnum.SelectConsumerCategory;
                    if (actionInfo.ReferenceIds != null)
                    {
                        List<string> references = new List<string>(actionInfo.ReferenceIds);
                        while (references.Contains("$NONE$"))
                        {
                            references.Remove("$NONE$");
                        }
                        actionInfo.ReferenceIds = references.ToArray();
                    }
                    break;
                case ActionPadActionEnum.ValidityCategoryEntry:
                    nextAction = ActionPadActionEnum.SelectValidityCategory;
                    if (actionInfo.ReferenceIds != null)
                    {
                        List<string> references = new List<string>(actionInfo.ReferenceIds);
                        while (references.Contains("$NONE$"))
                        {
                            references.Remove("$NONE$");
                        }
                        actionInfo.ReferenceIds = references.ToArray();
                    }
                    break;
                case ActionPadActionEnum.ProductsEntry:
                    nextAction = ActionPadActionEnum.SelectProducts;
                    if (actionInfo.ReferenceIds != null)
                    {
                        List<string> references = new List<string>(actionInfo.ReferenceIds);
                        while (references.Contains("$NONE$"))
                        {
                            references.Remove("$NONE$");
                        }
                        actionInfo.ReferenceIds = references.ToArray();
                    }
                    break;
                case ActionPadActionEnum.ProductCategoriesEntry:
                case ActionPadActionEnum.ProductChoicesEntry:
                case ActionPadActionEnum.ProductVariantsEntry:
                case ActionPadActionEnum.ProductConfigurationsEntry:
                    nextAction = ActionPadActionEnum.SelectProducts;
                    // These four product entry actions share the product selection but drop all
                    // reference ids. GetObjectsArray below therefore receives the selection action
                    // with null ReferenceIds.
                    actionInfo.ReferenceIds = null;
                    break;
                // the desk's fixed objects (cash desks, printers, ..., reasons): the pad selects
                // with the selection of the kind
                default:
                    // A kind with no FixedObjectServiceManager entry leaves nextAction at Default,
                    // so no pad is computed for it.
                    if (FixedObjectServiceManager.Of(actionInfo.Action) != null)
                    {
                        nextAction = FixedObjectServiceManager.Of(actionInfo.Action).SelectAction;
                    }
                    break;
            }

            if (nextAction != ActionPadActionEnum.Default)
            {
                // The action is overwritten before GetObjectsArray runs. The objects it returns
                // are therefore those of the selection action, built from the cleaned
                // ReferenceIds.
                actionInfo.Action = nextAction;
                BaseView[] objects = GetObjectsArray(actionInfo);
                // Without a context or login, null is passed in place of the services login. The
                // pad is computed at the big size into CashDeskPad.
                HelperClass.ComputesActionPad(_currentContext != null && _currentContext.Login != null ?
                    _currentContext.Login.GetServicesLogin() : null, HelperClass.ActionPadTypeToComputeEnum.BigSizeActionPad, objects, nextAction, CashDeskPad, true);
            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Applies the object named by ReferenceIds[0]; any further ids are ignored. For each sale
        /// kind, "$NONE$" means no object; otherwise the object is loaded and validated. A rejected
        /// pick falls back to the current object of that kind when it differs, or to null. The
        /// result is then set as current and its Id (or "") is remembered.
        /// </summary>
        private void SelectObject(ActionInfoView actionInfo)
        {
            // Returns before touching the cursor when there is nothing to select or no context to
            // apply it to.
            if (actionInfo.ReferenceIds == null || actionInfo.ReferenceIds.Length == 0 || _currentContext == null)
            {
                return;
            }

            Cursor = Cursors.WaitCursor;
            // An action that matches none of these cases changes nothing but the cursor.
            switch (actionInfo.Action)
            {
                case ActionPadActionEnum.SelectExistingB2BCustomers:
                    B2BCustomerView b2bCustomer = null;
                    // A "$NONE$" first id skips the lookup. The customer stays null, and
                    // SetCurrent below clears the current B2B customer.
                    if (actionInfo.ReferenceIds[0] != "$NONE$")
                    {
                        b2bCustomer = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(_currentContext.Login, actionInfo.ReferenceIds[0]);
                    }
                    if (b2bCustomer != null)
                    {
                        // The validation message is shown whatever the outcome. Only an explicit
                        // false rejects the pick; a null validation lets it through.
                        ValidationView validation = B2BCustomerServiceManager.MyInstance.ValidateB2BCustomer
                            (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, b2bCustomer);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                        // Example: the current customer has Id "5" and the pick with Id "9" is
                        // rejected, so "5" is kept. If the rejected pick is "5" itself, or there
                        // is no current customer, the result is null and the current customer is
                        // cleared.
                        if (validation != null && validation.Value == false)
                        {
                            if (_b2bCustomer != null && b2bCustomer.Id != _b2bCustomer.Id)
                            {
                                b2bCustomer = _b2bCustomer;
                            }
                            else
                            {
                                b2bCustomer = null;
                            }
                        }
                    }
                    SetCurrent(b2bCustomer, _currentContext, true);
                    // An empty string is remembered when no customer remains or its Id is empty.
                    SetLastSelectedId(actionInfo, b2bCustomer != null && !string.IsNullOrEmpty(b2bCustomer.Id) ? b2bCustomer.Id : string.Empty);
                    break;
                case ActionPadActionEnum.SelectExistingB2CCustomers:
                    B2CCustomerView b2cCustomer = null;
                    // Same lookup, validation and fallback as for B2B customers, applied against
                    // _b2cCustomer.
                    if (actionInfo.ReferenceIds[0] != "$NONE$")
                    {
                        b2cCustomer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, actionInfo.ReferenceIds[0]);
                    }
                    if (b2cCustomer != null)
                    {
                        ValidationView validation = B2CCustomerServiceManager.MyInstance.ValidateB2CCustomer
                            (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, b2cCustomer);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                        if (validation != null && validation.Value == false)
                        {
                            if (_b2cCustomer != null && b2cCustomer.Id != _b2cCustomer.Id)
                            {
                                b2cCustomer = _b2cCustomer;
                            }
                            else
                            {
                                b2cCustomer = null;
                            }
                        }
                    }

                    // Bearbeite Kartendaten
                    if (!string.IsNullOrEmpty(_capturedCardId) && b2cCustomer != null)
                    {
                        // The captured card is applied only when a card id was captured and a
                        // customer survived validation. Its id becomes the data carrier view's id,
                        // with an empty second value.
                        DataCarrierView dataCarrierView = new DataCarrierView(_capturedCardId, string.Empty);
                        // Both data-carrier updates run inside one persistence bracket. Each step
                        // runs only while the latest validation is null or true. Example: if
                        // BeginPersistence succeeds and the transaction update returns false, the
                        // product-operation update is skipped and EndPersistence receives false.
                        ValidationView validation = TransactionServiceManager.MyInstance.BeginPersistence
                                (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                        if (validation == null || validation.Value == true)
                        {
                            validation = DataCarrierServiceManager.MyInstance.UpdateTransactionFromDataCarrier
                                (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction,
                                    _currentContext.ProductOperation, dataCarrierView);
                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                            // Raised after the transaction update whether it succeeded or not, so
                            // views bound to TransactionImage refresh.
                            OnPropertyChanged(new PropertyChangedEventArgs("TransactionImage"));
                            // The id is translated only when the transaction now carries exactly
                            // the captured card's id. The result of TranslateDataCarrierId is not
                            // checked.
                            if (!string.IsNullOrEmpty(_currentContext.Transaction.DataCarrierId) &&
                                _currentContext.Transaction.DataCarrierId == dataCarrierView.Id)
                            {
                                DataCarrierServiceManager.MyInstance.TranslateDataCarrierId
                                    (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction,
                                        _currentContext.ProductOperation, _currentContext.Transaction.DataCarrierId);
                            }
                        }
                        // The validation here is the one left by the transaction step, or by
                        // BeginPersistence when that step did not run.
                        if (validation == null || validation.Value == true)
                        {
                            validation = DataCarrierServiceManager.MyInstance.UpdateProductOperationFromDataCarrier
                                (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction,
                                    _currentContext.ProductOperation, dataCarrierView);
                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                            // Same rule as for the transaction: the id is translated only when the
                            // product operation now carries the captured card's id.
                            if (!string.IsNullOrEmpty(_currentContext.ProductOperation.DataCarrierId) &&
                                _currentContext.ProductOperation.DataCarrierId == dataCarrierView.Id)
                            {
                                DataCarrierServiceManager.MyInstance.TranslateDataCarrierId
                                    (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction,
                                        _currentContext.ProductOperation, _currentContext.ProductOperation.DataCarrierId);
                            }
                        }
                        // EndPersistence is called even when BeginPersistence failed. The flag is
                        // true only if the last validation was null or true, and its own result
                        // replaces validation.
                        validation = TransactionServiceManager.MyInstance.EndPersistence(validation == null || validation.Value == true);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                    }
                    // Ende: Bearbeite Kartendaten
                    SetCurrent(b2cCustomer);
                    // The remembered id reflects the customer after the fallback, not necessarily
                    // the one that was picked.
                    SetLastSelectedId(actionInfo, b2cCustomer != null && !string.IsNullOrEmpty(b2cCustomer.Id) ? b2cCustomer.Id : string.Empty);
                    break;
                case ActionPadActionEnum.SelectCatalog:
                    CatalogView catalog = null;
                    // Catalog selection follows the same "$NONE$", lookup, validation and fallback
                    // steps as the customers.
                    if (actionInfo.ReferenceIds[0] != "$NONE$")
                    {
                        catalog = ProductOperationServiceManager.MyInstance.GetCatalog(_currentContext.Login, actionInfo.ReferenceIds[0]);
                    }
                    if (catalog != null)
                    {
                        ValidationView validation = ProductOperationServiceManager.MyInstance.ValidateCatalog
                            (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, catalog);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                        if (validation != null && validation.Value == false)
                        {
                            if (_catalog != null && catalog.Id != _catalog.Id)
                            {
                                catalog = _catalog;
                            }
                            else
                            {
                                catalog = null;
                            }
                        }
                    }
                    SetCurrent(catalog, true);
                    SetLastSelectedId(actionInfo, catalog != null && !string.IsNullOrEmpty(catalog.Id) ? catalog.Id : string.Empty);
                    break;
                case ActionPadActionEnum.SelectPriceCategory:
                    PriceCategoryView priceCategory = null;
                    if (actionInfo.ReferenceIds[0] != "$NONE$")
                    {
                        priceCategory = ProductOperationServiceManager.MyInstance.GetPriceCategory(_currentContext.Login, actionInfo.ReferenceIds[0]);
                    }
                    if (priceCategory != null)
                    {
                        ValidationView validation = ProductOperationServiceManager.MyInstance.ValidatePriceCategory
                            (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, priceCategory);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                        if (validation != null && validation.Value == false)
                        {
                            if (_priceCategory != null && priceCategory.Id != _priceCategory.Id)
                            {
                                priceCategory = _priceCategory;
                            }
                            else
                            {
                                priceCategory = null;
                            }
                        }
                    }
                    // After the price category is applied, the context is refreshed with the
                    // preferred date, including when the price category ended up null.
                    SetCurrent(priceCategory, true);
                    SetLastSelectedId(actionInfo, priceCategory != null && !string.IsNullOrEmpty(priceCategory.Id) ? priceCategory.Id : string.Empty);
                    UpdateContextWithPreferredData(PreferredDataEnum.Date);
                    break;
                case ActionPadActionEnum.SelectProductCategory:
                    ProductCategoryView productCategory = null;
                    if (actionInfo.ReferenceIds[0] != "$NONE$")
                    {
                        productCategory = CashDeskServices.ProductOperationServiceManager.MyInstance.GetProductCategory(_currentContext.Login, actionInfo.ReferenceIds[0]);
                    }
                    if (productCategory != null)
                    {
                        ValidationView validation = ProductOperationServiceManager.MyInstance.ValidateProductCategory
                            (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, productCategory);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                        if (validation != null && validation.Value == false)
                        {
                            if (_productCategory != null && productCategory.Id != _productCategory.Id)
                            {
                                productCategory = _productCategory;
                            }
                            else
                            {
                                productCategory = null;
                            }
                        }
                    }
                    SetCurrent(productCategory, true);
                    SetLastSelectedId(actionInfo, productCategory != null && !string.IsNullOrEmpty(productCategory.Id) ? productCategory.Id : string.Empty);

                    // The product category is applied first, then the products left by the current
                    // categories are checked. If none remain, the consumer category is cleared and
                    // refilled from preferred data, and the products are recomputed. If still none
                    // remain, both the consumer and validity categories are cleared and refilled
                    // together.
                    ProductView[] products = ProductOperationServiceManager.MyInstance.GetProductsFromCategories
                        (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, ProductTypeFilterEnum.All);
                    if (products == null || products.Length <= 0)
                    {
                        // Clearing with false before UpdateContextWithPreferredData lets the
                        // preferred consumer category take its place.
                        SetCurrent((ConsumerCategoryView)null, false);
                        UpdateContextWithPreferredData(PreferredDataEnum.ConsumerCategory);
                        UpdateProductFromCategories();
                        products = ProductOperationServiceManager.MyInstance.GetProductsFromCategories
                            (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, ProductTypeFilterEnum.All);
                        if (products == null || products.Length <= 0)
                        {
                            // Second fallback: the validity category is released as well, and both
                            // are refilled from preferred data in one call.
                            SetCurrent((ConsumerCategoryView)null, false);
                            SetCurrent((ValidityCategoryView)null, false);
                            UpdateContextWithPreferredData(PreferredDataEnum.ValidityCategory | PreferredDataEnum.ConsumerCategory);
                            UpdateProductFromCategories();
                        }
                    }
                    break;
                case ActionPadActionEnum.SelectValidityCategory:
                    ValidityCategoryView validityCategory = null;
                    if (actionInfo.ReferenceIds[0] != "$NONE$")
                    {
                        validityCategory = ProductOperationServiceManager.MyInstance.GetValidityCategory(_currentContext.Login, actionInfo.ReferenceIds[0]);
                    }
                    if (validityCategory != null)
                    {
                        ValidationView validation = ProductOperationServiceManager.MyInstance.ValidateValidityCategory
                            (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, validityCategory);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                        if (validation != null && validation.Value == false)
                        {
                            if (_validityCategory != null && validityCategory.Id != _validityCategory.Id)
                            {
                                validityCategory = _validityCategory;
                            }
                            else
                            {
                                validityCategory = null;
                            }
                        }
                    }
                    SetCurrent(validityCategory, true);
                    SetLastSelectedId(actionInfo, validityCategory != null && !string.IsNullOrEmpty(validityCategory.Id) ? validityCategory.Id : string.Empty);
                    // Same check as for product categories, but with only one fallback step: the
                    // consumer category is cleared and refilled from preferred data, and the
                    // products are recomputed.
                    ProductView[] products2 = ProductOperationServiceManager.MyInstance.GetProductsFromCategories
                        (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, ProductTypeFilterEnum.All);
                    if (products2 == null || products2.Length <= 0)
                    {
                        SetCurrent((ConsumerCategoryView)null, false);
                        UpdateContextWithPreferredData(PreferredDataEnum.ConsumerCategory);
                        UpdateProductFromCategories();
                    }
                    break;
                case ActionPadActionEnum.SelectConsumerCategory:
                    ConsumerCategoryView consumerCategory = null;
                    if (actionInfo.ReferenceIds[0] != "$NONE$")
                    {
                        consumerCategory = ProductOperationServiceManager.MyInstance.GetConsumerCategory(_currentContext.Login, actionInfo.ReferenceIds[0]);
                    }
                    if (consumerCategory != null)
                    {
                        ValidationView validation = ProductOperationServiceManager.MyInstance.ValidateConsumerCategory
                            (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, consumerCategory);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                        if (validation != null && validation.Value == false)
                        {
                            if (_consumerCategory != null && consumerCategory.Id != _consumerCategory.Id)
                            {
                                consumerCategory = _consumerCategory;
                            }
                            else
                            {
                                consumerCategory = null;
                            }
                        }
                    }
                    // A consumer category pick is applied without any check of the remaining
                    // products.
                    SetCurrent(consumerCategory, true);
                    SetLastSelectedId(actionInfo, consumerCategory != null && !string.IsNullOrEmpty(consumerCategory.Id) ? consumerCategory.Id : string.Empty);
                    break;
                case ActionPadActionEnum.SelectProducts:
                    ProductView product = null;
                    if (actionInfo.ReferenceIds[0] != "$NONE$")
                    {
                        product = ProductOperationServiceManager.MyInstance.GetProduct(_currentContext.Login, actionInfo.ReferenceIds[0]);
                    }
                    if (product != null)
                    {
                        ValidationView validation = ProductOperationServiceManager.MyInstance.ValidateProduct
                            (_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, product);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);
                        if (validation != null && validation.Value == false)
                        {
                            if (_product != null && product.Id != _product.Id)
                            {
                                product = _product;
                            }
                            else
                            {
                                product = null;
                            }
                        }
                    }
                    // Unlike the category kinds, the product is applied through the
                    // single-argument SetCurrent overload.
                    SetCurrent(product);
                    SetLastSelectedId(actionInfo, product != null && !string.IsNullOrEmpty(product.Id) ? product.Id : string.Empty);
                    break;
                case ActionPadActionEnum.CashDeskSelection:
                case ActionPadActionEnum.PrinterSelection:
                case ActionPadActionEnum.TicketVendorSelection:
                case ActionPadActionEnum.TerminalSelection:
                case ActionPadActionEnum.UserSelection:
                case ActionPadActionEnum.ZoneSelection:
                case ActionPadActionEnum.FareClassSelection:
                case ActionPadActionEnum.StaffTypeSelection:
                case ActionPadActionEnum.BackdatingReasonSelection:
                case ActionPadActionEnum.ReprintReasonSelection:
                case ActionPadActionEnum.IndividualPriceReasonSelection:
                case ActionPadActionEnum.ReducedJourneyReasonSelection:
                    // The desk's fixed objects have no place in the sale: the pick, once its
                    // service takes it, is kept as the last selected one of its kind.
                    BaseView[] fixedObjects = GetObjectsArray(actionInfo);
                    // The remembered id comes from the first object GetObjectsArray returns for
                    // the action, not from ReferenceIds[0]. An empty string is stored when that
                    // call returns null or its first entry is null.
                    SetLastSelectedId(actionInfo, fixedObjects != null && fixedObjects[0] != null ? fixedObjects[0].Id : string.Empty);
                    break;
            }
            // The cursor is reset only on the paths that set it, that is, after the early return
            // has been passed.
            Cursor = Cursors.Default;
        }

        #endregion
    }
}
