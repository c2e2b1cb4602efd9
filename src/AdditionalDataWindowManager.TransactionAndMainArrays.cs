/*
 * Drives the additional-data screen as a sequence of stages, each holding one or more Attribute
 * objects (or a product-list screen) that the user steps through. Each stage is built once by an
 * Initialize method from service lookups on the current product or payment operation, and then
 * shown by a SetXToCurrent method that makes a control and hands it to SetNewContext under its
 * CurrentControlContext. The array stages share one cursor, _currentLineIndex, plus
 * _currentAttribute and _currentControlContext, so the index is only meaningful for the stage that
 * set it last. CancelProcess walks the same sequence backwards: it invalidates every stage before
 * the current one, undoes the current stage up to its current attribute, restores the numeric
 * variation, and then finishes every attribute that exists.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using Torvozo.PresentationLayer;
using TorvoZo.Windows.Forms;
using Torvozo.Services;
using TorvoZo.Resources.CashDeskServices;
using Torvozo.CashDeskServices;
using Torvozo.CashDeskPresentationLayer;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Screen manager of Additional Data screen
    /// </summary>
    internal partial class AdditionalDataWindowManager : Torvozo.PresentationLayer.AdditionalDataWindowManager
    {
        #region Public methods 

        /// <summary>
        /// Cancel this process
        /// </summary>
        public override void CancelProcess()
        {
            // The wait cursor stays up for the whole unwinding below and is set back to the
            // default only after EndProcessOnClosing returns.
            Cursor = Cursors.WaitCursor;

            // Each case invalidates every stage that comes before it in full and, in its own
            // stage, only the entries before the current attribute. For example, in SaleAttributes
            // with the current attribute at index 2, the transaction and main-cancellation arrays
            // are fully invalidated, then sale entries 0 and 1 are, and entry 2 onward is left
            // alone.
            switch (_currentControlContext)
            {
                // First stage: no earlier stage exists, so only the transaction entries before the
                // current attribute are invalidated. If _currentAttribute is not in the array, the
                // loop never breaks and every entry, null slots included, is passed to
                // InvalidateAttribute.
                case CurrentControlContext.TransactionAttribute:
                    {
                        // Anular los atributos de transaccion
                        // Comprueba si el actual es igual que el del array
                        // Si es igual acaba de anular
                        // Si no es igual, fuerza la invalidación
                        for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
                        {
                            // The loop stops at the first entry equal to the current attribute
                            // under the == operator, so entries after it are never touched.
                            if (_currentAttribute == _transactionArray[i])
                            {
                                break;
                            }
                            else
                            {
                                InvalidateAttribute(CurrentControlContext.TransactionAttribute, _transactionArray[i]);
                            }
                        }
                    }
                    break;
                // Transaction attributes all precede this stage, so all of them are invalidated
                // before the partial pass over the main-cancellation array.
                case CurrentControlContext.MainManualCancellation:
                    {
                        for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.TransactionAttribute, _transactionArray[i]);
                        }
                        for (int i = 0; _mainManualCancellationArray != null && i < _mainManualCancellationArray.GetLength(0); i++)
                        {
                            if (_currentAttribute == _mainManualCancellationArray[i])
                            {
                                break;
                            }
                            else
                            {
                                InvalidateAttribute(CurrentControlContext.MainManualCancellation, _mainManualCancellationArray[i]);
                            }
                        }
                    }
                    break;
                // The numeric variation is restored to its initial price or amount but, unlike the
                // later cases, it is not passed to InvalidateAttribute here.
                case CurrentControlContext.VariableNumeric:
                    {
                        for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.TransactionAttribute, _transactionArray[i]);
                        }
                        for (int i = 0; _mainManualCancellationArray != null && i < _mainManualCancellationArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.MainManualCancellation, _mainManualCancellationArray[i]);
                        }
                        // Puts back the unit price or payment amounts as they were before the
                        // variation was edited; see ResetNumericAttributeVariation.
                        ResetNumericAttributeVariation();
                    }
                    break;
                // From here on the numeric variation is a completed earlier stage, so it is
                // invalidated and then reset; the main medium itself is the current stage and is
                // not invalidated.
                case CurrentControlContext.MainMedium:
                    {
                        for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.TransactionAttribute, _transactionArray[i]);
                        }
                        for (int i = 0; _mainManualCancellationArray != null && i < _mainManualCancellationArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.MainManualCancellation, _mainManualCancellationArray[i]);
                        }
                        // Invalidation comes before the reset, so the variation's own state is
                        // dropped before the service recalculates the operation from the initial
                        // values.
                        InvalidateAttribute(CurrentControlContext.VariableNumeric, _attributeNumericVariation);
                        ResetNumericAttributeVariation();
                    }
                    break;
                // Both product-list stages unwind identically; they are shown with a null
                // attribute, so there is no partial pass and only the earlier stages, main medium
                // included, are undone.
                case CurrentControlContext.PackageProducts:
                case CurrentControlContext.AdditionalProducts:
                    {
                        for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.TransactionAttribute, _transactionArray[i]);
                        }
                        for (int i = 0; _mainManualCancellationArray != null && i < _mainManualCancellationArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.MainManualCancellation, _mainManualCancellationArray[i]);
                        }
                        InvalidateAttribute(CurrentControlContext.VariableNumeric, _attributeNumericVariation);
                        ResetNumericAttributeVariation();
                        InvalidateAttribute(CurrentControlContext.MainMedium, _mainMedium);
                    }
                    break;
                // All single-attribute stages are undone in full, then the sale-attribute array is
                // walked only up to the current attribute.
                case CurrentControlContext.SaleAttributes:
                    {
                        for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.TransactionAttribute, _transactionArray[i]);
                        }
                        for (int i = 0; _mainManualCancellationArray != null && i < _mainManualCancellationArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.MainManualCancellation, _mainManualCancellationArray[i]);
                        }
                        InvalidateAttribute(CurrentControlContext.VariableNumeric, _attributeNumericVariation);
                        ResetNumericAttributeVariation();
                        InvalidateAttribute(CurrentControlContext.MainMedium, _mainMedium);
                        // Same early-stop rule as the transaction case: entries from the current
                        // attribute onward keep their state.
                        for (int i = 0; _saleAttributesArray != null && i < _saleAttributesArray.GetLength(0); i++)
                        {
                            if (_currentAttribute == _saleAttributesArray[i])
                            {
                                break;
                            }
                            else
                            {
                                InvalidateAttribute(CurrentControlContext.SaleAttributes, _saleAttributesArray[i]);
                            }
                        }
                    }
                    break;
                // Sale attributes are now a completed stage and are invalidated in full before the
                // partial pass over the additional manual cancellation array.
                case CurrentControlContext.AdditionalManualCancellation:
                    {
                        for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.TransactionAttribute, _transactionArray[i]);
                        }
                        for (int i = 0; _mainManualCancellationArray != null && i < _mainManualCancellationArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.MainManualCancellation, _mainManualCancellationArray[i]);
                        }
                        InvalidateAttribute(CurrentControlContext.VariableNumeric, _attributeNumericVariation);
                        ResetNumericAttributeVariation();
                        InvalidateAttribute(CurrentControlContext.MainMedium, _mainMedium);
                        for (int i = 0; _saleAttributesArray != null && i < _saleAttributesArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.SaleAttributes, _saleAttributesArray[i]);
                        }
                        // Stops at the current attribute; when it is absent the whole array is
                        // invalidated.
                        for (int i = 0; _additionalManualCancellationArray != null && i < _additionalManualCancellationArray.GetLength(0); i++)
                        {
                            if (_currentAttribute == _additionalManualCancellationArray[i])
                            {
                                break;
                            }
                            else
                            {
                                InvalidateAttribute(CurrentControlContext.AdditionalManualCancellation, _additionalManualCancellationArray[i]);
                            }
                        }
                    }
                    break;
                // Every earlier stage is undone in full, and only the additional-medium array is
                // walked up to the current attribute.
                case CurrentControlContext.AdditionalMedium:
                    {
                        for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.TransactionAttribute, _transactionArray[i]);
                        }
                        for (int i = 0; _mainManualCancellationArray != null && i < _mainManualCancellationArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.MainManualCancellation, _mainManualCancellationArray[i]);
                        }
                        InvalidateAttribute(CurrentControlContext.VariableNumeric, _attributeNumericVariation);
                        ResetNumericAttributeVariation();
                        InvalidateAttribute(CurrentControlContext.MainMedium, _mainMedium);
                        for (int i = 0; _saleAttributesArray != null && i < _saleAttributesArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.SaleAttributes, _saleAttributesArray[i]);
                        }
                        for (int i = 0; _additionalManualCancellationArray != null && i < _additionalManualCancellationArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.AdditionalManualCancellation, _additionalManualCancellationArray[i]);
                        }
                        for (int i = 0; _additionalMediumArray != null && i < _additionalMediumArray.GetLength(0); i++)
                        {
                            if (_currentAttribute == _additionalMediumArray[i])
                            {
                                break;
                            }
                            else
                            {
                                InvalidateAttribute(CurrentControlContext.AdditionalMedium, _additionalMediumArray[i]);
                            }
                        }
                    }
                    break;
                // Last stage: all others are invalidated in full and the two-dimensional
                // _attributesArray is walked row by row until the current attribute is met.
                case CurrentControlContext.Attributes:
                    {
                        for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.TransactionAttribute, _transactionArray[i]);
                        }
                        for (int i = 0; _mainManualCancellationArray != null && i < _mainManualCancellationArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.MainManualCancellation, _mainManualCancellationArray[i]);
                        }
                        InvalidateAttribute(CurrentControlContext.VariableNumeric, _attributeNumericVariation);
                        ResetNumericAttributeVariation();
                        InvalidateAttribute(CurrentControlContext.MainMedium, _mainMedium);
                        for (int i = 0; _saleAttributesArray != null && i < _saleAttributesArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.SaleAttributes, _saleAttributesArray[i]);
                        }
                        for (int i = 0; _additionalManualCancellationArray != null && i < _additionalManualCancellationArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.AdditionalManualCancellation, _additionalManualCancellationArray[i]);
                        }
                        for (int i = 0; _additionalMediumArray != null && i < _additionalMediumArray.GetLength(0); i++)
                        {
                            InvalidateAttribute(CurrentControlContext.AdditionalMedium, _additionalMediumArray[i]);
                        }
                        // The flag is checked in both loop conditions, so finding the current
                        // attribute ends the inner and outer loops together. For a 2x3 array with
                        // the current attribute at [1,0], entries [0,0], [0,1] and [0,2] are
                        // invalidated and the scan stops.
                        Boolean exist = false;
                        for (int i = 0; _attributesArray != null && i < _attributesArray.GetLength(0) && !exist; i++)
                        {
                            for (int j = 0; j < _attributesArray.GetLength(1) && !exist; j++)
                            {
                                if (_currentAttribute != _attributesArray[i, j])
                                {
                                    InvalidateAttribute(CurrentControlContext.Attributes, _attributesArray[i, j]);
                                }
                                else
                                {
                                    exist = true;   // Como _currentAttribute es igual, me salgo de los bucles
                                }
                            }
                        }
                    }
                    break;
            }
            // Runs for every context after the invalidation pass; attributes are then finished, so
            // this step must stay between the two.
            ValidAllOldAttributes();
            EndProcessOnClosing();
            Cursor = Cursors.Default;
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Does nothing unless a numeric variation attribute was created. A product operation takes
        /// precedence over a payment operation; only one path runs.
        /// </summary>
        private void ResetNumericAttributeVariation()
        {
            if (_attributeNumericVariation != null)
            {
                // Set product operation with new unitary price
                if (_productOperation != null)
                {
                    // The product path hands the whole recalculation to the service, passing the
                    // operation as it now stands.
                    ProductOperationServiceManager.MyInstance.SetProductUnitPrice(_context.Login, _context.Shift, _context.Transaction, _productOperation);
                }
                else if (_paymentOperation != null)
                {
                    // The sum is taken from the saved initial fields, not from the current ones;
                    // an initial amount of 10.00 with a difference of 0.02 passes 10.02 to the
                    // rounding call.
                    decimal oldAmountInMainCurrencyWithDifferences = _initialPaymentAmountInMainCurrency + _initialPaymentDifferenceInMainCurrency;
                    // The three amount fields are overwritten with the values saved before
                    // editing, so the payment returns to its state before the variation.
                    _paymentOperation.Amount = _initialPaymentAmount;
                    _paymentOperation.AmountInMainCurrency = _initialPaymentAmountInMainCurrency;
                    _paymentOperation.AmountDifferenceInMainCurrency = _initialPaymentDifferenceInMainCurrency;
                    // Rounding is reapplied after the restore, with the saved total passed as the
                    // old amount.
                    PaymentOperationServiceManager.MyInstance.ApplyPaymentOperationRoundingRules(_context.Login, _context.Shift, _context.Transaction, _paymentOperation, oldAmountInMainCurrencyWithDifferences);
                }
            }
        }

        /// <summary>
        /// End process when is closing the window manager
        /// </summary>
        private void EndProcessOnClosing()
        {
            // Calls FinishProcess on the current attribute and then on every entry of every stage.
            // Each array slot is null-checked because the arrays are created full of nulls and
            // slots past the filled count stay null.
            if (_currentAttribute != null)
            {
                _currentAttribute.FinishProcess();
            }
            // A null array skips its loop through the guard in the loop condition.
            for (int i = 0; _transactionArray != null && i < _transactionArray.GetLength(0); i++)
            {
                if (_transactionArray[i] != null)
                {
                    _transactionArray[i].FinishProcess();
                }
            }
            for (int i = 0; _mainManualCancellationArray != null && i < _mainManualCancellationArray.GetLength(0); i++)
            {
                if (_mainManualCancellationArray[i] != null)
                {
                    _mainManualCancellationArray[i].FinishProcess();
                }
            }
            // Single-attribute stages may never have been created, so each is checked for null.
            if (_attributeNumericVariation != null)
            {
                _attributeNumericVariation.FinishProcess();
            }
            if (_mainMedium != null)
            {
                _mainMedium.FinishProcess();
            }
            for (int i = 0; _saleAttributesArray != null && i < _saleAttributesArray.GetLength(0); i++)
            {
                if (_saleAttributesArray[i] != null)
                {
                    _saleAttributesArray[i].FinishProcess();
                }
            }
            for (int i = 0; _additionalManualCancellationArray != null && i < _additionalManualCancellationArray.GetLength(0); i++)
            {
                if (_additionalManualCancellationArray[i] != null)
                {
                    _additionalManualCancellationArray[i].FinishProcess();
                }
            }
            for (int i = 0; _additionalMediumArray != null && i < _additionalMediumArray.GetLength(0); i++)
            {
                if (_additionalMediumArray[i] != null)
                {
                    _additionalMediumArray[i].FinishProcess();
                }
            }
            // Both dimensions of the two-dimensional array are visited; the inner bound is read
            // only after the outer condition has confirmed the array is not null.
            for (int i = 0; _attributesArray != null && i < _attributesArray.GetLength(0); i++)
            {
                for (int j = 0; j < _attributesArray.GetLength(1); j++)
                {
                    if (_attributesArray[i, j] != null)
                    {
                        _attributesArray[i, j].FinishProcess();
                    }
                }
            }
        }
        /// <summary>
        /// Method for ShowTheWindow
        /// </summary>
        /// <returns>ShowTheWindow member of this instance</returns>
        public Boolean ShowTheWindow()
        {
            // Returns the stored flag without recalculating it.
            return _showTheWindow;
        }
        /// <summary>
        /// Method to set CancleEnabled
        /// </summary>
        public Boolean CancelEnabled
        {
            get { return _cancelEnabled; }
            set
            {
                _cancelEnabled = value;
                // The change notification names EnabledActions rather than this property, so
                // listeners bound to EnabledActions are the ones refreshed.
                OnPropertyChanged(new PropertyChangedEventArgs("EnabledActions"));
            }
        }
        /// <summary>
        /// Get ForceIssuing member
        /// </summary>
        public Boolean ForceIssuing
        {
            get { return _forceIssuing; }
            // Plain stored flag; setting it raises no notification.
            set { _forceIssuing = value; }
        }

        /// <summary>
        /// Get Attribute view result
        /// </summary>
        public AttributeView[] AttributeViewResult
        {
            get
            {
                // Both arrays must exist; otherwise callers get null rather than an empty array.
                if (_attributeTypeViews != null && _attributeViewResult != null)
                {
                    // The result is sized from _attributeTypeViews, not from _attributeViewResult.
                    // If the result array is shorter the trailing slots stay null; if it is
                    // longer, Array.CopyTo throws ArgumentException.
                    AttributeView[] attributeViewResult = new AttributeView[_attributeTypeViews.Length];
                    // Shallow copy: callers receive a new array and cannot replace entries in the
                    // internal one, but the AttributeView objects themselves are shared.
                    _attributeViewResult.CopyTo(attributeViewResult, 0);
                    return attributeViewResult;
                }

                return null;
            }
        }
        /// <summary>
        /// Method to show a standard message box
        /// </summary>
        internal void ShowStandardMessageBox(StandardMessageBoxEventArgs e)
        {
            // A null argument is ignored and no box is shown.
            if (e != null)
            {
                PresentationLayerHelper.ShowStandardMessageBox(this, e);
            }
        }

        #endregion

        //**************************************************************
        //   ORGANIZACION DE LOS ARRAY BASADOS EN ATRIBUTOS
        //**************************************************************
        #region TRANSACTION-ATTRIBUTES

        private void InitializeTransactionArray()
        {
            // GetMaximumSizeOfTransactionArray yields -1 without any operation, 0 when no
            // transaction attributes exist, and otherwise their count, so only a positive size
            // builds the array.
            int maximumSizeOfArray = 0;
            // Obtenemos el maximo tamaño del array
            GetMaximumSizeOfTransactionArray(out maximumSizeOfArray);
            // Si el tamaño del array es mayor que 0 creamos el array
            if (maximumSizeOfArray > 0 && (!(_productOperation == null && _paymentOperation == null)))
            {
                // The array length equals _transactionAttributes.Count read just before, so the
                // index in the fill loop cannot run past the end.
                _transactionArray = new Attribute[maximumSizeOfArray];
                for (int i = 0; i < maximumSizeOfArray; i++)
                {
                    _transactionArray[i] = null;
                }
                int index = 0;
                // Inicialización de TRANSACTION ATTRIBUTES
                if (_transactionAttributes != null && _transactionAttributes.Count > 0)
                {
                    // Every transaction attribute type gets one entry, in collection order, and
                    // each is marked to be shown so that the navigation helpers consider it.
                    foreach (var transactionAttribute in _transactionAttributes)
                    {
                        _transactionArray[index] = new Attribute(_context, this, transactionAttribute);
                        _transactionArray[index].ControlMustBeShow = true;
                        index++;
                    }
                }
            }
            else
            {
                // With no operation or no attributes the array is null, which every helper treats
                // as an empty stage.
                _transactionArray = null;
            }
        }
        private void GetMaximumSizeOfTransactionArray(out int maxSizeI)
        {
            maxSizeI = 0;
            // A product or payment operation is required; otherwise -1 marks the stage as not
            // applicable.
            if (_productOperation != null || _paymentOperation != null)
            {
                maxSizeI = 0;
                // Inicialización de TRANSACTION ATTRIBUTES
                if (_transactionAttributes != null && _transactionAttributes.Count > 0)
                {
                    // A product operation with three transaction attributes gives 3.
                    maxSizeI = _transactionAttributes.Count;
                }
            }
            else
            {
                maxSizeI = -1;
            }
        }
        /// <summary>
        /// Only reports whether a showable entry exists; the index found is discarded.
        /// </summary>
        private Boolean ExistValidTransactionAttribute()
        {
            int index = 0;
            return FindFirstValidTransactionAttribute(out index);
        }
        /// <summary>
        /// Entry 0 is tested directly because FindNextValidTransactionAttribute starts searching
        /// after its argument. On failure, line is 0 and does not point at a valid entry.
        /// </summary>
        private Boolean FindFirstValidTransactionAttribute(out int line)
        {
            line = 0;
            bool find = false;
            if (_transactionArray != null && _transactionArray.GetLength(0) > 0)
            {
                Attribute attribute = _transactionArray[0];
                if (attribute != null && attribute.ControlMustBeShow)
                {
                    line = 0;
                    find = true;
                }
                else
                {
                    line = 0;
                    // Searches from index 1 onward, so entry 0 is not checked twice.
                    find = FindNextValidTransactionAttribute(ref line);
                }
            }
            return find;
        }
        /// <summary>
        /// On success the found index becomes _currentLineIndex, the entry's control is created and
        /// the entry becomes the current context. On failure nothing changes and the caller must
        /// move on to another stage.
        /// </summary>
        private Boolean SetFirstValidTransactionAttributeToCurrent()
        {
            bool find = false;
            int line = 0;
            find = FindFirstValidTransactionAttribute(out line);
            if (find == true)
            {
                _currentLineIndex = line;
                _transactionArray[_currentLineIndex].CreateControl();
                SetNewContext(_transactionArray[_currentLineIndex], _transactionArray[_currentLineIndex].Control, CurrentControlContext.TransactionAttribute);
            }
            return find;
        }
        private Boolean FindNextValidTransactionAttribute(ref int line)
        {
            var find = false;
            if (_transactionArray != null && _transactionArray.GetLength(0) > 0)
            {
                for (int i = line + 1; find == false && i < _transactionArray.GetLength(0); i++)
                {
                    Attribute attribute = _transactionArray[i];
                    if (attribute != null && attribute.ControlMustBeShow)
                    {
                        find = true;
                        line = i;
                    }
                }
            }
            return find;
        }
        /// <summary>
        /// Starts from the shared _currentLineIndex, so that index must currently refer to the
        /// transaction array.
        /// </summary>
        private Boolean SetNextValidTransactionAttributeToCurrent()
        {
            bool find = false;
            int line = _currentLineIndex;
            find = FindNextValidTransactionAttribute(ref line);
            if (find == true)
            {
                _currentLineIndex = line;
                // A control is created whenever the user moves forward onto an entry.
                _transactionArray[_currentLineIndex].CreateControl();
                SetNewContext(_transactionArray[_currentLineIndex], _transactionArray[_currentLineIndex].Control, CurrentControlContext.TransactionAttribute);
            }
            return find;
        }
        /// <summary>
        /// Searches backward from line - 1. When line is 0 the loop does not run, and when line is
        /// past the end the upper bound stops it at once; both return false with line unchanged.
        /// </summary>
        private Boolean FindPreviousValidTransactionAttribute(ref int line)
        {
            var find = false;
            if (_transactionArray != null && _transactionArray.GetLength(0) > 0)
            {
                for (int i = line - 1; find == false && i >= 0 && i < _transactionArray.GetLength(0); i--)
                {
                    Attribute attribute = _transactionArray[i];
                    if (attribute != null && attribute.ControlMustBeShow)
                    {
                        find = true;
                        line = i;
                    }
                }
            }
            return find;
        }
        /// <summary>
        /// Unlike the forward helpers this does not call CreateControl, so it relies on the entry's
        /// control having been created when it was reached earlier.
        /// </summary>
        private Boolean SetPreviousValidTransactionAttributeToCurrent()
        {
            bool find = false;
            int line = _currentLineIndex;
            find = FindPreviousValidTransactionAttribute(ref line);
            if (find == true)
            {
                _currentLineIndex = line;
                SetNewContext(_transactionArray[_currentLineIndex], _transactionArray[_currentLineIndex].Control, CurrentControlContext.TransactionAttribute);
            }
            return find;
        }
        /// <summary>
        /// Searches from the last slot down, so trailing null or hidden entries are skipped; on
        /// failure line is 0.
        /// </summary>
        private Boolean FindLastValidTransactionAttribute(out int line)
        {
            var find = false;
            line = 0;
            if (_transactionArray != null && _transactionArray.GetLength(0) > 0)
            {
                for (var i = _transactionArray.GetLength(0) - 1; find == false && i >= 0; i--)
                {
                    Attribute attribute = _transactionArray[i];
                    if (attribute != null && attribute.ControlMustBeShow)
                    {
                        find = true;
                        line = i;
                    }
                }
            }
            return find;
        }
        /// <summary>
        /// Also passes the existing Control without creating it first.
        /// </summary>
        private Boolean SetLastValidTransactionAttributeToCurrent()
        {
            bool find = false;
            int line = 0;
            find = FindLastValidTransactionAttribute(out line);
            if (find == true)
            {
                _currentLineIndex = line;
                SetNewContext(_transactionArray[_currentLineIndex], _transactionArray[_currentLineIndex].Control, CurrentControlContext.TransactionAttribute);
            }
            return find;
        }

        #endregion

        #region MAIN-MANUAL-CANCELLATION

        /// <summary>
        /// Built only for a product operation; a payment operation leaves this stage null even
        /// though the size helper returned -1 or 0.
        /// </summary>
        private void InitializeMainManualCancellationArray()
        {
            int maximumSizeOfArray = 0;
            // Obtenemos el maximo tamaño del array
            GetMaximumSizeOfMainManualCancellationArray(out maximumSizeOfArray);
            // Si el tamaño del array es mayor que 0 creamos el array
            if (maximumSizeOfArray > 0)
            {
                if (_productOperation == null)
                {
                    // Los atributos de Main Cancellation unicamente son para los products
                    _mainManualCancellationArray = null;
                }
                else
                {
                    _mainManualCancellationArray = new Attribute[maximumSizeOfArray];
                    for (int i = 0; i < maximumSizeOfArray; i++)
                    {
                        _mainManualCancellationArray[i] = null;
                    }
                    int index = 0;
                    // The service is queried again here after the size helper queried it, so this
                    // call must not return more entries than the first or the index would run past
                    // the array.
                    AttributeTypeView[] attributeTypeViewArray = ProductAdditionalDataServiceManager.MyInstance.GetProductOperationTypeAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _productOperation);
                    if (attributeTypeViewArray != null && attributeTypeViewArray.Length > 0)
                    {
                        foreach (AttributeTypeView attributeTypeView in attributeTypeViewArray)
                        {
                            // Each entry is built from the product operation and one attribute
                            // type, and marked to be shown.
                            _mainManualCancellationArray[index] = new Attribute(_context, this, _productOperation, attributeTypeView, 1, 0, 1, 0);
                            _mainManualCancellationArray[index].ControlMustBeShow = true;
                            index++;
                        }
                    }
                }
            }
            else
            {
                _mainManualCancellationArray = null;
            }
        }
        /// <summary>
        /// -1 without a product operation, otherwise the number of attribute types the service
        /// returns, or 0 when it returns null or nothing.
        /// </summary>
        private void GetMaximumSizeOfMainManualCancellationArray(out int maxSizeI)
        {
            maxSizeI = 0;
            if (_productOperation != null)
            {
                maxSizeI = 0;
                AttributeTypeView[] attributeTypeIdsMainManualCancellation = ProductAdditionalDataServiceManager.MyInstance.GetProductOperationTypeAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _productOperation);
                if (attributeTypeIdsMainManualCancellation != null && attributeTypeIdsMainManualCancellation.Length > 0)
                {
                    maxSizeI = attributeTypeIdsMainManualCancellation.Length;
                }
            }
            else
            {
                maxSizeI = -1;
            }
        }
        private Boolean ExistValidMainManualCancellation()
        {
            int index = 0;
            return FindFirstValidMainManualCancellation(out index);
        }
        /// <summary>
        /// Also requires a product operation, so a leftover array is ignored once the operation is
        /// gone.
        /// </summary>
        private Boolean FindFirstValidMainManualCancellation(out int line)
        {
            line = 0;
            bool find = false;
            if (_productOperation != null && _mainManualCancellationArray != null && _mainManualCancellationArray.GetLength(0) > 0)
            {
                Attribute attribute = _mainManualCancellationArray[0];
                if (attribute != null && attribute.ControlMustBeShow)
                {
                    line = 0;
                    find = true;
                }
                else
                {
                    line = 0;
                    find = FindNextValidMainManualCancellation(ref line);
                }
            }
            return find;
        }
        /// <summary>
        /// Same contract as the transaction version: sets _currentLineIndex, creates the control
        /// and switches to the MainManualCancellation context.
        /// </summary>
        private Boolean SetFirstValidMainManualCancellationToCurrent()
        {
            bool find = false;
            int line = 0;
            find = FindFirstValidMainManualCancellation(out line);
            if (find == true)
            {
                _currentLineIndex = line;
                _mainManualCancellationArray[_currentLineIndex].CreateControl();
                SetNewContext(_mainManualCancellationArray[_currentLineIndex], _mainManualCancellationArray[_currentLineIndex].Control, CurrentControlContext.MainManualCancellation);
            }
            return find;
        }
        /// <summary>
        /// Forward search from line + 1; line is written only on success.
        /// </summary>
        private Boolean FindNextValidMainManualCancellation(ref int line)
        {
            var find = false;
            if (_productOperation != null && _mainManualCancellationArray != null && _mainManualCancellationArray.GetLength(0) > 0)
            {
                for (int i = line + 1; find == false && i < _mainManualCancellationArray.GetLength(0); i++)
                {
                    Attribute attribute = _mainManualCancellationArray[i];
                    if (attribute != null && attribute.ControlMustBeShow)
                    {
                        find = true;
                        line = i;
                    }
                }
            }
            return find;
        }
        private Boolean SetNextValidMainManualCancellationToCurrent()
        {
            bool find = false;
            int line = _currentLineIndex;
            find = FindNextValidMainManualCancellation(ref line);
            if (find == true)
            {
                _currentLineIndex = line;
                _mainManualCancellationArray[_currentLineIndex].CreateControl();
                SetNewContext(_mainManualCancellationArray[_currentLineIndex], _mainManualCancellationArray[_currentLineIndex].Control, CurrentControlContext.MainManualCancellation);
            }
            return find;
        }
        private Boolean FindPreviousValidMainManualCancellation(ref int line)
        {
            var find = false;
            if (_productOperation != null && _mainManualCancellationArray != null && _mainManualCancellationArray.GetLength(0) > 0)
            {
                for (int i = line - 1; find == false && i >= 0 && i < _mainManualCancellationArray.GetLength(0); i--)
                {
                    Attribute attribute = _mainManualCancellationArray[i];
                    if (attribute != null && attribute.ControlMustBeShow)
                    {
                        find = true;
                        line = i;
                    }
                }
            }
            return find;
        }
        /// <summary>
        /// Passes the existing control without creating it, as with the transaction stage.
        /// </summary>
        private Boolean SetPreviousValidMainManualCancellationToCurrent()
        {
            bool find = false;
            int line = _currentLineIndex;
            find = FindPreviousValidMainManualCancellation(ref line);
            if (find == true)
            {
                _currentLineIndex = line;
                SetNewContext(_mainManualCancellationArray[_currentLineIndex], _mainManualCancellationArray[_currentLineIndex].Control, CurrentControlContext.MainManualCancellation);
            }
            return find;
        }
        /// <summary>
        /// Scans from the end; on failure line is 0 and find is false.
        /// </summary>
        private Boolean FindLastValidMainManualCancellation(out int line)
        {
            var find = false;
            line = 0;
            if (_productOperation != null && _mainManualCancellationArray != null && _mainManualCancellationArray.GetLength(0) > 0)
            {
                for (var i = _mainManualCancellationArray.GetLength(0) - 1; find == false && i >= 0; i--)
                {
                    Attribute attribute = _mainManualCancellationArray[i];
                    if (attribute != null && attribute.ControlMustBeShow)
                    {
                        find = true;
                        line = i;
                    }
                }
            }
            return find;
        }
        /// <summary>
        /// Switches to the last showable entry without creating its control.
        /// </summary>
        private Boolean SetLastValidMainManualCancellationToCurrent()
        {
            bool find = false;
            int line = 0;
            find = FindLastValidMainManualCancellation(out line);
            if (find == true)
            {
                _currentLineIndex = line;
                SetNewContext(_mainManualCancellationArray[_currentLineIndex], _mainManualCancellationArray[_currentLineIndex].Control, CurrentControlContext.MainManualCancellation);
            }
            return find;
        }

        #endregion

        #region VARIABLE-NUMERIC

        /// <summary>
        /// A product operation takes precedence; a payment operation is used only when there is no
        /// product. When the service returns no variation type, _attributeNumericVariation is left
        /// as it was.
        /// </summary>
        private void InitializeControlNumericVariation()
        {
            if (_productOperation != null)
            {
                AttributeTypeView priceVariationType = ProductAdditionalDataServiceManager.MyInstance.GetProductUnitPriceVariationType(_context.Login, _context.Shift, _context.Transaction, _productOperation);
                if (priceVariationType != null)
                {
                    // This initializer does not set ControlMustBeShow, so the stage is shown only
                    // if the attribute itself reports it.
                    _attributeNumericVariation = new Attribute(_context, this, _productOperation, priceVariationType, 0, 0, 0, 0);
                }
            }
            else if (_paymentOperation != null)
            {
                AttributeTypeView paymentAmountVariationType = PaymentAdditionalDataServiceManager.MyInstance.GetPaymentAmountVariationType(_context.Login, _context.Shift, _context.Transaction, _paymentOperation);
                if (paymentAmountVariationType != null)
                {
                    _attributeNumericVariation = new Attribute(_context, this, _paymentOperation, paymentAmountVariationType);
                }
            }
        }
        /// <summary>
        /// Needs an operation and a showable variation attribute; otherwise it returns false and
        /// the caller moves on.
        /// </summary>
        private Boolean SetControlNumericVariationToCurrent()
        {
            bool find = false;
            if (_productOperation != null || _paymentOperation != null)
            {
                if (_attributeNumericVariation != null && _attributeNumericVariation.ControlMustBeShow)
                {
                    _attributeNumericVariation.CreateControl();
                    SetNewContext(_attributeNumericVariation, _attributeNumericVariation.Control, CurrentControlContext.VariableNumeric);
                    // _currentAttribute is read after SetNewContext, and the initialization event
                    // is raised only on that attribute's first presentation.
                    if (_currentAttribute != null && _currentAttribute.FirstPresentation == true)
                    {
                        UpdateHaveToInitialize(this, EventArgs.Empty);
                    }
                    find = true;
                }
            }
            return find;
        }

        #endregion

        #region MAIN-MEDIUM

        /// <summary>
        /// A medium is built only when the product quantity has an absolute value of at least 1; a
        /// quantity of -2 gives a medium for 2, while 0.5 builds nothing and leaves _mainMedium
        /// unchanged.
        /// </summary>
        private void InitializeControlMainMedium()
        {
            if (_productOperation != null && Math.Abs(_productOperation.Quantity) >= 1)
            {
                ListAttributeTypeView mediaType = ProductAdditionalDataServiceManager.MyInstance.GetProductMedia(_context.Login, _context.Shift, _context.Transaction, _productOperation);
                if (mediaType != null)
                {
                    // The quantity passed is the absolute value, so a returned product is handled
                    // with a positive count.
                    _mainMedium = new Attribute(_context, this, _productOperation, mediaType, Math.Abs(_productOperation.Quantity), 0, 1, 0);
                    _mainMedium.ControlMustBeShow = true;
                    // The medium is marked to apply to all units.
                    _mainMedium.ApplyToAll = true;
                }
                else
                {
                    _mainMedium = null;
                }
            }
        }
        /// <summary>
        /// Needs a product operation and a medium marked to be shown; the control is created each
        /// time this stage becomes current.
        /// </summary>
        private Boolean SetControlMainMediumToCurrent()
        {
            bool find = false;
            if (_productOperation != null && _mainMedium != null && _mainMedium.ControlMustBeShow == true)
            {
                _mainMedium.CreateControl();
                SetNewContext(_mainMedium, _mainMedium.Control, CurrentControlContext.MainMedium);
                find = true;
            }
            return find;
        }

        #endregion

        #region PACKAGE-PRODUCTS

        /// <summary>
        /// initialize control to ask for package product
        /// </summary>
        private void InitializeControlPackageProduct()
        {
            // The controller is built only when at least one package product is possible;
            // otherwise the field keeps whatever it held.
            if (_productOperation != null && _existOnePossiblePackageProduct == true)
            {
                _packageProductsControlManager = new PackageProductsControlManager(this, _context, _productOperation,
                    _useExtendedProductOperationAdding, 
                    _packageProducts, _packageMandatory, _packageRecommended, _packageOptional);
            }
        }

        /// <summary>
        /// Set the package product screen to current and prepare it for start processing
        /// </summary>
        /// <returns>true if screen was constructed and initialized correctly</returns>
        private Boolean SetControlPackageProductToCurrent()
        {
            // The control is built lazily on the first visit and reused afterwards, so returning
            // to this stage keeps the user's choices.
            bool find = false;
            if (_productOperation != null && _packageProductsControlManager != null && _existOnePossiblePackageProduct == true)
            {
                // create area
                if (_controlPackageProducts == null)
                {
                    // Extended product operations are brought up to date before the first control
                    // is built, so that it starts from current data.
                    if (_firstUpdateExtendedProductOperationsNeeded == true)
                    {
                        UpdateExtendedProductOperations();
                    }
                    _controlPackageProducts = new Torvozo.CashDeskPresentationLayer.ControlAdditionalProducts(_packageProductsControlManager);
                }
                // The screen is a product list rather than a single attribute, so no Attribute is
                // passed as current.
                SetNewContext(null, _controlPackageProducts, CurrentControlContext.PackageProducts);
                find = true;
            }
            else // no screen constructed
            {
                // When no package screen is shown and no additional-products screen will be
                // either, the extended update is done here so that it still happens once.
                if (_firstUpdateExtendedProductOperationsNeeded == true && _existOnePossibleProduct == false)
                {// no additional products screen, update extended-product-operations
                    UpdateExtendedProductOperations();
                }
            }
            return find;
        }

        #endregion

        #region ADDITIONAL-PRODUCTS

        /// <summary>
        /// Built only for a product operation with at least one possible additional product.
        /// </summary>
        private void InitializeControlAdditionalProduct()
        {
            if (_productOperation != null && _existOnePossibleProduct == true)
            {
                _additionalProductsControlManager = new AdditionalProductsControlManager(this, _context, _productOperation,
                    _useExtendedProductOperationAdding, 
                    _mandatoryProducts, _recommendedProducts, _optionalProducts);
            }
        }
        /// <summary>
        /// Same lazy build and reuse as the package-product screen, using the additional-products
        /// controller.
        /// </summary>
        private Boolean SetControlAdditionalProductToCurrent()
        {
            bool find = false;
            if (_productOperation != null && _additionalProductsControlManager != null && _existOnePossibleProduct == true)
            {
                if (_controlAdditionalProducts == null)
                {
                    // Runs the pending extended update before the first build of this screen as
                    // well.
                    if (_firstUpdateExtendedProductOperationsNeeded == true)
                    {
                        UpdateExtendedProductOperations();
                    }
                    _controlAdditionalProducts = new Torvozo.CashDeskPresentationLayer.ControlAdditionalProducts(_additionalProductsControlManager);
                }
                // Shown with a null attribute, which is why CancelProcess has no partial pass for
                // this context.
                SetNewContext(null, _controlAdditionalProducts, CurrentControlContext.AdditionalProducts);
                find = true;
            }
            return find;
        }

        #endregion

        //**************************************************************
        //   ORGANIZACION DE LOS ARRAY BASADOS EN SALE-ATTRIBUTES
        //**************************************************************
        #region SALE-ATTRIBUTES

        private void InitializeSaleAttributesArray()
        {
            // The size helper also rebuilds _saleAttributes as a side effect, so it must run
            // before the loop below reads that list.
            int maximumSizeOfArray = 0;
            // Obtenemos el maximo tamaño del array
            GetMaximumSizeOfSaleAttributeArray(out maximumSizeOfArray);
            // Si el tamaño del array es mayor que 0 creamos el array
            if (maximumSizeOfArray > 0)
            {
                // Sale attributes apply only to products; a payment operation leaves the stage
                // null.
                if (_productOperation == null)
                {
                    // Los atributos de Sales unicamente son para los products
                    _saleAttributesArray = null;
                }
                else
                {
                    // The length equals the _saleAttributes count just computed, so the index
                    // stays in bounds.
                    _saleAttributesArray = new Attribute[maximumSizeOfArray];
                    for (int i = 0; i < maximumSizeOfArray; i++)
                    {
                        _saleAttributesArray[i] = null;
                    }
                    int index = 0;
                    // Inicialización de SALE ATTRIBUTES
                    if (_saleAttributes != null && _saleAttributes.Count > 0)
                    {
                        // Each sale attribute type becomes one entry marked to be shown, in the
                        // order the service returned.
                        foreach (var attributeType in _saleAttributes)
                        {
                            _saleAttributesArray[index] = new Attribute(_context, this, attributeType);
                            _saleAttributesArray[index].ControlMustBeShow = true;
                            index++;
                        }
                    }
                }
            }
            else
            {
                _saleAttributesArray = null;
            }
        }
        /// <summary>
        /// Without a product operation this returns -1 and leaves _saleAttributes untouched;
        /// otherwise it replaces the list on every call.
        /// </summary>
        private void GetMaximumSizeOfSaleAttributeArray(out int maxSizeI)
        {
            maxSizeI = 0;
            if (_productOperation != null)
            {
                maxSizeI = 0;
                // The service is asked for the sale attribute types that apply to the whole set of
                // product operations, not just the main one.
                ProductOperationView[] productOperationViewArray = GetProductOperations();
                _saleAttributes = new BindingList<AttributeTypeView>();
                AttributeTypeView[] attributeTypeArray = ProductAdditionalDataServiceManager.MyInstance.GetSaleAttributeTypes(_context.Login, _context.Shift, _context.Transaction, productOperationViewArray);
                if (attributeTypeArray != null && attributeTypeArray.Length > 0)
                {
                    foreach (AttributeTypeView attributeType in attributeTypeArray)
                    {
                        _saleAttributes.Add(attributeType);
                    }
                }
                if (_saleAttributes != null && _saleAttributes.Count > 0)
                {
                    // The size is the number of types returned, or 0 when the service gives null
                    // or nothing.
                    maxSizeI = _saleAttributes.Count;
                }
            }
            else
            {
                maxSizeI = -1;
            }
        }
        /// <summary>
        /// Reports whether any sale attribute is showable by delegating to
        /// FindFirstValidSaleAttribute and discarding the index.
        /// </summary>
        private Boolean ExistValidSaleAttribute()
        {
            int index = 0;
            return FindFirstValidSaleAttribute(out index);
        }
        #endregion
    }
}
