/*
 * Drives the attribute-entry steps of an additional-data window: a cursor held in
 * _currentLineIndex and _currentColumnIndex walks a two-dimensional grid of attributes, and each
 * move makes the found attribute and its control current through SetNewContext. SetNewContext
 * moves the UpdateHaveToInitialize handler from the old control to the new one, so every click,
 * key press or product-list change on the current control is handled by that method for the active
 * context. Depending on the context, the handler stores default values, reprices a product or
 * payment operation, or rebuilds product lists. ValidAttribute checks the current entry against
 * the service managers and shows any message before the step may be left.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.ComponentModel;

using TorvoZo.Windows.Forms;
using Torvozo.Internationalization;
using Torvozo.Services;
using Torvozo.Helpers;
using Torvozo.Application;
using Torvozo.PresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.CashDeskPresentationLayer;

namespace Torvozo.CashDeskApplication
{
    internal partial class AdditionalDataWindowManager : Torvozo.PresentationLayer.AdditionalDataWindowManager
    {
        #region Methods

        /// <summary>
        /// Searches backwards in row-major order, starting just before the given cell, for the
        /// nearest attribute whose ControlMustBeShow is set. On success it writes that cell back
        /// through line and column and returns true. On failure the arguments are left unchanged.
        /// An empty or null grid, or a line outside the grid, gives false without scanning.
        /// </summary>
        bool FindPreviousValidAttribute(ref int line, ref int column)
        {
            bool found = false;

            if (_attributesArray != null && _attributesArray.GetLength(0) > 0 && _attributesArray.GetLength(1) > 0)
            {
                // The outer loop walks rows from line down to 0. When only the starting row is
                // checked against the range, a line of -1 or one past the last row ends the search
                // at once.
                for (int i = line; !found && i >= 0 && i < _attributesArray.GetLength(0); i--)
                {
                    int k = _attributesArray.GetLength(1) - 1;

                    if (i == line) k = column - 1;

                    for (; !found && k >= 0 && k < _attributesArray.GetLength(1); k--)
                    {
                        Attribute attribute = _attributesArray[i, k];

                        if (attribute != null && attribute.ControlMustBeShow)
                        {
                            found = true;
                            // Setting found ends both loops, so the first match met while scanning
                            // backwards wins.
                            line = i;
                            column = k;
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Makes the first attribute that FindFirstValidAttribute reports current, creates its
        /// control and enters the Attributes context. Returns false and changes nothing when there
        /// is none.
        /// </summary>
        bool SetFirstValidAttributeToCurrent()
        {
            bool found = false;
            int line = 0;
            int column = 0;

            found = FindFirstValidAttribute(out line, out column);

            if (found)
            {
                _currentLineIndex = line;
                _currentColumnIndex = column;
                // The control is created before SetNewContext so that the handlers are attached to
                // the control this attribute actually holds.
                _attributesArray[_currentLineIndex, _currentColumnIndex].CreateControl();
                SetNewContext(_attributesArray[_currentLineIndex, _currentColumnIndex], _attributesArray[_currentLineIndex, _currentColumnIndex].Control, CurrentControlContext.Attributes);
            }

            return found;
        }

        /// <summary>
        /// Moves the cursor forward from the current cell through FindNextValidAttribute, creating
        /// the control of the attribute it finds. When nothing is found, the cursor and the context
        /// stay as they were.
        /// </summary>
        bool SetNextValidAttributeToCurrent()
        {
            bool found = false;
            int line = _currentLineIndex;
            int column = _currentColumnIndex;

            found = FindNextValidAttribute(ref line, ref column);

            if (found)
            {
                _currentLineIndex = line;
                _currentColumnIndex = column;
                _attributesArray[_currentLineIndex, _currentColumnIndex].CreateControl();
                SetNewContext(_attributesArray[_currentLineIndex, _currentColumnIndex], _attributesArray[_currentLineIndex, _currentColumnIndex].Control, CurrentControlContext.Attributes);
            }

            return found;
        }

        /// <summary>
        /// Moves the cursor back to the previous shown attribute. The control it hands to
        /// SetNewContext is whatever that attribute already holds, since no CreateControl call is
        /// made on this path.
        /// </summary>
        bool SetPreviousValidAttributeToCurrent()
        {
            bool found = false;
            int line = _currentLineIndex;
            int column = _currentColumnIndex;

            found = FindPreviousValidAttribute(ref line, ref column);

            if (found)
            {
                _currentLineIndex = line;
                _currentColumnIndex = column;
                SetNewContext(_attributesArray[_currentLineIndex, _currentColumnIndex], _attributesArray[_currentLineIndex, _currentColumnIndex].Control, CurrentControlContext.Attributes);
            }

            return found;
        }

        /// <summary>
        /// Records value as the remembered value for the attribute type, matching on Id in the
        /// parallel lists _attributes and _attributesValues. An existing entry is overwritten; a
        /// new type is appended to both lists so their indexes stay aligned.
        /// </summary>
        void SetDefaultValueOfAttribute(Torvozo.Services.AttributeTypeView attributeTypeView, object value)
        {
            // Nothing is stored unless _attributeTypeViews is null and the window is in the
            // Attributes context; picture attributes are never stored.
            if (_attributeTypeViews != null) return;
            if (_currentControlContext != CurrentControlContext.Attributes) return;
            if (attributeTypeView is PictureAttributeTypeView) return;   // NO ES POSIBLE PRERELLENAR UN PICTURE

            // The lists must be the same length because an index found in _attributes is used
            // directly in _attributesValues. Null values and values whose text is empty are
            // ignored, so they never replace a stored value.
            if (_attributes != null && _attributesValues != null && _attributes.Count == _attributesValues.Count && attributeTypeView != null && value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                int index = -1;
                // The loop stops at the first matching Id, so if a type appeared twice only its
                // first entry would be read or written.
                for (int i = 0; index == -1 && i < _attributes.Count; i++)
                {
                    if (_attributes[i].Id == attributeTypeView.Id) index = i;
                }
                if (index != -1)
                {
                    _attributesValues[index] = value;
                }
                else
                {
                    // Both lists are appended together, which keeps _attributes.Count equal to
                    // _attributesValues.Count for the next call's guard.
                    _attributes.Add(attributeTypeView);
                    _attributesValues.Add(value);
                }
            }
        }

        /// <summary>
        /// Reads back the value stored by SetDefaultValueOfAttribute for the same attribute type
        /// Id. It returns null under the same guards, for picture and object-pad attributes, when
        /// the lists differ in length, or when the type has no entry.
        /// </summary>
        object GetDefaultValueOfAttribute(Torvozo.Services.AttributeTypeView attributeTypeView)
        {
            if (_attributeTypeViews != null) return null;
            if (_currentControlContext != CurrentControlContext.Attributes) return null;
            if (attributeTypeView is PictureAttributeTypeView || attributeTypeView is ObjectPadAttributeTypeView) return null;   // NO ES POSIBLE PRERELLENAR UN PICTURE

            object value = null;

            if (_attributes != null && _attributesValues != null && _attributes.Count == _attributesValues.Count && attributeTypeView != null)
            {
                int index = -1;
                for (int i = 0; index == -1 && i < _attributes.Count; i++)
                {
                    if (_attributes[i].Id == attributeTypeView.Id) index = i;
                }
                if (index != -1)
                {
                    value = _attributesValues[index];
                }
            }

            return value;
        }

        /// <summary>
        /// Makes newCurrentAttribute and newCurrentControl current and sets the context. The
        /// UpdateHaveToInitialize subscription is moved from the previous control to the new one,
        /// so only the current control triggers it.
        /// </summary>
        void SetNewContext(Attribute newCurrentAttribute, Control newCurrentControl, CurrentControlContext newCurrentContext)
        {
            // The old control is unhooked before _currentControl is overwritten; without this, a
            // control left behind would keep calling UpdateHaveToInitialize under the new context.
            if (_currentControl != null)
            {
                if (_currentControl is ControlAdditionalProducts)
                {
                    if (_currentControl == _controlPackageProducts)
                    {
                        _packageProductsControlManager.ValueChanged -= UpdateHaveToInitialize;
                    }
                    else if (_currentControl == _controlAdditionalProducts)
                    {
                        _additionalProductsControlManager.ValueChanged -= UpdateHaveToInitialize;
                    }
                }
                else
                {
                    _currentControl.Click -= UpdateHaveToInitialize;
                    _currentControl.KeyPress -= UpdateHaveToInitialize;
                }
            }

            _currentAttribute = newCurrentAttribute;
            _currentControl = newCurrentControl;

            if (newCurrentControl != null)
            {
                // Product-list controls are watched through the ValueChanged event of their own
                // control manager instead of Click and KeyPress. A ControlAdditionalProducts that
                // is neither _controlPackageProducts nor _controlAdditionalProducts gets no
                // handler at all.
                if (newCurrentControl is ControlAdditionalProducts)
                {
                    if (newCurrentControl == _controlPackageProducts)
                    {
                        _packageProductsControlManager.ValueChanged += UpdateHaveToInitialize;
                    }
                    else if (newCurrentControl == _controlAdditionalProducts)
                    {
                        _additionalProductsControlManager.ValueChanged += UpdateHaveToInitialize;
                    }
                }
                else
                {
                    newCurrentControl.Click += UpdateHaveToInitialize;
                    newCurrentControl.KeyPress += UpdateHaveToInitialize;
                }
            }

            // The context is set last, so the handler attached above reads the new context on its
            // first call.
            _currentControlContext = newCurrentContext;
        }

        /// <summary>
        /// Raises PropertyChanged for each window property that depends on the current attribute
        /// and context, so bound views re-read them after a move.
        /// </summary>
        void UpdateContext()
        {
            this.OnPropertyChanged(new PropertyChangedEventArgs("TitleIcon"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("TitleText"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("ControlHeader"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("AdditionalDataControl"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("DefinitionImage"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("DefinitionText"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("EnabledActions"));
            this.OnPropertyChanged(new PropertyChangedEventArgs("ApplyToAll"));
        }

        /// <summary>
        /// Handler for click, key-press and product-list changes on the current control. It picks
        /// the work from _currentControlContext and always ends by re-announcing EnabledActions.
        /// </summary>
        void UpdateHaveToInitialize(object sender, EventArgs e)
        {
            switch (_currentControlContext)
            {
                case CurrentControlContext.TransactionAttribute:
                    {
                        // A modified, valid value is offered as the default for the type unless
                        // the type is RECURRING or the attribute already has a default. Modified
                        // is then cleared so later clicks without edits do nothing.
                        if (_currentAttribute != null && _currentAttribute.Modified && _currentAttribute.ValueIsValid())
                        {
                            // ACTUALIZAR EL VALOR POR DEFECTO...
                            if ((_currentAttribute.AttributeTypeView.AttributeValueRestrictions & AttributeValueRestrictionEnum.RECURRING) != AttributeValueRestrictionEnum.RECURRING && !_currentAttribute.ExistDefaultValue)
                            {
                                SetDefaultValueOfAttribute(_currentAttribute.AttributeTypeView, _currentAttribute.Value);
                            }
                            _currentAttribute.Modified = false;
                        }
                        break;
                    }
                // Recomputes a price or payment amount from a variation value, and shows the
                // result in FormatedValue behind a "-> " prefix.
                case CurrentControlContext.VariableNumeric:
                    {
                        #region INITIALIZE LA CONTEXT

                        if (_currentAttribute != null)
                        {
                            // FirstPresentation lets the amount be computed once when the
                            // attribute is first shown, even before any edit.
                            if (_currentAttribute.Modified || _currentAttribute.FirstPresentation)
                            {
                                // The prefix of the saved text is checked after all service calls,
                                // so a result that fails validation can be told apart from text
                                // the user never had computed.
                                string savedFormatedValue = _currentAttribute.FormatedValue;
                                bool setSavedFormatedValue = false;

                                if (_currentAttribute.ValueIsValid())
                                {
                                    ValidationView validation = null;

                                    if (_productOperation != null)
                                    {
                                        validation = ProductOperationServiceManager.MyInstance.SetProductUnitPrice(_context.Login, _context.Shift, _context.Transaction, _productOperation);
                                    }
                                    else if (_paymentOperation != null)
                                    {
                                        // The payment is first reset to its initial amounts, so
                                        // repeated edits never stack. Rounding is then applied
                                        // against the initial amount plus the initial difference;
                                        // for example 10.00 plus 0.02 is rounded as 10.02.
                                        decimal amountInMainCurrency = _initialPaymentAmountInMainCurrency + _initialPaymentDifferenceInMainCurrency;
                                        _paymentOperation.Amount = _initialPaymentAmount;
                                        _paymentOperation.AmountInMainCurrency = _initialPaymentAmountInMainCurrency;
                                        _paymentOperation.AmountDifferenceInMainCurrency = _initialPaymentDifferenceInMainCurrency;
                                        validation = PaymentOperationServiceManager.MyInstance.ApplyPaymentOperationRoundingRules(_context.Login, _context.Shift, _context.Transaction, _paymentOperation, amountInMainCurrency);
                                    }

                                    // Shows any message from the repricing or rounding call before
                                    // the outcome is checked; a null validation counts as success
                                    // here and below.
                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);

                                    if (validation == null || validation.Value)
                                    {
                                        if (validation == null || validation.Value)
                                        {
                                            #region MANEJO DE LA COMPATIBILIDAD HACIA ATRAS DEL SERVICIO (SE "ENMASCARA" UN AttributeView)

                                            // The variation goes to the service as an
                                            // AttributeView with a fresh Guid as its identifier
                                            // and 0 as its index. A skipped value is sent as null.
                                            AttributeView attributeView = new AttributeView(Guid.NewGuid().ToString(), _currentAttribute.AttributeTypeView.StringRepresentation,
                                                _currentAttribute.AttributeTypeView.Id, _currentAttribute.Value, 0);
                                            if (_currentAttribute.ValueSkipped) attributeView.Value = null;

                                            #endregion

                                            if (_productOperation != null)
                                            {
                                                validation = ProductAdditionalDataServiceManager.MyInstance.SetProductUnitPriceVariation(_context.Login, _context.Shift, _context.Transaction, _productOperation, attributeView);
                                            }
                                            else if (_paymentOperation != null)
                                            {
                                                validation = PaymentAdditionalDataServiceManager.MyInstance.SetPaymentAmountVariation(_context.Login, _context.Shift, _context.Transaction, _paymentOperation, attributeView);
                                            }

                                            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);

                                            if (validation == null || validation.Value)
                                            {
                                                // After a product variation is accepted, both
                                                // product-list managers refresh their view of the
                                                // main price. The amount is then recomputed, for
                                                // example 3 × 2.50 = 7.50.
                                                if (_productOperation != null)
                                                {
                                                    if (_packageProductsControlManager != null)
                                                    {
                                                        _packageProductsControlManager.UpdateMainProductOperationPrice();
                                                    }
                                                    if (_additionalProductsControlManager != null)
                                                    {
                                                        _additionalProductsControlManager.UpdateMainProductOperationPrice();
                                                    }
                                                    if (_productOperation != null)
                                                    {
                                                        _productOperation.Amount = _productOperation.Quantity * _productOperation.UnitPrice;
                                                    }
                                                }

                                                if (validation == null || validation.Value)
                                                {
                                                    string formatedValue = null;
                                                    CurrencyView currencyView = null;
                                                    if (_productOperation != null)
                                                    {
                                                        currencyView = CurrencyServiceManager.MyInstance.GetCurrency(_context.Login, _productOperation.CurrencyId);
                                                    }
                                                    else if (_paymentOperation != null && _paymentTypeView != null)
                                                    {
                                                        currencyView = CurrencyServiceManager.MyInstance.GetCurrency(_context.Login, _paymentTypeView.CurrencyId);
                                                    }
                                                    if (_productOperation != null && !_productOperation.NoUnitPrice)
                                                    {
                                                        // A refund shows a negative total; quantity 2 at
                                                        // unit price 4 gives -8, formatted in the
                                                        // operation's currency. Products with NoUnitPrice
                                                        // get no text.
                                                        decimal value = ((_productOperation.Type == ProductOperationTypeEnum.REFUND ? -1 : 1) * _productOperation.Quantity) * _productOperation.UnitPrice;
                                                        formatedValue = CurrencyServiceManager.MyInstance.Format(value, currencyView);
                                                    }
                                                    else if (_paymentOperation != null)
                                                    {
                                                        formatedValue = CurrencyServiceManager.MyInstance.Format(_paymentOperation.Amount, currencyView);
                                                    }
                                                    if (!string.IsNullOrEmpty(formatedValue))
                                                    {
                                                        // The "-> " prefix marks the text as a computed
                                                        // amount and is what the check below looks for.
                                                        formatedValue = formatedValue.Insert(0, "-> ");
                                                    }
                                                    _currentAttribute.FormatedValue = formatedValue != null ? formatedValue : string.Empty;
                                                    setSavedFormatedValue = true;
                                                }
                                            }
                                        }
                                    }
                                }

                                // When this pass produced no new amount but an earlier one had,
                                // the old figure is replaced by the bare "-> " marker so a stale
                                // total is not left on screen.
                                if (!setSavedFormatedValue && !string.IsNullOrEmpty(savedFormatedValue) && savedFormatedValue.StartsWith("-> "))
                                {
                                    _currentAttribute.FormatedValue = "-> ";
                                }
                            }
                        }

                        #endregion

                        break;
                    }
                // A change to the main medium rebuilds the mandatory product list, then clears
                // Modified so unchanged clicks skip the service call.
                case CurrentControlContext.MainMedium:
                    {
                        if (_currentAttribute.Modified)
                        {
                            UpdateMandatoryMainMediumList();
                            _currentAttribute.Modified = false;
                        }
                        break;
                    }
                // After the package selection changes, the selections and prices are refreshed and
                // the sale attribute grid is rebuilt.
                case CurrentControlContext.PackageProducts:
                    {
                        UpdateControlPackageProductsLists(_useExtendedProductOperationAdding);

                        InitializeSaleAttributesArray();

                        // The remaining grids are rebuilt now only when no attribute is shown
                        // after additional products. Otherwise _haveToInitializeAttributesArrays
                        // is set so that rebuild happens later.
                        if (!_existOneAttributeToShowAfterAdditionalProducts)
                        {
                            InitializeAdditionalManualCancellationArray();
                            InitializeAdditionalMediumArray();
                            InitializeAttributesArray();
                            _haveToInitializeAttributesArrays = false;
                        }
                        else
                        {
                            _haveToInitializeAttributesArrays = true;
                        }

                        break;
                    }
                case CurrentControlContext.AdditionalProducts:
                    {
                        UpdateControlAdditionalProductsLists(_useExtendedProductOperationAdding);

                        InitializeSaleAttributesArray();

                        if (!_existOneAttributeToShowAfterAdditionalProducts)
                        {
                            InitializeAdditionalManualCancellationArray();
                            InitializeAdditionalMediumArray();
                            InitializeAttributesArray();
                            _haveToInitializeAttributesArrays = false;
                        }
                        else
                        {
                            _haveToInitializeAttributesArrays = true;
                        }

                        break;
                    }
                // Same default-value update as the transaction case, but only when
                // _attributeTypeViews is null.
                case CurrentControlContext.Attributes:
                    {
                        if (_attributeTypeViews == null)
                        {
                            if (_currentAttribute != null && _currentAttribute.Modified && _currentAttribute.ValueIsValid())
                            {
                                // ACTUALIZAR EL VALOR POR DEFECTO...
                                if ((_currentAttribute.AttributeTypeView.AttributeValueRestrictions & AttributeValueRestrictionEnum.RECURRING) != AttributeValueRestrictionEnum.RECURRING && !_currentAttribute.ExistDefaultValue)
                                {
                                    SetDefaultValueOfAttribute(_currentAttribute.AttributeTypeView, _currentAttribute.Value);
                                }
                                _currentAttribute.Modified = false;
                            }
                        }
                        break;
                    }
                case CurrentControlContext.None:
                    {
                        break;
                    }
            }

            // Every path ends here, so the enabled actions follow any change in validity or
            // selection.
            this.OnPropertyChanged(new PropertyChangedEventArgs("EnabledActions"));
        }

        /// <summary>
        /// Replaces _mainMediumMandatory with a fresh list from the service for the main medium and
        /// its value, then passes it to the additional-products manager. When there is no main
        /// medium, an empty list is passed instead.
        /// </summary>
        void UpdateMandatoryMainMediumList()
        {
            // A new list is created on every call, so earlier mandatory products never survive a
            // change of the main medium.
            _mainMediumMandatory = new BindingList<ProductOperationView>();

            if (_mainMedium != null)
            {
                #region MANEJO DE LA COMPATIBILIDAD HACIA ATRAS DEL SERVICIO (SE "ENMASCARA" UN AttributeView)

                AttributeView attributeView = new AttributeView(Guid.NewGuid().ToString(), _mainMedium.AttributeTypeView.StringRepresentation,
                    _mainMedium.AttributeTypeView.Id, _mainMedium.Value, 0);
                if (_mainMedium.ValueSkipped) attributeView.Value = null;

                #endregion

                ProductOperationView[] mainMediumMandatory = ProductAdditionalDataServiceManager.MyInstance.GetProductMediumMandatoryAdditionalProducts(_context.Login, _context.Shift, _context.Transaction,
                    _mainMedium.ProductOperationView, attributeView);
                if (mainMediumMandatory != null && mainMediumMandatory.Length > 0)
                {
                    foreach (ProductOperationView po in mainMediumMandatory)
                    {
                        // Each mandatory product counts once per main item and follows the main
                        // medium's quantity; for example quantity 3 at unit price 1.20 gives an
                        // amount of 3.60.
                        po.QuantityPerMainProduct = 1;
                        po.Quantity = _mainMedium.ProductOperationView.Quantity;
                        po.Amount = po.Quantity * po.QuantityPerMainProduct * po.UnitPrice;
                        _mainMediumMandatory.Add(po);
                    }
                }
            }

            if (_additionalProductsControlManager != null)
            {
                _additionalProductsControlManager.UpdateMandatoryOptionalProducts(_mainMediumMandatory);
            }
        }

        /// <summary>
        /// Copies the package products selected in the manager into
        /// _selectedPossiblePackageProducts, keyed by product with their inner products. Extended
        /// prices are recomputed only when both the extended-adding mode is on and the caller asks
        /// for it.
        /// </summary>
        void UpdateControlPackageProductsLists(bool withUpdateExtendedProductOperations)
        {
            if (_packageProductsControlManager != null)
            {
                _selectedPossiblePackageProducts = _packageProductsControlManager.GetSelectedPossibleProducts();
                if (_useExtendedProductOperationAdding)
                {
                    if (withUpdateExtendedProductOperations)
                    {
                        UpdateExtendedProductOperations();
                    }
                }
            }
        }

        /// <summary>
        /// Stores only the keys of the manager's selection in _selectedPossibleProducts. The field
        /// is set to null, not to an empty list, when nothing is selected, and the same two
        /// conditions as for package products decide whether to reprice.
        /// </summary>
        void UpdateControlAdditionalProductsLists(bool withUpdateExtendedProductOperations)
        {
            if (_additionalProductsControlManager != null)
            {
                Dictionary<ProductOperationView, List<ProductOperationView>> selectedPossibleProducts = _additionalProductsControlManager.GetSelectedPossibleProducts();

                _selectedPossibleProducts = null;
                if (selectedPossibleProducts != null && selectedPossibleProducts.Count > 0)
                {
                    _selectedPossibleProducts = new BindingList<ProductOperationView>();
                    foreach (ProductOperationView selectedProduct in selectedPossibleProducts.Keys)
                    {
                        _selectedPossibleProducts.Add(selectedProduct);
                    }
                }

                if (_useExtendedProductOperationAdding)
                {
                    if (withUpdateExtendedProductOperations)
                    {
                        UpdateExtendedProductOperations();
                    }
                }
            }
        }

        /// <summary>
        /// Reprices the main operation together with every selected package, inner, mandatory and
        /// additional product in one service call, then lets both product-list managers refresh
        /// their display from the same array.
        /// </summary>
        void UpdateExtendedProductOperations()
        {
            if (_useExtendedProductOperationAdding && _productOperation != null)
            {
                // With no product-list manager, the call is only made while
                // _firstUpdateExtendedProductOperationsNeeded is still set.
                if (_packageProductsControlManager != null || _additionalProductsControlManager != null || _firstUpdateExtendedProductOperationsNeeded)
                {
                    List<ProductOperationView> combinations = new List<ProductOperationView>();

                    // Order of the list: main operation first, then each selected package product
                    // followed by its inner products, then mandatory products, then selected
                    // additional products.
                    combinations.Add(_productOperation);

                    if (_packageProductsControlManager != null && _selectedPossiblePackageProducts != null && _selectedPossiblePackageProducts.Count > 0)
                    {
                        foreach (ProductOperationView poView in _selectedPossiblePackageProducts.Keys)
                        {
                            combinations.Add(poView);
                            if (_selectedPossiblePackageProducts[poView] != null && _selectedPossiblePackageProducts[poView].Count > 0)
                            {
                                foreach (ProductOperationView ipoView in _selectedPossiblePackageProducts[poView])
                                {
                                    combinations.Add(ipoView);
                                }
                            }
                        }
                    }

                    if (_mandatoryProductsList != null && _mandatoryProductsList.Count > 0)
                    {
                        foreach (ProductOperationView poView in _mandatoryProductsList)
                        {
                            combinations.Add(poView);
                        }
                    }

                    if (_additionalProductsControlManager != null && _selectedPossibleProducts != null && _selectedPossibleProducts.Count > 0)
                    {
                        foreach (ProductOperationView po in _selectedPossibleProducts)
                        {
                            combinations.Add(po);
                        }
                    }

                    // Each operation is sent without attribute views, so only prices are asked
                    // for.
                    List<ExtendedProductOperationView> extendedProductOperations = new List<ExtendedProductOperationView>();
                    foreach (ProductOperationView po in combinations)
                    {
                        ExtendedProductOperationView epo = new ExtendedProductOperationView();
                        epo.ProductOperation = po;
                        epo.AttributeViews = null;

                        extendedProductOperations.Add(epo);
                    }

                    this.Cursor = Cursors.WaitCursor;

                    // The list always holds at least the main operation, so the array passed on is
                    // not null here.
                    ExtendedProductOperationView[] extendedProductOperationsArray = extendedProductOperations.Count > 0 ? extendedProductOperations.ToArray() : null;

                    ValidationView validation = ProductOperationServiceManager.MyInstance.SetProductUnitPrices(_context.Login, _context.Shift, _context.Transaction,
                        extendedProductOperationsArray);

                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);

                    // The managers refresh only when the service accepts; on a refusal its message
                    // has already been shown and the display stays as it was.
                    if (validation == null || validation.Value)
                    {
                        if (_packageProductsControlManager != null)
                        {
                            _packageProductsControlManager.UpdateDisplayedDataFromExtendedProductOperations(extendedProductOperationsArray);
                        }
                        if (_additionalProductsControlManager != null)
                        {
                            _additionalProductsControlManager.UpdateDisplayedDataFromExtendedProductOperations(extendedProductOperationsArray);
                        }
                    }

                    this.Cursor = Cursors.Default;
                }
            }

            // The flag is cleared on every call, even when nothing was sent, so the first-time
            // pricing path can run at most once.
            _firstUpdateExtendedProductOperationsNeeded = false;
        }

        /// <summary>
        /// Checks whether the current step may be left, withSkip marking the value as skipped.
        /// Exactly one rule is checked, in this order: a failed mandatory-products result, the
        /// selected package products, the selected additional products, then the current attribute.
        /// The result is true when no validation came back or it passed, and any message is shown
        /// either way.
        /// </summary>
        bool ValidAttribute(bool withSkip)
        {
            bool result = false;
            ValidationView validation = null;

            // The skip flag is stored on the attribute first, because every AttributeView built
            // below turns a skipped value into null.
            if (_currentAttribute != null) _currentAttribute.ValueSkipped = withSkip;

            // A stored failure of mandatory products blocks the step before any service is asked.
            if (_mandatoryProductsValidation != null && !_mandatoryProductsValidation.Value)
            {
                validation = _mandatoryProductsValidation;
            }
            else if (_currentAttribute == null && _currentControlContext == CurrentControlContext.PackageProducts)
            {
                // All selected package products and their inner products are flattened into one
                // array, keys first. With nothing selected, an empty array is sent.
                List<ProductOperationView> packageProducts = new List<ProductOperationView>();
                if (_selectedPossiblePackageProducts != null && _selectedPossiblePackageProducts.Count > 0)
                {
                    packageProducts.AddRange(_selectedPossiblePackageProducts.Keys);
                    foreach (List<ProductOperationView> list in _selectedPossiblePackageProducts.Values)
                    {
                        if (list != null && list.Count > 0)
                        {
                            packageProducts.AddRange(list);
                        }
                    }
                }
                validation = ProductAdditionalDataServiceManager.MyInstance.ValidatePackageProducts(_context.Login, _context.Shift, _context.Transaction,
                    _context.ProductOperation, packageProducts.ToArray());
            }
            else if (_currentAttribute == null && _currentControlContext == CurrentControlContext.AdditionalProducts && _selectedPossibleProducts != null && _selectedPossibleProducts.Count > 0)
            {
                // With no current attribute and no selected additional products, none of the
                // branches runs a check and the step is accepted.
                ProductOperationView[] additionalProducts = new ProductOperationView[_selectedPossibleProducts.Count];
                _selectedPossibleProducts.CopyTo(additionalProducts, 0);
                validation = ProductAdditionalDataServiceManager.MyInstance.ValidateAdditionalProducts(_context.Login, _context.Shift, _context.Transaction,
                    _context.ProductOperation, additionalProducts);
            }
            else
            {
                // A value that fails its own rules goes to the service too, which refuses it with the reason
                // (for example a number out of its range), so the step is not left with it.
                if (_currentAttribute != null)
                {
                    #region PARA QUE SE PUEDA RESPONDER A TODOS A LA MISMA PREGUNTA...

                    // With ApplyToAll in the Attributes context, the current value and skip flag
                    // are copied to every later cell in row-major order that has the same
                    // attribute type. The first copy that fails its own ValueIsValid stops the
                    // copying with the mandatory-value message.
                    if (ApplyToAll && _currentControlContext == CurrentControlContext.Attributes)
                    {
                        for (int i = _currentLineIndex; _attributesArray != null && i < _attributesArray.GetLength(0); i++)
                        {
                            // Only cells after the current one are touched: the rest of the
                            // current row, then whole later rows.
                            for (int j = (i == _currentLineIndex ? _currentColumnIndex + 1 : 0); j < _attributesArray.GetLength(1); j++)
                            {
                                #region FILA ACTUAL

                                if (_attributesArray[i, j] != null && _attributesArray[i, j].AttributeTypeView != null &&
                                    _attributesArray[i, j].AttributeTypeView.Id == _currentAttribute.AttributeTypeView.Id)
                                {
                                    _attributesArray[i, j].ValueSkipped = withSkip;
                                    _attributesArray[i, j].Value = _currentAttribute.Value;

                                    if (!_attributesArray[i, j].ValueIsValid())
                                    {
                                        validation = new ValidationView(false, FindMessage(LocalizationEnum.AttributeErrorMandatoryValue));
                                        break;
                                    }
                                }

                                #endregion
                            }

                            // The inner break only leaves the row, so the failure is checked again
                            // here to stop the outer loop too.
                            if (validation != null && !validation.Value) break;
                        }
                    }

                    #endregion

                    if (validation == null || validation.Value)
                    {
                        int indexAdditionalProduct = 0;
                        // Attribute questions for product lines carry a one-based index of the
                        // unit they belong to; transaction and sale attributes keep index 0.
                        if (_productOperation != null && _currentControlContext != CurrentControlContext.TransactionAttribute && _currentControlContext != CurrentControlContext.SaleAttributes)
                        {
                            // Example: AdditionalProductQuantity -2, IndexQuantity 1 and
                            // IndexAdditionalProductQuantity 0 give 2 × 1 + 0 + 1 = 3; the sign of
                            // the quantity is dropped by Math.Abs.
                            indexAdditionalProduct = Math.Abs(_currentAttribute.AdditionalProductQuantity) * _currentAttribute.IndexQuantity + _currentAttribute.IndexAdditionalProductQuantity + 1;
                        }

                        #region MANEJO DE LA COMPATIBILIDAD HACIA ATRAS DEL SERVICIO (SE "ENMASCARA" UN AttributeView)

                        AttributeView attributeView = new AttributeView(Guid.NewGuid().ToString(), _currentAttribute.AttributeTypeView.StringRepresentation,
                            _currentAttribute.AttributeTypeView.Id, _currentAttribute.Value, indexAdditionalProduct);
                        if (_currentAttribute.ValueSkipped) attributeView.Value = null;

                        #endregion

                        // The service used depends on what the window is editing: a product
                        // operation, then a payment operation, then a B2B customer, then free
                        // attribute types. If none of these is set, validation stays null and the
                        // step is accepted.
                        if (_productOperation != null)
                        {
                            if (_currentControlContext == CurrentControlContext.TransactionAttribute)
                            {
                                validation = TransactionAdditionalDataServiceManager.MyInstance.ValidateTransactionAttribute(_context.Login, _context.Shift,
                                    _context.Transaction, attributeView);
                            }
                            else if (_currentControlContext != CurrentControlContext.SaleAttributes)
                            {
                                validation = ProductAdditionalDataServiceManager.MyInstance.ValidateProductAttribute(_context.Login, _context.Shift,
                                    _context.Transaction, _currentAttribute.ProductOperationView, indexAdditionalProduct, attributeView);

                                #region PARA QUE SE PUEDA RESPONDER A TODOS A LA MISMA PREGUNTA...

                                if (ApplyToAll && _currentControlContext == CurrentControlContext.Attributes && (validation == null || validation.Value))
                                {
                                    // PRIMERO HAY QUE AÑADIR EL _currentAttribute.ProductOperationView SI NO ESTÁ EN LA LISTA
                                    // (the line being added has no id yet: it counts under the empty one)
                                    Dictionary<string, ProductOperationView> productOperationToCheck = new Dictionary<string, ProductOperationView>();
                                    // The dictionary keys product operations by Id so each
                                    // operation is validated at most once for this answer. The
                                    // current one is entered first because it was just validated
                                    // above.
                                    productOperationToCheck.Add(_currentAttribute.ProductOperationView.Id ?? string.Empty, _currentAttribute.ProductOperationView);

                                    for (int i = _currentLineIndex; _attributesArray != null && i < _attributesArray.GetLength(0); i++)
                                    {
                                        bool process = true;

                                        // This scan only reaches cells up to the one directly
                                        // below the current cell. For example, from (0,2) with
                                        // four columns it checks (0,3), (1,0) and (1,1), then
                                        // stops at (1,2).
                                        for (int j = (i == _currentLineIndex ? _currentColumnIndex + 1 : 0); j < _attributesArray.GetLength(1); j++)
                                        {
                                            #region FILA ACTUAL

                                            if (i == _currentLineIndex + 1 && j == _currentColumnIndex)
                                            {
                                                process = false;
                                                break;
                                            }

                                            // A cell is validated only if it has the same
                                            // attribute type and its product operation has not
                                            // been checked yet. The copied value is sent with the
                                            // cell's own unit index.
                                            if (_attributesArray[i, j] != null && _attributesArray[i, j].AttributeTypeView != null &&
                                                !productOperationToCheck.ContainsKey(_attributesArray[i, j].ProductOperationView.Id ?? string.Empty) &&
                                                _attributesArray[i, j].AttributeTypeView.Id == _currentAttribute.AttributeTypeView.Id)
                                            {
                                                productOperationToCheck.Add(_attributesArray[i, j].ProductOperationView.Id ?? string.Empty, _attributesArray[i, j].ProductOperationView);

                                                int modifiedAttributeViewIndexAdditionalProduct = Math.Abs(_attributesArray[i, j].AdditionalProductQuantity) * _attributesArray[i, j].IndexQuantity + _attributesArray[i, j].IndexAdditionalProductQuantity + 1;

                                                #region MANEJO DE LA COMPATIBILIDAD HACIA ATRAS DEL SERVICIO (SE "ENMASCARA" UN AttributeView)

                                                AttributeView modifiedAttributeView = new AttributeView(Guid.NewGuid().ToString(), _attributesArray[i, j].AttributeTypeView.StringRepresentation,
                                                    _attributesArray[i, j].AttributeTypeView.Id, _attributesArray[i, j].Value, modifiedAttributeViewIndexAdditionalProduct);
                                                if (_attributesArray[i, j].ValueSkipped) modifiedAttributeView.Value = null;

                                                #endregion

                                                validation = ProductAdditionalDataServiceManager.MyInstance.ValidateProductAttribute(_context.Login,
                                                    _context.Shift, _context.Transaction, _attributesArray[i, j].ProductOperationView, modifiedAttributeViewIndexAdditionalProduct, modifiedAttributeView);
                                                // The first refusal stops the scan, and that refusal
                                                // becomes the result shown and returned.
                                                if (validation != null && !validation.Value)
                                                {
                                                    process = false;
                                                    break;
                                                }
                                            }

                                            #endregion
                                        }

                                        if (!process) break;
                                    }
                                }

                                #endregion
                            }
                        }
                        else if (_paymentOperation != null)
                        {
                            // Payment steps use the payment service except in the
                            // transaction-attribute context, which goes to the transaction
                            // service.
                            if (_currentControlContext != CurrentControlContext.TransactionAttribute)
                            {
                                validation = PaymentAdditionalDataServiceManager.MyInstance.ValidatePaymentAttribute(_context.Login, _context.Shift,
                                    _context.Transaction, _currentAttribute.PaymentOperationView, attributeView);
                            }
                            else
                            {
                                validation = TransactionAdditionalDataServiceManager.MyInstance.ValidateTransactionAttribute(_context.Login, _context.Shift,
                                    _context.Transaction, attributeView);
                            }
                        }
                        else if (_b2bCustomer != null)
                        {
                            validation = B2BCustomerAdditionalDataServiceManager.MyInstance.ValidateB2BCustomerAttribute(_context.Login, _context.Shift,
                                _context.Transaction, _context.ProductOperation, _b2bCustomer, attributeView);
                        }
                        else if (_attributeTypeViews != null)
                        {
                            // Free attribute types have no service check here, so they are
                            // accepted unless the ApplyToAll copying above already failed.
                            validation = null;
                        }
                    }
                }
            }

            // The message is shown for success and failure alike.
            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validation);

            if (validation == null || validation.Value)
            {
                result = true;
            }

            return result;
        }

        #endregion
    }
}
