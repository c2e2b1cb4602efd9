/*
 * Holds every value a permission action on a carrier can ask for, each with its choice list or its
 * limits, and builds a row view over them. Two flag sets decide, row by row, whether a row is
 * shown and whether it can be edited. Both start as None, so no row passes either test until they
 * are set. The rows read the flags through delegates each time they ask, so flags assigned after
 * CreateView still reach them. The Min and Max values and the labels are only stored and announced
 * here; this class compares none of them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The data of a permission action on a carrier: customers, price category, reload product and units,
    /// pay-later product and dates, validity start, cancellation price, refund product and credit. Each
    /// value is raised under its property's name when it changes; EnabledControls and VisibleControls say
    /// which of them the action uses.
    /// </summary>
    public class DataCarrierPermissionWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// The chosen entries of the lists below, one for each selection row.
        /// </summary>
        private OneToOneRelationStruct _selectedB2CCustomer;
        private OneToOneRelationStruct _selectedB2BCustomer;
        private OneToOneRelationStruct _selectedPriceCategory;
        private OneToOneRelationStruct _selectedReloadingProduct;
        private OneToOneRelationStruct _selectedPaylaterProduct;
        private OneToOneRelationStruct _selectedRefundProduct;
        /// <summary>
        /// The choice lists have no default, and their setters keep null as given.
        /// </summary>
        private OneToOneRelationStruct[] _b2CCustomers;
        private OneToOneRelationStruct[] _b2BCustomers;
        private OneToOneRelationStruct[] _priceCategories;
        private OneToOneRelationStruct[] _reloadingProducts;
        private OneToOneRelationStruct[] _paylaterProducts;
        private OneToOneRelationStruct[] _refundProducts;
        private int _reloadingUnit;
        private int _minReloadingUnit;
        /// <summary>
        /// Lower bounds start at zero and upper bounds at int.MaxValue, so unit and credit have no
        /// practical upper limit until one is set.
        /// </summary>
        private int _maxReloadingUnit = int.MaxValue;
        private int _refundCredit;
        private int _minRefundCredit;
        private int _maxRefundCredit = int.MaxValue;
        /// <summary>
        /// Dates start at today and their limits at the whole range a DateTimePicker accepts.
        /// </summary>
        private DateTime _paylaterTimeOver = DateTime.Today;
        private DateTime _minPaylaterTimeOver = DateTimePicker.MinimumDateTime;
        private DateTime _maxPaylaterTimeOver = DateTimePicker.MaximumDateTime;
        private DateTime _paylaterTimeReload = DateTime.Today;
        private DateTime _minPaylaterTimeReload = DateTimePicker.MinimumDateTime;
        private DateTime _maxPaylaterTimeReload = DateTimePicker.MaximumDateTime;
        private DateTime _startDate = DateTime.Today;
        private DateTime _minStartDate = DateTimePicker.MinimumDateTime;
        private DateTime _maxStartDate = DateTimePicker.MaximumDateTime;
        private decimal _cancellationPrice;
        private decimal _minCancellationPrice;
        /// <summary>
        /// Unlike the integer limits, the upper bound of the cancellation price starts at a fixed
        /// 1000000000.
        /// </summary>
        private decimal _maxCancellationPrice = 1000000000m;
        /// <summary>
        /// The labels start empty and their setters turn null into empty, which CreateView relies
        /// on when it reads EndDateLabel.Length.
        /// </summary>
        private string _endDateLabel = string.Empty;
        private string _cancellationPriceLabel = string.Empty;
        private string _refundCreditLabel = string.Empty;
        /// <summary>
        /// Both start as None (0), which every row test below turns into false.
        /// </summary>
        private Controls4DataCarrierPermissionWindowEnum _enabledControls;
        private Controls4DataCarrierPermissionWindowEnum _visibleControls;

        public DataCarrierPermissionWindowManager()
        {
            TitleText = "Permission";
            Size = new System.Drawing.Size(520, 480);
        }


        /// <summary>
        /// Selections are plain values stored through Set; none is compared with its list here.
        /// </summary>
        public OneToOneRelationStruct SelectedB2CCustomer
        {
            get { return _selectedB2CCustomer; }
            set { Set(ref _selectedB2CCustomer, value, "SelectedB2CCustomer"); }
        }

        public OneToOneRelationStruct SelectedB2BCustomer
        {
            get { return _selectedB2BCustomer; }
            set { Set(ref _selectedB2BCustomer, value, "SelectedB2BCustomer"); }
        }

        public OneToOneRelationStruct SelectedPriceCategory
        {
            get { return _selectedPriceCategory; }
            set { Set(ref _selectedPriceCategory, value, "SelectedPriceCategory"); }
        }

        public OneToOneRelationStruct SelectedReloadingProduct
        {
            get { return _selectedReloadingProduct; }
            set { Set(ref _selectedReloadingProduct, value, "SelectedReloadingProduct"); }
        }

        public OneToOneRelationStruct SelectedPaylaterProduct
        {
            get { return _selectedPaylaterProduct; }
            set { Set(ref _selectedPaylaterProduct, value, "SelectedPaylaterProduct"); }
        }

        public OneToOneRelationStruct SelectedRefundProduct
        {
            get { return _selectedRefundProduct; }
            set { Set(ref _selectedRefundProduct, value, "SelectedRefundProduct"); }
        }

        public OneToOneRelationStruct[] B2CCustomers
        {
            get { return _b2CCustomers; }
            // List setters raise the change directly instead of through Set, so each assignment is
            // announced, even when the same array is set again.
            set { _b2CCustomers = value; OnPropertyChanged(new PropertyChangedEventArgs("B2CCustomers")); }
        }

        public OneToOneRelationStruct[] B2BCustomers
        {
            get { return _b2BCustomers; }
            set { _b2BCustomers = value; OnPropertyChanged(new PropertyChangedEventArgs("B2BCustomers")); }
        }

        public OneToOneRelationStruct[] PriceCategories
        {
            get { return _priceCategories; }
            set { _priceCategories = value; OnPropertyChanged(new PropertyChangedEventArgs("PriceCategories")); }
        }

        public OneToOneRelationStruct[] ReloadingProducts
        {
            get { return _reloadingProducts; }
            set { _reloadingProducts = value; OnPropertyChanged(new PropertyChangedEventArgs("ReloadingProducts")); }
        }

        public OneToOneRelationStruct[] PaylaterProducts
        {
            get { return _paylaterProducts; }
            set { _paylaterProducts = value; OnPropertyChanged(new PropertyChangedEventArgs("PaylaterProducts")); }
        }

        public OneToOneRelationStruct[] RefundProducts
        {
            get { return _refundProducts; }
            set { _refundProducts = value; OnPropertyChanged(new PropertyChangedEventArgs("RefundProducts")); }
        }

        public int ReloadingUnit
        {
            get { return _reloadingUnit; }
            set { Set(ref _reloadingUnit, value, "ReloadingUnit"); }
        }

        public int MinReloadingUnit
        {
            get { return _minReloadingUnit; }
            set { Set(ref _minReloadingUnit, value, "MinReloadingUnit"); }
        }

        public int MaxReloadingUnit
        {
            get { return _maxReloadingUnit; }
            set { Set(ref _maxReloadingUnit, value, "MaxReloadingUnit"); }
        }

        public int RefundCredit
        {
            get { return _refundCredit; }
            set { Set(ref _refundCredit, value, "RefundCredit"); }
        }

        public int MinRefundCredit
        {
            get { return _minRefundCredit; }
            set { Set(ref _minRefundCredit, value, "MinRefundCredit"); }
        }

        public int MaxRefundCredit
        {
            get { return _maxRefundCredit; }
            set { Set(ref _maxRefundCredit, value, "MaxRefundCredit"); }
        }

        public DateTime PaylaterTimeOver
        {
            get { return _paylaterTimeOver; }
            set { Set(ref _paylaterTimeOver, value, "PaylaterTimeOver"); }
        }

        public DateTime MinPaylaterTimeOver
        {
            get { return _minPaylaterTimeOver; }
            set { Set(ref _minPaylaterTimeOver, value, "MinPaylaterTimeOver"); }
        }

        public DateTime MaxPaylaterTimeOver
        {
            get { return _maxPaylaterTimeOver; }
            set { Set(ref _maxPaylaterTimeOver, value, "MaxPaylaterTimeOver"); }
        }

        public DateTime PaylaterTimeReload
        {
            get { return _paylaterTimeReload; }
            set { Set(ref _paylaterTimeReload, value, "PaylaterTimeReload"); }
        }

        public DateTime MinPaylaterTimeReload
        {
            get { return _minPaylaterTimeReload; }
            set { Set(ref _minPaylaterTimeReload, value, "MinPaylaterTimeReload"); }
        }

        public DateTime MaxPaylaterTimeReload
        {
            get { return _maxPaylaterTimeReload; }
            set { Set(ref _maxPaylaterTimeReload, value, "MaxPaylaterTimeReload"); }
        }

        /// <summary>
        /// StartDate feeds the Valid from row under the FromDateTime flag, whose name differs from
        /// the property's.
        /// </summary>
        public DateTime StartDate
        {
            get { return _startDate; }
            set { Set(ref _startDate, value, "StartDate"); }
        }

        public DateTime MinStartDate
        {
            get { return _minStartDate; }
            set { Set(ref _minStartDate, value, "MinStartDate"); }
        }

        public DateTime MaxStartDate
        {
            get { return _maxStartDate; }
            set { Set(ref _maxStartDate, value, "MaxStartDate"); }
        }

        public decimal CancellationPrice
        {
            get { return _cancellationPrice; }
            set { Set(ref _cancellationPrice, value, "CancellationPrice"); }
        }

        public decimal MinCancellationPrice
        {
            get { return _minCancellationPrice; }
            set { Set(ref _minCancellationPrice, value, "MinCancellationPrice"); }
        }

        public decimal MaxCancellationPrice
        {
            get { return _maxCancellationPrice; }
            set { Set(ref _maxCancellationPrice, value, "MaxCancellationPrice"); }
        }

        /// <summary>
        /// EndDateLabel also decides whether the Valid until row passes its visibility test: an
        /// empty label fails it.
        /// </summary>
        public string EndDateLabel
        {
            get { return _endDateLabel; }
            set { Set(ref _endDateLabel, value ?? string.Empty, "EndDateLabel"); }
        }

        public string CancellationPriceLabel
        {
            get { return _cancellationPriceLabel; }
            set { Set(ref _cancellationPriceLabel, value ?? string.Empty, "CancellationPriceLabel"); }
        }

        public string RefundCreditLabel
        {
            get { return _refundCreditLabel; }
            set { Set(ref _refundCreditLabel, value ?? string.Empty, "RefundCreditLabel"); }
        }

        /// <summary>
        /// Rows test this independently of VisibleControls, so a row needs its flag in both to be
        /// shown and editable. Example: VisibleControls = ReloadingProductSelection | ReloadingUnit
        /// (8 | 16 = 24) with EnabledControls = 8 makes both reload rows pass the visibility test
        /// but only the product row pass the enabling test.
        /// </summary>
        public Controls4DataCarrierPermissionWindowEnum EnabledControls
        {
            get { return _enabledControls; }
            set { Set(ref _enabledControls, value, "EnabledControls"); }
        }

        public Controls4DataCarrierPermissionWindowEnum VisibleControls
        {
            get { return _visibleControls; }
            set { Set(ref _visibleControls, value, "VisibleControls"); }
        }
        /// <summary>
        /// The returned delegate reads _visibleControls each time it runs, not when it is made. A
        /// row's flag matches when any of its bits is set, and None never matches.
        /// </summary>
        private Func<bool> Shown(Controls4DataCarrierPermissionWindowEnum control)
        {
            return delegate { return (_visibleControls & control) != 0; };
        }

        /// <summary>
        /// Same test against _enabledControls, giving a row its enabling rule.
        /// </summary>
        private Func<bool> Usable(Controls4DataCarrierPermissionWindowEnum control)
        {
            return delegate { return (_enabledControls & control) != 0; };
        }

        /// <summary>
        /// Ties one row to one flag, which both enables and shows it; choices names the list
        /// property, or is null for a plain value row.
        /// </summary>
        private void Row(PropertyRowsView view, string label, string property, string choices, Controls4DataCarrierPermissionWindowEnum control)
        {
            view.Add(label, property, choices, Usable(control), Shown(control));
        }

        /// <summary>
        /// Rows appear in the order they are added. The three text rows carry no property and show
        /// the label strings through delegates.
        /// </summary>
        public override Control CreateView()
        {
            PropertyRowsView view = new PropertyRowsView(this);
            Row(view, "Private customer", "SelectedB2CCustomer", "B2CCustomers", Controls4DataCarrierPermissionWindowEnum.B2CCustomerSelection);
            Row(view, "Business customer", "SelectedB2BCustomer", "B2BCustomers", Controls4DataCarrierPermissionWindowEnum.B2BCustomerSelection);
            Row(view, "Price category", "SelectedPriceCategory", "PriceCategories", Controls4DataCarrierPermissionWindowEnum.PriceCategorySelection);
            Row(view, "Reload product", "SelectedReloadingProduct", "ReloadingProducts", Controls4DataCarrierPermissionWindowEnum.ReloadingProductSelection);
            // Units, the pay-later dates, the start date, the cancellation price and the refund
            // credit pass null for choices, so they have no list.
            Row(view, "Units", "ReloadingUnit", null, Controls4DataCarrierPermissionWindowEnum.ReloadingUnit);
            Row(view, "Pay-later product", "SelectedPaylaterProduct", "PaylaterProducts", Controls4DataCarrierPermissionWindowEnum.PaylaterProductSelection);
            Row(view, "Pay by", "PaylaterTimeOver", null, Controls4DataCarrierPermissionWindowEnum.PaylaterTimeOver);
            Row(view, "Reload by", "PaylaterTimeReload", null, Controls4DataCarrierPermissionWindowEnum.PaylaterTimeReload);
            Row(view, "Valid from", "StartDate", null, Controls4DataCarrierPermissionWindowEnum.FromDateTime);
            // This row passes its visibility test only while EndDateLabel is non-empty, whatever
            // the flags say, and it has no editable value.
            view.AddText("Valid until", delegate { return EndDateLabel; }, delegate { return EndDateLabel.Length > 0; });
            Row(view, "Cancellation price", "CancellationPrice", null, Controls4DataCarrierPermissionWindowEnum.CancellationPrice);
            // Follows only the visibility flag of the cancellation price, so this label stays
            // shown while that row is shown but disabled.
            view.AddText(string.Empty, delegate { return CancellationPriceLabel; }, Shown(Controls4DataCarrierPermissionWindowEnum.CancellationPrice));
            Row(view, "Refund product", "SelectedRefundProduct", "RefundProducts", Controls4DataCarrierPermissionWindowEnum.RefundProductSelection);
            Row(view, "Refund credit", "RefundCredit", null, Controls4DataCarrierPermissionWindowEnum.RefundCredit);
            // Same pairing for the refund credit: the label row uses the RefundCredit visibility
            // flag alone.
            view.AddText(string.Empty, delegate { return RefundCreditLabel; }, Shown(Controls4DataCarrierPermissionWindowEnum.RefundCredit));
            return view;
        }
    }
}
