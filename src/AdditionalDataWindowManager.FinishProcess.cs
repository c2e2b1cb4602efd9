/*
 * Steps back to an earlier input section of a partial dialog class, and commits everything the
 * dialog collected. GoToBack moves _currentControlContext to the nearest earlier section that has
 * a valid target, trying the sections in a fixed order. FinishProcess validates the current input
 * and opens a persistence session. It then sends product, payment, medium, cancellation and
 * attribute data to service singletons, closes the session and may start ticket issuing. Each
 * service result is shown and checked, and the first failure goes through EndFinishProcessError,
 * which ends the session as failed. Both methods read and change the same instance fields that
 * describe the current section and the pending operations.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Collections.Generic;
using TorvoZo.Resources;
using System.Windows.Forms;

using ResourcesTorvozoApplication = Torvozo.Application.Properties.Resources;
using ResourcesTorvozoPresentationLayer = Torvozo.PresentationLayer.Properties.Resources;
using ResourcesTorvozoServices = Torvozo.Services.Properties.Resources;
using ResourcesTorvozoCashDeskServices = Torvozo.CashDeskServices.Properties.Resources;
using ResourcesTorvozoCashDeskApplication = Torvozo.CashDeskApplication.Properties.Resources;
using ResourcesControl = TorvoZo.Resources.Properties.Resources;

using Torvozo.Services;
using Torvozo.CashDeskServices;
using Torvozo.CashDeskPresentationLayer;


namespace Torvozo.CashDeskApplication
{
    #region Class AdditionalDataWindowManager
    /// <summary>
    /// Class <c>AdditionalDataWindowManager</c>
    /// </summary>
    internal partial class AdditionalDataWindowManager : Torvozo.PresentationLayer.AdditionalDataWindowManager
    {
        #region Public methods
        /// <summary>
        /// Steps back to the nearest earlier section that has something to show. The sections are
        /// ordered TransactionAttribute, MainManualCancellation, VariableNumeric, MainMedium,
        /// PackageProducts, AdditionalProducts, SaleAttributes, AdditionalManualCancellation,
        /// AdditionalMedium, Attributes. Each case first tries an earlier item within its own
        /// section where it can, then falls back section by section toward TransactionAttribute
        /// until one call returns true. A context not listed in the switch does no search.
        /// </summary>
        public override void GoToBack()
        {
            this.Cursor = Cursors.WaitCursor;

            // The flag is raised for the whole search and cleared only after UpdateContext, so
            // code reached from the Set calls and from UpdateContext runs while it is still set.
            _goToBackMethodRunning = true;

            // The attribute being left is marked as no longer on its first presentation before the
            // search replaces the current one.
            if (this._currentAttribute != null)
            {
                this._currentAttribute.FirstPresentation = false;
            }

            // Turns true as soon as one Set call reports that it made a target current. Every
            // later fallback is guarded by it, so only the first success takes effect.
            bool finishSearch = false;

            switch (this._currentControlContext)
            {
                case CurrentControlContext.TransactionAttribute:
                    finishSearch = SetPreviousValidTransactionAttributeToCurrent();
                    break;
                // Example: in MainManualCancellation with no earlier cancellation item,
                // SetPreviousValidMainManualCancellationToCurrent returns false and the last valid
                // transaction attribute becomes current instead.
                case CurrentControlContext.MainManualCancellation:
                    finishSearch = SetPreviousValidMainManualCancellationToCurrent();
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidTransactionAttributeToCurrent();
                    }
                    break;
                // VariableNumeric has no previous-item search of its own, so it starts with the
                // last valid entry of the section before it.
                case CurrentControlContext.VariableNumeric:
                    finishSearch = SetLastValidMainManualCancellationToCurrent();
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidTransactionAttributeToCurrent();
                    }
                    break;
                case CurrentControlContext.MainMedium:
                    finishSearch = SetControlNumericVariationToCurrent();
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidMainManualCancellationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidTransactionAttributeToCurrent();
                    }
                    break;
                // Example: from PackageProducts with no main medium target, the numeric control is
                // tried next, then the last main cancellation, then the last transaction
                // attribute.
                case CurrentControlContext.PackageProducts:
                    finishSearch = SetControlMainMediumToCurrent();
                    if (!finishSearch)
                    {
                        finishSearch = SetControlNumericVariationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidMainManualCancellationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidTransactionAttributeToCurrent();
                    }
                    break;
                case CurrentControlContext.AdditionalProducts:
                    finishSearch = SetControlPackageProductToCurrent();
                    if (!finishSearch)
                    {
                        finishSearch = SetControlMainMediumToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlNumericVariationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidMainManualCancellationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidTransactionAttributeToCurrent();
                    }
                    break;
                // From SaleAttributes onward, the previous-item search is followed by the
                // additional product, package, main medium and numeric sections. These are entered
                // through SetControl calls rather than a last-valid search, before the two list
                // sections at the start.
                case CurrentControlContext.SaleAttributes:
                    finishSearch = SetPreviousValidSaleAttributeToCurrent();
                    if (!finishSearch)
                    {
                        finishSearch = SetControlAdditionalProductToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlPackageProductToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlMainMediumToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlNumericVariationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidMainManualCancellationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidTransactionAttributeToCurrent();
                    }
                    break;
                // AdditionalManualCancellation first looks for an earlier cancellation in its own
                // list, then for the last valid sale attribute, then continues down the same chain
                // as SaleAttributes.
                case CurrentControlContext.AdditionalManualCancellation:
                    finishSearch = SetPreviousValidAdditionalManualCancellationToCurrent();
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidSaleAttributeToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlAdditionalProductToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlPackageProductToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlMainMediumToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlNumericVariationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidMainManualCancellationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidTransactionAttributeToCurrent();
                    }
                    break;
                // AdditionalMedium adds one more step in front: the last valid additional manual
                // cancellation, before the sale attributes.
                case CurrentControlContext.AdditionalMedium:
                    finishSearch = SetPreviousValidAdditionalMediumToCurrent();
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidAdditionalManualCancellationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidSaleAttributeToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlAdditionalProductToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlPackageProductToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlMainMediumToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetControlNumericVariationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidMainManualCancellationToCurrent();
                    }
                    if (!finishSearch)
                    {
                        finishSearch = SetLastValidTransactionAttributeToCurrent();
                    }
                    break;
                // Attributes only falls back into the earlier sections when a product operation, a
                // product operation array or a payment operation is pending. Otherwise only a
                // previous attribute is tried, and finishSearch may stay false.
                case CurrentControlContext.Attributes:
                    finishSearch = SetPreviousValidAttributeToCurrent();
                    if ((_productOperation != null || _productOperationArray != null || _paymentOperation != null))
                    {
                        if (!finishSearch)
                        {
                            finishSearch = SetLastValidAdditionalMediumToCurrent();
                        }
                        if (!finishSearch)
                        {
                            finishSearch = SetLastValidAdditionalManualCancellationToCurrent();
                        }
                        if (!finishSearch)
                        {
                            finishSearch = SetLastValidSaleAttributeToCurrent();
                        }
                        if (!finishSearch)
                        {
                            finishSearch = SetControlAdditionalProductToCurrent();
                        }
                        if (!finishSearch)
                        {
                            finishSearch = SetControlPackageProductToCurrent();
                        }
                        if (!finishSearch)
                        {
                            finishSearch = SetControlMainMediumToCurrent();
                        }
                        if (!finishSearch)
                        {
                            finishSearch = SetControlNumericVariationToCurrent();
                        }
                        if (!finishSearch)
                        {
                            finishSearch = SetLastValidMainManualCancellationToCurrent();
                        }
                        if (!finishSearch)
                        {
                            finishSearch = SetLastValidTransactionAttributeToCurrent();
                        }
                    }
                    break;
            }

            // Runs after the search, so it invalidates the attribute that is now current, in the
            // context that is now current.
            if (this._currentAttribute != null)
            {
                this.InvalidateAttribute(_currentControlContext, _currentAttribute);
            }

            // The dialog is refreshed for the resulting context even when no search succeeded.
            this.UpdateContext();

            _goToBackMethodRunning = false;

            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Returns true only when every service call succeeded, any session opened here ended well,
        /// and the dialog was closed through EndProcessOnClosing. It returns false when the current
        /// input does not validate, when a sale attribute step moved on to the next attribute, or
        /// after any failure. withSkip is passed on to ValidAttribute and GoToNext.
        /// </summary>
        public override bool FinishProcess(bool withSkip)
        {

            // Collects every mandatory, package and additional product operation handled below, so
            // that tickets can be issued for each of them after the session ends.
            List<ProductOperationView> additionalMediaProductOperationList = new List<ProductOperationView>();
            // Used only when _useExtendedProductOperationAdding is set for a single product. Keys
            // are the operations to add, and each value starts null and later receives that
            // operation's attributes. All of it is sent in one AddProductOperations call near the
            // end.
            Dictionary<ProductOperationView, List<AttributeView>> extendedProductOperationDictionary = new Dictionary<ProductOperationView, List<AttributeView>>();

            // Nothing is sent and the dialog stays open when the current input does not validate.
            if (this.ValidAttribute(withSkip))
            {
                // For a single product in the SaleAttributes context, the current sale attribute
                // is sent on its own before the batch below.
                if (_productOperation != null && _currentControlContext == CurrentControlContext.SaleAttributes)
                {
                    // Each attribute is copied into a new AttributeView with a fresh GUID as id,
                    // the type's text and id, the value and an additional product index of 0. A
                    // skipped value is sent as null instead of whatever Value holds, and the same
                    // pattern recurs for every attribute sent below.
                    AttributeView attributeTemp = new AttributeView(Guid.NewGuid().ToString(), _currentAttribute.AttributeTypeView.StringRepresentation, _currentAttribute.AttributeTypeView.Id, _currentAttribute.Value, 0);

                    if (_currentAttribute.ValueSkipped)
                    {
                        attributeTemp.Value = null;
                    }

                    // GetProductOperations supplies the operations this sale attribute is sent
                    // with.
                    ValidationView validationView = ProductAdditionalDataServiceManager.MyInstance.SetSaleAttribute(_context.Login, _context.Shift, _context.Transaction, this.GetProductOperations(), attributeTemp);

                    // Every service result is passed to ShowValidationViewMessage before it is
                    // checked. A null result counts as success throughout the method.
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

                    if (validationView != null && !validationView.Value)
                    {
                        return false;
                    }

                    // The attribute array is rebuilt after the sale attribute is sent. If any
                    // valid attribute remains, the dialog advances to it and returns false instead
                    // of finishing.
                    this.InitializeAttributesArray();
                    if (this.ExistValidAttribute())
                    {
                        this.GoToNext(withSkip);
                        return false;
                    }
                }
                this.Cursor = Cursors.WaitCursor;

                this.DialogResult = DialogResult.OK;

                // Holds the result of the latest service call. It is reused for every call and
                // stays null if no call runs.
                ValidationView isPersistenceStarted = null;

                // A session is opened only when the dialog handles neither a product operation
                // array nor a list of attribute types. EndFinishProcessError and the
                // EndPersistence call below test the same condition, so a session opened here is
                // also closed by this method on every path that returns.
                if (_productOperationArray == null && _attributeTypeViews == null)
                {
                    isPersistenceStarted = TransactionServiceManager.MyInstance.BeginPersistence(_context.Login, _context.Shift, _context.Transaction);

                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                    if ((isPersistenceStarted != null && !isPersistenceStarted.Value))
                    {
                        return EndFinishProcessError(isPersistenceStarted);
                    }
                }


                // Transaction-level attributes are sent for a single product or a payment, but not
                // for a product operation array.
                if (_productOperation != null || _paymentOperation != null)
                {
                    if (_transactionArray != null)
                    {
                        // Null slots and attributes without a type are skipped, so the array may
                        // hold gaps.
                        for (int k = 0; k < _transactionArray.GetLength(0); k++)
                        {
                            if (_transactionArray[k] != null)
                            {
                                Attribute attribute = _transactionArray[k];

                                if (attribute.AttributeTypeView != null)
                                {
                                  
                                    AttributeView attributeTemp = new AttributeView(Guid.NewGuid().ToString(),
                                        attribute.AttributeTypeView.StringRepresentation,
                                        attribute.AttributeTypeView.Id, 
                                        attribute.Value,
                                        0);

                                    if (attribute.ValueSkipped)
                                    {
                                        attributeTemp.Value = null;
                                    }

                                    // Each transaction attribute gets its own call, and the first
                                    // failed result ends the session through
                                    // EndFinishProcessError.
                                    isPersistenceStarted = TransactionAdditionalDataServiceManager.MyInstance.AddTransactionAttribute(_context.Login, _context.Shift, _context.Transaction, attributeTemp);

                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                                    if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                                    {
                                        return EndFinishProcessError(isPersistenceStarted);
                                    }
                                }
                            }
                        }
                    }
                }

                // Only one of the four branches runs, chosen in the order single product, payment,
                // product operation array, attribute type list.
                if (_productOperation != null)
                {

                    // In the VariableNumeric context the unit price is sent first and the current
                    // attribute follows as the price variation. The amount is recalculated locally
                    // afterwards.
                    if (_currentControlContext == CurrentControlContext.VariableNumeric)
                    {
                        isPersistenceStarted = ProductOperationServiceManager.MyInstance.SetProductUnitPrice(_context.Login, _context.Shift, _context.Transaction, _productOperation);

                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                        if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                        {
                            return EndFinishProcessError(isPersistenceStarted);
                        }

                        AttributeView attributeTemp = new AttributeView(Guid.NewGuid().ToString(), _currentAttribute.AttributeTypeView.StringRepresentation, _currentAttribute.AttributeTypeView.Id, _currentAttribute.Value, 0);

                        if (_currentAttribute.ValueSkipped)
                        {
                            attributeTemp.Value = null;
                        }

                        isPersistenceStarted = ProductAdditionalDataServiceManager.MyInstance.SetProductUnitPriceVariation(_context.Login, _context.Shift, _context.Transaction, _productOperation, attributeTemp);

                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                        if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                        {
                            return EndFinishProcessError(isPersistenceStarted);
                        }

                        // The amount follows the unit price just set; for example, Quantity 3 at
                        // UnitPrice 2.50 gives Amount 7.50.
                        _productOperation.Amount = _productOperation.Quantity * _productOperation.UnitPrice;
                    }
                    
                    // In extended mode the product is only registered here, with no attributes
                    // yet, and is sent later together with them. Otherwise it is added to the
                    // transaction at once.
                    if (_useExtendedProductOperationAdding)
                    {
                         extendedProductOperationDictionary[_productOperation] = null;
                    }
                    else
                    {
                        isPersistenceStarted = TransactionServiceManager.MyInstance.AddProductOperation(_context.Login, _context.Shift, _context.Transaction, _productOperation);

                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                        if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                        {
                            return EndFinishProcessError(isPersistenceStarted);
                        }
                    }

                    #region Add ProductOperationType attribute

                    // Main manual cancellation attributes are sent for the product operation each
                    // attribute carries, with the same null-slot and missing-type skips as the
                    // transaction attributes.
                    if (_mainManualCancellationArray != null)
                    {
                        for (int k = 0; k < _mainManualCancellationArray.GetLength(0); k++)
                        {
                            if (_mainManualCancellationArray[k] != null)
                            {
                                Attribute attribute = _mainManualCancellationArray[k];

                                if (attribute.AttributeTypeView != null)
                                {
                                    AttributeView attributeTemp = new AttributeView(Guid.NewGuid().ToString(),
                                        attribute.AttributeTypeView.StringRepresentation,
                                        attribute.AttributeTypeView.Id, 
                                        attribute.Value,
                                        0);

                                    if (attribute.ValueSkipped)
                                    {
                                        attributeTemp.Value = null;
                                    }

                                    isPersistenceStarted = ProductAdditionalDataServiceManager.MyInstance.AddProductOperationTypeAttribute(_context.Login, _context.Shift, _context.Transaction, attribute.ProductOperationView, attributeTemp);

                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                                    if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                                    {
                                        return EndFinishProcessError(isPersistenceStarted);
                                    }
                                }
                            }
                        }
                    }


                    // The main medium attribute is sent only when it has a type, and a skipped
                    // value goes out as null.
                    if (_mainMedium != null && _mainMedium.AttributeTypeView != null)
                    {
                            AttributeView attributeTemp = new AttributeView(Guid.NewGuid().ToString(), _mainMedium.AttributeTypeView.StringRepresentation, _mainMedium.AttributeTypeView.Id, _mainMedium.Value, 0);

                            if (_mainMedium.ValueSkipped)
                            {
                                attributeTemp.Value = null;
                            }

                            // SetProductMedium receives the product operation stored on the medium
                            // attribute, not _productOperation itself.
                            isPersistenceStarted = ProductAdditionalDataServiceManager.MyInstance.SetProductMedium(_context.Login, _context.Shift, _context.Transaction, _mainMedium.ProductOperationView, attributeTemp);

                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                            if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                            {
                                return EndFinishProcessError(isPersistenceStarted);
                            }
                    }
                    #endregion

                    // Get all selection checked
                    #region Reserved for main medium sale
                    this.UpdateControlPackageProductsLists(false);
                    // Runs right after the package list refresh and before any of the product
                    // lists below are read.
                    this.UpdateControlAdditionalProductsLists(false);
                    #endregion

                    #region MainMedium
                    // Mandatory main-medium products are always added one by one with
                    // AddProductOperation, even in extended mode. They are not scaled, get no
                    // additional medium and are not collected for ticket issuing.
                    if (_mainMediumMandatory != null && _mainMediumMandatory.Count > 0)
                    {
                        foreach (ProductOperationView productOperation in _mainMediumMandatory)
                        {
                            isPersistenceStarted = TransactionServiceManager.MyInstance.AddProductOperation(_context.Login, _context.Shift, _context.Transaction, productOperation);

                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                            if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                            {
                                return EndFinishProcessError(isPersistenceStarted);
                            }
                        }
                    }
                    #endregion

                    #region Mandatory products of additional products list

                    // Mandatory products of the additional products list are scaled, then
                    // registered or added like the main product, given an additional medium and
                    // collected for ticket issuing.
                    if (_mandatoryProductsList != null && _mandatoryProductsList.Count > 0)
                    {
                        foreach (ProductOperationView productOperation in _mandatoryProductsList)
                        {
                            // The quantity is multiplied by QuantityPerMainProduct and written
                            // back onto the same object; for example, Quantity 2 with 3 per main
                            // product becomes 6.
                            productOperation.Quantity = productOperation.Quantity * productOperation.QuantityPerMainProduct;

                            if (_useExtendedProductOperationAdding)
                            {
                                extendedProductOperationDictionary[productOperation] = null;
                            }
                            else
                            {
                                isPersistenceStarted = TransactionServiceManager.MyInstance.AddProductOperation(_context.Login, _context.Shift, _context.Transaction, productOperation);

                                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                                if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                                {
                                    return EndFinishProcessError(isPersistenceStarted);
                                }
                            }

                            #region Save MedMedia

                            // The second argument is true for every product handled in the
                            // single-product branch and false only in the product operation array
                            // branch.
                            isPersistenceStarted = this.SaveAdditionalMedium(productOperation, true);

                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                            if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                            {
                                return EndFinishProcessError(isPersistenceStarted);
                            }
                            
                            #endregion

                            // An operation is collected only after both its add or registration
                            // and its medium save succeeded.
                            additionalMediaProductOperationList.Add(productOperation);
                        }
                    }

                    #endregion

                    #region Selected possible package products

                    // Package products are keyed by their package operation. The package is scaled
                    // and added first, then each of its contents.
                    if (_packageProductsControlManager != null && _selectedPossiblePackageProducts != null && _selectedPossiblePackageProducts.Count > 0)
                    {
                        foreach (ProductOperationView mainProductOperation in _selectedPossiblePackageProducts.Keys)
                        {
                            // Example for the package itself: Quantity 2 with
                            // QuantityPerMainProduct 1 stays 2, and UnitPrice 10 gives Amount 20.
                            int mainQuantity = mainProductOperation.Quantity;
                            mainProductOperation.Quantity = mainProductOperation.Quantity * mainProductOperation.QuantityPerMainProduct;
                            mainProductOperation.UnitPrice = mainProductOperation.UnitPrice;
                            mainProductOperation.Amount = mainProductOperation.Quantity * mainProductOperation.UnitPrice;

                            if (_useExtendedProductOperationAdding)
                            {
                                extendedProductOperationDictionary[mainProductOperation] = null;
                            }
                            else
                            {
                                isPersistenceStarted = TransactionServiceManager.MyInstance.AddProductOperation(_context.Login, _context.Shift, _context.Transaction, mainProductOperation);

                                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                                if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                                {
                                    return EndFinishProcessError(isPersistenceStarted);
                                }
                            }

                            #region Save MedMedia

                            isPersistenceStarted = this.SaveAdditionalMedium(mainProductOperation, true);

                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                            if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                            {
                                return EndFinishProcessError(isPersistenceStarted);
                            }

                            #endregion

                            additionalMediaProductOperationList.Add(mainProductOperation);

                            // Package contents are scaled by the package's quantity before its scaling: their
                            // Quantity already counts the package's per-main (the products control sets it so).
                            // For example, package 2 × content Quantity 3 × per-main 1 = 6 units.
                            if (_selectedPossiblePackageProducts[mainProductOperation] != null && _selectedPossiblePackageProducts[mainProductOperation].Count > 0)
                            {
                                foreach (ProductOperationView productOperation in _selectedPossiblePackageProducts[mainProductOperation])
                                {
                                    productOperation.Quantity = mainQuantity * productOperation.Quantity * productOperation.QuantityPerMainProduct;
                                    productOperation.UnitPrice = productOperation.UnitPrice;
                                    // The amount follows the new quantity; for example, 6 units at
                                    // UnitPrice 4 give 24.
                                    productOperation.Amount = productOperation.Quantity * productOperation.UnitPrice;

                                    if (_useExtendedProductOperationAdding)
                                    {
                                        extendedProductOperationDictionary[productOperation] = null;
                                    }
                                    else
                                    {
                                        isPersistenceStarted = TransactionServiceManager.MyInstance.AddProductOperation(_context.Login, _context.Shift, _context.Transaction, productOperation);

                                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                                        if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                                        {
                                            return EndFinishProcessError(isPersistenceStarted);
                                        }
                                    }

                                    #region Save MedMedia

                                    isPersistenceStarted = this.SaveAdditionalMedium(productOperation, true);

                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                                    if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                                    {
                                        return EndFinishProcessError(isPersistenceStarted);
                                    }

                                    #endregion

                                    additionalMediaProductOperationList.Add(productOperation);
                                }
                            }
                        }
                    }
                #endregion

                    #region Save product operation additional products
                    // Products chosen from the additional products list get the same scaling, add,
                    // medium save and collection as package contents, without a package factor.
                    if (_additionalProductsControlManager != null && _selectedPossibleProducts != null && _selectedPossibleProducts.Count > 0)
                    {
                        foreach (ProductOperationView productOperation in _selectedPossibleProducts)
                        {
                            // Example: Quantity 1 with QuantityPerMainProduct 2 becomes 2, and at
                            // UnitPrice 5 the Amount is 10.
                            productOperation.Quantity = productOperation.Quantity * productOperation.QuantityPerMainProduct;
                            productOperation.UnitPrice = productOperation.UnitPrice;
                            productOperation.Amount = productOperation.Quantity * productOperation.UnitPrice;

                            if (_useExtendedProductOperationAdding)
                            {
                                extendedProductOperationDictionary[productOperation] = null;
                            }
                            else
                            {
                                isPersistenceStarted = TransactionServiceManager.MyInstance.AddProductOperation(_context.Login, _context.Shift, _context.Transaction, productOperation);

                                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                                if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                                {
                                    return EndFinishProcessError(isPersistenceStarted);
                                }
                            }

                            #region Save MedMedia

                            isPersistenceStarted = this.SaveAdditionalMedium(productOperation, true);

                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                            if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                            {
                                return EndFinishProcessError(isPersistenceStarted);
                            }

                            #endregion

                            additionalMediaProductOperationList.Add(productOperation);
                        }
                    }
                    #endregion

                    #region Add additional Manual cancellation attribute

                    // Additional manual cancellation attributes use the same call as the main ones
                    // and run after all products above have been added or registered.
                    if (_additionalManualCancellationArray != null)
                    {
                        for (int k = 0; k < _additionalManualCancellationArray.GetLength(0); k++)
                        {
                            if (_additionalManualCancellationArray[k] != null)
                            {
                                Attribute attribute = _additionalManualCancellationArray[k];

                                if (attribute.AttributeTypeView != null)
                                {
                                    AttributeView attributeTemp = new AttributeView(Guid.NewGuid().ToString(),
                                        attribute.AttributeTypeView.StringRepresentation,
                                        attribute.AttributeTypeView.Id,
                                        attribute.Value,
                                        0);

                                    if (attribute.ValueSkipped)
                                    {
                                        attributeTemp.Value = null;
                                    }

                                    isPersistenceStarted = ProductAdditionalDataServiceManager.MyInstance.AddProductOperationTypeAttribute(_context.Login, _context.Shift, _context.Transaction, attribute.ProductOperationView, attributeTemp);

                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                                    if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                                    {
                                        return EndFinishProcessError(isPersistenceStarted);
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                }
                else if (_paymentOperation != null)
                {
                    // In VariableNumeric, the payment is reset to the amounts captured initially
                    // before rounding rules are applied, so the rules start from those captured
                    // values.
                    if (_currentControlContext == CurrentControlContext.VariableNumeric)
                    {
                        // The target total is the initial main-currency amount plus the initial
                        // difference; for example, 100.00 + 0.03 = 100.03.
                        decimal totalAmount = _initialPaymentAmountInMainCurrency + _initialPaymentDifferenceInMainCurrency;

                        _paymentOperation.Amount = _initialPaymentAmount;
                        _paymentOperation.AmountInMainCurrency = _initialPaymentAmountInMainCurrency;
                        _paymentOperation.AmountDifferenceInMainCurrency = _initialPaymentDifferenceInMainCurrency;

                        isPersistenceStarted = PaymentOperationServiceManager.MyInstance.ApplyPaymentOperationRoundingRules(_context.Login, _context.Shift, _context.Transaction, _paymentOperation, totalAmount);

                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                        if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                        {
                            return EndFinishProcessError(isPersistenceStarted);
                        }

                        AttributeView attributeTemp = new AttributeView(Guid.NewGuid().ToString(), _currentAttribute.AttributeTypeView.StringRepresentation, _currentAttribute.AttributeTypeView.Id, _currentAttribute.Value, 0);

                        if (_currentAttribute.ValueSkipped)
                        {
                            attributeTemp.Value = null;
                        }

                        // The current attribute is then recorded as the payment amount variation,
                        // with a skipped value sent as null.
                        isPersistenceStarted = PaymentAdditionalDataServiceManager.MyInstance.SetPaymentAmountVariation(_context.Login, _context.Shift, _context.Transaction, _paymentOperation, attributeTemp);

                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                        if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                        {
                            return EndFinishProcessError(isPersistenceStarted);
                        }
                    }


                    // The payment operation itself is added in every payment case, after any
                    // variation handling.
                    isPersistenceStarted = TransactionServiceManager.MyInstance.AddPaymentOperation(_context.Login, _context.Shift, _context.Transaction, _paymentOperation);

                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                    if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                    {
                        return EndFinishProcessError(isPersistenceStarted);
                    }
                }
                else if (_productOperationArray != null)
                {
                    // For a product operation array, no operation is added and no session was
                    // opened here. Only each operation's additional medium is saved, with false as
                    // the second argument.
                    if (_productOperationArray.Length > 0)
                    {
                        foreach (ProductOperationView productOperation in _productOperationArray)
                        {
                            #region Save MedMedia

                            isPersistenceStarted = this.SaveAdditionalMedium(productOperation, false);

                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                            if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                            {
                                return EndFinishProcessError(isPersistenceStarted);
                            }
                            #endregion

                        }
                    }
                }
                else if (_attributeTypeViews != null)
                {
                    // In attribute-type mode nothing is sent to a service. A fresh result list
                    // collects the AttributeViews built below.
                    _attributeViewResult = new BindingList<AttributeView>();
                }

                #region Add other attributes
                // Every non-null cell of the two-dimensional attribute array is sent or collected.
                // The target is the first matching case in the order product or product array,
                // payment, B2B customer, attribute types, transaction attribute modification.
                if (_attributesArray != null)
                {
                    for (int i = 0; i < _attributesArray.GetLength(0); i++)
                    {
                        for (int j = 0; j < _attributesArray.GetLength(1); j++)
                        {
                            if (_attributesArray[i, j] != null)
                            {
                                Attribute attribute = _attributesArray[i, j];

                                // The index is 1-based; for example, AdditionalProductQuantity -3,
                                // IndexQuantity 1 and IndexAdditionalProductQuantity 2 give 3 × 1
                                // + 2 + 1 = 6. Math.Abs drops the sign. With non-negative indexes
                                // the result is at least 1, unlike the 0 used for the other
                                // attributes in this method.
                                int indexAdditionalProduct = Math.Abs(attribute.AdditionalProductQuantity) * attribute.IndexQuantity + attribute.IndexAdditionalProductQuantity + 1;

                                if (attribute.AttributeTypeView != null)
                                {
                                    AttributeView attributeTemp = new AttributeView(Guid.NewGuid().ToString(),
                                        attribute.AttributeTypeView.StringRepresentation,
                                        attribute.AttributeTypeView.Id,
                                        attribute.Value, indexAdditionalProduct);

                                    if (attribute.ValueSkipped)
                                    {
                                        attributeTemp.Value = null;
                                    }

                                    #region Persist attribute
                                    if (_productOperation != null || _productOperationArray != null)
                                    {
                                        // In extended mode an attribute is appended to its product
                                        // operation's list, which is created on first use. An
                                        // attribute whose operation is not a key in the dictionary
                                        // is not collected.
                                        if (_productOperation != null && _useExtendedProductOperationAdding)
                                        {
                                            if (attribute.ProductOperationView != null && extendedProductOperationDictionary.ContainsKey(attribute.ProductOperationView))
                                            {
                                                if (extendedProductOperationDictionary[attribute.ProductOperationView] == null)
                                                {
                                                    extendedProductOperationDictionary[attribute.ProductOperationView] = new List<AttributeView>();
                                                }

                                                extendedProductOperationDictionary[attribute.ProductOperationView].Add(attributeTemp);
                                            }
                                        }
                                        else
                                        {
                                            // Otherwise, including product operation array mode,
                                            // each attribute is sent at once with its computed
                                            // index.
                                            isPersistenceStarted = ProductAdditionalDataServiceManager.MyInstance.AddProductAttribute(_context.Login, _context.Shift, _context.Transaction, attribute.ProductOperationView, indexAdditionalProduct, attributeTemp);
                                        }
                                    }
                                    else if (_paymentOperation != null)
                                    {
                                        isPersistenceStarted = PaymentAdditionalDataServiceManager.MyInstance.AddPaymentAttribute(_context.Login, _context.Shift, _context.Transaction, attribute.PaymentOperationView, attributeTemp);
                                    }
                                    else if (_b2bCustomer != null)
                                    {
                                        // The B2B customer attribute is sent with the context's
                                        // product operation alongside the customer view.
                                        isPersistenceStarted = B2BCustomerAdditionalDataServiceManager.MyInstance.AddB2BCustomerAttribute(_context.Login, _context.Shift, _context.Transaction, _context.ProductOperation, attribute.B2BCustomerView, attributeTemp);
                                    }
                                    else if (_attributeTypeViews != null)
                                    {
                                        _attributeViewResult.Add(attributeTemp);
                                    }
                                    else if (_transactionAttributesModification)
                                    {
                                        isPersistenceStarted = TransactionAdditionalDataServiceManager.MyInstance.AddTransactionAttribute(_context.Login, _context.Shift, _context.Transaction, attributeTemp);
                                    }

                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                                    if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                                    {
                                        return EndFinishProcessError(isPersistenceStarted);
                                    }
                                    #endregion
                                }
                            }
                        }
                    }
                }
                #endregion

                #region Add extended product operations
                // Each registered operation becomes one ExtendedProductOperationView. An operation
                // without attributes gets null AttributeViews, and an empty dictionary sends a
                // null array.
                if (_productOperation != null && _useExtendedProductOperationAdding)
                {
                    List<ExtendedProductOperationView> extendedProductOperationList = new List<ExtendedProductOperationView>();

                    foreach (ProductOperationView productOperation in extendedProductOperationDictionary.Keys)
                    {
                        ExtendedProductOperationView extendedProductOperationView = new ExtendedProductOperationView();
                        extendedProductOperationView.ProductOperation = productOperation;
                        extendedProductOperationView.AttributeViews = extendedProductOperationDictionary[productOperation] != null && extendedProductOperationDictionary[productOperation].Count > 0 ? extendedProductOperationDictionary[productOperation].ToArray() : null;
                        extendedProductOperationList.Add(extendedProductOperationView);
                    }

                    ExtendedProductOperationView[] extendedProductOperationArray = extendedProductOperationList.Count > 0 ? extendedProductOperationList.ToArray() : null;

                    // All registered product operations and their attributes reach the transaction
                    // in this single call, after every attribute has been collected.
                    isPersistenceStarted = TransactionServiceManager.MyInstance.AddProductOperations(_context.Login, _context.Shift, _context.Transaction, extendedProductOperationArray);

                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                    if (isPersistenceStarted != null && !isPersistenceStarted.Value)
                    {
                       return EndFinishProcessError(isPersistenceStarted);
                    }
                }
                #endregion

                this.Cursor = Cursors.Default;

                if (_productOperationArray == null && _attributeTypeViews == null)
                {
                    // Every failure returns earlier, so this passes true on each path that reaches
                    // it, and the session's own result then decides success.
                    isPersistenceStarted = TransactionServiceManager.MyInstance.EndPersistence(isPersistenceStarted == null || isPersistenceStarted.Value);

                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, isPersistenceStarted);

                    // Tickets are issued only for a single product, after the session ended well,
                    // and when ForceIssuing is set or IssuingManager reports an automatic end of
                    // operation. The main product comes first, then each collected product in the
                    // order it was added.
                    if (isPersistenceStarted == null || isPersistenceStarted.Value)
                    {
                        if (_productOperation != null)
                        {
                            if (this.ForceIssuing || IssuingManager.IsAutomaticEndOfOperation(_context))
                            {
                                IssuingManager.StartTicketsIssuing(_context, _productOperation);

                                if (additionalMediaProductOperationList != null && additionalMediaProductOperationList.Count > 0)
                                {
                                    foreach (ProductOperationView productOperation in additionalMediaProductOperationList)
                                    {
                                        IssuingManager.StartTicketsIssuing(_context, productOperation);
                                    }
                                }
                            }
                        }
                    }
                } 

                // When no session was opened, isPersistenceStarted still holds the last service
                // result, which was null or successful, so the dialog closes and true is returned.
                if (isPersistenceStarted == null || isPersistenceStarted.Value)
                {
                    this.EndProcessOnClosing();

                    return true;
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// This is the common failure exit. It restores the cursor, ends an open session with false
        /// (same condition as BeginPersistence) and shows that result. It then closes the dialog
        /// through EndProcessOnClosing and always returns false, whatever EndPersistence answers.
        /// </summary>
        private bool EndFinishProcessError(ValidationView validationView)
        {
            this.Cursor = Cursors.Default;

            if (_productOperationArray == null && _attributeTypeViews == null)
            {
                validationView = TransactionServiceManager.MyInstance.EndPersistence(false);
                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
            }
            this.EndProcessOnClosing();
            return false;
        }


        #endregion

    }
    #endregion
}
