/*
 * Builds the cash desk's additional-data window manager for one of six subjects: a product
 * operation priced through a calculator, a product operation given directly, a payment operation,
 * a B2B customer, a set of product operations, or a caller-supplied list of attribute types. Every
 * constructor stores the context, turns the touch-screen extension on unless the touch-screen
 * right says otherwise, and applies the big secondary window size. It then queries the service
 * managers with the context's login, shift and transaction to fill the attribute lists and the
 * product dictionaries the window shows. The two product constructors end in
 * CommonProductOperationInitialization. The other four build arrays, invalidate old attributes,
 * pick the first capture to make current, and finalize, and that pick sets _showTheWindow.
 */
using System;

using System.Drawing;
using System.ComponentModel;

using Torvozo.Services;
using Torvozo.PresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.CashDeskPresentationLayer;

using Torvozo.Application;
using Torvozo.Internationalization;
using System.Collections.Generic;
using System.Windows.Forms;

using TorvoZo.Windows.Forms.GridControls;
using Torvozo.Helpers;


namespace Torvozo.CashDeskApplication
{
    /// <summary>Initialize the data needed by the AdditionalDataWindow class.</summary>
    internal partial class AdditionalDataWindowManager : Torvozo.PresentationLayer.AdditionalDataWindowManager
    {
        #region Localization -------------------------------------------------------------------------------------------

        private const int _cLocalizationDomain = 12;     // CashDeskApplication
        /// <summary>
        /// Looks up a localized message by casting the enum value to its integer number and reading
        /// it within this class's localization domain from the MDB file that MyLocalization names.
        /// </summary>
        private static string FindMessage(LocalizationEnum localizationNumber)
        {
            return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
        }

        #endregion Localization ----------------------------------------------------------------------------------------

        #region Fields -------------------------------------------------------------------------------------------------

        /// <summary>
        /// Supplies the Login, Shift and Transaction passed to every service call below; the
        /// calculator and B2B constructors also read its ProductOperation.
        /// </summary>
        private Context _context;
        /// <summary>
        /// Every constructor first sets this true, then overwrites it: the calculator constructor
        /// sets false, the others copy modificationAttributeMode. While it is true, the transaction
        /// attribute types are not loaded into _transactionAttributes.
        /// </summary>
        private bool _allowToInvalidateOldAttributes;
        private object[,] _oldAttributesValues;

        // Transaction
        private bool _singleCapture;
        private bool _existSkipableCapture;
        // ProductOperation
        private ProductOperationView _productOperation;
        /// <summary>
        /// Set only by the calculator constructor, which reads the package, package-mandatory and
        /// mandatory product dictionaries from it instead of querying the service.
        /// </summary>
        private CurrentProductOperationPriceCalculator _priceCalculator;
        /// <summary>
        /// Read from the Additional_ProductOperations_Adding transaction right in the calculator
        /// constructor and forced false in the direct product constructor; its negation is the last
        /// argument of the recommended-products query there.
        /// </summary>
        private bool _useExtendedProductOperationAdding;

        //First update needed , when the detail dialog opens for the first time
        private bool _firstUpdateExtendedProductOperationsNeeded;

        private Attribute[] _mainManualCancellationArray;

        /// <summary>
        /// Stored only by the two product-operation constructors; the others leave it false.
        /// </summary>
        private bool _isDiscountOperation;
        private Attribute _mainMedium;
        private BindingList<ProductOperationView> _mainMediumMandatory;

        private PackageProductsControlManager _packageProductsControlManager;
        private ControlAdditionalProducts _controlPackageProducts;
        /// <summary>
        /// Package products keyed by their Id; each product constructor leaves this non-null,
        /// possibly empty.
        /// </summary>
        private Dictionary<string, ProductOperationView> _packageProducts;
        /// <summary>
        /// Mandatory products per package, keyed by the package view itself; array values are
        /// stored as the service or calculator returned them and may be null or empty.
        /// </summary>
        private Dictionary<ProductOperationView, ProductOperationView[]> _packageMandatory;
        /// <summary>
        /// Recommended products per package view; entries are written only for packages present in
        /// _packageProducts.
        /// </summary>
        private Dictionary<ProductOperationView, ProductOperationView[]> _packageRecommended;
        /// <summary>
        /// Optional products per package view, always queried with true as the last argument.
        /// </summary>
        private Dictionary<ProductOperationView, ProductOperationView[]> _packageOptional;
        /// <summary>
        /// True when at least one package product came back; the direct constructor counts the raw
        /// service array, not the Id-filtered dictionary.
        /// </summary>
        private bool _existOnePossiblePackageProduct;
        private Dictionary<ProductOperationView, List<ProductOperationView>> _selectedPossiblePackageProducts;

        private AdditionalProductsControlManager _additionalProductsControlManager;
        private ControlAdditionalProducts _controlAdditionalProducts;
        /// <summary>
        /// Mandatory products keyed by Id; _mandatoryProductsList holds the same views in the order
        /// they were added, so the two stay in step.
        /// </summary>
        private Dictionary<string, ProductOperationView> _mandatoryProducts;
        private BindingList<ProductOperationView> _mandatoryProductsList;
        private Dictionary<string, ProductOperationView> _recommendedProducts;
        private Dictionary<string, ProductOperationView> _optionalProducts;
        /// <summary>
        /// Set only when there is at least one mandatory product; otherwise it stays null.
        /// </summary>
        private ValidationView _mandatoryProductsValidation;
        /// <summary>
        /// Accumulated with |= from the recommended and optional counts; mandatory products do not
        /// set it.
        /// </summary>
        private bool _existOnePossibleProduct;

        private BindingList<ProductOperationView> _selectedPossibleProducts;

        // Attribute
        private Attribute[] _saleAttributesArray;
        private BindingList<AttributeTypeView> _saleAttributes;

        // Additional Medium
        private Attribute[] _additionalManualCancellationArray;
        private Attribute[] _additionalMediumArray;
        /// <summary>
        /// Set true at the start of every constructor; nothing in these constructors changes it
        /// afterwards.
        /// </summary>
        private bool _existOneAttributeToShowAfterAdditionalProducts;

        private bool _haveToInitializeAttributesArrays;

        private Attribute _attributeNumericVariation;

        // PaymentOperation
        private PaymentOperationView _paymentOperation;
        /// <summary>
        /// Payment type fetched for the payment operation's PaymentTypeId; set only by the payment
        /// constructor.
        /// </summary>
        private PaymentTypeView _paymentTypeView;
        /// <summary>
        /// These three start at decimal.MinValue and keep that value unless the payment constructor
        /// received a non-null payment operation.
        /// </summary>
        private decimal _initialPaymentAmount = decimal.MinValue;
        private decimal _initialPaymentAmountInMainCurrency = decimal.MinValue;
        private decimal _initialPaymentDifferenceInMainCurrency = decimal.MinValue;
        private BindingList<AttributeTypeView> _paymentAttributes;

        // B2BCustomer
        private B2BCustomerView _b2bCustomer;
        private BindingList<AttributeTypeView> _b2bAttributes;

        // ProductOperation - Multiple Use
        private ProductOperationView[] _productOperationArray;

        // AttributeTypeViews
        private AttributeTypeView[] _attributeTypeViews;
        /// <summary>
        /// Caption, header and definition start empty; the attribute-type constructor replaces
        /// them, and a null caption is stored as null.
        /// </summary>
        private string _captionAttributeTypeViews = string.Empty;
        private string _headerAttributeTypeViews = string.Empty;
        private Icon _iconAttributeTypeViews;
        private string _definitionAttributeTypeViews = string.Empty;

        // TRANSACTION
        private BindingList<AttributeTypeView> _transactionAttributes;
        private bool _transactionAttributesModification;

        private Attribute[,] _attributesArray;
        private int _currentLineIndex;
        private int _currentColumnIndex;
        private Control _currentControl;
        private Attribute _currentAttribute;
        private CurrentControlContext _currentControlContext;
        private Attribute[] _transactionArray;
        private bool _goToBackMethodRunning;

        private Dictionary<CurrentControlContext, System.Drawing.Icon> _titleIcons;
        private Dictionary<CurrentControlContext, string> _titleTexts;
        private Dictionary<CurrentControlContext, Image> _definitionImages;
        private Dictionary<CurrentControlContext, string> _definitionTexts;

        // Especify if the window has to be cancell; transaction cancellation enabled
        private bool _cancelEnabled = true;

        // If the transaction has a forcibly issuing, this value is true
        private bool _forceIssuing = false;

        private BindingList<AttributeView> _attributeViewResult;

        // If the window has some capture, can show it; If not, the window will close and the values will be set into the transaction
        private bool _showTheWindow = false;

        /// <summary>
        /// Static, so every instance of this class shares the same list; each constructor creates
        /// it only if it is still null and never clears it.
        /// </summary>
        private static BindingList<AttributeTypeView> _attributes;
        /// <summary>
        /// Shared static value list paired with _attributes, created lazily in the same way.
        /// </summary>
        private static BindingList<Object> _attributesValues;

        #endregion Fields ----------------------------------------------------------------------------------------------

        #region  Constructors ------------------------------------------------------------------------------------------

        /// <summary>
        ///  Initializes a new instance of the Torvozo.CashDeskApplication.AdditionalDataWindowManager class.
        /// </summary>
        /// <param name="priceCalculator">Current total amount values used to calculate the transaction.</param>
        /// <param name="isDiscountOperation">Specify if the operation is about a discount</param>
        /// <returns>
        ///  A new instance of Torvozo.CashDeskApplication.AdditionalDataWindowManager.
        /// </returns>
        public AdditionalDataWindowManager(Context context, CurrentProductOperationPriceCalculator priceCalculator, bool isDiscountOperation)
        {
            // These two defaults run first in every constructor; _allowToInvalidateOldAttributes
            // is overwritten a few lines later.
            _allowToInvalidateOldAttributes = true;
            _existOneAttributeToShowAfterAdditionalProducts = true;

            this._context = context;
            this._priceCalculator = priceCalculator;
            // Both fields are assigned before the check, so a null context or calculator raises
            // the exception here, before any service call dereferences them.
            if (_context == null || _priceCalculator == null) { throw new NullReferenceException(); }
            // Fixed false here, so this constructor always loads the transaction attribute types
            // when a product operation is present.
            this._allowToInvalidateOldAttributes = false;

            this._isDiscountOperation = isDiscountOperation;

            // The product operation comes from the context. If the context has none, the whole
            // block below is skipped and the package and product dictionaries stay null.
            this._productOperation = _context.ProductOperation;

            // Using the visual element compatibility property to prevent the use of the extension manager if no touch
            // screen control is applicable. 
            ValidationView tempTouchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();

            // A missing right counts as allowed: a null result or Value true enables the
            // extension, and only a right with Value false disables it.
            if (tempTouchScreenRight == null || tempTouchScreenRight.Value) { this.UseTouchScreenExtension = true; }
            else { this.UseTouchScreenExtension = false; }

            #region Size
            // base DetailDialogSize
            this.Size = PresentationLayerHelper.cSecondaryWindowBigSize;
            #endregion Size

            //Added Id !=null on each check. For some reasong remains null when activating touchscreen mode
            //=======================
            // Validate ValidationView
            //=======================
            ValidationView validationView;

            //======================================================================
            // ProductOperation Right - UseExtendedProductOperationAdding (ValidationView)
            // 40. AdditionalProducts UseExtendedProductOperationAdding
            //======================================================================
            validationView = TransactionServiceManager.MyInstance.GetTransactionRight(_context.Login, _context.Shift,
                                   _context.Transaction, TransactionFunctionEnum.Additional_ProductOperations_Adding);

            // A null right here counts as not granted, unlike the touch-screen right above.
            if (validationView != null && validationView.Value) { this._useExtendedProductOperationAdding = true; } // area de vendas
            else { this._useExtendedProductOperationAdding = false; } // area de vendas

            #region Initialize _attribute, _attributesValues
            if (_productOperation != null)
            {
                // Creates the shared static lists on first use only; later instances reuse
                // whatever the earlier ones left in them.
                if (AdditionalDataWindowManager._attributes == null) { AdditionalDataWindowManager._attributes = new BindingList<AttributeTypeView>(); }
                if (AdditionalDataWindowManager._attributesValues == null) { AdditionalDataWindowManager._attributesValues = new BindingList<Object>(); }
                #endregion Initialize _attribute, _attributesValues

                #region Transaction.Initialize Transaction  Attributes
                // The list is always created, so it is empty rather than null in modification
                // mode.
                this._transactionAttributes = new BindingList<AttributeTypeView>();
                if (!_allowToInvalidateOldAttributes)
                {
                    // A null or empty service result leaves _transactionAttributes empty.
                    AttributeTypeView[] tempTransactionAttributeTypeViewArray = TransactionAdditionalDataServiceManager.MyInstance.GetTransactionAttributeTypes(_context.Login, _context.Shift, _context.Transaction);
                    if (tempTransactionAttributeTypeViewArray != null && tempTransactionAttributeTypeViewArray.Length > 0)
                    {
                        foreach (AttributeTypeView attributeType in tempTransactionAttributeTypeViewArray) { this._transactionAttributes.Add(attributeType); }
                    }
                }
                #endregion Transaction.Initialize Transaction  Attributes

                #region Initialize _attributeNumericVariation
                //========================================
                // ControlNumericVariation
                // NumericVariation  
                // 42. NumericVariation (Add an extra Attribute in the required service).
                //========================================
                //No ControlNumericVariation with _packageProducts
                #endregion Initialize _attributeNumericVariation

                #region Initialize Package Products
                bool isPackageOptional = false;
                //========================================
                // PackageProductOperation
                // 30. Package Operations: Selectable operations
                //========================================
                _packageProducts = _priceCalculator.GetPackageProducts();
                // A null result from the calculator is replaced by an empty dictionary so the
                // Count checks below cannot fail.
                if (_packageProducts == null) { _packageProducts = new Dictionary<string, ProductOperationView>(); }

                // Plain assignment here, unlike the |= used by the direct constructor.
                _existOnePossiblePackageProduct = _packageProducts.Count > 0;

                #region Possibly mandatory product operations while buying the packages
                // Package mandatory products come from the calculator, not from the service; a
                // null result becomes an empty dictionary.
                _packageMandatory = _priceCalculator.GetPackageMandatoryProducts();
                if (_packageMandatory == null) { _packageMandatory = new Dictionary<ProductOperationView, ProductOperationView[]>(); }
                #endregion Possibly mandatory product operations while buying the packages

                #region Possibly recommended and optional product operations while buying the packages
                // Both maps are rebuilt from the service for each package in _packageProducts.
                _packageRecommended = new Dictionary<ProductOperationView, ProductOperationView[]>();
                _packageOptional = new Dictionary<ProductOperationView, ProductOperationView[]>();
                // The loop is keyed by package view, so two entries with equal views in the
                // calculator's dictionary would write to the same key and the later one wins.
                if (_packageProducts.Count > 0)
                {
                    foreach (ProductOperationView packageProduct in _packageProducts.Values)
                    {
                        //The new overload of GetRecommendedAdditionalProducts has been added to select what crash test should be used. 
                        _packageRecommended[packageProduct] = ProductAdditionalDataServiceManager.MyInstance.GetRecommendedAdditionalProducts(_context.Login, _context.Shift, _context.Transaction, packageProduct, !_useExtendedProductOperationAdding);
                        // isPackageOptional becomes true as soon as any package has a non-null,
                        // non-empty recommended array and stays true, for example with package
                        // arrays of lengths 0, 2 and 0.
                        isPackageOptional |= _packageRecommended[packageProduct] != null && _packageRecommended[packageProduct].Length > 0;
                        // Optional products are stored whatever the service returns, including
                        // null, and do not affect isPackageOptional.
                        _packageOptional[packageProduct] = ProductAdditionalDataServiceManager.MyInstance.GetOptionalAdditionalProducts(_context.Login, _context.Shift, _context.Transaction, packageProduct, true);
                    }
                }
                #endregion Possibly recommended and optional product operations while buying the packages
                #endregion Initialize Package Products

                #region Initialize  Possible  Products

                //=====================
                // AdditionalProducts
                // (20.Mandatorys 
                //  10. Recommendeds ProductOperationServices)
                // 10. Products: Sale of recommended products and unlocking of optional products (via add-on product)
                // 20. Products: Mandatory pairing of products
                //=====================

                #region Mandatory  Handler
                this._mandatoryProducts = _priceCalculator.GetMandatoryProducts(); if (_mandatoryProducts == null) { _mandatoryProducts = new Dictionary<string, ProductOperationView>(); }  //Dictionary
                // Copies the dictionary's values into a bindable list; the mandatory products are
                // not filtered by Id here because the calculator's dictionary is already keyed.
                this._mandatoryProductsList = new BindingList<ProductOperationView>(); foreach (ProductOperationView productOperation in _mandatoryProducts.Values) { _mandatoryProductsList.Add(productOperation); }

                // The service validation runs only when there is at least one mandatory product;
                // with none, _mandatoryProductsValidation keeps its previous value.
                if (_mandatoryProductsList.Count > 0)
                {
                    // The dictionary values are copied into a list and then into an array because
                    // the validation call takes an array.
                    _mandatoryProductsValidation = ProductAdditionalDataServiceManager.MyInstance.ValidateAdditionalProducts(_context.Login, _context.Shift,
                                                                              _context.Transaction, _productOperation, new List<ProductOperationView>(_mandatoryProducts.Values).ToArray());
                }
                #endregion

                #region Recommended Handler
                ProductOperationView[] tempRecommendedProductArray;

                _recommendedProducts = new Dictionary<string, ProductOperationView>();
                // The last argument is the negated extended-adding right: with the right granted
                // the service receives false, and without it true.
                tempRecommendedProductArray = ProductAdditionalDataServiceManager.MyInstance.GetRecommendedAdditionalProducts(_context.Login, _context.Shift,
                                                _context.Transaction, _productOperation, !_useExtendedProductOperationAdding);

                if (tempRecommendedProductArray != null && tempRecommendedProductArray.Length > 0)
                {
                    foreach (ProductOperationView recommendedProduct in tempRecommendedProductArray)
                    {
                        // Entries with a null Id are skipped and the first entry for each Id wins.
                        // For example, A(Id "x"), B(Id "x") and C(null Id) leave only A, so the
                        // count is 1.
                        if (recommendedProduct.Id != null && !_recommendedProducts.ContainsKey(recommendedProduct.Id)) { _recommendedProducts.Add(recommendedProduct.Id, recommendedProduct); }
                    }
                }

                // |= keeps any earlier true value; the field starts false, so after this line it
                // is true only if a recommended product was kept.
                _existOnePossibleProduct |= _recommendedProducts.Count > 0;
                // Recommended products for the main operation also set isPackageOptional, not just
                // the recommended products of packages.
                isPackageOptional |= _recommendedProducts.Count > 0;
                #endregion

                #region Optional Products Handler
                ProductOperationView[] tempOptionalProductArray;

                _optionalProducts = new Dictionary<string, ProductOperationView>();
                tempOptionalProductArray = ProductAdditionalDataServiceManager.MyInstance.GetOptionalAdditionalProducts(_context.Login, _context.Shift,
                                                    _context.Transaction, _productOperation, true);

                if (tempOptionalProductArray != null && tempOptionalProductArray.Length > 0)
                {
                    foreach (ProductOperationView optionalProduct in tempOptionalProductArray)
                    { if (optionalProduct.Id != null && !_optionalProducts.ContainsKey(optionalProduct.Id)) { _optionalProducts.Add(optionalProduct.Id, optionalProduct); } }
                }

                // Optional products add to the same flag, so either recommended or optional
                // products are enough to make it true.
                _existOnePossibleProduct |= _optionalProducts.Count > 0;
                #endregion

                #endregion

                // Hands over the flag gathered from the package-recommended and main-recommended
                // products; the direct constructor always passes false.
                CommonProductOperationInitialization(isPackageOptional);
            }
        } // ()



        /// <summary>Initializes a new instance of the Torvozo.CashDeskApplication.AdditionalDataWindowManager class.</summary>
        /// <param name="context">The context instance with the necessary data to know for who and what is this window.</param>
        /// <param name="productOperationView">The productOperationView instance with the necessary data to build the window.</param>
        /// <returns>A new instance of Torvozo.CashDeskApplication.AdditionalDataWindowManager.</returns>
        public AdditionalDataWindowManager(Context context, ProductOperationView productOperationView, bool modificationAttributeMode, bool isDiscountOperation)
        {
            // Same defaults as the other constructors; here the mode parameter decides whether
            // transaction attribute types are loaded.
            _allowToInvalidateOldAttributes = true;
            _existOneAttributeToShowAfterAdditionalProducts = true;

            this._context = context;
            // When modificationAttributeMode is true, the transaction attribute types are not
            // loaded below.
            this._allowToInvalidateOldAttributes = modificationAttributeMode;
            this._isDiscountOperation = isDiscountOperation;

            // The operation is taken from the argument, not from the context, and no null check is
            // made on the context.
            this._productOperation = productOperationView;

            // Using the visual element compatibility property to prevent the use of the extension manager if no touch
            // screen control is applicable. 
            ValidationView tempTouchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();

            if (tempTouchScreenRight == null || tempTouchScreenRight.Value) { this.UseTouchScreenExtension = true; }
            else { this.UseTouchScreenExtension = false; }

            #region Size
            // base DetailDialogSize
            this.Size = PresentationLayerHelper.cSecondaryWindowBigSize;
            #endregion Size

            //Added Id !=null on each check. For some reasong remains null when activating touchscreen mode

            //======================================================================
            // ProductOperation Right - UseExtendedProductOperationAdding (ValidationView)
            // 40. AdditionalProducts UseExtendedProductOperationAdding
            //======================================================================
            this._useExtendedProductOperationAdding = false;

            #region Initialize _attribute, _attributesValues
            // A null product operation skips everything below and leaves the package and product
            // dictionaries null.
            if (_productOperation != null)
            {
                if (AdditionalDataWindowManager._attributes == null) { AdditionalDataWindowManager._attributes = new BindingList<AttributeTypeView>(); }
                if (AdditionalDataWindowManager._attributesValues == null) { AdditionalDataWindowManager._attributesValues = new BindingList<Object>(); }
                #endregion Initialize _attribute, _attributesValues

                #region Transaction.Initialize Transaction  Attributes
                this._transactionAttributes = new BindingList<AttributeTypeView>();
                // Loads transaction attribute types only when not in modification mode; otherwise
                // the list stays empty.
                if (!_allowToInvalidateOldAttributes)
                {
                    AttributeTypeView[] tempTransactionAttributeTypeViewArray = TransactionAdditionalDataServiceManager.MyInstance.GetTransactionAttributeTypes(_context.Login, _context.Shift, _context.Transaction);
                    if (tempTransactionAttributeTypeViewArray != null && tempTransactionAttributeTypeViewArray.Length > 0)
                    {
                        foreach (AttributeTypeView attributeType in tempTransactionAttributeTypeViewArray) { this._transactionAttributes.Add(attributeType); }
                    }
                }
                #endregion Transaction.Initialize Transaction  Attributes

                #region Initialize _attributeNumericVariation
                //========================================
                // ControlNumericVariation
                // NumericVariation  
                // 42. NumericVariation (Add an extra Attribute in the required service).
                //========================================
                //No ControlNumericVariation with _package products
                #endregion Initialize _attributeNumericVariation

                #region Initialize Package Products
                this._packageProducts = new Dictionary<string, ProductOperationView>();
                // All four package maps start empty and are filled only for packages with a
                // non-null, new Id.
                this._packageMandatory = new Dictionary<ProductOperationView, ProductOperationView[]>();
                this._packageRecommended = new Dictionary<ProductOperationView, ProductOperationView[]>();
                this._packageOptional = new Dictionary<ProductOperationView, ProductOperationView[]>();

                ProductOperationView[] tempPackageProductArray;
                // Package products come from the service here instead of from a price calculator.
                tempPackageProductArray = ProductAdditionalDataServiceManager.MyInstance.GetPackageProducts(_context.Login, _context.Shift,
                                                _context.Transaction, _productOperation, true);

                if (tempPackageProductArray != null && tempPackageProductArray.Length > 0)
                {
                    foreach (ProductOperationView packageProduct in tempPackageProductArray)
                    {
                        // Skips null Ids and repeated Ids, so each kept package gets exactly one
                        // mandatory, one recommended and one optional lookup.
                        if (packageProduct.Id != null && !_packageProducts.ContainsKey(packageProduct.Id))
                        {
                            _packageProducts.Add(packageProduct.Id, packageProduct);

                            //The new overload of GetMandatoryAdditionalProducts & GetRecommendedAdditionalProducts has been added to select what crash test should be used. 
                            _packageMandatory[packageProduct] = ProductAdditionalDataServiceManager.MyInstance.GetMandatoryAdditionalProducts(_context.Login, _context.Shift, _context.Transaction, packageProduct, true);
                            // Unlike the calculator constructor, the recommended query for
                            // packages always passes true here.
                            _packageRecommended[packageProduct] = ProductAdditionalDataServiceManager.MyInstance.GetRecommendedAdditionalProducts(_context.Login, _context.Shift, _context.Transaction, packageProduct, true);
                            _packageOptional[packageProduct] = ProductAdditionalDataServiceManager.MyInstance.GetOptionalAdditionalProducts(_context.Login, _context.Shift, _context.Transaction, packageProduct, true);
                        }
                    }
                }

                // Uses the raw array length, so the flag turns true even if every entry was
                // dropped for a null Id; with one package whose Id is null, the flag is true and
                // _packageProducts is empty.
                _existOnePossiblePackageProduct |= tempPackageProductArray != null && tempPackageProductArray.Length > 0;
                #endregion Initialize Package Products

                #region Initialize Mandatory - Recommended - Optional Product
                // All four collections are created fresh, so they are empty rather than null when
                // a service returns nothing.
                this._mandatoryProducts = new Dictionary<string, ProductOperationView>();
                this._mandatoryProductsList = new BindingList<ProductOperationView>();
                this._recommendedProducts = new Dictionary<string, ProductOperationView>();
                this._optionalProducts = new Dictionary<string, ProductOperationView>();

                #region Mandatory  Handler
                ProductOperationView[] tempMandatoryProductArray;
                // Each accepted mandatory product goes into both the dictionary and the bindable
                // list so the two stay in step.
                tempMandatoryProductArray = ProductAdditionalDataServiceManager.MyInstance.GetMandatoryAdditionalProducts(_context.Login, _context.Shift,
                                                _context.Transaction, _productOperation, true);

                if (tempMandatoryProductArray != null && tempMandatoryProductArray.Length > 0)
                {
                    foreach (ProductOperationView mandatoryProduct in tempMandatoryProductArray)
                    {
                        if (mandatoryProduct.Id != null && !_mandatoryProducts.ContainsKey(mandatoryProduct.Id))
                        {
                            _mandatoryProducts.Add(mandatoryProduct.Id, mandatoryProduct);
                            _mandatoryProductsList.Add(mandatoryProduct);
                        }
                    }

                    // The validation receives the raw service array, including any entries the Id
                    // filter skipped, rather than the deduplicated dictionary.
                    _mandatoryProductsValidation = ProductAdditionalDataServiceManager.MyInstance.ValidateAdditionalProducts(_context.Login, _context.Shift,
                                                                              _context.Transaction, _productOperation, tempMandatoryProductArray);
                }
                #endregion Mandatory Handler

                #region Recommended Handler
                ProductOperationView[] tempRecommendedProductArray;

                // With _useExtendedProductOperationAdding fixed false, this passes true, the same
                // value the calculator constructor would pass without the right.
                tempRecommendedProductArray = ProductAdditionalDataServiceManager.MyInstance.GetRecommendedAdditionalProducts(_context.Login, _context.Shift,
                                               _context.Transaction, _productOperation, true);


                if (tempRecommendedProductArray != null && tempRecommendedProductArray.Length > 0)
                {
                    foreach (ProductOperationView recommendedProduct in tempRecommendedProductArray)
                    {
                        if (recommendedProduct.Id != null && !_recommendedProducts.ContainsKey(recommendedProduct.Id)) { _recommendedProducts.Add(recommendedProduct.Id, recommendedProduct); }
                    }
                }

                // The Id filter allows null or duplicate entries to be dropped, so the flag
                // depends on what was kept, not on the array length.
                _existOnePossibleProduct |= _recommendedProducts.Count > 0;
                #endregion Recommended Handler

                #region Optional Products Handler
                ProductOperationView[] tempOptionalProductArray;

                tempOptionalProductArray = ProductAdditionalDataServiceManager.MyInstance.GetOptionalAdditionalProducts(_context.Login, _context.Shift,
                                            _context.Transaction, _productOperation, true);

                if (tempOptionalProductArray != null && tempOptionalProductArray.Length > 0)
                {
                    foreach (ProductOperationView optionalProduct in tempOptionalProductArray)
                    { if (optionalProduct.Id != null && !_optionalProducts.ContainsKey(optionalProduct.Id)) { _optionalProducts.Add(optionalProduct.Id, optionalProduct); } }
                }

                _existOnePossibleProduct |= _optionalProducts.Count > 0;
                #endregion Optional Products Handler

                // Always passes false, since this constructor does not collect an
                // isPackageOptional value.
                CommonProductOperationInitialization(false);
                #endregion Initialize Mandatory - Recommended - Optional Product
            }
        }


        /// <summary>
        ///  Initializes a new instance of the Torvozo.CashDeskApplication.AdditionalDataWindowManager class.
        /// </summary>
        /// <param name="paymentOperationView">The paymentOperationView instance with the necessary data to build the window.</param>
        /// <returns>
        ///  A new instance of Torvozo.CashDeskApplication.AdditionalDataWindowManager.
        /// </returns>
        public AdditionalDataWindowManager(Context context, PaymentOperationView paymentOperationView, bool modificationAttributeMode)
        {
            // Same defaults, then the mode parameter decides whether transaction attribute types
            // are loaded.
            _allowToInvalidateOldAttributes = true;
            _existOneAttributeToShowAfterAdditionalProducts = true;

            this._context = context;
            this._allowToInvalidateOldAttributes = modificationAttributeMode;
            this._paymentOperation = paymentOperationView;

            // Using the visual element compatibility property to prevent the use of the extension manager if no touch
            // screen control is applicable. 
            ValidationView tempTouchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();


            if (tempTouchScreenRight == null || tempTouchScreenRight.Value) { this.UseTouchScreenExtension = true; }
            else { this.UseTouchScreenExtension = false; }

            #region Size
            // base DetailDialogSize
            this.Size = PresentationLayerHelper.cSecondaryWindowBigSize;
            #endregion Size


            //Added Id !=null on each check. For some reasong remains null when activating touchscreen mode

            if (_paymentOperation != null)
            {
                #region Initialize _paymentTypeView, _initialPaymentAmount, _initialPaymentAmountInMainCurrency, _initialPaymentDifferenceInMainCurrency
                // The payment type is looked up by the operation's PaymentTypeId with the login
                // only.
                _paymentTypeView = PaymentOperationServiceManager.MyInstance.GetPaymentType(_context.Login, _paymentOperation.PaymentTypeId);
                // Records the operation's amounts as they stand at construction; without a payment
                // operation, these fields keep their decimal.MinValue starting values.
                _initialPaymentAmount = _paymentOperation.Amount;
                _initialPaymentAmountInMainCurrency = _paymentOperation.AmountInMainCurrency;
                _initialPaymentDifferenceInMainCurrency = _paymentOperation.AmountDifferenceInMainCurrency;
                #endregion Initialize _paymentTypeView, _initialPaymentAmount, _initialPaymentAmountInMainCurrency, _initialPaymentDifferenceInMainCurrency

                #region Initialize _attribute, _attributesValues
                if (AdditionalDataWindowManager._attributes == null) { AdditionalDataWindowManager._attributes = new BindingList<AttributeTypeView>(); }
                if (AdditionalDataWindowManager._attributesValues == null) { AdditionalDataWindowManager._attributesValues = new BindingList<Object>(); }
                #endregion Initialize _attribute, _attributesValues

                #region Initialize  Payment Attributes
                // A null or empty service result leaves _paymentAttributes empty rather than null.
                this._paymentAttributes = new BindingList<AttributeTypeView>();
                AttributeTypeView[] tempPaymentAttributeTypeViewArray = PaymentAdditionalDataServiceManager.MyInstance.GetPaymentAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _paymentOperation);

                if (tempPaymentAttributeTypeViewArray != null && tempPaymentAttributeTypeViewArray.Length > 0)
                {
                    foreach (AttributeTypeView attributeType in tempPaymentAttributeTypeViewArray) { this._paymentAttributes.Add(attributeType); }
                }
                #endregion Initialize  Payment Attributes

                #region Initialize  Transaction Attributes
                this._transactionAttributes = new BindingList<AttributeTypeView>();

                // Loads transaction attribute types only outside modification mode, as the product
                // constructors do.
                if (!_allowToInvalidateOldAttributes)
                {
                    AttributeTypeView[] tempTransactionAttributeTypeViewArray = TransactionAdditionalDataServiceManager.MyInstance.GetTransactionAttributeTypes(_context.Login, _context.Shift, _context.Transaction);
                    if (tempTransactionAttributeTypeViewArray != null && tempTransactionAttributeTypeViewArray.Length > 0)
                    {
                        foreach (AttributeTypeView attributeType in tempTransactionAttributeTypeViewArray) { this._transactionAttributes.Add(attributeType); }
                    }
                }

                // The three array builders run before InvalidateAllOldAttributes and before the
                // selection steps below.
                InitializeTransactionArray();
                InitializeControlNumericVariation();
                InitializeAttributesArray();
                InvalidateAllOldAttributes();
                // The three selection steps are tried in order: transaction attribute, then
                // numeric variation, then any attribute. Once one returns true, the later ones are
                // not called.
                _showTheWindow = SetFirstValidTransactionAttributeToCurrent();
                // Reached only when no transaction attribute was made current.
                if (!_showTheWindow) { _showTheWindow = SetControlNumericVariationToCurrent(); }
                // Last fallback; if it also returns false, _showTheWindow stays false.
                if (!_showTheWindow) { _showTheWindow = SetFirstValidAttributeToCurrent(); }
                // Runs whether or not a current capture was found.
                FinalizeInitialization();
                #endregion Initialize  Transaction Attributes
            }
        }


        /// <summary>
        ///  Initializes a new instance of the Torvozo.CashDeskApplication.AdditionalDataWindowManager class.
        /// </summary>
        /// <param name="b2BCustomerView">The b2BCustomerView instance with the necessary data to build the window.</param>
        /// <returns>
        ///  A new instance of Torvozo.CashDeskApplication.AdditionalDataWindowManager.
        /// </returns>
        public AdditionalDataWindowManager(Context context, B2BCustomerView b2BCustomerView, bool modificationAttributeMode)
        {
            // Same defaults; the mode parameter is stored but this constructor loads no
            // transaction attribute types.
            _allowToInvalidateOldAttributes = true;
            _existOneAttributeToShowAfterAdditionalProducts = true;

            this._context = context;
            this._allowToInvalidateOldAttributes = modificationAttributeMode;
            this._b2bCustomer = b2BCustomerView;

            // Using the visual element compatibility property to prevent the use of the extension manager if no touch
            // screen control is applicable. 
            ValidationView tempTouchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();

            if (tempTouchScreenRight == null || tempTouchScreenRight.Value) { this.UseTouchScreenExtension = true; }
            else { this.UseTouchScreenExtension = false; }

            #region Size
            // base DetailDialogSize
            this.Size = PresentationLayerHelper.cSecondaryWindowBigSize;
            #endregion Size

            //Added Id !=null on each check. For some reasong remains null when activating touchscreen mode

            if (_b2bCustomer != null)
            {
                #region Initialize _attribute, _attributesValues
                if (AdditionalDataWindowManager._attributes == null) { AdditionalDataWindowManager._attributes = new BindingList<AttributeTypeView>(); }
                if (AdditionalDataWindowManager._attributesValues == null) { AdditionalDataWindowManager._attributesValues = new BindingList<Object>(); }
                #endregion Initialize _attribute, _attributesValues

                #region Initialize B2BCustomer Attributes
                this._b2bAttributes = new BindingList<AttributeTypeView>();
                // The query passes the context's product operation together with the customer; a
                // null or empty result leaves _b2bAttributes empty.
                AttributeTypeView[] tempB2BAttributeTypeViewArray = B2BCustomerAdditionalDataServiceManager.MyInstance.GetB2BCustomerAttributeTypes(_context.Login, _context.Shift, _context.Transaction, _context.ProductOperation, _b2bCustomer);
                if (tempB2BAttributeTypeViewArray != null && tempB2BAttributeTypeViewArray.Length > 0)
                {
                    foreach (AttributeTypeView attributeType in tempB2BAttributeTypeViewArray) { this._b2bAttributes.Add(attributeType); }
                }
                #endregion Initialize B2BCustomer Attributes

                #region Initialize Attributes Attribute
                // Only the general attributes array is built here, with no transaction,
                // numeric-variation or additional-medium arrays, so a single selection step
                // follows.
                InitializeAttributesArray();
                #endregion Initialize Attributes Attribute

                InvalidateAllOldAttributes();
                // The only selection step here; its result alone decides _showTheWindow.
                _showTheWindow = SetFirstValidAttributeToCurrent();

                FinalizeInitialization();
            }
        }


        /// <summary>
        ///  Initializes a new instance of the Torvozo.CashDeskApplication.AdditionalDataWindowManager class.
        /// </summary>
        /// <param name="productOperationViewArray">The productOperationViewArray instance with the necessary data to build the window.</param>
        /// <returns>
        ///  A new instance of Torvozo.CashDeskApplication.AdditionalDataWindowManager.
        /// </returns>
        public AdditionalDataWindowManager(Context context, ProductOperationView[] productOperationViewArray, bool modificationAttributeMode)
        {
            // Same defaults; the array itself is stored without being copied or filtered.
            _allowToInvalidateOldAttributes = true;
            _existOneAttributeToShowAfterAdditionalProducts = true;

            this._context = context;
            this._allowToInvalidateOldAttributes = modificationAttributeMode;
            this._productOperationArray = productOperationViewArray;

            #region Size
            // base DetailDialogSize
            this.Size = PresentationLayerHelper.cSecondaryWindowBigSize;
            #endregion Size

            // Using the visual element compatibility property to prevent the use of the extension manager if no touch
            // screen control is applicable.
            ValidationView tempTouchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();

            if (tempTouchScreenRight == null || tempTouchScreenRight.Value) { this.UseTouchScreenExtension = true; }
            else { this.UseTouchScreenExtension = false; }

            // A null or empty array skips all initialization, leaving _showTheWindow false.
            if (_productOperationArray != null && _productOperationArray.Length > 0)
            {
                #region Initialize _attribute, _attributesValues
                if (AdditionalDataWindowManager._attributes == null) { AdditionalDataWindowManager._attributes = new BindingList<AttributeTypeView>(); }
                if (AdditionalDataWindowManager._attributesValues == null) { AdditionalDataWindowManager._attributesValues = new BindingList<Object>(); }
                #endregion Initialize _attribute, _attributesValues

                #region Initialize  Attributes
                // The additional-medium array is built before the general attributes array, and
                // both come before InvalidateAllOldAttributes.
                InitializeAdditionalMediumArray();
                InitializeAttributesArray();
                InvalidateAllOldAttributes();
                // An additional medium is tried first; the general attribute is tried only if none
                // was made current.
                _showTheWindow = SetFirstValidAdditionalMediumToCurrent();
                // If this also returns false, _showTheWindow stays false.
                if (!_showTheWindow) { _showTheWindow = SetFirstValidAttributeToCurrent(); }
                FinalizeInitialization();
                #endregion Initialize Attributes
            }
        }


        /// <summary>
        ///  Initializes a new instance of the Torvozo.CashDeskApplication.AdditionalDataWindowManager class.
        /// </summary>
        /// <param name="attributeTypeViews">The attributeTypeViews instance with the necessary data to build the window.</param>
        /// <returns>
        ///  A new instance of Torvozo.CashDeskApplication.AdditionalDataWindowManager.
        /// </returns>
        public AdditionalDataWindowManager(Context context, AttributeTypeView[] attributeTypeViews, string caption, string header, Icon icon, string definition, bool modificationAttributeMode)
        {
            // Same defaults; this constructor has no subject object, only the attribute types
            // passed in.
            _allowToInvalidateOldAttributes = true;
            _existOneAttributeToShowAfterAdditionalProducts = true;

            this._context = context;
            this._allowToInvalidateOldAttributes = modificationAttributeMode;

            // Using the visual element compatibility property to prevent the use of the extension manager if no touch
            // screen control is applicable.
            ValidationView tempTouchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();

            if (tempTouchScreenRight == null || tempTouchScreenRight.Value) { this.UseTouchScreenExtension = true; }
            else { this.UseTouchScreenExtension = false; }

            #region Size
            // base DetailDialogSize
            this.Size = PresentationLayerHelper.cSecondaryWindowBigSize;
            #endregion Size

            //Clean null values
            BindingList<AttributeTypeView> tempAttributeTypeViewCollection = new BindingList<AttributeTypeView>();
            // A null or empty argument leaves _attributeTypeViews null, so the initialization
            // block below is skipped.
            if (attributeTypeViews != null && attributeTypeViews.Length > 0)
            {
                // Null entries are dropped while order is kept; for example [null, X, null]
                // becomes a one-element list holding X.
                foreach (AttributeTypeView attributeType in attributeTypeViews) { if (attributeType != null) { tempAttributeTypeViewCollection.Add(attributeType); } }
                // Sized to the filtered count, so an argument of only nulls gives an empty but
                // non-null array and the initialization block still runs.
                _attributeTypeViews = new AttributeTypeView[tempAttributeTypeViewCollection.Count]; tempAttributeTypeViewCollection.CopyTo(_attributeTypeViews, 0);
            }

            // The caption is stored as given, even when null, while header and definition fall
            // back to the empty string.
            this._captionAttributeTypeViews = caption;
            // A null header becomes string.Empty.
            this._headerAttributeTypeViews = header != null ? header : string.Empty;
            this._iconAttributeTypeViews = icon;
            this._definitionAttributeTypeViews = definition != null ? definition : string.Empty;

            // Null only when the argument was null or empty; a filtered-to-empty array still
            // enters this block.
            if (_attributeTypeViews != null)
            {
                #region Initialize _attribute, _attributesValues
                if (AdditionalDataWindowManager._attributes == null) { AdditionalDataWindowManager._attributes = new BindingList<AttributeTypeView>(); }
                if (AdditionalDataWindowManager._attributesValues == null) { AdditionalDataWindowManager._attributesValues = new BindingList<Object>(); }
                #endregion Initialize _attribute, _attributesValues

                #region Initialize Attributes Attribute
                // Only the general attributes array is built, as in the B2B constructor.
                InitializeAttributesArray();
                #endregion Initialize Attributes Attribute

                InvalidateAllOldAttributes();
                // The only selection step here; if it returns false, _showTheWindow stays false.
                _showTheWindow = SetFirstValidAttributeToCurrent();

                FinalizeInitialization();
            }
        }
        #endregion
    }// class -AdditionalDataWindowManager
} // namespace -Torvozo.CashDeskApplication
