// Stand-in for the back-office server: the product catalogue (catalogs, price, product, validity and
// consumer categories, products), the choice of a sale line's dimensions with its checks, unit prices from
// the price table, validity periods and the product reports.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using CrystalDecisions.CrystalReports.Engine;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    public enum ProductOperationTypeEnum
    {
        Sale,
        Refund,
        Cancellation,
        Payment,
        Duplicate,
        OtherCardService,
        Sales = Sale,
        REFUND = Refund,
        SaleCancellation = Cancellation,
        // the sale/return switch sets Return (CashDeskWindowManager.ConstructorAndProperties.cs) where the next line gets Refund (CashDeskWindowManager.PreferredData.cs)
        Return = Refund,
        Credit = Return,
        // HelperClass shows an Invoice line as a sale (positive amount, Sales row) where
        // BasicProductsControlManager names the same kind Sales.
        Invoice = Sale
    }

    /// <summary>Operation kinds as the report data stores them (the callers cast them to byte).</summary>
    public enum ProductOperationType : byte
    {
        Issue = 1,
        Top,
        TopExtension,
        Payment,
        Refund,
        Cancellation,
        CancellationTop,
        CancellationExtension,
        CancellationTopExtension,
        KeycardTicket,
        KeycardTicketCancellation,
        BarcodeTicket,
        BarcodeTicketCancellation,
        SwatchTicket,
        SwatchTicketCancellation,
        PackageTicket,
        PackageTicketCancellation,
        Merchandise,
        MerchandiseCancellation,
        OffLineOperation
    }

    public enum ProductOperationSaleStatuses : short
    {
        Sold = 0,
        Canceled = 1
    }

    public enum ProductTypeEnum
    {
        SingleTicket,
        GroupTicket,
        Card,
        TicketingProduct,
        CRMProduct,
        VIPProduct
    }

    public enum ProductTypeFilterEnum
    {
        All,
        None,
        Normal,
        MultipleTicket,
        EntranceRight,
        Membership,
        Ticket,
        Pass,
        Programme,
        Resource,
        Activable,
        Voucher,
        NotVoucher
    }

    public enum ProductFunctionEnum
    {
        GetModes,
        Modify,
        FirstQuantityMaintenance,
        SecondQuantityMaintenance,
        UnitPriceModification
    }

    public enum IssuingMediaTypeEnum
    {
        Undefined,
        NoMedium,
        Keycard,
        Ticket,
        Swatch,
        MobileSupport,
        Voucher,
        Cheque,
        Tag,
        DataCarrier,
        NoPreference,
        None = NoMedium,
        KeycardTicket = Keycard,
        KeycardMediaType = Keycard,
        BarcodeVoucher = Ticket,
        BarcodeMediaType = Ticket,
        SwatchPass = Swatch,
        SwatchMediaType = Swatch
    }

    [Serializable]
    public class CatalogView : BaseView
    {
    }

    [Serializable]
    public class PriceCategoryView : BaseView
    {
        public bool Enabled { get; set; }
    }

    [Serializable]
    public class ProductCategoryView : BaseView
    {
    }

    [Serializable]
    public class ValidityCategoryView : BaseView
    {
        public bool IsTimeBased { get; set; }
    }

    [Serializable]
    public class ConsumerCategoryView : BaseView
    {
    }

    [Serializable]
    public class ProductView : BaseView
    {
        public string ProductCategoryId { get; set; }
        public string ValidityCategoryId { get; set; }
        public string ConsumerCategoryId { get; set; }
        public ProductTypeEnum Type { get; set; }
    }

    [Serializable]
    public class ValidityStartDatePreferenceView
    {
        public bool Deposit { get; set; }
        public bool AutomaticToday { get; set; }
        public DateTime TomorrowHour { get; set; }
    }

    /// <summary>One line of a sale (or its cancellation) with all its dimensions.</summary>
    [Serializable]
    public class ProductOperationView : BaseView
    {
        public ProductOperationView()
        {
            Type = ProductOperationTypeEnum.Sale;
            QuantityPerMainProduct = 1;
            ValidityStartDate = DateTime.Today;
        }

        public string TransactionId { get; set; }
        public string ProductId { get; set; }
        public string CatalogId { get; set; }
        public string PriceCategoryId { get; set; }
        public string ProductCategoryId { get; set; }
        public string ValidityCategoryId { get; set; }
        public string ConsumerCategoryId { get; set; }
        public string CurrencyId { get; set; }
        public string B2CCustomerId { get; set; }
        public string DataCarrierId { get; set; }
        public string ApplicationId { get; set; }
        public string MainProductOperationId { get; set; }
        public string SourceId { get; set; }
        public string[] SourceParameterIds { get; set; }
        public string PrimaryShortStringRepresentation { get; set; }
        public string SecondaryShortStringRepresentation { get; set; }
        public ProductOperationTypeEnum Type { get; set; }
        public IssuingMediaTypeEnum PreferredIssuingMediaType { get; set; }
        public int Quantity { get; set; }
        public int QuantityPerMainProduct { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Amount { get; set; }
        public decimal VariableValue { get; set; }
        public DateTime ValidityStartDate { get; set; }
        public DateTime ValidityEndDate { get; set; }
        public bool NoValidityEndDate { get; set; }
        public bool NoUnitPrice { get; set; }
        public bool Deposit { get; set; }
        public bool OrderVoucher { get; set; }
        public bool ForceManualFeed { get; set; }
    }

    /// <summary>A product operation with the attribute values captured for it.</summary>
    [Serializable]
    public class ExtendedProductOperationView
    {
        public ProductOperationView ProductOperation { get; set; }
        public AttributeView[] AttributeViews { get; set; }
    }

    public class ProductOperationServiceManager
    {
        private static readonly ProductOperationServiceManager _myInstance = new ProductOperationServiceManager();

        public static ProductOperationServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        #region Catalogue reads

        internal static T View<T>(XElement e) where T : BaseView, new()
        {
            if (e == null)
            {
                return null;
            }
            T view = new T();
            view.Id = SalesStore.Str(e, "Id");
            view.StringRepresentation = SalesStore.Name(e);
            PriceCategoryView priceCategory = view as PriceCategoryView;
            if (priceCategory != null)
            {
                priceCategory.Enabled = !string.Equals(SalesStore.Str(e, "Enabled"), "false", StringComparison.OrdinalIgnoreCase);
            }
            ValidityCategoryView validityCategory = view as ValidityCategoryView;
            if (validityCategory != null)
            {
                validityCategory.IsTimeBased = SalesStore.Str(e, "Hours") != null;
            }
            ProductView product = view as ProductView;
            if (product != null)
            {
                product.ProductCategoryId = SalesStore.Str(e, "ProductCategoryId");
                product.ValidityCategoryId = SalesStore.Str(e, "ValidityCategoryId");
                product.ConsumerCategoryId = (SalesStore.Str(e, "ConsumerCategoryIds") ?? string.Empty).Split(' ')[0];
                product.Type = SalesStore.Enum(e, "Type", ProductTypeEnum.SingleTicket);
            }
            return view;
        }

        public CatalogView GetCatalog(LoginView login, string id)
        {
            return View<CatalogView>(SalesStore.Item("Catalogs", id));
        }

        public PriceCategoryView GetPriceCategory(LoginView login, string id)
        {
            return View<PriceCategoryView>(SalesStore.Item("PriceCategories", id));
        }

        public ProductCategoryView GetProductCategory(LoginView login, string id)
        {
            return View<ProductCategoryView>(SalesStore.Item("ProductCategories", id));
        }

        public ValidityCategoryView GetValidityCategory(LoginView login, string id)
        {
            return View<ValidityCategoryView>(SalesStore.Item("ValidityCategories", id));
        }

        public ConsumerCategoryView GetConsumerCategory(LoginView login, string id)
        {
            return View<ConsumerCategoryView>(SalesStore.Item("ConsumerCategories", id));
        }

        public ProductView GetProduct(LoginView login, string id)
        {
            return View<ProductView>(SalesStore.Item("Products", id));
        }

        /// <summary>A recorded sale line, with its current data.</summary>
        public ProductOperationView GetProductOperation(LoginView login, string id)
        {
            return TransactionServiceManager.ToProductOperation(SalesStore.Item("ProductOperations", id));
        }

        private static IEnumerable<XElement> Catalogs(LoginView login)
        {
            return DataStore.Items("Catalogs");
        }

        private static IEnumerable<XElement> ProductCategoriesOf(ProductOperationView po)
        {
            return DataStore.Items("ProductCategories").Where(e => po == null || string.IsNullOrEmpty(po.CatalogId) || SalesStore.Str(e, "CatalogId") == po.CatalogId);
        }

        /// <summary>The sellable products (not those sold only as package parts, extras or discounts) that match every dimension chosen on the line.</summary>
        private static IEnumerable<XElement> ProductsOf(ProductOperationView po, ProductTypeFilterEnum filter)
        {
            return DataStore.Items("Products").Where(e =>
                !SalesStore.Bool(e, "NotSoldAlone")
                && (po == null || string.IsNullOrEmpty(po.CatalogId) || SalesStore.Str(e, "CatalogId") == po.CatalogId)
                && (po == null || string.IsNullOrEmpty(po.ProductCategoryId) || SalesStore.Str(e, "ProductCategoryId") == po.ProductCategoryId)
                && (po == null || string.IsNullOrEmpty(po.ValidityCategoryId) || SalesStore.Str(e, "ValidityCategoryId") == po.ValidityCategoryId)
                && (po == null || string.IsNullOrEmpty(po.ConsumerCategoryId) || SalesStore.ListAllows(e, "ConsumerCategoryIds", po.ConsumerCategoryId))
                && MatchesFilter(e, filter));
        }

        private static bool MatchesFilter(XElement product, ProductTypeFilterEnum filter)
        {
            string type = SalesStore.Str(product, "Type");
            bool voucher = SalesStore.ListHolds(product, "Media", "Voucher");
            switch (filter)
            {
                case ProductTypeFilterEnum.All:
                case ProductTypeFilterEnum.None:
                case ProductTypeFilterEnum.Normal:
                    return true;
                case ProductTypeFilterEnum.MultipleTicket:
                    return type == "GroupTicket";
                case ProductTypeFilterEnum.Ticket:
                case ProductTypeFilterEnum.EntranceRight:
                    return type == "SingleTicket" || type == "TicketingProduct";
                case ProductTypeFilterEnum.Pass:
                case ProductTypeFilterEnum.Membership:
                case ProductTypeFilterEnum.Activable:
                    return type == "Card";
                case ProductTypeFilterEnum.Voucher:
                    return voucher;
                case ProductTypeFilterEnum.NotVoucher:
                    return !voucher;
                default:
                    return SalesStore.ListHolds(product, "Kinds", filter.ToString());
            }
        }

        public CatalogView[] GetCatalogs(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return Catalogs(login).Select(View<CatalogView>).ToArray();
        }

        public PriceCategoryView[] GetPriceCategories(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return DataStore.Items("PriceCategories").Select(View<PriceCategoryView>).Where(p => p.Enabled).ToArray();
        }

        public ProductCategoryView[] GetProductCategories(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return ProductCategoriesOf(productOperation).Where(c => ProductsOf(WithOnly(productOperation, "Catalog"), ProductTypeFilterEnum.All)
                .Any(p => SalesStore.Str(p, "ProductCategoryId") == SalesStore.Str(c, "Id"))).Select(View<ProductCategoryView>).ToArray();
        }

        public ValidityCategoryView[] GetValidityCategories(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            HashSet<string> used = new HashSet<string>(ProductsOf(WithOnly(productOperation, "Catalog ProductCategory"), ProductTypeFilterEnum.All).Select(p => SalesStore.Str(p, "ValidityCategoryId")));
            return DataStore.Items("ValidityCategories").Where(v => used.Contains(SalesStore.Str(v, "Id"))).Select(View<ValidityCategoryView>).ToArray();
        }

        public ConsumerCategoryView[] GetConsumerCategories(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            List<XElement> products = ProductsOf(WithOnly(productOperation, "Catalog ProductCategory ValidityCategory"), ProductTypeFilterEnum.All).ToList();
            return DataStore.Items("ConsumerCategories").Where(c => products.Any(p => SalesStore.ListAllows(p, "ConsumerCategoryIds", SalesStore.Str(c, "Id"))))
                .Select(View<ConsumerCategoryView>).ToArray();
        }

        public ProductView[] GetProducts(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return ProductsOf(productOperation, ProductTypeFilterEnum.All).Select(View<ProductView>).ToArray();
        }

        public ProductView[] GetProductsFromCategories(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ProductTypeFilterEnum productTypeFilter)
        {
            return ProductsOf(productOperation, productTypeFilter).Select(View<ProductView>).ToArray();
        }

        /// <summary>A copy of the line's dimensions that keeps only the named ones (to list the choices of a further one).</summary>
        private static ProductOperationView WithOnly(ProductOperationView po, string dimensions)
        {
            ProductOperationView copy = new ProductOperationView();
            if (po != null)
            {
                string[] kept = dimensions.Split(' ');
                copy.CatalogId = kept.Contains("Catalog") ? po.CatalogId : null;
                copy.ProductCategoryId = kept.Contains("ProductCategory") ? po.ProductCategoryId : null;
                copy.ValidityCategoryId = kept.Contains("ValidityCategory") ? po.ValidityCategoryId : null;
            }
            return copy;
        }

        #endregion

        #region Preferred values

        private static T Preferred<T>(string section, IEnumerable<T> choices) where T : BaseView
        {
            List<T> list = choices.ToList();
            return list.FirstOrDefault(v => SalesStore.Bool(SalesStore.Item(section, v.Id), "Preferred")) ?? list.FirstOrDefault();
        }

        public CatalogView GetPreferredCatalog(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return Preferred("Catalogs", GetCatalogs(login, shift, transaction, productOperation));
        }

        /// <summary>The price category of the transaction's B2B customer when it has one, else the preferred one.</summary>
        public PriceCategoryView GetPreferredPriceCategory(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement customer = transaction == null ? null : SalesStore.Item("B2BCustomers", transaction.B2BCustomerId);
            PriceCategoryView customerCategory = GetPriceCategory(login, SalesStore.Str(customer, "PriceCategoryId"));
            if (customerCategory != null && customerCategory.Enabled)
            {
                return customerCategory;
            }
            return Preferred("PriceCategories", GetPriceCategories(login, shift, transaction, productOperation));
        }

        public ProductCategoryView GetPreferredProductCategory(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return Preferred("ProductCategories", GetProductCategories(login, shift, transaction, productOperation));
        }

        public ValidityCategoryView GetPreferredValidityCategory(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return Preferred("ValidityCategories", GetValidityCategories(login, shift, transaction, productOperation));
        }

        public ConsumerCategoryView GetPreferredConsumerCategory(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return Preferred("ConsumerCategories", GetConsumerCategories(login, shift, transaction, productOperation));
        }

        public ProductView GetPreferredProduct(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return Preferred("Products", GetProducts(login, shift, transaction, productOperation));
        }

        /// <summary>The line product's preferred medium, else its first medium; null when the product has none.</summary>
        public IssuingMediaTypeEnum? GetPreferredIssuingMediaType(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement product = ProductOf(productOperation);
            if (product == null)
            {
                return null;
            }
            string preferred = SalesStore.Str(product, "PreferredMedium") ?? (SalesStore.Str(product, "Media") ?? "NoMedium").Split(' ')[0];
            IssuingMediaTypeEnum medium;
            return Enum.TryParse(preferred, out medium) ? medium : IssuingMediaTypeEnum.NoMedium;
        }

        #endregion

        #region Validation of the choices

        private static XElement ProductOf(ProductOperationView productOperation)
        {
            return productOperation == null ? null : SalesStore.Item("Products", productOperation.ProductId);
        }

        private static ValidationView Check(bool ok, string message)
        {
            return ok ? ValidationView.Ok() : ValidationView.Fail(message);
        }

        public ValidationView ValidateCatalog(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, CatalogView catalog)
        {
            return Check(catalog != null && SalesStore.Item("Catalogs", catalog.Id) != null, "The catalog is not available.");
        }

        public ValidationView ValidatePriceCategory(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, PriceCategoryView priceCategory)
        {
            PriceCategoryView known = priceCategory == null ? null : GetPriceCategory(login, priceCategory.Id);
            if (known == null || !known.Enabled)
            {
                return ValidationView.Fail("The price category is not available for sale.");
            }
            XElement customer = transaction == null ? null : SalesStore.Item("B2BCustomers", transaction.B2BCustomerId);
            return Check(customer == null || SalesStore.ListAllows(customer, "PriceCategoryIds", known.Id),
                "The transaction's B2B customer does not buy in the price category " + known.StringRepresentation + ".");
        }

        public ValidationView ValidateProductCategory(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ProductCategoryView productCategory)
        {
            return Check(productCategory != null && ProductCategoriesOf(productOperation).Any(c => SalesStore.Str(c, "Id") == productCategory.Id),
                "The product category is not part of the catalog.");
        }

        public ValidationView ValidateValidityCategory(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ValidityCategoryView validityCategory)
        {
            return Check(validityCategory != null && GetValidityCategories(login, shift, transaction, productOperation).Any(v => v.Id == validityCategory.Id),
                "No product of this category has this validity.");
        }

        public ValidationView ValidateConsumerCategory(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ConsumerCategoryView consumerCategory)
        {
            return Check(consumerCategory != null && GetConsumerCategories(login, shift, transaction, productOperation).Any(c => c.Id == consumerCategory.Id),
                "No product of this category is sold to this consumer category.");
        }

        /// <summary>The product must match the line's chosen dimensions and have a price in the line's price category.</summary>
        public ValidationView ValidateProduct(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ProductView product)
        {
            if (product == null || SalesStore.Item("Products", product.Id) == null)
            {
                return ValidationView.Fail("The product is not available.");
            }
            XElement productElement = SalesStore.Item("Products", product.Id);
            if (SalesStore.Bool(productElement, "NotSoldAlone")
                || (productOperation != null && !string.IsNullOrEmpty(productOperation.CatalogId) && SalesStore.Str(productElement, "CatalogId") != productOperation.CatalogId))
            {
                return ValidationView.Fail(product.StringRepresentation + " is not sold in this catalog.");
            }
            if (!SalesStore.Bool(productElement, "NoUnitPrice") && productOperation != null
                && FindPrice(productElement, productOperation.PriceCategoryId, ConsumerOf(productOperation, productElement), productOperation.ValidityStartDate) == null)
            {
                return ValidationView.Fail(product.StringRepresentation + " has no price in this price category.");
            }
            return ValidationView.Ok();
        }

        public ValidationView ValidateDeposit(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement product = ProductOf(productOperation);
            return Check(product == null || SalesStore.Bool(product, "DepositAllowed"), "This product can't be sold as a deposit.");
        }

        public ValidationView ValidatePreferredIssuingMediaType(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, IssuingMediaTypeEnum issuingMediaType)
        {
            XElement product = ProductOf(productOperation);
            if (product == null)
            {
                return ValidationView.Fail("Choose a product first.");
            }
            string media = SalesStore.Str(product, "Media");
            if (string.IsNullOrEmpty(media))
            {
                return Check(issuingMediaType == IssuingMediaTypeEnum.NoMedium || issuingMediaType == IssuingMediaTypeEnum.Undefined, "This product is not issued on a medium.");
            }
            return Check(media.Split(' ').Any(m => { IssuingMediaTypeEnum parsed; return Enum.TryParse(m, out parsed) && parsed == issuingMediaType; }),
                SalesStore.Name(product) + " can't be issued on " + issuingMediaType + ".");
        }

        public ValidationView GetProductRight(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ProductFunctionEnum productFunction)
        {
            XElement product = ProductOf(productOperation);
            switch (productFunction)
            {
                case ProductFunctionEnum.UnitPriceModification:
                    return Check(product != null && SalesStore.Str(product, "PriceMax") != null, "The price of this product is fixed.");
                case ProductFunctionEnum.FirstQuantityMaintenance:
                    return Check(product == null || SalesStore.Int(product, "MaxQuantity", 2) > 1, "The quantity of this product is fixed.");
                case ProductFunctionEnum.SecondQuantityMaintenance:
                    // a line of a main line not added yet has no main id: its source tells it is a package or additional product
                    return Check(product != null && (!string.IsNullOrEmpty(productOperation.MainProductOperationId)
                        || new[] { "Package:", "Additional:" }.Any(p => (productOperation.SourceId ?? string.Empty).StartsWith(p, StringComparison.Ordinal))),
                        "Only an additional product has a quantity per main product.");
                default:
                    return Check(product == null || !SalesStore.Bool(product, "Locked"), "This product's data is fixed.");
            }
        }

        #endregion

        #region Quantity, validity and price

        public NumericAttributeTypeView GetQuantityFilter(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement product = ProductOf(productOperation);
            NumericAttributeTypeView filter = new NumericAttributeTypeView();
            filter.Id = "Quantity";
            filter.StringRepresentation = "Quantity";
            filter.NumericType = NumericAttributeTypeEnum.Integer;
            filter.MinValue = 1;
            filter.MaxValue = SalesStore.Int(product, "MaxQuantity", 99);
            filter.DefaultValue = SalesStore.Int(product, "MinQuantity", 1);
            return filter;
        }

        /// <summary>From this quantity on the cash desk asks to confirm the quantity.</summary>
        public int GetQuantityThreshold(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return SalesStore.Int(ProductOf(productOperation), "QuantityThreshold", 20);
        }

        private static XElement ValidityOf(ProductOperationView productOperation)
        {
            XElement product = ProductOf(productOperation);
            string id = product != null ? SalesStore.Str(product, "ValidityCategoryId") : productOperation == null ? null : productOperation.ValidityCategoryId;
            return SalesStore.Item("ValidityCategories", id);
        }

        public DateAttributeTypeView GetValidityStartDateFilter(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement validity = ValidityOf(productOperation);
            DateAttributeTypeView filter = new DateAttributeTypeView();
            filter.Id = "ValidityStartDate";
            filter.StringRepresentation = "Valid from";
            filter.DateType = DateAttributeTypeEnum.Date;
            filter.MinValue = DateTime.Today;
            filter.MaxValue = DateTime.Today.AddDays(SalesStore.Int(validity, "SaleDaysAhead", 90));
            DateTime seasonStart = SalesStore.Date(validity, "From");
            DateTime seasonEnd = SalesStore.Date(validity, "To");
            if (seasonStart != DateTime.MinValue && seasonStart > filter.MinValue)
            {
                filter.MinValue = seasonStart;
            }
            if (seasonEnd != DateTime.MinValue && seasonEnd < filter.MaxValue)
            {
                filter.MaxValue = seasonEnd;
            }
            filter.DefaultValue = filter.MinValue;
            return filter;
        }

        /// <summary>A time filter (DateType Time) only for time-based validities; else a plain date filter.</summary>
        public DateAttributeTypeView GetValidityStartTimeFilter(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement validity = ValidityOf(productOperation);
            DateAttributeTypeView filter = new DateAttributeTypeView();
            filter.Id = "ValidityStartTime";
            filter.StringRepresentation = "Valid from (time)";
            bool timeBased = SalesStore.Str(validity, "Hours") != null;
            filter.DateType = timeBased ? DateAttributeTypeEnum.Time : DateAttributeTypeEnum.Date;
            filter.MinValue = timeBased ? DateTime.Now.Date.Add(new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, 0)) : DateTime.Today;
            filter.MaxValue = DateTime.Today.AddDays(1).AddMinutes(-1);
            filter.DefaultValue = filter.MinValue;
            return filter;
        }

        public ValidityStartDatePreferenceView GetValidityStartDatePreference(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement product = ProductOf(productOperation);
            XElement validity = ValidityOf(productOperation);
            ValidityStartDatePreferenceView preference = new ValidityStartDatePreferenceView();
            preference.Deposit = SalesStore.Bool(product, "DepositPreferred");
            preference.AutomaticToday = SalesStore.Str(validity, "Hours") != null;
            int hour = SalesStore.Int(validity, "TomorrowHour", 0);
            preference.TomorrowHour = DateTime.Today.AddHours(hour);
            return preference;
        }

        /// <summary>Computes the line's validity end from its start and the validity category: days, hours or a fixed season end.</summary>
        public ValidationView SetProductValidityEndDate(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            if (productOperation == null)
            {
                return ValidationView.Fail("No product operation.");
            }
            XElement validity = ValidityOf(productOperation);
            productOperation.NoValidityEndDate = validity == null;
            if (validity == null)
            {
                return ValidationView.Ok();
            }
            DateTime start = productOperation.ValidityStartDate == DateTime.MinValue ? DateTime.Today : productOperation.ValidityStartDate;
            if (SalesStore.Str(validity, "Hours") != null)
            {
                if (start.TimeOfDay == TimeSpan.Zero && start.Date == DateTime.Today)
                {
                    start = DateTime.Today.AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute);
                    productOperation.ValidityStartDate = start;
                }
                productOperation.ValidityEndDate = start.AddHours(SalesStore.Int(validity, "Hours", 1));
            }
            else if (SalesStore.Str(validity, "To") != null)
            {
                productOperation.ValidityEndDate = SalesStore.Date(validity, "To").Date.AddDays(1).AddSeconds(-1);
            }
            else
            {
                productOperation.ValidityEndDate = start.Date.AddDays(SalesStore.Int(validity, "Days", 1)).AddSeconds(-1);
            }
            if (productOperation.ValidityEndDate < start)
            {
                return ValidationView.Fail("The validity would end before it starts.");
            }
            return ValidationView.Ok();
        }

        public string FormatProductValidityPeriod(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            if (productOperation == null)
            {
                return string.Empty;
            }
            bool timeBased = SalesStore.Str(ValidityOf(productOperation), "Hours") != null;
            string format = timeBased ? "g" : "d";
            string text = productOperation.ValidityStartDate.ToString(format, CultureInfo.CurrentCulture);
            return productOperation.NoValidityEndDate ? text : text + " - " + productOperation.ValidityEndDate.ToString(format, CultureInfo.CurrentCulture);
        }

        /// <summary>Fills the line's texts: the product name with quantity, category names and validity.</summary>
        public ValidationView SetProductOperationStringRepresentations(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            if (productOperation == null)
            {
                return ValidationView.Fail("No product operation.");
            }
            XElement product = ProductOf(productOperation);
            string productName = product == null ? string.Empty : SalesStore.Name(product);
            ConsumerCategoryView consumer = GetConsumerCategory(login, productOperation.ConsumerCategoryId);
            productOperation.PrimaryShortStringRepresentation = product == null ? string.Empty : (SalesStore.Str(product, "ShortName") ?? productName);
            productOperation.SecondaryShortStringRepresentation = consumer == null ? string.Empty : consumer.StringRepresentation;
            productOperation.StringRepresentation = product == null ? string.Empty
                : productName + (consumer == null ? string.Empty : ", " + consumer.StringRepresentation) + ", " + FormatProductValidityPeriod(login, shift, transaction, productOperation);
            return ValidationView.Ok();
        }

        internal static string ConsumerOf(ProductOperationView productOperation, XElement product)
        {
            if (productOperation != null && !string.IsNullOrEmpty(productOperation.ConsumerCategoryId) && SalesStore.ListAllows(product, "ConsumerCategoryIds", productOperation.ConsumerCategoryId))
            {
                return productOperation.ConsumerCategoryId;
            }
            return (SalesStore.Str(product, "ConsumerCategoryIds") ?? string.Empty).Split(' ')[0];
        }

        /// <summary>The price table's row for a product, price category and consumer category valid on a date (a row without consumer category serves all).</summary>
        internal static XElement FindPrice(XElement product, string priceCategoryId, string consumerCategoryId, DateTime date)
        {
            string productId = SalesStore.Str(product, "Id");
            return DataStore.Items("Prices")
                .Where(p => SalesStore.Str(p, "ProductId") == productId
                    && (SalesStore.Str(p, "PriceCategoryId") == priceCategoryId || string.IsNullOrEmpty(SalesStore.Str(p, "PriceCategoryId")))
                    && (SalesStore.Str(p, "ConsumerCategoryId") == consumerCategoryId || string.IsNullOrEmpty(SalesStore.Str(p, "ConsumerCategoryId")))
                    && (SalesStore.Str(p, "From") == null || SalesStore.Date(p, "From") <= date.Date)
                    && (SalesStore.Str(p, "To") == null || SalesStore.Date(p, "To") >= date.Date))
                .OrderByDescending(p => (string.IsNullOrEmpty(SalesStore.Str(p, "PriceCategoryId")) ? 0 : 2) + (string.IsNullOrEmpty(SalesStore.Str(p, "ConsumerCategoryId")) ? 0 : 1))
                .FirstOrDefault();
        }

        /// <summary>Sets the line's unit price from the price table (plus a captured individual price change) and its amount.</summary>
        public ValidationView SetProductUnitPrice(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            if (productOperation == null)
            {
                return ValidationView.Fail("No product operation.");
            }
            XElement product = ProductOf(productOperation);
            if (product == null)
            {
                return ValidationView.Fail("Choose a product first.");
            }
            productOperation.CurrencyId = string.IsNullOrEmpty(productOperation.CurrencyId) ? MainCurrencyId() : productOperation.CurrencyId;
            if (SalesStore.Bool(product, "NoUnitPrice"))
            {
                productOperation.NoUnitPrice = true;
                productOperation.UnitPrice = 0m;
                productOperation.Amount = 0m;
                return ValidationView.Ok();
            }
            productOperation.NoUnitPrice = false;
            // The refund of a carrier's permission keeps the price its refund window computed (credit x price - fee).
            if (productOperation.Type == ProductOperationTypeEnum.Refund && (productOperation.SourceId ?? string.Empty).StartsWith("Permission:"))
            {
                productOperation.Amount = LineAmount(productOperation);
                return ValidationView.Ok();
            }
            decimal unitPrice;
            if (SalesStore.Str(product, "Percent") != null)
            {
                unitPrice = -Math.Round(TransactionServiceManager.GoodsTotal(transaction) * SalesStore.Dec(product, "Percent") / 100m, 2);
            }
            else
            {
                XElement price = FindPrice(product, productOperation.PriceCategoryId, ConsumerOf(productOperation, product), productOperation.ValidityStartDate);
                if (price == null)
                {
                    return ValidationView.Fail(SalesStore.Name(product) + " has no price in this price category.");
                }
                unitPrice = SalesStore.Dec(price, "Amount");
            }
            productOperation.UnitPrice = unitPrice + productOperation.VariableValue;
            productOperation.Amount = LineAmount(productOperation);
            return ValidationView.Ok();
        }

        internal static decimal LineAmount(ProductOperationView productOperation)
        {
            int quantity = productOperation.Quantity == int.MinValue ? 0 : productOperation.Quantity;
            decimal amount = quantity * productOperation.UnitPrice;
            // A refund keeps a positive amount: the cash desk subtracts it by its type (HelperClass, CashDeskWindowManager.PreferredData.cs).
            return productOperation.Type == ProductOperationTypeEnum.Cancellation ? -Math.Abs(amount) : amount;
        }

        /// <summary>A stored line's amount as it counts in the sale's total (refunds subtract).</summary>
        internal static decimal SignedAmount(XElement line)
        {
            ProductOperationTypeEnum type;
            decimal amount = SalesStore.Dec(line, "Amount");
            return Enum.TryParse(SalesStore.Str(line, "Type"), out type) && type == ProductOperationTypeEnum.Refund ? -Math.Abs(amount) : amount;
        }

        internal static string MainCurrencyId()
        {
            XElement main = DataStore.Items("Currencies").FirstOrDefault(c => SalesStore.Bool(c, "Main")) ?? DataStore.Items("Currencies").FirstOrDefault();
            return SalesStore.Str(main, "Id");
        }

        public ValidationView SetProductUnitPrices(LoginView login, ShiftView shift, TransactionView transaction, ExtendedProductOperationView[] extendedProductOperations)
        {
            if (extendedProductOperations == null)
            {
                return ValidationView.Ok();
            }
            foreach (ExtendedProductOperationView extended in extendedProductOperations.Where(x => x != null && x.ProductOperation != null))
            {
                ValidationView validation = SetProductUnitPrice(login, shift, transaction, extended.ProductOperation);
                if (!validation.Value)
                {
                    return validation;
                }
            }
            return ValidationView.Ok();
        }

        #endregion

        #region Line actions, tickets and reports

        /// <summary>The transaction sheet's actions on a line: cancel it, or cancel several of its valid tickets.</summary>
        public TransactionActionView[] GetProductOperationActions(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            List<TransactionActionView> actions = new List<TransactionActionView>();
            XElement line = productOperation == null ? null : SalesStore.Item("ProductOperations", productOperation.Id);
            if (line == null || SalesStore.Bool(line, "Cancelled") || SalesStore.Str(line, "Type") != "Sale")
            {
                return actions.ToArray();
            }
            actions.Add(new TransactionActionView("CancellationId", "Cancel the line"));
            if (IssuingServiceManager.TicketsOf(productOperation.Id).Count(t => SalesStore.Str(t, "Status") == "Valid") > 1)
            {
                actions.Add(new TransactionActionView("TicketsMassiveCancellationId", "Cancel tickets"));
            }
            return actions.ToArray();
        }

        /// <summary>A valid ticket of a sale line that is not cancelled can be cancelled (right TransactionCancel).</summary>
        public ValidationView ValidateCancelTicket(LoginView login, ShiftView shift, TransactionView transaction, TicketView ticket)
        {
            TicketView known = ticket == null ? null : TicketServiceManager.MyInstance.GetTicket(login, ticket.Id);
            if (known == null)
            {
                return ValidationView.Fail("The ticket is unknown.");
            }
            if (known.IsCancelled)
            {
                return ValidationView.Fail("The ticket is cancelled already.");
            }
            XElement line = SalesStore.Item("ProductOperations", known.ProductOperationId);
            if (line == null || SalesStore.Bool(line, "Cancelled"))
            {
                return ValidationView.Fail("The ticket's sale line is cancelled already.");
            }
            return BackOfficeData.Right(login, "TransactionCancel");
        }

        /// <summary>Cancels one ticket: the ticket becomes invalid and a counter line for its units is added to the current transaction.</summary>
        public ProductOperationView[] CancelTicket(LoginView login, ShiftView shift, TransactionView transaction, TicketView ticket)
        {
            if (!ValidateCancelTicket(login, shift, transaction, ticket).Value || TransactionServiceManager.Find(transaction) == null)
            {
                return new ProductOperationView[0];
            }
            TicketView known = TicketServiceManager.MyInstance.GetTicket(login, ticket.Id);
            XElement ticketElement = DataStore.Items("Tickets").First(t => SalesStore.Str(t, "Id") == known.Id);
            XElement line = SalesStore.Item("ProductOperations", known.ProductOperationId);
            ProductOperationView counter = TransactionServiceManager.ToProductOperation(line);
            counter.Id = SalesStore.NextOperationId();
            counter.TransactionId = transaction.Id;
            counter.Type = ProductOperationTypeEnum.Cancellation;
            counter.Quantity = Math.Max(1, SalesStore.Int(ticketElement, "Units", 1));
            counter.MainProductOperationId = null;
            counter.SourceId = SalesStore.Str(line, "Id");
            counter.Amount = LineAmount(counter);
            counter.StringRepresentation = "Cancellation: " + counter.StringRepresentation;
            XElement element = new XElement("ProductOperation", new XAttribute("Id", counter.Id));
            DataStore.Section("ProductOperations").Add(element);
            TransactionServiceManager.Record(element, counter, transaction);
            SalesStore.Set(ticketElement, "Status", "Cancelled");
            SalesStore.Set(line, "CancelledUnits", SalesStore.Int(line, "CancelledUnits", 0) + counter.Quantity);
            if (SalesStore.Int(line, "CancelledUnits", 0) >= Math.Abs(SalesStore.Int(line, "Quantity", 0)))
            {
                SalesStore.Set(line, "Cancelled", true);
            }
            SalesStore.Changed();
            return new[] { counter };
        }

        public ReportDocument GetProductReport(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            ReportDocument report = new ReportDocument();
            if (productOperation == null)
            {
                return report;
            }
            report.SummaryInfo.ReportTitle = "Sale line " + productOperation.Id;
            report.Lines.AddRange(TransactionServiceManager.LineReport(productOperation));
            report.Lines.Add("Transaction:" + productOperation.TransactionId);
            return report;
        }

        /// <summary>A link in a line's report names a transaction ("Transaction:id") or a line ("ProductOperation:id").</summary>
        public ReportDocument GetLinkedReportDocument(LoginView login, ShiftView shift, EventArgs e)
        {
            return TransactionServiceManager.LinkedReport(login, shift, e);
        }

        #endregion
    }
}
