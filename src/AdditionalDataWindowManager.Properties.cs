/*
 * Supplies the cash desk's additional-data window with its icon, title, header line, hosted
 * control, definition image and definition text, each chosen by the value of
 * `_currentControlContext`. The constructor stores the context and sets two flags. It loads the
 * transaction's attribute types into a binding list when a transaction exists, then runs the
 * initialization steps in a fixed order. Four of the properties (TitleIcon, TitleText,
 * DefinitionImage, DefinitionText) compute a value the first time a context is read and keep it in
 * a per-context dictionary. Later reads return that stored value. ControlHeader, by contrast, is
 * rebuilt and may call the product service on every read.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using TorvoZo.Resources.CashDeskServices;
using TorvoZo.Resources;
using TorvoZo;
using Torvozo.Internationalization;
using Torvozo.Services;
using Torvozo.CashDeskServices;
using Torvozo.Helpers;
using TorvoZo.Windows.Forms;
using TorvoZo.Windows.Forms.TouchControls;
using Torvozo.PresentationLayer;

namespace Torvozo.CashDeskApplication
{
    internal partial class AdditionalDataWindowManager : Torvozo.PresentationLayer.AdditionalDataWindowManager
    {
        #region constructors
        /// <summary>
        /// Stores the context first, because the transaction check below and every later step read
        /// `_context`.
        /// </summary>
        public AdditionalDataWindowManager(Context context)
        {
            _context = context;
            // Both flags are set before the initialization calls run.
            // `_transactionAttributesModification` is also the last fallback in the Attributes
            // branches of TitleText, ControlHeader and DefinitionText.
            _allowToInvalidateOldAttributes = true;
            _transactionAttributesModification = true;

            // The touch-screen right is a nullable flag. When the service returns null (no
            // setting), the touch-screen extension defaults to on; otherwise the stored value is
            // used.
            var touchScreenRight = Torvozo.Services.TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            this.UseTouchScreenExtension = (touchScreenRight == null) ? true : touchScreenRight.Value;

            this.Size = Torvozo.PresentationLayer.PresentationLayerHelper.cSecondaryWindowBigSize;
            // Attribute loading happens only when a transaction exists. Without one,
            // `_transactionAttributes` is not created here and the lists keep whatever they
            // already hold.
            if (_context.Transaction != null)
            {
                // The two lists are created only when null, so a list already present is kept and
                // its contents are not discarded.
                if (_attributes == null)
                {
                    _attributes = new BindingList<AttributeTypeView>();
                }
                if (_attributesValues == null)
                {
                    _attributesValues = new BindingList<object>();
                }
                // `_transactionAttributes` is always replaced with a fresh empty list in this
                // branch, so types loaded by an earlier call cannot remain in it.
                _transactionAttributes = new BindingList<AttributeTypeView>();
                // The service result is cast to an `AttributeTypeView` array. A null result passes
                // the cast as null, while a result of any other runtime type throws
                // `InvalidCastException`.
                var _transactionAttributeTypes = (Torvozo.Services.AttributeTypeView[])TransactionAdditionalDataServiceManager.MyInstance.GetTransactionAttributeTypes(_context.Login, _context.Shift, _context.Transaction);
                // A null or zero-length result leaves `_transactionAttributes` empty; otherwise
                // each type is added in the order the service returned it.
                if (_transactionAttributeTypes != null && _transactionAttributeTypes.Length > 0)
                {
                    foreach (var _transactionAttributeType in _transactionAttributeTypes)
                    {                        
                        _transactionAttributes.Add(_transactionAttributeType);
                    }
                }
            }
            // These four steps run after the transaction attributes are loaded, so they can see
            // the list just filled. The result of `SetFirstValidAttributeToCurrent` is kept in
            // `_showTheWindow`.
            InitializeAttributesArray();
            InvalidateAllOldAttributes();
            _showTheWindow = SetFirstValidAttributeToCurrent();
            FinalizeInitialization();
        }
        #endregion

        #region AdditionalDataWindowManager implementation
        #region Properties
        /// <summary>
        /// For the Attributes context with `_attributeTypeViews` set, the icon comes straight from
        /// `_iconAttributeTypeViews` on every read and is never cached. Every other context goes
        /// through the per-context cache below.
        /// </summary>
        public override Icon TitleIcon
        {
            get
            {
                if (_currentControlContext == CurrentControlContext.Attributes && _attributeTypeViews != null)
                {
                    return _iconAttributeTypeViews;
                }
                else if (_titleIcons == null || (!_titleIcons.ContainsKey(_currentControlContext)))
                {
                    if (_titleIcons == null)
                    {
                        _titleIcons = new Dictionary<CurrentControlContext, Icon>();
                    }
                    switch (_currentControlContext)
                    {                       
                        // Both manual-cancellation contexts share one icon.
                        // `ResourceAccessor.MyInstance` is cast to `ResourceAccessorNew`, which
                        // throws if the singleton is of another type.
                        case CurrentControlContext.MainManualCancellation:
                        case CurrentControlContext.AdditionalManualCancellation:
                            _titleIcons[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)ResourceAccessor.MyInstance).GetIcon("TorvoZo.Resources.CashDeskServices.Actions.Add-Delete");
                            break;
                        // `_productOperation` is checked before `_paymentOperation`, so when both
                        // are set the product icon wins. Within a product operation,
                        // `_isDiscountOperation` picks the loyalty icon over the unit-price one.
                        case CurrentControlContext.VariableNumeric:
                            if (_productOperation != null)
                            {
                                if (_isDiscountOperation)
                                {
                                    _titleIcons[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)ResourceAccessor.MyInstance).GetIcon("TorvoZo.Resources.CashDeskServices.Objects.Loyalty");
                                }
                                else
                                {
                                    _titleIcons[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)ResourceAccessor.MyInstance).GetIcon("TorvoZo.Resources.CashDeskServices.Objects.UnitPrice");
                                }
                            }
                            else if (_paymentOperation != null)
                            {
                                _titleIcons[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetIcon("TorvoZo.Resources.Objects.Payment");
                            }
                            break;
                        case CurrentControlContext.MainMedium:
                        case CurrentControlContext.AdditionalMedium:
                            _titleIcons[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetIcon("TorvoZo.Resources.Objects.Medium");
                            break;
                        case CurrentControlContext.PackageProducts:
                            // A cancelled package gets a composite icon.
                            // `HelperClass.CombineIcons` receives the package and cancel resource
                            // names, each paired with the full name of the assembly that holds it.
                            if (_productOperation != null && _productOperation.Type == ProductOperationTypeEnum.Cancellation)
                            {
                                _titleIcons[_currentControlContext] = HelperClass.CombineIcons(typeof(TorvoZo.Resources.Object).Assembly.FullName, "TorvoZo.Resources.Objects.Package", typeof(TorvoZo.Resources.Action).Assembly.FullName, "TorvoZo.Resources.Actions.Cancel", CombinationRule.Combine);
                            }
                            else
                            {
                                _titleIcons[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetIcon("TorvoZo.Resources.Objects.Package");
                            }
                            break;
                        // Additional products follow the same cancellation test as packages but
                        // use a single product-delete icon instead of a combined one.
                        case CurrentControlContext.AdditionalProducts:
                            if (_productOperation != null && _productOperation.Type == ProductOperationTypeEnum.Cancellation)
                            {
                                _titleIcons[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetIcon("TorvoZo.Resources.Actions.Product-Delete");
                            }
                            else
                            {
                                _titleIcons[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetIcon("TorvoZo.Resources.Objects.Product");
                            }
                            break;
                        // The three attribute contexts share one attribute icon. Attributes
                        // reaches this case only when `_attributeTypeViews` is null, because the
                        // first branch of the getter has already returned otherwise.
                        case CurrentControlContext.TransactionAttribute:
                        case CurrentControlContext.SaleAttributes:
                        case CurrentControlContext.Attributes:
                            _titleIcons[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetIcon("TorvoZo.Resources.Objects.Attribute");
                            break;
                        // Unlisted contexts store null, so the next read finds the key and does
                        // not run the switch again.
                        default:
                            _titleIcons[_currentControlContext] = null;
                            break;
                    }
                }
                // The stored icon is returned as is. Once a context has an entry, later changes to
                // `_productOperation`, `_paymentOperation` or `_isDiscountOperation` do not alter
                // it through this getter.
                return _titleIcons[_currentControlContext];
            }
        }

        /// <summary>
        /// Uses the same lazy per-context cache as TitleIcon, with one difference: here the
        /// Attributes case with `_attributeTypeViews` set is cached too. So
        /// `_captionAttributeTypeViews` is read only on the first access for that context.
        /// </summary>
        public override string TitleText
        {
            get
            {
                if (_titleTexts == null || (!_titleTexts.ContainsKey(_currentControlContext)))
                {
                    if (_titleTexts == null)
                    {
                        _titleTexts = new Dictionary<CurrentControlContext, string>();
                    }
                    switch (_currentControlContext)
                    {
                        // TransactionAttribute uses the same localized title as the last fallback
                        // of the Attributes case below.
                        case CurrentControlContext.TransactionAttribute:
                            _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleAttributeTransaction);
                            break;
                        case CurrentControlContext.MainManualCancellation:
                        case CurrentControlContext.AdditionalManualCancellation:
                            _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleManualCancellationAttribute);
                            break;
                        // Product operation takes precedence over payment, as in TitleIcon. For
                        // example, a discount product operation yields the miles-discount
                        // unit-price title even if `_paymentOperation` is also set.
                        case CurrentControlContext.VariableNumeric:
                            if (_productOperation != null)
                            {
                                if (_isDiscountOperation)
                                {
                                    _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleVariableUnitPriceMilesDiscount);
                                }
                                else
                                {
                                    _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleVariableUnitPrice);
                                }
                            }
                            else if (_paymentOperation != null)
                            {
                                _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleVariableAmount);
                            }
                            break;
                        case CurrentControlContext.MainMedium:
                        case CurrentControlContext.AdditionalMedium:
                            // Medium contexts take their title from the singular text of
                            // `MediumTypeDisplay.MyInstanceForWriting` rather than from
                            // `FindMessage`.
                            _titleTexts[_currentControlContext] = MediumTypeDisplay.MyInstanceForWriting.SingularText;
                            break;
                        case CurrentControlContext.PackageProducts:
                            _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitlePackageProduct);
                            break;
                        case CurrentControlContext.AdditionalProducts:
                            _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleAdditionalProduct);
                            break;
                        case CurrentControlContext.SaleAttributes:
                            _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleSaleAttribute);
                            break;
                        // The first non-null owner decides the title, in this order: attribute
                        // type views, product operation, payment operation, B2B customer, product
                        // operation array, then the transaction-modification flag. When none
                        // applies, this case stores nothing.
                        case CurrentControlContext.Attributes:
                            if (_attributeTypeViews != null)
                            {
                                _titleTexts[_currentControlContext] = _captionAttributeTypeViews;
                            }
                            else if (_productOperation != null)
                            {
                                _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleAttributeProduct);
                            }
                            else if (_paymentOperation != null)
                            {
                                _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleAttributePayment);
                            }
                            else if (_b2bCustomer != null)
                            {
                                _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleAttributeB2BCustomer);
                            }
                            else if (_productOperationArray != null)
                            {
                                _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleAttributeCancellation);
                            }
                            else if (_transactionAttributesModification)
                            {
                                _titleTexts[_currentControlContext] = FindMessage(LocalizationEnum.WindowTitleAttributeTransaction);
                            }
                            break;
                        default:
                            _titleTexts[_currentControlContext] = null;
                            break;
                    }
                }
                return _titleTexts[_currentControlContext];
            }
        }

        /// <summary>
        /// Rebuilt on every read rather than cached, because it carries the current attribute's
        /// product and its position counter. It starts empty, so a context not handled below yields
        /// an empty string.
        /// </summary>
        public override String ControlHeader
        {
            get
            {
                String header = String.Empty;
                switch (_currentControlContext)
                {
                    #region case CurrentControlContext.TransactionAttribute
                    case CurrentControlContext.TransactionAttribute:
                        // The space separator is added only when the localized prefix is
                        // non-empty. The transaction's representation is then appended, which
                        // requires `_context.Transaction` to be non-null in this context.
                        header = FindMessage(LocalizationEnum.HeaderTransactionAttribute);
                        header += (header != String.Empty) ? " " : String.Empty;
                        header += _context.Transaction.StringRepresentation;
                        break;
                    #endregion
                    #region case CurrentControlContext.MainManualCancellation: case CurrentControlContext.AdditionalManualCancellation:
                    case CurrentControlContext.MainManualCancellation:
                    case CurrentControlContext.AdditionalManualCancellation:
                        // The product is fetched from the product operation service by the current
                        // attribute's product id on each read. If no product is found, the header
                        // stays empty.
                        ProductView _product = null;
                        if (_currentAttribute != null && _currentAttribute.ProductOperationView != null)
                        {
                            _product = (ProductView)CashDeskServices.ProductOperationServiceManager.MyInstance.GetProduct(_context.Login, _currentAttribute.ProductOperationView.ProductId);
                            if (_product != null)
                            {
                                header = _product.StringRepresentation;
                            }
                        }
                        break;
                    #endregion
                    #region case CurrentControlContext.VariableNumeric: case CurrentControlContext.PackageProducts: case CurrentControlContext.AdditionalProducts:
                    case CurrentControlContext.VariableNumeric:
                    case CurrentControlContext.PackageProducts:
                    case CurrentControlContext.AdditionalProducts:
                        if (_productOperation != null)
                        {
                            // The quantity is shown as its absolute value, so a quantity of -3 on
                            // a cancellation appears as 3. It is combined with the operation's
                            // short representation through the localized format
                            // `StringConcatenationCross`.
                            header = string.Format(LocalizedText.StringConcatenationCross, Math.Abs( _productOperation.Quantity).ToString(), _productOperation.PrimaryShortStringRepresentation);
                        }
                        else if (_paymentOperation != null && _paymentTypeView != null)
                        {
                            header = _paymentTypeView.StringRepresentation;
                        }
                        break;
                    #endregion
                    #region case CurrentControlContext.MainMedium: case CurrentControlContext.AdditionalMedium:
                    case CurrentControlContext.MainMedium:
                    case CurrentControlContext.AdditionalMedium:
                        if (_currentAttribute != null && _currentAttribute.ProductOperationView != null)
                        {
                            // The counter below is appended even when the product lookup returns
                            // null, so the header can start with the " : " separator.
                            var _mediumProduct = (ProductView)CashDeskServices.ProductOperationServiceManager.MyInstance.GetProduct(_context.Login, _currentAttribute.ProductOperationView.ProductId);
                            if (_mediumProduct != null)
                            {
                                header = _mediumProduct.StringRepresentation;
                            }
                            // When the additional-product quantity has magnitude above 1, the
                            // counter shows the position within it. For example, index 1 of
                            // quantity -3 gives " : 2/3". Otherwise it counts within Quantity:
                            // index 0 of quantity 1 gives " : 1/1".
                            if (Math.Abs(_currentAttribute.AdditionalProductQuantity) > 1)
                            {
                                header += " : " + (Math.Abs(_currentAttribute.IndexAdditionalProductQuantity) + 1).ToString() + "/" + Math.Abs(_currentAttribute.AdditionalProductQuantity).ToString();
                            }
                            else
                            {
                                header += " : " + (_currentAttribute.IndexQuantity + 1).ToString() + "/" + Math.Abs(_currentAttribute.Quantity).ToString();
                            }
                        }
                        break;
                    #endregion
                    #region case CurrentControlContext.SaleAttributes:
                    // Sale attributes look the product up from `_productOperation.ProductId`
                    // rather than from the current attribute, so no position counter is added.
                    case CurrentControlContext.SaleAttributes:
                        ProductView _saleAttributeProduct = null;
                        if (_productOperation != null)
                        {
                            _saleAttributeProduct = (ProductView)CashDeskServices.ProductOperationServiceManager.MyInstance.GetProduct(_context.Login, _productOperation.ProductId);
                            if (_saleAttributeProduct != null)
                            {
                                header = _saleAttributeProduct.StringRepresentation;
                            }
                        }
                        break;
                    #endregion
                    #region case CurrentControlContext.Attributes:
                    case CurrentControlContext.Attributes:
                        ProductView _attributeProduct = null;
                        // Precedence is attribute type views first, then a product, payment or B2B
                        // customer on the current attribute, then the transaction flag. For the
                        // product case, the counter follows the same rule as the medium case
                        // above.
                        if (_attributeTypeViews != null)
                        {
                            header = _headerAttributeTypeViews;
                        }
                        else if (_currentAttribute != null && _currentAttribute.ProductOperationView != null)
                        {
                            _attributeProduct = (ProductView)CashDeskServices.ProductOperationServiceManager.MyInstance.GetProduct(_context.Login, _currentAttribute.ProductOperationView.ProductId);
                            if (_attributeProduct != null)
                            {
                                header = _attributeProduct.StringRepresentation;
                            }
                            if (Math.Abs(_currentAttribute.AdditionalProductQuantity) > 1)
                            {
                                // Unlike the medium case, the additional-product index is used
                                // without `Math.Abs` here; with index 0 and quantity 2 the counter
                                // reads " : 1/2".
                                header += " : " + (_currentAttribute.IndexAdditionalProductQuantity + 1).ToString() + "/" + Math.Abs(_currentAttribute.AdditionalProductQuantity).ToString();
                            }
                            else
                            {
                                header += " : " + (_currentAttribute.IndexQuantity + 1).ToString() + "/" + Math.Abs(_currentAttribute.Quantity).ToString();
                            }
                        }
                        else if (_currentAttribute != null && _currentAttribute.PaymentOperationView != null && _paymentTypeView != null)
                        {
                            // Payment and B2B customer attributes always show the fixed counter "
                            // : 1/1", since each concerns a single item.
                            header = _paymentTypeView.StringRepresentation + " : 1/1";
                        }
                        else if (_currentAttribute != null && _currentAttribute.B2BCustomerView != null)
                        {
                            header = _currentAttribute.B2BCustomerView.StringRepresentation + " : 1/1";
                        }
                        else if (_transactionAttributesModification)
                        {
                            header = FindMessage(LocalizationEnum.HeaderTransactionAttribute);
                            header += (header != String.Empty) ? " " : String.Empty;
                            header += _context.Transaction.StringRepresentation;
                        }
                        break;
                        #endregion
                }

                return header;
            }
        }

        /// <summary>
        /// Returns whatever `_currentControl` holds at the time of the read; it is not cached per
        /// context.
        /// </summary>
        public override Control AdditionalDataControl
        {
            get
            {
                return _currentControl;
            }
        }

        /// <summary>
        /// Mirrors TitleIcon's choices but returns 32×32 bitmaps, and it is cached per context with
        /// the same lazily created dictionary pattern.
        /// </summary>
        public override Image DefinitionImage
        {
            get
            {
                if (_definitionImages == null || (!_definitionImages.ContainsKey(_currentControlContext)))
                {
                    if (_definitionImages == null)
                    {
                        _definitionImages = new Dictionary<CurrentControlContext, Image>();
                    }
                    switch (_currentControlContext)
                    {
                        case CurrentControlContext.MainManualCancellation:
                        case CurrentControlContext.AdditionalManualCancellation:
                            _definitionImages[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)ResourceAccessor.MyInstance).GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.Add-Delete", 32, 32);
                            break;
                        case CurrentControlContext.VariableNumeric:
                            if (_productOperation != null)
                            {
                                if (_isDiscountOperation)
                                {
                                    _definitionImages[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)ResourceAccessor.MyInstance).GetBitmap("TorvoZo.Resources.CashDeskServices.Objects.Loyalty", 32, 32);
                                }
                                else
                                {
                                    _definitionImages[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)ResourceAccessor.MyInstance).GetBitmap("TorvoZo.Resources.CashDeskServices.Objects.UnitPrice", 32, 32);
                                }
                            }
                            else if (_paymentOperation != null)
                            {
                                _definitionImages[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetBitmap("TorvoZo.Resources.Objects.Payment", 32, 32);
                            }
                            break;
                        case CurrentControlContext.MainMedium:
                        case CurrentControlContext.AdditionalMedium:
                            _definitionImages[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetBitmap("TorvoZo.Resources.Objects.Medium", 32, 32);
                            break;
                        case CurrentControlContext.PackageProducts:
                            if (_productOperation != null && _productOperation.Type == ProductOperationTypeEnum.Cancellation)
                            {
                                // The cancelled-package image is composed by
                                // `CombineIconsToBitmap` from the package and cancel resources;
                                // unlike the other branches, no 32×32 size is passed.
                                _definitionImages[_currentControlContext] = HelperClass.CombineIconsToBitmap(typeof(TorvoZo.Resources.Object).Assembly.FullName, "TorvoZo.Resources.Objects.Package", typeof(TorvoZo.Resources.Action).Assembly.FullName, "TorvoZo.Resources.Actions.Cancel", CombinationRule.Combine);
                            }
                            else
                            {
                                _definitionImages[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetBitmap("TorvoZo.Resources.Objects.Package", 32, 32);
                            }
                            break;
                        case CurrentControlContext.AdditionalProducts:
                            if (_productOperation != null && _productOperation.Type == ProductOperationTypeEnum.Cancellation)
                            {
                                _definitionImages[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetBitmap("TorvoZo.Resources.Actions.Product-Delete", 32, 32);
                            }
                            else
                            {
                                _definitionImages[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetBitmap("TorvoZo.Resources.Objects.Product", 32, 32);
                            }
                            break;
                        case CurrentControlContext.TransactionAttribute:
                        case CurrentControlContext.SaleAttributes:
                        case CurrentControlContext.Attributes:
                            // When attribute type views are set, their icon is converted to a
                            // bitmap and cached. Unlike TitleIcon, a later change to
                            // `_iconAttributeTypeViews` is therefore not reflected in this image
                            // for the Attributes context.
                            if (_currentControlContext == CurrentControlContext.Attributes && _attributeTypeViews != null)
                            {
                                if (_iconAttributeTypeViews != null)
                                {
                                    _definitionImages[_currentControlContext] = _iconAttributeTypeViews.ToBitmap();
                                 }
                                else
                                {
                                    // A null `_iconAttributeTypeViews` stores a null image instead
                                    // of falling back to the generic attribute bitmap.
                                    _definitionImages[_currentControlContext] = null;
                                }
                             }
                            else
                            {
                                _definitionImages[_currentControlContext] = ((TorvoZo.Resources.ResourceAccessorNew)TorvoZo.Resources.ResourceAccessorNew.MyInstance).GetBitmap("TorvoZo.Resources.Objects.Attribute", 32, 32);

                            }
                            break;
                        default:
                            // Unlisted contexts cache null, so they return null without re-running
                            // the switch.
                            _definitionImages[_currentControlContext] = null;
                            break;
                    }
                }
                return _definitionImages[_currentControlContext];
            }
        }

        /// <summary>
        /// Parallel to TitleText: same lazy per-context cache, same case grouping, and the same
        /// precedence chain for Attributes, but with definition message keys.
        /// </summary>
        public override String DefinitionText
        {
            get
            {
                if (_definitionTexts == null || (!_definitionTexts.ContainsKey(_currentControlContext)))
                {
                    if (_definitionTexts == null)
                    {
                        _definitionTexts = new Dictionary<CurrentControlContext, string>();
                    }
                    switch (_currentControlContext)
                    {
                        case CurrentControlContext.TransactionAttribute:
                            _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextAttributeTransaction);
                            break;

                        case CurrentControlContext.MainManualCancellation:
                        case CurrentControlContext.AdditionalManualCancellation:
                            _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextManualCancellationAttribute);
                            break;
                        // As in the title, the product operation wins over payment, and
                        // `_isDiscountOperation` selects the miles-discount definition.
                        case CurrentControlContext.VariableNumeric:
                            if (_productOperation != null)
                            {
                                if (_isDiscountOperation)
                                {
                                    _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextVariableUnitPriceMilesDiscount);
                                }
                                else
                                {
                                    _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextVariableUnitPrice);
                                }
                            }
                            else if (_paymentOperation != null)
                            {
                                _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextVariableAmount);
                            }
                            break;
                        case CurrentControlContext.MainMedium:
                        case CurrentControlContext.AdditionalMedium:
                            // Medium contexts use the glossary definition from `MediumTypeDisplay`
                            // instead of a localized message key.
                            _definitionTexts[_currentControlContext] = MediumTypeDisplay.MyInstanceForWriting.GlossaryDefinition;
                            break;
                        case CurrentControlContext.PackageProducts:
                            _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextPackageProduct);
                            break;
                        case CurrentControlContext.AdditionalProducts:
                            _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextAdditionalProduct);
                            break;
                        case CurrentControlContext.SaleAttributes:
                            _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextSaleAttribute);
                            break;
                        case CurrentControlContext.Attributes:
                            // `_definitionAttributeTypeViews` is captured on the first read for
                            // this context and then served from the cache. If no owner in the
                            // chain is set, this case stores nothing.
                            if (_attributeTypeViews != null)
                            {
                                _definitionTexts[_currentControlContext] = _definitionAttributeTypeViews;
                            }
                            else if (_productOperation != null)
                            {
                                _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextAttributeProduct);
                            }
                            else if (_paymentOperation != null)
                            {
                                _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextAttributePayment);
                            }
                            else if (_b2bCustomer != null)
                            {
                                _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextAttributeB2BCustomer);
                            }
                            else if (_productOperationArray != null)
                            {
                                _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextAttributeCancellation);
                            }
                            else if (_transactionAttributesModification)
                            {
                                _definitionTexts[_currentControlContext] = FindMessage(LocalizationEnum.DefinitionTextAttributeTransaction);
                            }
                            break;
                        default:
                            _definitionTexts[_currentControlContext] = null;
                            break;
                    }
                }
                // Returns the stored definition text. This getter does not recompute it when the
                // operation fields change after the first read.
                return _definitionTexts[_currentControlContext];
            }
        }
        #endregion
        #endregion

    }
}
