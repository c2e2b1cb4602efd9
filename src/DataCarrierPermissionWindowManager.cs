/*
 * Drives a data-carrier permission window from attribute type descriptions that the data-carrier
 * service supplies. The constructor and every later service reply pass an array of attribute types
 * to UpdateControls. That method fills the lookup dictionary, the selection lists, ranges,
 * defaults, enabled flags and the refund credit label, then recomputes which controls are visible.
 * When a bound property changes, OnPropertyChanged sends that single value to
 * SetPermissionActionAttribute and feeds any returned attribute types back into UpdateControls, so
 * one edit can reshape the rest of the window. The Attributes property reads the current value of
 * every registered attribute type.
 */
#region Using directives

using System;

using Torvozo.CashDeskApplication;
using Torvozo.CashDeskPresentationLayer;
using TorvoZo.Windows.Forms;
using Torvozo.CashDeskServices;
using Torvozo.Services;
using System.Collections.Generic;
using Torvozo.Helpers.Generics;

#endregion

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Fills the bindable state it inherits (lists, selections, ranges, labels, enabled and visible
    /// flags) from attribute types keyed by the string ids below, and turns changes of that state
    /// back into service calls.
    /// </summary>
    public class DataCarrierPermissionWindowManager : Torvozo.CashDeskPresentationLayer.DataCarrierPermissionWindowManager
    {
        #region Private fields
        /// <summary>
        /// Attribute type ids. UpdateControls matches them against AttributeTypeView.Id together
        /// with the view type it expects for that id. The same strings become AttributeTypeId on
        /// every value sent to the service or returned by Attributes.
        /// </summary>
        private const string _cB2CCustomerId = "B2CCustomer";
        private const string _cB2BCustomerId = "B2BCustomer";

        private const string _cPriceCategoryId = "PriceCategory";

        private const string _cReloadingProductId = "ReloadingProduct";
        private const string _cReloadUnitId = "ReloadUnit";

        /// <summary>
        /// The PaylaterTimeOver and PaylaterTimeReload constants are also compared with
        /// PropertyChangedEventArgs.PropertyName in OnPropertyChanged, so these strings must equal
        /// the names of the matching properties.
        /// </summary>
        private const string _cPaylaterProductId = "PaylaterProduct";
        private const string _cPaylaterTimeOverId = "PaylaterTimeOver";
        private const string _cPaylaterTimeReloadId = "PaylaterTimeReload";

        /// <summary>
        /// ValidityEndDate is display-only: UpdateControls turns it into EndDateLabel, and neither
        /// Attributes nor UpdateVisibleControls reads it.
        /// </summary>
        private const string _cValidityStartDateId = "ValidityStartDate";
        private const string _cValidityEndDateId = "ValidityEndDate";

        /// <summary>
        /// CancellationPrice is matched as a property name in OnPropertyChanged as well as an
        /// attribute type id.
        /// </summary>
        private const string _cCancellationPriceId = "CancellationPrice";

        /// <summary>
        /// UnitPrice and Price only build the text of RefundCreditLabel. Credit is the editable
        /// refund amount whose id is sent to the service.
        /// </summary>
        private const string _cRefundProductId = "RefundProduct";
        private const string _cCreditId = "Credit";
        private const string _cUnitPriceId = "UnitPrice";
        private const string _cPriceId = "Price";

        /// <summary>
        /// Its Login, Shift, Transaction and ProductOperation are passed on every service call made
        /// from OnPropertyChanged.
        /// </summary>
        private Context _context;
        /// <summary>
        /// Carrier, application, permission and action are forwarded unchanged to each
        /// SetPermissionActionAttribute call, together with the single changed attribute.
        /// </summary>
        private DataCarrierView _dataCarrier;
        private DataCarrierApplicationView _application;
        private DataCarrierPermissionView _permission;
        private DataCarrierActionView _action;
        /// <summary>
        /// Currency used to format CancellationPriceLabel. While it is null that label stays empty.
        /// </summary>
        private CurrencyView _mainCurrency;

        /// <summary>
        /// Every attribute type the service has announced, keyed by id. Presence of a key decides
        /// whether the matching control is visible and whether Attributes emits a value for it. No
        /// code here removes a key, so a control once shown stays visible. The ValidityEndDate
        /// entry may hold null.
        /// </summary>
        private Dictionary<string, AttributeTypeView> _attributeTypesDictionary = new Dictionary<string, AttributeTypeView>();

        /// <summary>
        /// Backing lists for the selection arrays. Each is cleared and refilled when its list
        /// attribute type arrives, then copied into the matching property with ToArray.
        /// </summary>
        private List<OneToOneRelationStruct> _b2cCustomers = new List<OneToOneRelationStruct>();
        private List<OneToOneRelationStruct> _b2bCustomers = new List<OneToOneRelationStruct>();

        private List<OneToOneRelationStruct> _priceCategories = new List<OneToOneRelationStruct>();

        private List<OneToOneRelationStruct> _reloadingProducts = new List<OneToOneRelationStruct>();

        private List<OneToOneRelationStruct> _paylaterProducts = new List<OneToOneRelationStruct>();

        private List<OneToOneRelationStruct> _refundProducts = new List<OneToOneRelationStruct>();
        #endregion

        #region Public constructors
        /// <summary>
        /// Stores the editing context, loads the main currency and the touch-screen setting, and
        /// applies the initial attribute types.
        /// </summary>
        public DataCarrierPermissionWindowManager(Context context, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierPermissionView permission, DataCarrierActionView actionView, AttributeTypeView[] attributeTypes)
            : base()
        {
            this._context = context;
            this._dataCarrier = dataCarrier;
            this._application = application;
            this._permission = permission;
            this._action = actionView;
            // With no context, the main currency is requested with a null login.
            this._mainCurrency = CurrencyServiceManager.MyInstance.GetMainCurrency(this._context == null ? null : this._context.Login);

            ValidationView view = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            // The touch-screen extension is on unless a validation view comes back with Value
            // false, so a missing view counts as allowed.
            UseTouchScreenExtension = view == null || view.Value;

            // A null or empty array registers nothing. UpdateVisibleControls then never runs,
            // VisibleControls keeps its inherited value, and Attributes returns null.
            if (attributeTypes != null && attributeTypes.Length > 0)
            {
                UpdateControls(attributeTypes);
            }

            // Cancel is the starting result, so the window reports Cancel unless something later
            // sets DialogResult.
            DialogResult = System.Windows.Forms.DialogResult.Cancel;
        }
        #endregion

        #region Public proeprties
        /// <summary>
        /// An array of (current) selections of the window.
        /// </summary>
        public AttributeView[] Attributes
        {
            // Builds a fresh list on every read, with one AttributeView per registered id in a
            // fixed order, taking each value from the window's current property. ValidityEndDate,
            // UnitPrice and Price can be registered but are never emitted, because they only drive
            // labels.
            get
            {
                List<AttributeView> list = new List<AttributeView>();
                AttributeView newItem;

                // List selections send the RelatedObject of the selected pair. That object is the
                // ListItemView the pair was built from in the Update helpers, not its display
                // text.
                if (this._attributeTypesDictionary.ContainsKey(_cB2CCustomerId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cB2CCustomerId;
                    newItem.Value = this.SelectedB2CCustomer.RelatedObject;
                    list.Add(newItem);
                }

                if (this._attributeTypesDictionary.ContainsKey(_cB2BCustomerId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cB2BCustomerId;
                    newItem.Value = this.SelectedB2BCustomer.RelatedObject;
                    list.Add(newItem);
                }

                if (this._attributeTypesDictionary.ContainsKey(_cPriceCategoryId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cPriceCategoryId;
                    newItem.Value = this.SelectedPriceCategory.RelatedObject;
                    list.Add(newItem);
                }

                if (this._attributeTypesDictionary.ContainsKey(_cReloadingProductId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cReloadingProductId;
                    newItem.Value = this.SelectedReloadingProduct.RelatedObject;
                    list.Add(newItem);
                }

                if (this._attributeTypesDictionary.ContainsKey(_cReloadUnitId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cReloadUnitId;
                    // Numeric and date values are returned as they stand, without the Min/Max
                    // check that OnPropertyChanged applies before sending.
                    newItem.Value = this.ReloadingUnit;
                    list.Add(newItem);
                }

                if (this._attributeTypesDictionary.ContainsKey(_cPaylaterProductId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cPaylaterProductId;
                    newItem.Value = this.SelectedPaylaterProduct.RelatedObject;
                    list.Add(newItem);
                }

                if (this._attributeTypesDictionary.ContainsKey(_cPaylaterTimeOverId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cPaylaterTimeOverId;
                    newItem.Value = this.PaylaterTimeOver;
                    list.Add(newItem);
                }

                if (this._attributeTypesDictionary.ContainsKey(_cPaylaterTimeReloadId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cPaylaterTimeReloadId;
                    newItem.Value = this.PaylaterTimeReload;
                    list.Add(newItem);
                }

                if (this._attributeTypesDictionary.ContainsKey(_cValidityStartDateId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cValidityStartDateId;
                    // Only the date part is returned, so a start date carrying a time of 14:30
                    // yields midnight of the same day.
                    newItem.Value = this.StartDate.Date;
                    list.Add(newItem);
                }

                if (this._attributeTypesDictionary.ContainsKey(_cCancellationPriceId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cCancellationPriceId;
                    newItem.Value = this.CancellationPrice;
                    list.Add(newItem);
                }
                
                if (this._attributeTypesDictionary.ContainsKey(_cRefundProductId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cRefundProductId;
                    newItem.Value = this.SelectedRefundProduct.RelatedObject;
                    list.Add(newItem);
                }
                
                if (this._attributeTypesDictionary.ContainsKey(_cCreditId))
                {
                    newItem = new AttributeView();
                    newItem.AttributeTypeId = _cCreditId;
                    newItem.Value = this.RefundCredit;
                    list.Add(newItem);
                }

                // An empty result is reported as null rather than as an empty array, for example
                // when the constructor received no attribute types.
                return list.Count <= 0 ? null : list.ToArray();
            }
        }
        #endregion

        #region Protected methods
        /// <summary>
        /// Runs the base notification first. For each property that maps to an attribute type, it
        /// then wraps the new value in an AttributeView and sends it with the full context to
        /// SetPermissionActionAttribute. Returned attribute types go through UpdateControls, which
        /// may set further properties and so re-enter this method, letting one reply cascade
        /// through dependent attributes. The checks are separate ifs, but any one PropertyName
        /// matches at most one of them.
        /// </summary>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // List selections are forwarded whenever they change. That includes selections set by
            // the Update helpers when they apply a service default, not only user choices.
            if (e.PropertyName == "SelectedB2CCustomer")
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cB2CCustomerId;
                attribute.Value = this.SelectedB2CCustomer.RelatedObject;

                // The reply holds attribute types whose lists, ranges or defaults depend on the
                // value just sent. A null or empty reply leaves the window unchanged.
                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }
            if (e.PropertyName == "SelectedB2BCustomer")
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cB2BCustomerId;
                attribute.Value = this.SelectedB2BCustomer.RelatedObject;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }

            if (e.PropertyName == "SelectedPriceCategory")
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cPriceCategoryId;
                attribute.Value = this.SelectedPriceCategory.RelatedObject;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }

            if (e.PropertyName == "SelectedReloadingProduct")
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cReloadingProductId;
                attribute.Value = this.SelectedReloadingProduct.RelatedObject;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }
            // Numeric values are forwarded only when the id is registered with a numeric type and
            // the value lies within the current bounds, so an out-of-range entry stays in the
            // window but is not sent. Example: with MinReloadingUnit 1 and MaxReloadingUnit 10, a
            // value of 12 is not sent, while 10 is.
            if (e.PropertyName == "ReloadingUnit" && this._attributeTypesDictionary.ContainsKey(_cReloadUnitId) &&
                this._attributeTypesDictionary[_cReloadUnitId] is NumericAttributeTypeView &&
                this.ReloadingUnit >= this.MinReloadingUnit && this.ReloadingUnit <= this.MaxReloadingUnit)
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cReloadUnitId;
                attribute.Value = this.ReloadingUnit;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }

            if (e.PropertyName == "SelectedPaylaterProduct")
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cPaylaterProductId;
                attribute.Value = this.SelectedPaylaterProduct.RelatedObject;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }

            // This constant doubles as the property name, so the check only works while the
            // property is called PaylaterTimeOver.
            if (e.PropertyName == _cPaylaterTimeOverId)
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cPaylaterTimeOverId;
                attribute.Value = this.PaylaterTimeOver;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }

            if (e.PropertyName == _cPaylaterTimeReloadId)
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cPaylaterTimeReloadId;
                attribute.Value = this.PaylaterTimeReload;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }

            // The start date is sent without its time part, matching what Attributes returns for
            // it.
            if(e.PropertyName == "StartDate")
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cValidityStartDateId;
                attribute.Value = this.StartDate.Date;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }
            
            // Before sending, CancellationPriceLabel is rebuilt from the formatted amount. An
            // out-of-range price leaves the previous label and sends nothing.
            if (e.PropertyName == _cCancellationPriceId && this._attributeTypesDictionary.ContainsKey(_cCancellationPriceId) &&
                this._attributeTypesDictionary[_cCancellationPriceId] is NumericAttributeTypeView &&
                this.CancellationPrice >= this.MinCancellationPrice && this.CancellationPrice <= this.MaxCancellationPrice)
            {
                string label = string.Empty;
                if (this._mainCurrency != null)
                {
                    label = Torvozo.CashDeskServices.CurrencyServiceManager.MyInstance.Format(CancellationPrice, this._mainCurrency);
                }

                // The arrow prefix is added only to a non-empty label. With no main currency the
                // label is therefore cleared rather than showing a bare arrow.
                if (label.Length > 0)
                {
                    label = label.Insert(0, "-> ");
                }

                this.CancellationPriceLabel = label;

                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cCancellationPriceId; 
                attribute.Value = CancellationPrice;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }
            
            if (e.PropertyName == "SelectedRefundProduct")
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cRefundProductId;
                attribute.Value = this.SelectedRefundProduct.RelatedObject;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }
            
            // RefundCredit uses the same range gate as ReloadingUnit, with MinRefundCredit and
            // MaxRefundCredit as bounds.
            if (e.PropertyName == "RefundCredit" && this._attributeTypesDictionary.ContainsKey(_cCreditId) &&
                this._attributeTypesDictionary[_cCreditId] is NumericAttributeTypeView &&
                this.RefundCredit >= this.MinRefundCredit && this.RefundCredit <= this.MaxRefundCredit)
            {
                AttributeView attribute = new AttributeView();
                attribute.AttributeTypeId = _cCreditId;
                attribute.Value = this.RefundCredit;

                AttributeTypeView[] array = DataCarrierServiceManager.MyInstance.SetPermissionActionAttribute(this._context.Login, this._context.Shift, this._context.Transaction, this._context.ProductOperation, this._dataCarrier, this._application, this._permission, this._action, attribute);

                if (array != null && array.Length > 0)
                {
                    UpdateControls(array);
                }
            }
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Applies service attribute type descriptions to the window, in array order. Each entry is
        /// dispatched by both its view type and its Id. An entry with an unknown Id, or with a type
        /// other than the one expected for its Id, is skipped without effect. A null array does
        /// nothing at all. Otherwise visibility is recomputed once after the loop.
        /// </summary>
        private void UpdateControls(AttributeTypeView[] array)
        {
            if (array != null)
            {
                foreach (var attributeType in array)
                {
                    // List types go to the per-list helpers, which register the id, rebuild the
                    // choices and may change the selection.
                    if (attributeType is ListAttributeTypeView && attributeType.Id == _cB2CCustomerId)
                    {
                        UpdateB2CCutomer(attributeType);
                    }
                    else if (attributeType is ListAttributeTypeView && attributeType.Id == _cB2BCustomerId)
                    {
                        UpdateB2BCutomer(attributeType);
                    }
                    else if (attributeType is ListAttributeTypeView && attributeType.Id == _cPriceCategoryId)
                    {
                        UpdatePriceCategory(attributeType);
                    }
                    else if (attributeType is ListAttributeTypeView && attributeType.Id == _cReloadingProductId)
                    {
                        UpdateReloadingProduct(attributeType);
                    }
                    else if (attributeType is NumericAttributeTypeView && attributeType.Id == _cReloadUnitId)
                    {
                        // Registering the id makes the control visible after the loop. It also
                        // lets OnPropertyChanged forward later edits, because its range gate
                        // checks this entry.
                        this._attributeTypesDictionary[attributeType.Id] = attributeType;

                        NumericAttributeTypeView _typedAttributeType = (NumericAttributeTypeView)attributeType;

                        // Integer and Decimal types both truncate the bounds to int, so MinValue
                        // 0.5 and MaxValue 9.9 give a range of 0 to 9. Any other numeric type
                        // leaves range and value unchanged but still updates the enabled flag.
                        if (_typedAttributeType.NumericType == NumericAttributeTypeEnum.Integer)
                        {
                            // Bounds are assigned before the value so that the range check in
                            // OnPropertyChanged sees the new bounds when the value changes.
                            this.MinReloadingUnit = (int)_typedAttributeType.MinValue;
                            this.MaxReloadingUnit = (int)_typedAttributeType.MaxValue;

                            // A missing default resets the unit to 0. A present default is unboxed
                            // directly, so here it must be a boxed int.
                            this.ReloadingUnit = _typedAttributeType.DefaultValue == null ? 0 : (int)_typedAttributeType.DefaultValue;
                        }
                        else if (_typedAttributeType.NumericType == NumericAttributeTypeEnum.Decimal)
                        {
                            this.MinReloadingUnit = decimal.ToInt32(_typedAttributeType.MinValue);
                            this.MaxReloadingUnit = decimal.ToInt32(_typedAttributeType.MaxValue);

                            // In the Decimal case the default must be a boxed decimal. Its
                            // fraction is dropped, so 2.7 becomes 2.
                            this.ReloadingUnit = _typedAttributeType.DefaultValue == null ? 0 : decimal.ToInt32((decimal)_typedAttributeType.DefaultValue);
                        }

                        // ReadOnly clears this control's enabled bit and any other restriction
                        // sets it. All other bits of EnabledControls are left as they are.
                        this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.ReloadingUnit) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.ReloadingUnit);
                    }
                    else if (attributeType is ListAttributeTypeView && attributeType.Id == _cPaylaterProductId)
                    {
                        UpdatePaylaterProduct(attributeType);
                    }
                    else if (attributeType is DateAttributeTypeView && attributeType.Id == _cPaylaterTimeOverId)
                    {
                        this._attributeTypesDictionary[attributeType.Id] = attributeType;

                        DateAttributeTypeView _typedAttributeType = (DateAttributeTypeView)attributeType;

                        this.MinPaylaterTimeOver = _typedAttributeType.MinValue;
                        this.MaxPaylaterTimeOver = _typedAttributeType.MaxValue;
                        // A default that is not a DateTime, including null, falls back to today's
                        // date.
                        this.PaylaterTimeOver = _typedAttributeType.DefaultValue is DateTime ? (DateTime)_typedAttributeType.DefaultValue : DateTime.Today;

                        this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.PaylaterTimeOver) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.PaylaterTimeOver);
                    }
                    else if (attributeType is DateAttributeTypeView && attributeType.Id == _cPaylaterTimeReloadId)
                    {
                        this._attributeTypesDictionary[attributeType.Id] = attributeType;

                        DateAttributeTypeView _typedAttributeType = (DateAttributeTypeView)attributeType;

                        this.MinPaylaterTimeReload = _typedAttributeType.MinValue;
                        this.MaxPaylaterTimeReload = _typedAttributeType.MaxValue;
                        this.PaylaterTimeReload = _typedAttributeType.DefaultValue is DateTime ? (DateTime)_typedAttributeType.DefaultValue : DateTime.Today;

                        this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.PaylaterTimeReload) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.PaylaterTimeReload);
                    }
                    else if (attributeType is DateAttributeTypeView && attributeType.Id == _cValidityStartDateId)
                    {
                        this._attributeTypesDictionary[attributeType.Id] = attributeType;

                        DateAttributeTypeView _typedAttributeType = (DateAttributeTypeView)attributeType;

                        this.MinStartDate = _typedAttributeType.MinValue;
                        this.MaxStartDate = _typedAttributeType.MaxValue;
                        // The validity start date uses the same fallback to today, and its control
                        // is governed by the FromDateTime flag.
                        this.StartDate = _typedAttributeType.DefaultValue is DateTime ? (DateTime)_typedAttributeType.DefaultValue : DateTime.Today;

                        this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.FromDateTime) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.FromDateTime);
                    }
                    else if (attributeType is DateAttributeTypeView && attributeType.Id == _cValidityEndDateId)
                    {
                        // The end date has no editable control. A DateTime default becomes a
                        // short-date label in the current culture; otherwise the label is cleared.
                        DateAttributeTypeView _typedAttributeType = (DateAttributeTypeView)attributeType;

                        if (_typedAttributeType.DefaultValue is DateTime)
                        {
                            this._attributeTypesDictionary[attributeType.Id] = attributeType;
                            this.EndDateLabel = ((DateTime)_typedAttributeType.DefaultValue).Date.ToShortDateString();
                        }
                        else
                        {
                            // The key is still registered, with a null value, so a ContainsKey
                            // check finds it even when there is no date.
                            this._attributeTypesDictionary[attributeType.Id] = null;
                            this.EndDateLabel = string.Empty;
                        }
                    }
                    else if (attributeType is NumericAttributeTypeView && attributeType.Id == _cCancellationPriceId)
                    {
                        this._attributeTypesDictionary[attributeType.Id] = attributeType;

                        NumericAttributeTypeView _typedAttributeType = (NumericAttributeTypeView)attributeType;

                        // The cancellation price keeps its decimal bounds untruncated, unlike the
                        // reload unit and the refund credit.
                        this.MinCancellationPrice = _typedAttributeType.MinValue;
                        this.MaxCancellationPrice = _typedAttributeType.MaxValue;

                        // The default is used only when its boxed type matches the declared
                        // numeric type. A decimal type with an int default, or a null default,
                        // gives 0.
                        if (_typedAttributeType.NumericType == NumericAttributeTypeEnum.Decimal && _typedAttributeType.DefaultValue is decimal)
                        {
                            this.CancellationPrice = (decimal)_typedAttributeType.DefaultValue;
                        }
                        else if (_typedAttributeType.NumericType == NumericAttributeTypeEnum.Integer && _typedAttributeType.DefaultValue is int)
                        {
                            this.CancellationPrice = (int)_typedAttributeType.DefaultValue;
                        }
                        else
                        {
                            this.CancellationPrice = 0.0m;
                        }

                        this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.CancellationPrice) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.CancellationPrice);
                    }
                    else if (attributeType is ListAttributeTypeView && attributeType.Id == _cRefundProductId)
                    {
                        UpdateRefundProduct(attributeType);
                    }
                    else if (attributeType is NumericAttributeTypeView && attributeType.Id == _cCreditId)
                    {
                        this._attributeTypesDictionary[attributeType.Id] = attributeType;

                        NumericAttributeTypeView _typedAttributeType = (NumericAttributeTypeView)attributeType;

                        // The refund credit is always treated as an integer: bounds are truncated
                        // with an explicit cast, and a non-null default must be a boxed int.
                        this.MinRefundCredit = (int)_typedAttributeType.MinValue;
                        this.MaxRefundCredit = (int)_typedAttributeType.MaxValue;

                        this.RefundCredit = _typedAttributeType.DefaultValue == null ? 0 : (int)_typedAttributeType.DefaultValue;

                        this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.RefundCredit) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.RefundCredit);
                    }
                    else if (attributeType is StringAttributeTypeView && attributeType.Id == _cUnitPriceId)
                    {
                        // Convert.ToString turns a null default into an empty string, which the
                        // checks below treat as no value.
                        string unitPriceValue = Convert.ToString(((StringAttributeTypeView)attributeType).DefaultValue);

                        string refundCreditLabel = this.RefundCreditLabel;
                        // A label that already starts with the unit part has that part replaced,
                        // or removed for an empty value. The part runs up to the separator, or
                        // covers the whole label when there is none. Example: "x 2  =  6" with
                        // unit 3 becomes "x 3  =  6".
                        if (refundCreditLabel.StartsWith("x "))
                        {
                            if (unitPriceValue != null && unitPriceValue.Length > 0)
                            {
                                refundCreditLabel = refundCreditLabel.Replace(refundCreditLabel.Substring(0, refundCreditLabel.IndexOf("  =  ") >= 0 ? refundCreditLabel.IndexOf("  =  ") : refundCreditLabel.Length), "x " + unitPriceValue);

                                // The id is registered only when a non-empty value was applied.
                                this._attributeTypesDictionary[attributeType.Id] = attributeType;
                            }
                            else
                            {
                                refundCreditLabel = refundCreditLabel.Remove(0, refundCreditLabel.IndexOf("  =  ") >= 0 ? refundCreditLabel.IndexOf("  =  ") : refundCreditLabel.Length);
                            }
                        }
                        else
                        {
                            // Without a unit part the new one is prepended, so "  =  6" becomes "x
                            // 3  =  6". An empty value leaves the label as it was.
                            if (unitPriceValue != null && unitPriceValue.Length > 0)
                            {
                                refundCreditLabel = refundCreditLabel.Insert(0, "x " + unitPriceValue);

                                this._attributeTypesDictionary[attributeType.Id] = attributeType;
                            }
                        }

                        this.RefundCreditLabel = refundCreditLabel;
                    }
                    else if (attributeType is StringAttributeTypeView && attributeType.Id == _cPriceId)
                    {
                        string priceValue = Convert.ToString(((StringAttributeTypeView)attributeType).DefaultValue);

                        string refundCreditLabel = this.RefundCreditLabel;
                        // If a price part exists, everything from the separator to the end is
                        // replaced, or cut off for an empty value. Otherwise the price part is
                        // appended, so "x 3" with price 9 becomes "x 3  =  9".
                        if (refundCreditLabel.IndexOf("  =  ") >= 0)
                        {
                            if (priceValue != null && priceValue.Length > 0)
                            {
                                refundCreditLabel = refundCreditLabel.Replace(refundCreditLabel.Substring(refundCreditLabel.IndexOf("  =  ")), "  =  " + priceValue);

                                this._attributeTypesDictionary[attributeType.Id] = attributeType;
                            }
                            else
                            {
                                refundCreditLabel = refundCreditLabel.Remove(refundCreditLabel.IndexOf("  =  "));
                            }
                        }
                        else
                        {
                            if (priceValue != null && priceValue.Length > 0)
                            {
                                refundCreditLabel = refundCreditLabel + "  =  " + priceValue;

                                this._attributeTypesDictionary[attributeType.Id] = attributeType;
                            }
                        }

                        this.RefundCreditLabel = refundCreditLabel;
                    }
                }

                // Visibility is derived from the dictionary only after every entry has been
                // applied, so one reply changes VisibleControls in a single assignment.
                UpdateVisibleControls();
            }
        }

        /// <summary>
        /// Rebuilds the B2C customer choices from a list attribute type. It registers the id and
        /// refills the backing list with one pair per item, holding the item and its display text.
        /// It then selects the pair whose item is the very object given as DefaultValue. The match
        /// is reference equality on object, so an equal but distinct instance is not found; the
        /// first match wins.
        /// </summary>
        private void UpdateB2CCutomer(AttributeTypeView attributeType)
        {
            this._attributeTypesDictionary[attributeType.Id] = attributeType;

            this._b2cCustomers.Clear();
            OneToOneRelationStruct defaultValue = new OneToOneRelationStruct();
            // The bound array is nulled first and reassigned after the rebuild. When the type
            // carries no list, it ends as an empty array.
            this.B2CCustomers = null;

            ListAttributeTypeView _typedAttributeType = (ListAttributeTypeView)attributeType;
            if (_typedAttributeType.List != null)
            {
                foreach (ListItemView item in _typedAttributeType.List)
                {
                    OneToOneRelationStruct pair = new OneToOneRelationStruct(item, item.StringRepresentation);
                    this._b2cCustomers.Add(pair);

                    if (defaultValue.RelatedObject == null && attributeType.DefaultValue != null && pair.RelatedObject == attributeType.DefaultValue)
                    {
                        defaultValue = pair;
                    }
                }

                // The enabled flag is touched only when a list was supplied, so a type without a
                // list keeps the previous enabled state.
                this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.B2CCustomerSelection) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.B2CCustomerSelection);
            }

            this.B2CCustomers = this._b2cCustomers.ToArray();

            // Without a matching default the earlier selection is left as it is. A new selection
            // goes through SelectedB2CCustomer, and any change notification it raises is forwarded
            // to the service by OnPropertyChanged.
            if (defaultValue.RelatedObject != null)
            {
                this.SelectedB2CCustomer = defaultValue;
            }
        }

        /// <summary>
        /// Performs the same rebuild as UpdateB2CCutomer for the B2B customer list, its selection
        /// and its enabled flag.
        /// </summary>
        private void UpdateB2BCutomer(AttributeTypeView attributeType)
        {
            this._attributeTypesDictionary[attributeType.Id] = attributeType;

            this._b2bCustomers.Clear();
            OneToOneRelationStruct defaultValue = new OneToOneRelationStruct();
            this.B2BCustomers = null;

            ListAttributeTypeView _typedAttributeType = (ListAttributeTypeView)attributeType;
            if (_typedAttributeType.List != null)
            {
                foreach (ListItemView item in _typedAttributeType.List)
                {
                    OneToOneRelationStruct pair = new OneToOneRelationStruct(item, item.StringRepresentation);
                    this._b2bCustomers.Add(pair);

                    if (defaultValue.RelatedObject == null && attributeType.DefaultValue != null && pair.RelatedObject == attributeType.DefaultValue)
                    {
                        defaultValue = pair;
                    }
                }

                this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.B2BCustomerSelection) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.B2BCustomerSelection);
            }

            this.B2BCustomers = this._b2bCustomers.ToArray();

            if (defaultValue.RelatedObject != null)
            {
                this.SelectedB2BCustomer = defaultValue;
            }
        }

        /// <summary>
        /// Performs the same rebuild for price categories. A default found here is forwarded to the
        /// service like a user choice.
        /// </summary>
        private void UpdatePriceCategory(AttributeTypeView attributeType)
        {
            this._attributeTypesDictionary[attributeType.Id] = attributeType;

            this._priceCategories.Clear();
            OneToOneRelationStruct defaultValue = new OneToOneRelationStruct();
            this.PriceCategories = null;

            ListAttributeTypeView _typedAttributeType = (ListAttributeTypeView)attributeType;
            if (_typedAttributeType.List != null)
            {
                foreach (ListItemView item in _typedAttributeType.List)
                {
                    OneToOneRelationStruct pair = new OneToOneRelationStruct(item, item.StringRepresentation);
                    this._priceCategories.Add(pair);

                    if (defaultValue.RelatedObject == null && attributeType.DefaultValue != null && pair.RelatedObject == attributeType.DefaultValue)
                    {
                        defaultValue = pair;
                    }
                }

                this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.PriceCategorySelection) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.PriceCategorySelection);
            }

            this.PriceCategories = this._priceCategories.ToArray();

            if(defaultValue.RelatedObject != null)
            {
                this.SelectedPriceCategory = defaultValue;
            }
        }

        /// <summary>
        /// Performs the same rebuild for reloading products and the ReloadingProductSelection flag.
        /// </summary>
        private void UpdateReloadingProduct(AttributeTypeView attributeType)
        {
            this._attributeTypesDictionary[attributeType.Id] = attributeType;

            this._reloadingProducts.Clear();
            OneToOneRelationStruct defaultValue = new OneToOneRelationStruct();
            this.ReloadingProducts = null;

            ListAttributeTypeView _typedAttributeType = (ListAttributeTypeView)attributeType;
            if (_typedAttributeType.List != null)
            {
                foreach (ListItemView item in _typedAttributeType.List)
                {
                    OneToOneRelationStruct pair = new OneToOneRelationStruct(item, item.StringRepresentation);
                    this._reloadingProducts.Add(pair);

                    if (defaultValue.RelatedObject == null && attributeType.DefaultValue != null && pair.RelatedObject == attributeType.DefaultValue)
                    {
                        defaultValue = pair;
                    }
                }

                this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.ReloadingProductSelection) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.ReloadingProductSelection);
            }

            this.ReloadingProducts = this._reloadingProducts.ToArray();

            if (defaultValue.RelatedObject != null)
            {
                this.SelectedReloadingProduct = defaultValue;
            }
        }

        /// <summary>
        /// Performs the same rebuild for pay-later products and the PaylaterProductSelection flag.
        /// </summary>
        private void UpdatePaylaterProduct(AttributeTypeView attributeType)
        {
            this._attributeTypesDictionary[attributeType.Id] = attributeType;

            this._paylaterProducts.Clear();
            OneToOneRelationStruct defaultValue = new OneToOneRelationStruct();
            this.PaylaterProducts = null;

            ListAttributeTypeView _typedAttributeType = (ListAttributeTypeView)attributeType;
            if (_typedAttributeType.List != null)
            {
                foreach (ListItemView item in _typedAttributeType.List)
                {
                    OneToOneRelationStruct pair = new OneToOneRelationStruct(item, item.StringRepresentation);
                    this._paylaterProducts.Add(pair);

                    if (defaultValue.RelatedObject == null && attributeType.DefaultValue != null && pair.RelatedObject == attributeType.DefaultValue)
                    {
                        defaultValue = pair;
                    }
                }

                this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.PaylaterProductSelection) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.PaylaterProductSelection);
            }

            this.PaylaterProducts = this._paylaterProducts.ToArray();

            if (defaultValue.RelatedObject != null)
            {
                this.SelectedPaylaterProduct = defaultValue;
            }
        }

        /// <summary>
        /// Performs the same rebuild for refund products and the RefundProductSelection flag.
        /// </summary>
        private void UpdateRefundProduct(AttributeTypeView attributeType)
        {
            this._attributeTypesDictionary[attributeType.Id] = attributeType;

            this._refundProducts.Clear();
            OneToOneRelationStruct defaultValue = new OneToOneRelationStruct();
            this.RefundProducts = null;

            ListAttributeTypeView _typedAttributeType = (ListAttributeTypeView)attributeType;
            if (_typedAttributeType.List != null)
            {
                foreach (ListItemView item in _typedAttributeType.List)
                {
                    OneToOneRelationStruct pair = new OneToOneRelationStruct(item, item.StringRepresentation);
                    this._refundProducts.Add(pair);

                    if (defaultValue.RelatedObject == null && attributeType.DefaultValue != null && pair.RelatedObject == attributeType.DefaultValue)
                    {
                        defaultValue = pair;
                    }
                }

                this.EnabledControls = _typedAttributeType.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ReadOnly ? (this.EnabledControls & ~Controls4DataCarrierPermissionWindowEnum.RefundProductSelection) : (this.EnabledControls | Controls4DataCarrierPermissionWindowEnum.RefundProductSelection);
            }

            this.RefundProducts = this._refundProducts.ToArray();

            if (defaultValue.RelatedObject != null)
            {
                this.SelectedRefundProduct = defaultValue;
            }
        }

        /// <summary>
        /// Recomputes VisibleControls from the registered ids. It starts from the current value so
        /// that bits not handled here keep their state. Each handled bit is then set when its id is
        /// registered and cleared otherwise. Example: with only PriceCategory and Credit
        /// registered, those two bits are set and the other ten handled bits are cleared.
        /// </summary>
        private void UpdateVisibleControls()
        {
            Controls4DataCarrierPermissionWindowEnum controls = this.VisibleControls;

            controls = this._attributeTypesDictionary.ContainsKey(_cB2CCustomerId) ? (controls | Controls4DataCarrierPermissionWindowEnum.B2CCustomerSelection) : (controls & ~Controls4DataCarrierPermissionWindowEnum.B2CCustomerSelection);
            controls = this._attributeTypesDictionary.ContainsKey(_cB2BCustomerId) ? (controls | Controls4DataCarrierPermissionWindowEnum.B2BCustomerSelection) : (controls & ~Controls4DataCarrierPermissionWindowEnum.B2BCustomerSelection);
            controls = this._attributeTypesDictionary.ContainsKey(_cPriceCategoryId) ? (controls | Controls4DataCarrierPermissionWindowEnum.PriceCategorySelection) : (controls & ~Controls4DataCarrierPermissionWindowEnum.PriceCategorySelection);
            controls = this._attributeTypesDictionary.ContainsKey(_cReloadingProductId) ? (controls | Controls4DataCarrierPermissionWindowEnum.ReloadingProductSelection) : (controls & ~Controls4DataCarrierPermissionWindowEnum.ReloadingProductSelection);
            controls = this._attributeTypesDictionary.ContainsKey(_cReloadUnitId) ? (controls | Controls4DataCarrierPermissionWindowEnum.ReloadingUnit) : (controls & ~Controls4DataCarrierPermissionWindowEnum.ReloadingUnit);
            controls = this._attributeTypesDictionary.ContainsKey(_cPaylaterProductId) ? (controls | Controls4DataCarrierPermissionWindowEnum.PaylaterProductSelection) : (controls & ~Controls4DataCarrierPermissionWindowEnum.PaylaterProductSelection);
            controls = this._attributeTypesDictionary.ContainsKey(_cPaylaterTimeOverId) ? (controls | Controls4DataCarrierPermissionWindowEnum.PaylaterTimeOver) : (controls & ~Controls4DataCarrierPermissionWindowEnum.PaylaterTimeOver);
            controls = this._attributeTypesDictionary.ContainsKey(_cPaylaterTimeReloadId) ? (controls | Controls4DataCarrierPermissionWindowEnum.PaylaterTimeReload) : (controls & ~Controls4DataCarrierPermissionWindowEnum.PaylaterTimeReload);
            controls = this._attributeTypesDictionary.ContainsKey(_cValidityStartDateId) ? (controls | Controls4DataCarrierPermissionWindowEnum.FromDateTime) : (controls & ~Controls4DataCarrierPermissionWindowEnum.FromDateTime);
            controls = this._attributeTypesDictionary.ContainsKey(_cCancellationPriceId) ? (controls | Controls4DataCarrierPermissionWindowEnum.CancellationPrice) : (controls & ~Controls4DataCarrierPermissionWindowEnum.CancellationPrice);
            controls = this._attributeTypesDictionary.ContainsKey(_cRefundProductId) ? (controls | Controls4DataCarrierPermissionWindowEnum.RefundProductSelection) : (controls & ~Controls4DataCarrierPermissionWindowEnum.RefundProductSelection);
            controls = this._attributeTypesDictionary.ContainsKey(_cCreditId) ? (controls | Controls4DataCarrierPermissionWindowEnum.RefundCredit) : (controls & ~Controls4DataCarrierPermissionWindowEnum.RefundCredit);

            this.VisibleControls = controls;
        }
        #endregion
    }
}
