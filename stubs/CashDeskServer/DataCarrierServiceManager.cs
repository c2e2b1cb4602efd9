// Stand-in for the back-office server, part 4: data carriers (keycards, barcode tickets, swatches) with their
// applications, permissions and actions; reading them (reader, scan, typed number), binding a sale to a
// carrier, the product operations a carrier or an action yields, carrier reports, ejecting and recycling.
//
// Data file: DataCarriers holds
//   <DataCarrier Id Number="01-0000-1001" Type="Keycard|Ticket|Swatch" State="Stock|Issued|Returned|Collected"
//                Recyclable B2CCustomerId Defective>
//     <Application Id Code Name Blocked BlockingStartDate BlockingEndDate BlockingMessage>
//       <Permission Id Number ProductId ProductOperationId TransactionId ValidFrom ValidTo Units Price
//                   State="Valid|Ordered|Cancelled|Replaced"/>
// DataCarrierActions the actions offered per level (Level, Code = the action's id, Type, Name, When),
// ReadingMedia and RecyclingMedia the media (Code, Name).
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
    public enum DataCarrierActionTypeEnum
    {
        EncodeAutomatically,
        EncodeManually,
        ShowCorrespondingProductOperations
    }

    public enum DataCarrierFunctionEnum
    {
        AssignProducts
    }

    public enum RecycleDataCarrierValidationValueEnum
    {
        Allowed,
        Needed,
        Forbidden
    }

    [Serializable]
    public class DataCarrierView : BaseView
    {
        public DataCarrierView()
        {
        }

        public DataCarrierView(string id, string stringRepresentation)
            : base(id, stringRepresentation)
        {
        }

        public string Type { get; set; }
    }

    [Serializable]
    public class DataCarrierApplicationView : BaseView
    {
        public DataCarrierApplicationView()
        {
        }

        public DataCarrierApplicationView(string id, string stringRepresentation)
            : base(id, stringRepresentation)
        {
        }
    }

    [Serializable]
    public class DataCarrierPermissionView : BaseView
    {
        public DataCarrierPermissionView()
        {
        }

        public DataCarrierPermissionView(string id, string stringRepresentation)
            : base(id, stringRepresentation)
        {
        }
    }

    [Serializable]
    public class DataCarrierActionView : BaseView
    {
        public DataCarrierActionTypeEnum Type { get; set; }
    }

    [Serializable]
    public class ReadDataCarrierExView
    {
        public ReadDataCarrierExView()
        {
        }

        public ReadDataCarrierExView(DataCarrierView dataCarrier)
        {
            DataCarrier = dataCarrier;
        }

        public DataCarrierView DataCarrier { get; set; }
        public string ErrorMessage { get; set; }
    }

    [Serializable]
    public class RecycleDataCarrierValidationView
    {
        public RecycleDataCarrierValidationView(RecycleDataCarrierValidationValueEnum value, string message)
        {
            Value = value;
            Message = message;
        }

        public RecycleDataCarrierValidationValueEnum Value { get; set; }
        public string Message { get; set; }
    }

    public class DataCarrierServiceManager
    {
        private const string _cCarriers = "DataCarriers";
        private static readonly DataCarrierServiceManager _myInstance = new DataCarrierServiceManager();
        private static readonly Dictionary<string, object> _actionValues = new Dictionary<string, object>();
        private static readonly List<string> _recycledInSeries = new List<string>();
        private static string _recyclingMedium;

        public static DataCarrierServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        #region Store helpers

        private static string Key(string number)
        {
            return new string((number ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        /// <summary>The carrier of that number (dashes, blanks and case ignored), or null.</summary>
        internal static XElement FindCarrier(string number)
        {
            string key = Key(number);
            return key.Length == 0 ? null : DataStore.Items(_cCarriers).FirstOrDefault(c => Key(IssuingData.Get(c, "Number")) == key);
        }

        internal static XElement FindCarrierById(string id)
        {
            return id == null ? null : IssuingData.Find(_cCarriers, id);
        }

        internal static XElement NewCarrier(string number, string type, string state)
        {
            XElement carrier = IssuingData.Add(_cCarriers, "DataCarrier");
            IssuingData.Set(carrier, "Number", number);
            IssuingData.Set(carrier, "Type", type);
            IssuingData.Set(carrier, "State", state);
            IssuingData.Set(carrier, "Recyclable", type == "Ticket" ? "false" : "true");
            return carrier;
        }

        /// <summary>A new barcode ticket: the next number after the highest one printed.</summary>
        internal static XElement NewBarcodeCarrier()
        {
            long last = DataStore.Items(_cCarriers).Where(c => IssuingData.Get(c, "Type") == "Ticket")
                .Select(c => { long n; return long.TryParse(Key(IssuingData.Get(c, "Number")), out n) ? n : 0; })
                .DefaultIfEmpty(20000000).Max();
            return NewCarrier((last + 1).ToString(CultureInfo.InvariantCulture), "Ticket", "Stock");
        }

        internal static XElement StockCarrier(string type)
        {
            return DataStore.Items(_cCarriers).FirstOrDefault(c => IssuingData.Get(c, "Type") == type && IssuingData.Get(c, "State") == "Stock");
        }

        internal static int StockCount(string type)
        {
            return DataStore.Items(_cCarriers).Count(c => IssuingData.Get(c, "Type") == type && IssuingData.Get(c, "State") == "Stock" && !IssuingData.Bool(c, "Defective"));
        }

        private static IEnumerable<XElement> Permissions(XElement carrier)
        {
            return carrier == null ? Enumerable.Empty<XElement>() : carrier.Elements("Application").SelectMany(a => a.Elements("Permission"));
        }

        /// <summary>The permission's state; a permission whose ticket was cancelled (by the sales part) is cancelled.</summary>
        private static string State(XElement permission)
        {
            string number = IssuingData.Get(permission, "Number");
            return DataStore.Items("Tickets").Any(t => IssuingData.Get(t, "PermissionNumber") == number && IssuingData.Get(t, "Status") == "Cancelled")
                ? "Cancelled" : IssuingData.Get(permission, "State") ?? "Valid";
        }

        private static bool IsValid(XElement permission)
        {
            DateTime? to = IssuingData.Date(permission, "ValidTo");
            return permission != null && State(permission) == "Valid" && (to == null || to.Value >= DateTime.Now);
        }

        private static DataCarrierView ToView(XElement carrier)
        {
            if (carrier == null)
            {
                return null;
            }
            string type = IssuingData.Get(carrier, "Type");
            DataCarrierView view = new DataCarrierView(IssuingData.Get(carrier, "Number"),
                (type == "Ticket" ? "Barcode ticket" : type) + " " + IssuingData.Get(carrier, "Number"));
            view.Type = type;
            return view;
        }

        private static XElement Application(XElement carrier, DataCarrierApplicationView application)
        {
            return carrier == null || application == null ? null : carrier.Elements("Application").FirstOrDefault(a => IssuingData.Get(a, "Id") == application.Id);
        }

        private static XElement Permission(XElement carrier, DataCarrierPermissionView permission)
        {
            return permission == null ? null : Permissions(carrier).FirstOrDefault(p => IssuingData.Get(p, "Number") == permission.Id);
        }

        private static string ProductName(string productId)
        {
            ProductView product = ProductOperationServiceManager.MyInstance.GetProduct(null, productId);
            return product == null ? "Product " + productId : product.StringRepresentation;
        }

        private static string PermissionText(XElement permission)
        {
            DateTime? from = IssuingData.Date(permission, "ValidFrom");
            DateTime? to = IssuingData.Date(permission, "ValidTo");
            string state = State(permission);
            return ProductName(IssuingData.Get(permission, "ProductId"))
                + (IssuingData.Int(permission, "Units") > 1 ? " x" + IssuingData.Int(permission, "Units") : string.Empty)
                + (from == null ? string.Empty : ", " + from.Value.ToString("d", CultureInfo.CurrentCulture))
                + (to == null ? string.Empty : " - " + to.Value.ToString("d", CultureInfo.CurrentCulture))
                + (state == "Valid" && !IsValid(permission) ? " (expired)" : state == "Valid" ? string.Empty : " (" + state.ToLowerInvariant() + ")");
        }

        private static void Changed()
        {
            SalesStore.Changed();
        }

        /// <summary>The start day of the sale line of an ordered permission (GetProductOperationsFromDataCarrier).</summary>
        private static DateTime OrderedStart(XElement permission)
        {
            DateTime start = (IssuingData.Date(permission, "ValidFrom") ?? DateTime.Today).Date;
            return start < DateTime.Today ? DateTime.Today : start;
        }

        /// <summary>A refund sale is closed: the refunded units leave the permission, one refunded whole is no longer valid.</summary>
        internal static void Refunded(string carrierNumber, string permissionNumber, int units)
        {
            foreach (XElement permission in Permissions(FindCarrier(carrierNumber)).Where(p => IssuingData.Get(p, "Number") == permissionNumber))
            {
                int left = IssuingData.Int(permission, "Units") - units;
                IssuingData.Set(permission, left > 0 ? "Units" : "State", left > 0 ? (object)left : "Refunded");
            }
        }

        /// <summary>Writes a permission for a sale line onto the carrier and records the ticket; returns the ticket.</summary>
        internal static XElement Encode(XElement carrier, XElement issuing, ProductOperationView productOperation, XElement original, int units)
        {
            XElement application = carrier.Elements("Application").FirstOrDefault(a => IssuingData.Get(a, "Id") == productOperation.ApplicationId
                || IssuingData.Get(a, "Code") == "Access");
            if (application == null)
            {
                application = new XElement("Application", new XAttribute("Id", carrier.Elements("Application").Count() + 1),
                    new XAttribute("Code", "Access"), new XAttribute("Name", "Access"));
                carrier.Add(application);
            }
            XElement oldPermission = original == null ? null : Permissions(FindCarrier(IssuingData.Get(original, "DataCarrierNumber")))
                .FirstOrDefault(p => IssuingData.Get(p, "Number") == IssuingData.Get(original, "PermissionNumber"));
            // An ordered permission is fulfilled by its own line (same product and start day), not by a reload of that product.
            XElement permission = original == null ? application.Elements("Permission").FirstOrDefault(p => IssuingData.Get(p, "State") == "Ordered"
                && IssuingData.Get(p, "ProductId") == productOperation.ProductId
                && productOperation.ValidityStartDate.Date == OrderedStart(p)) : null;
            if (permission == null)
            {
                permission = oldPermission != null ? new XElement(oldPermission) : new XElement("Permission");
                int number = Math.Max(IssuingData.Int(DataStore.Section("IssuingState"), "NextPermissionNumber"),
                    DataStore.Items(_cCarriers).SelectMany(Permissions).Select(p => IssuingData.Int(p, "Number")).DefaultIfEmpty(0).Max() + 1);
                IssuingData.Set(DataStore.Section("IssuingState"), "NextPermissionNumber", number + 1);
                IssuingData.Set(permission, "Id", number);
                IssuingData.Set(permission, "Number", number);
                application.Add(permission);
            }
            if (oldPermission != null)
            {
                IssuingData.Set(oldPermission, "State", "Replaced");
            }
            else
            {
                IssuingData.Set(permission, "ProductId", productOperation.ProductId);
                IssuingData.Set(permission, "ValidFrom", productOperation.ValidityStartDate);
                IssuingData.Set(permission, "ValidTo", productOperation.NoValidityEndDate ? (object)null : productOperation.ValidityEndDate);
                IssuingData.Set(permission, "Units", units);
                IssuingData.Set(permission, "Price", productOperation.UnitPrice);
            }
            IssuingData.Set(permission, "ProductOperationId", productOperation.Id);
            IssuingData.Set(permission, "TransactionId", IssuingData.Get(issuing, "TransactionId"));
            IssuingData.Set(permission, "State", "Valid");
            IssuingData.Set(carrier, "State", "Issued");
            IssuingData.Set(carrier, "Issued", DateTime.Now);
            XElement ticket = IssuingData.Add("Tickets", "Ticket");
            IssuingData.Set(ticket, "TransactionId", IssuingData.Get(issuing, "TransactionId"));
            IssuingData.Set(ticket, "ProductOperationId", productOperation.Id);
            IssuingData.Set(ticket, "IssuingId", IssuingData.Get(issuing, "Id"));
            IssuingData.Set(ticket, "DataCarrierNumber", IssuingData.Get(carrier, "Number"));
            IssuingData.Set(ticket, "PermissionNumber", IssuingData.Get(permission, "Number"));
            IssuingData.Set(ticket, "Medium", IssuingData.Get(carrier, "Type"));
            IssuingData.Set(ticket, "ProductId", IssuingData.Get(permission, "ProductId"));
            IssuingData.Set(ticket, "Units", units);
            IssuingData.Set(ticket, "Duplicate", original != null ? "true" : "false");
            IssuingData.Set(ticket, "Status", "Valid");
            IssuingData.Set(ticket, "Issued", DateTime.Now);
            IssuingData.Set(ticket, "Text", PermissionText(permission) + " #" + IssuingData.Get(permission, "Number") + (original != null ? " DUPLICATE" : string.Empty));
            return ticket;
        }

        #endregion

        #region Reading

        private static ListAttributeTypeView MediaList(string section, string id, string text)
        {
            ListItemView[] list = DataStore.Items(section).Select(IssuingData.Item).ToArray();
            return new ListAttributeTypeView(id, text, list.FirstOrDefault(), AttributeValueRestrictionsEnum.Mandatory | AttributeValueRestrictionsEnum.ListOnly, list, false, false, null);
        }

        private static string MediumCode(AttributeView medium, string section)
        {
            ListItemView item = medium == null ? null : medium.Value as ListItemView;
            XElement first = DataStore.Items(section).FirstOrDefault();
            return item != null ? item.Id : IssuingData.Get(first, "Code");
        }

        public ListAttributeTypeView GetReadingMedia(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return MediaList("ReadingMedia", "ReadingMedium", "Reading medium");
        }

        /// <summary>Reads the carrier from the medium chosen: the reader of the coding unit or the scanner.</summary>
        public ReadDataCarrierExView ReadDataCarrier(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, AttributeView medium)
        {
            XElement mediumItem = DataStore.Items("ReadingMedia").FirstOrDefault(m => IssuingData.Get(m, "Code") == MediumCode(medium, "ReadingMedia"));
            bool scanner = IssuingData.Get(mediumItem, "Device") == "Scanner";
            string number = scanner ? CodingDevice.ReadScannedCode() : CodingDevice.ReadCarrier();
            ReadDataCarrierExView result = new ReadDataCarrierExView(null);
            if (string.IsNullOrEmpty(number))
            {
                // Nothing read is no error: the caller says so or lets the cashier type the carrier's number.
                return result;
            }
            XElement carrier = FindCarrier(number);
            if (carrier == null)
            {
                result.ErrorMessage = "The data carrier " + number + " is unknown.";
                return result;
            }
            result.DataCarrier = ToView(carrier);
            return result;
        }

        public ValidationView ValidateDataCarrierId(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, string id)
        {
            string key = Key(id);
            if (key.Length == 0)
            {
                return new ValidationView(false, "Type the number of the data carrier.");
            }
            if (key.Length < 6 || key.Length > 20)
            {
                return new ValidationView(false, id + " is not the number of a data carrier (6 to 20 letters or digits).");
            }
            XElement carrier = FindCarrier(id);
            if (carrier == null)
            {
                return new ValidationView(false, "No data carrier has the number " + id + ".");
            }
            string state = IssuingData.Get(carrier, "State");
            if (state != "Issued")
            {
                return new ValidationView(false, "The data carrier " + IssuingData.Get(carrier, "Number") + " is not issued (" + state.ToLowerInvariant() + ").");
            }
            return new ValidationView(true);
        }

        /// <summary>The carrier's number as stored for a typed or read one (dashes, blanks and case ignored); null when unknown.</summary>
        public string TranslateDataCarrierId(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, string id)
        {
            return IssuingData.Get(FindCarrier(id), "Number");
        }

        public ValidationView EjectDataCarrier()
        {
            CodingDevice.Eject();
            return new ValidationView(true);
        }

        public ValidationView GetDataCarrierRight(LoginView login, ShiftView shift, TransactionView transaction, DataCarrierFunctionEnum function)
        {
            return IssuingData.Right(login, "DataCarrier" + function);
        }

        /// <summary>Binds the sale to an issued carrier (null: unbinds it).</summary>
        public ValidationView UpdateTransactionFromDataCarrier(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier)
        {
            if (transaction == null)
            {
                return new ValidationView(false, "There is no sale.");
            }
            XElement carrier = dataCarrier == null ? null : FindCarrier(dataCarrier.Id);
            if (dataCarrier != null && (carrier == null || IssuingData.Get(carrier, "State") != "Issued"))
            {
                return new ValidationView(false, "The data carrier " + dataCarrier.Id + " is not issued.");
            }
            transaction.DataCarrierId = IssuingData.Get(carrier, "Number");
            XElement stored = TransactionServiceManager.Find(transaction);
            if (stored != null)
            {
                IssuingData.Set(stored, "DataCarrierId", transaction.DataCarrierId);
                Changed();
            }
            return new ValidationView(true);
        }

        /// <summary>Puts the line onto the carrier (a reload); without a carrier the line follows the sale's carrier if it can take one.</summary>
        public ValidationView UpdateProductOperationFromDataCarrier(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier)
        {
            if (productOperation == null)
            {
                return null;
            }
            string number = dataCarrier != null ? dataCarrier.Id : transaction == null ? null : transaction.DataCarrierId;
            XElement carrier = FindCarrier(number);
            if (carrier == null || IssuingData.Get(carrier, "State") != "Issued" || IssuingData.Get(carrier, "Type") == "Ticket")
            {
                productOperation.DataCarrierId = null;
                if (dataCarrier == null)
                {
                    return null;
                }
                return new ValidationView(false, carrier == null ? "The data carrier " + number + " is unknown."
                    : IssuingData.Get(carrier, "Type") == "Ticket" ? "A barcode ticket can't be loaded again." : "The data carrier " + number + " is not issued.");
            }
            productOperation.DataCarrierId = IssuingData.Get(carrier, "Number");
            XElement application = carrier.Elements("Application").FirstOrDefault(a => IssuingData.Get(a, "Code") == "Access" && !IssuingData.Bool(a, "Blocked"));
            productOperation.ApplicationId = IssuingData.Get(application, "Id");
            return new ValidationView(true);
        }

        private static ProductOperationView NewLine(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView context, string productId, int quantity, DateTime start)
        {
            ProductOperationView line = new ProductOperationView();
            XElement product = SalesStore.Item("Products", productId);
            line.ProductId = productId;
            line.TransactionId = transaction == null ? null : transaction.Id;
            line.CatalogId = IssuingData.Get(product, "CatalogId") ?? (context == null ? null : context.CatalogId);
            line.ProductCategoryId = IssuingData.Get(product, "ProductCategoryId");
            line.ValidityCategoryId = IssuingData.Get(product, "ValidityCategoryId");
            line.PriceCategoryId = context == null ? null : context.PriceCategoryId;
            line.ConsumerCategoryId = ProductOperationServiceManager.ConsumerOf(context != null && context.ProductId == productId ? context : null, product);
            line.Quantity = quantity;
            line.ValidityStartDate = start < DateTime.Today ? DateTime.Today : start;
            ProductOperationServiceManager.MyInstance.SetProductValidityEndDate(login, shift, transaction, line);
            ProductOperationServiceManager.MyInstance.SetProductUnitPrice(login, shift, transaction, line);
            ProductOperationServiceManager.MyInstance.SetProductOperationStringRepresentations(login, shift, transaction, line);
            return line;
        }

        /// <summary>The permissions ordered for the carrier (e.g. on line) that wait to be paid and encoded at the desk.</summary>
        public ProductOperationView[] GetProductOperationsFromDataCarrier(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier)
        {
            XElement carrier = dataCarrier == null ? null : FindCarrier(dataCarrier.Id);
            return carrier == null ? null : carrier.Elements("Application").SelectMany(a => a.Elements("Permission")
                .Where(p => IssuingData.Get(p, "State") == "Ordered")
                .Select(p =>
                {
                    ProductOperationView line = NewLine(login, shift, transaction, productOperation, IssuingData.Get(p, "ProductId"),
                        Math.Max(1, IssuingData.Int(p, "Units")), IssuingData.Date(p, "ValidFrom") ?? DateTime.Today);
                    line.DataCarrierId = IssuingData.Get(carrier, "Number");
                    line.ApplicationId = IssuingData.Get(a, "Id");
                    return line;
                })).ToArray();
        }

        public bool WarnIfNullProductOperationsOnDataCarrierSelection(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier)
        {
            return IssuingData.Bool(DataStore.Section("IssuingPreference"), "WarnIfNoOperationsOnCarrier");
        }

        #endregion

        #region Tree and actions

        public DataCarrierApplicationView[] GetApplications(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier)
        {
            XElement carrier = dataCarrier == null ? null : FindCarrier(dataCarrier.Id);
            return carrier == null ? new DataCarrierApplicationView[0] : carrier.Elements("Application").Select(a => new DataCarrierApplicationView(IssuingData.Get(a, "Id"),
                IssuingData.Name(a) + (IssuingData.Bool(a, "Blocked") ? " (blocked)" : string.Empty))).ToArray();
        }

        public DataCarrierPermissionView[] GetPermissions(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application)
        {
            XElement app = Application(FindCarrier(dataCarrier == null ? null : dataCarrier.Id), application);
            return app == null ? new DataCarrierPermissionView[0] : app.Elements("Permission")
                .Select(p => new DataCarrierPermissionView(IssuingData.Get(p, "Number"), PermissionText(p))).ToArray();
        }

        /// <summary>Whether the condition When of an action holds for the carrier, application or permission.</summary>
        private static bool Holds(string when, XElement carrier, XElement application, XElement permission)
        {
            switch (when ?? string.Empty)
            {
                case "Issued":
                    return IssuingData.Get(carrier, "State") == "Issued";
                case "Reloadable":
                    return IssuingData.Get(carrier, "State") == "Issued" && IssuingData.Get(carrier, "Type") != "Ticket";
                case "Blocked":
                    return IssuingData.Bool(application, "Blocked");
                case "Unblocked":
                    return application != null && !IssuingData.Bool(application, "Blocked");
                case "Valid":
                    return IsValid(permission);
                case "Sold":
                    return permission != null && IssuingData.Get(permission, "State") != "Ordered";
                default:
                    return true;
            }
        }

        private static DataCarrierActionView[] Actions(string level, XElement carrier, XElement application, XElement permission)
        {
            if (carrier == null)
            {
                return new DataCarrierActionView[0];
            }
            return DataStore.Items("DataCarrierActions")
                .Where(a => IssuingData.Get(a, "Level") == level && IssuingData.List(a, "When").All(w => Holds(w, carrier, application, permission))
                    && (IssuingData.Get(a, "Media") == null || IssuingData.List(a, "Media").Contains(IssuingData.Get(carrier, "Type"))))
                .Select(a =>
                {
                    DataCarrierActionView view = new DataCarrierActionView();
                    view.Id = IssuingData.Get(a, "Code");
                    view.StringRepresentation = IssuingData.Name(a);
                    DataCarrierActionTypeEnum type;
                    Enum.TryParse(IssuingData.Get(a, "Type"), out type);
                    view.Type = type;
                    return view;
                }).ToArray();
        }

        private static XElement ActionItem(string level, DataCarrierActionView action)
        {
            return action == null ? null : DataStore.Items("DataCarrierActions").FirstOrDefault(a => IssuingData.Get(a, "Level") == level && IssuingData.Get(a, "Code") == action.Id);
        }

        public DataCarrierActionView[] GetDataCarrierActions(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier)
        {
            return Actions("DataCarrier", FindCarrier(dataCarrier == null ? null : dataCarrier.Id), null, null);
        }

        public DataCarrierActionView[] GetApplicationActions(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            return Actions("Application", carrier, Application(carrier, application), null);
        }

        public DataCarrierActionView[] GetPermissionActions(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierPermissionView permission)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            return Actions("Permission", carrier, Application(carrier, application), Permission(carrier, permission));
        }

        /// <summary>The action is offered for this object (its conditions still hold) and the login may act on carriers.</summary>
        private static ValidationView Validate(LoginView login, string level, DataCarrierActionView action, XElement carrier, XElement application, XElement permission)
        {
            if (carrier == null || (level != "DataCarrier" && application == null) || (level == "Permission" && permission == null))
            {
                return new ValidationView(false, "The data carrier no longer holds this object; read it again.");
            }
            if (!Actions(level, carrier, application, permission).Any(a => action != null && a.Id == action.Id))
            {
                return new ValidationView(false, (action == null ? "This action" : action.StringRepresentation) + " can't be done on it now.");
            }
            if (action.Id == "EraseCarrier" && Permissions(carrier).Any(IsValid))
            {
                return new ValidationView(false, "The data carrier still holds valid permissions; cancel them first.");
            }
            return IssuingData.Right(login, "DataCarrierAssignProducts");
        }

        public ValidationView ValidateDataCarrierAction(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierActionView action)
        {
            return Validate(login, "DataCarrier", action, FindCarrier(dataCarrier == null ? null : dataCarrier.Id), null, null);
        }

        public ValidationView ValidateApplicationAction(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierActionView action)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            return Validate(login, "Application", action, carrier, Application(carrier, application), null);
        }

        public ValidationView ValidatePermissionAction(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierPermissionView permission, DataCarrierActionView action)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            return Validate(login, "Permission", action, carrier, Application(carrier, application), Permission(carrier, permission));
        }

        #endregion

        #region Attribute types of the actions

        private static ListAttributeTypeView ListType(string id, string text, IEnumerable<ListItemView> items, string defaultId)
        {
            ListItemView[] list = items.ToArray();
            return new ListAttributeTypeView(id, text, list.FirstOrDefault(i => i.Id == defaultId) ?? list.FirstOrDefault(),
                AttributeValueRestrictionsEnum.Mandatory | AttributeValueRestrictionsEnum.ListOnly, list, false, false, null);
        }

        private static NumericAttributeTypeView NumericType(string id, string text, bool integer, decimal min, decimal max, object defaultValue, bool readOnly)
        {
            NumericAttributeTypeView type = new NumericAttributeTypeView();
            type.Id = id;
            type.StringRepresentation = text;
            type.NumericType = integer ? NumericAttributeTypeEnum.Integer : NumericAttributeTypeEnum.Decimal;
            type.MinValue = min;
            type.MaxValue = max;
            type.DefaultValue = defaultValue;
            type.AttributeValueRestrictions = readOnly ? AttributeValueRestrictionsEnum.ReadOnly : AttributeValueRestrictionsEnum.Mandatory;
            return type;
        }

        private static DateAttributeTypeView DateType(string id, string text, DateTime min, DateTime max, DateTime? defaultValue, bool readOnly)
        {
            DateAttributeTypeView type = new DateAttributeTypeView();
            type.Id = id;
            type.StringRepresentation = text;
            type.MinValue = min;
            type.MaxValue = max;
            type.DefaultValue = defaultValue;
            type.AttributeValueRestrictions = readOnly ? AttributeValueRestrictionsEnum.ReadOnly : AttributeValueRestrictionsEnum.None;
            return type;
        }

        private static StringAttributeTypeView TextType(string id, string text, string value, int maxLength, bool readOnly)
        {
            return new StringAttributeTypeView(id, text, value, readOnly ? AttributeValueRestrictionsEnum.ReadOnly : AttributeValueRestrictionsEnum.None, 0, maxLength, CharacterCasingEnum.Normal);
        }

        /// <summary>Products that can go onto a carrier of this type (their Media name it).</summary>
        private static IEnumerable<ListItemView> ProductsFor(string carrierType)
        {
            return DataStore.Items("Products").Where(p => IssuingData.List(p, "Media").Contains(carrierType))
                .Select(p => new ListItemView(IssuingData.Get(p, "Id"), IssuingData.Name(p)));
        }

        private static object Value(string id, object fallback)
        {
            object value;
            return _actionValues.TryGetValue(id, out value) && value != null ? value : fallback;
        }

        private static string IdOf(object value)
        {
            BaseView view = value as BaseView;
            return view != null ? view.Id : value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static int IntOf(object value, int fallback)
        {
            decimal number;
            return value != null && decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out number) ? (int)number : fallback;
        }

        private static decimal DecOf(object value)
        {
            decimal number;
            return value != null && decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out number) ? number : 0m;
        }

        /// <summary>The line a reload or refund yields with the values chosen so far.</summary>
        private static ProductOperationView PendingLine(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView context, string code, XElement carrier, XElement application, XElement permission)
        {
            ProductOperationView line;
            if (code == "Refund")
            {
                int credit = IntOf(Value("Credit", null), IssuingData.Int(permission, "Units"));
                line = NewLine(login, shift, transaction, context, IdOf(Value("RefundProduct", null)) ?? IssuingData.Get(permission, "ProductId"), credit, DateTime.Today);
                decimal total = Math.Max(0m, credit * IssuingData.Dec(permission, "Price") - DecOf(Value("CancellationPrice", 0m)));
                line.Type = ProductOperationTypeEnum.Refund;
                line.UnitPrice = credit == 0 ? 0m : Math.Round(total / credit, 2);
                line.Amount = ProductOperationServiceManager.LineAmount(line);
            }
            else
            {
                DateTime start = Value("ValidityStartDate", null) is DateTime ? (DateTime)Value("ValidityStartDate", null) : DefaultStart(permission);
                line = NewLine(login, shift, transaction, context, IdOf(Value("ReloadingProduct", null)) ?? IssuingData.Get(permission, "ProductId"),
                    IntOf(Value("ReloadUnit", null), 1), start);
                line.PreferredIssuingMediaType = IssuingMediaTypeEnum.Keycard;
            }
            line.DataCarrierId = IssuingData.Get(carrier, "Number");
            line.ApplicationId = IssuingData.Get(application, "Id");
            line.SourceId = "Permission:" + IssuingData.Get(permission, "Number");
            return line;
        }

        /// <summary>A reload starts the day after the permission ends (today at the earliest).</summary>
        private static DateTime DefaultStart(XElement permission)
        {
            DateTime? to = IssuingData.Date(permission, "ValidTo");
            return to == null || to.Value.Date < DateTime.Today ? DateTime.Today : to.Value.Date.AddDays(1);
        }

        /// <summary>The prices (and validity end) of the pending line, as read-only texts.</summary>
        private static AttributeTypeView[] Computed(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView context, string code, XElement carrier, XElement application, XElement permission)
        {
            ProductOperationView line = PendingLine(login, shift, transaction, context, code, carrier, application, permission);
            List<AttributeTypeView> types = new List<AttributeTypeView>();
            types.Add(TextType("UnitPrice", "Unit price", line.UnitPrice.ToString("0.00", CultureInfo.CurrentCulture), 20, true));
            types.Add(TextType("Price", "Price", Math.Abs(line.Amount).ToString("0.00", CultureInfo.CurrentCulture), 20, true));
            if (code != "Refund")
            {
                types.Add(DateType("ValidityEndDate", "Valid until", DateTime.MinValue, DateTime.MaxValue, line.NoValidityEndDate ? (DateTime?)null : line.ValidityEndDate, true));
            }
            return types.ToArray();
        }

        private static AttributeTypeView[] AttributeTypes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView context, DataCarrierActionView action, XElement carrier, XElement application, XElement permission)
        {
            _actionValues.Clear();
            List<AttributeTypeView> types = new List<AttributeTypeView>();
            switch (action == null ? null : action.Id)
            {
                case "AssignCustomer":
                    types.Add(ListType("B2CCustomer", "Customer", DataStore.Items("B2CCustomers").Select(c => new ListItemView(IssuingData.Get(c, "Id"), B2CCustomerServiceManager.Name(c))),
                        IssuingData.Get(carrier, "B2CCustomerId")));
                    break;
                case "Block":
                    types.Add(DateType("BlockingStartDate", "Blocked from", DateTime.Today, DateTime.Today.AddYears(5), DateTime.Today, false));
                    types.Add(DateType("BlockingEndDate", "Blocked until", DateTime.Today, DateTime.Today.AddYears(5), DateTime.Today.AddDays(7), false));
                    types.Add(TextType("BlockingMessage", "Message shown at the gate", string.Empty, 60, false));
                    break;
                case "Reload":
                    types.Add(ListType("ReloadingProduct", "Product", ProductsFor(IssuingData.Get(carrier, "Type")), IssuingData.Get(permission, "ProductId")));
                    types.Add(NumericType("ReloadUnit", "Units", true, 1, 100, 1, false));
                    types.Add(DateType("ValidityStartDate", "Valid from", DateTime.Today, DateTime.Today.AddYears(3), DefaultStart(permission), false));
                    break;
                case "Refund":
                    int units = Math.Max(1, IssuingData.Int(permission, "Units"));
                    types.Add(ListType("RefundProduct", "Refund as", ProductsFor(IssuingData.Get(carrier, "Type")), IssuingData.Get(permission, "ProductId")));
                    types.Add(NumericType("Credit", "Units to refund", true, 1, units, units, false));
                    types.Add(NumericType("CancellationPrice", "Cancellation fee", false, 0, units * IssuingData.Dec(permission, "Price"), IssuingData.Dec(DataStore.Section("IssuingPreference"), "CancellationFee"), false));
                    break;
            }
            foreach (AttributeTypeView type in types)
            {
                _actionValues[type.Id] = type.DefaultValue;
            }
            if (action != null && (action.Id == "Reload" || action.Id == "Refund"))
            {
                types.AddRange(Computed(login, shift, transaction, context, action.Id, carrier, application, permission));
            }
            return types.ToArray();
        }

        public AttributeTypeView[] GetDataCarrierActionAttributeTypes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierActionView action)
        {
            return AttributeTypes(login, shift, transaction, productOperation, action, FindCarrier(dataCarrier == null ? null : dataCarrier.Id), null, null);
        }

        public AttributeTypeView[] GetApplicationActionAttributeTypes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierActionView action)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            return AttributeTypes(login, shift, transaction, productOperation, action, carrier, Application(carrier, application), null);
        }

        public AttributeTypeView[] GetPermissionActionAttributeTypes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierPermissionView permission, DataCarrierActionView action)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            return AttributeTypes(login, shift, transaction, productOperation, action, carrier, Application(carrier, application), Permission(carrier, permission));
        }

        /// <summary>Takes one value chosen in the window and returns what it changes (prices, validity end).</summary>
        public AttributeTypeView[] SetPermissionActionAttribute(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierPermissionView permission, DataCarrierActionView action, AttributeView attribute)
        {
            if (attribute == null || action == null || (action.Id != "Reload" && action.Id != "Refund"))
            {
                return null;
            }
            _actionValues[attribute.AttributeTypeId ?? string.Empty] = attribute.Value;
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            XElement app = Application(carrier, application);
            XElement perm = Permission(carrier, permission) ?? (app == null ? null : app.Elements("Permission").FirstOrDefault());
            return Computed(login, shift, transaction, productOperation, action.Id, carrier, app, perm);
        }

        private static object Attribute(AttributeView[] attributes, string typeId)
        {
            AttributeView attribute = attributes == null ? null : attributes.FirstOrDefault(a => a != null && (a.AttributeTypeId == typeId || (a.Id ?? string.Empty).StartsWith(typeId + "-", StringComparison.Ordinal)));
            return attribute == null ? null : attribute.Value;
        }

        private static ValidationView Perform(LoginView login, string level, DataCarrierActionView action, AttributeView[] attributes, XElement carrier, XElement application, XElement permission)
        {
            ValidationView validation = Validate(login, level, action, carrier, application, permission);
            if (!validation.Value)
            {
                return validation;
            }
            string number = IssuingData.Get(carrier, "Number");
            switch (action.Id)
            {
                case "AssignCustomer":
                    string customerId = IdOf(Attribute(attributes, "B2CCustomer"));
                    if (string.IsNullOrEmpty(customerId))
                    {
                        return new ValidationView(false, "Choose the customer.");
                    }
                    IssuingData.Set(carrier, "B2CCustomerId", customerId);
                    CodingDevice.Encode(number, "customer " + customerId);
                    break;
                case "EraseCarrier":
                    carrier.Elements("Application").Remove();
                    IssuingData.Set(carrier, "B2CCustomerId", null);
                    CodingDevice.Encode(number, "erase");
                    break;
                case "Block":
                    DateTime from = Attribute(attributes, "BlockingStartDate") is DateTime ? (DateTime)Attribute(attributes, "BlockingStartDate") : DateTime.Today;
                    DateTime until = Attribute(attributes, "BlockingEndDate") is DateTime ? (DateTime)Attribute(attributes, "BlockingEndDate") : from;
                    if (until < from)
                    {
                        return new ValidationView(false, "The blocking must end after it starts.");
                    }
                    IssuingData.Set(application, "Blocked", "true");
                    IssuingData.Set(application, "BlockingStartDate", from.Date);
                    IssuingData.Set(application, "BlockingEndDate", until.Date);
                    IssuingData.Set(application, "BlockingMessage", IdOf(Attribute(attributes, "BlockingMessage")));
                    CodingDevice.Encode(number, "block " + IssuingData.Name(application) + " " + from.ToString("d", CultureInfo.InvariantCulture) + " - " + until.ToString("d", CultureInfo.InvariantCulture));
                    break;
                case "Unblock":
                    IssuingData.Set(application, "Blocked", null);
                    IssuingData.Set(application, "BlockingStartDate", null);
                    IssuingData.Set(application, "BlockingEndDate", null);
                    IssuingData.Set(application, "BlockingMessage", null);
                    CodingDevice.Encode(number, "unblock " + IssuingData.Name(application));
                    break;
                case "CancelPermission":
                    IssuingData.Set(permission, "State", "Cancelled");
                    foreach (XElement ticket in DataStore.Items("Tickets").Where(t => IssuingData.Get(t, "PermissionNumber") == IssuingData.Get(permission, "Number")))
                    {
                        IssuingData.Set(ticket, "Status", "Cancelled");
                    }
                    CodingDevice.Encode(number, "cancel permission " + IssuingData.Get(permission, "Number"));
                    break;
                default:
                    return new ValidationView(false, action.StringRepresentation + " yields sale lines; it is not encoded directly.");
            }
            Changed();
            return new ValidationView(true);
        }

        public ValidationView PerformDataCarrierAction(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierActionView action, AttributeView[] attributes)
        {
            return Perform(login, "DataCarrier", action, attributes, FindCarrier(dataCarrier == null ? null : dataCarrier.Id), null, null);
        }

        public ValidationView PerformApplicationAction(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierActionView action, AttributeView[] attributes)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            return Perform(login, "Application", action, attributes, carrier, Application(carrier, application), null);
        }

        public ValidationView PerformPermissionAction(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierPermissionView permission, DataCarrierActionView action, AttributeView[] attributes)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            return Perform(login, "Permission", action, attributes, carrier, Application(carrier, application), Permission(carrier, permission));
        }

        private static ProductOperationView[] LinesOf(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView context, DataCarrierActionView action, AttributeView[] attributes, XElement carrier, XElement application, XElement permission)
        {
            if (carrier == null || action == null)
            {
                return null;
            }
            if (action.Id == "SellAgain")
            {
                return Permissions(carrier).Where(p => IssuingData.Get(p, "State") == "Valid").Select(p =>
                {
                    ProductOperationView line = NewLine(login, shift, transaction, context, IssuingData.Get(p, "ProductId"), Math.Max(1, IssuingData.Int(p, "Units")), DateTime.Today);
                    line.PreferredIssuingMediaType = IssuingData.Get(carrier, "Type") == "Ticket" ? IssuingMediaTypeEnum.Ticket : IssuingMediaTypeEnum.Keycard;
                    return line;
                }).ToArray();
            }
            if ((action.Id == "Reload" || action.Id == "Refund") && permission != null)
            {
                _actionValues.Clear();
                foreach (AttributeView attribute in (attributes ?? new AttributeView[0]).Where(a => a != null && a.AttributeTypeId != null))
                {
                    _actionValues[attribute.AttributeTypeId] = attribute.Value;
                }
                return new ProductOperationView[] { PendingLine(login, shift, transaction, context, action.Id, carrier, application, permission) };
            }
            return new ProductOperationView[0];
        }

        public ProductOperationView[] GetProductOperationsFromDataCarrierAction(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierActionView action, AttributeView[] attributes)
        {
            return LinesOf(login, shift, transaction, productOperation, action, attributes, FindCarrier(dataCarrier == null ? null : dataCarrier.Id), null, null);
        }

        public ProductOperationView[] GetProductOperationsFromApplicationAction(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierActionView action, AttributeView[] attributes)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            return LinesOf(login, shift, transaction, productOperation, action, attributes, carrier, Application(carrier, application), null);
        }

        public ProductOperationView[] GetProductOperationsFromPermissionAction(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierPermissionView permission, DataCarrierActionView action, AttributeView[] attributes)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            return LinesOf(login, shift, transaction, productOperation, action, attributes, carrier, Application(carrier, application), Permission(carrier, permission));
        }

        #endregion

        #region Reports

        private static ReportView[] Reports(string level, bool exists)
        {
            if (!exists)
            {
                return new ReportView[0];
            }
            ReportView report = new ReportView();
            report.Id = level;
            report.StringRepresentation = level == "DataCarrier" ? "Data carrier" : level;
            return new ReportView[] { report };
        }

        internal static ReportDocument CarrierReport(XElement carrier)
        {
            ReportDocument report = new ReportDocument();
            if (carrier == null)
            {
                return report;
            }
            report.SummaryInfo.ReportTitle = ToView(carrier).StringRepresentation;
            report.Lines.Add("State: " + IssuingData.Get(carrier, "State") + (IssuingData.Get(carrier, "B2CCustomerId") == null ? string.Empty : ", customer " + IssuingData.Get(carrier, "B2CCustomerId")));
            foreach (XElement application in carrier.Elements("Application"))
            {
                report.Lines.AddRange(ApplicationLines(application));
            }
            return report;
        }

        private static IEnumerable<string> ApplicationLines(XElement application)
        {
            yield return IssuingData.Name(application) + (IssuingData.Bool(application, "Blocked")
                ? " (blocked " + IssuingData.Get(application, "BlockingStartDate") + " - " + IssuingData.Get(application, "BlockingEndDate") + ": " + IssuingData.Get(application, "BlockingMessage") + ")" : string.Empty);
            foreach (XElement permission in application.Elements("Permission"))
            {
                yield return "  " + PermissionLine(permission);
            }
        }

        private static string PermissionLine(XElement permission)
        {
            XElement ticket = DataStore.Items("Tickets").LastOrDefault(t => IssuingData.Get(t, "PermissionNumber") == IssuingData.Get(permission, "Number"));
            return "#" + IssuingData.Get(permission, "Number") + " " + PermissionText(permission) + " " + IssuingData.Dec(permission, "Price").ToString("0.00", CultureInfo.CurrentCulture)
                + (ticket == null ? string.Empty : "  Ticket:" + IssuingData.Get(ticket, "Id"));
        }

        public ReportView[] GetDataCarrierReports(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier)
        {
            return Reports("DataCarrier", FindCarrier(dataCarrier == null ? null : dataCarrier.Id) != null);
        }

        public ReportView[] GetApplicationReports(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application)
        {
            return Reports("Application", Application(FindCarrier(dataCarrier == null ? null : dataCarrier.Id), application) != null);
        }

        public ReportView[] GetPermissionReports(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierPermissionView permission)
        {
            return Reports("Permission", Permission(FindCarrier(dataCarrier == null ? null : dataCarrier.Id), permission) != null);
        }

        public ReportDocument GetDataCarrierReportDocument(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, ReportView report)
        {
            return CarrierReport(FindCarrier(dataCarrier == null ? null : dataCarrier.Id));
        }

        public ReportDocument GetApplicationReportDocument(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, ReportView report)
        {
            ReportDocument document = new ReportDocument();
            XElement app = Application(FindCarrier(dataCarrier == null ? null : dataCarrier.Id), application);
            if (app != null)
            {
                document.SummaryInfo.ReportTitle = ToView(app.Parent).StringRepresentation + ": " + IssuingData.Name(app);
                document.Lines.AddRange(ApplicationLines(app));
            }
            return document;
        }

        public ReportDocument GetPermissionReportDocument(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier, DataCarrierApplicationView application, DataCarrierPermissionView permission, ReportView report)
        {
            ReportDocument document = new ReportDocument();
            XElement perm = Permission(FindCarrier(dataCarrier == null ? null : dataCarrier.Id), permission);
            if (perm != null)
            {
                document.SummaryInfo.ReportTitle = "Permission " + IssuingData.Get(perm, "Number");
                document.Lines.Add(PermissionLine(perm));
                document.Lines.Add("Sold in transaction " + IssuingData.Get(perm, "TransactionId") + ", line ProductOperation:" + IssuingData.Get(perm, "ProductOperationId"));
            }
            return document;
        }

        /// <summary>The link text of a report's hyperlink event (its first text property).</summary>
        internal static string LinkOf(EventArgs e)
        {
            System.Reflection.PropertyInfo property = e == null ? null : e.GetType().GetProperties().FirstOrDefault(p => p.PropertyType == typeof(string));
            return property == null ? null : property.GetValue(e, null) as string;
        }

        /// <summary>Links name a ticket ("Ticket:id") or a carrier ("DataCarrier:number"); others are the sales part's.</summary>
        public ReportDocument GetLinkedReportDocument(LoginView login, ShiftView shift, EventArgs e)
        {
            string link = LinkOf(e) ?? string.Empty;
            if (link.StartsWith("Ticket:", StringComparison.Ordinal))
            {
                return TicketServiceManager.MyInstance.GetTicketReport(login, shift, null, TicketServiceManager.MyInstance.GetTicket(login, link.Substring(7)));
            }
            if (link.StartsWith("DataCarrier:", StringComparison.Ordinal))
            {
                return CarrierReport(FindCarrier(link.Substring(12)));
            }
            return ProductOperationServiceManager.MyInstance.GetLinkedReportDocument(login, shift, e);
        }

        #endregion

        #region Recycling

        public ListAttributeTypeView GetRecyclingMedia(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return MediaList("RecyclingMedia", "RecyclingMedium", "Recycling medium");
        }

        /// <summary>The next carrier of the medium not yet handled in this series: the one on the reader, or the next one in the return box.</summary>
        private static XElement NextToRecycle()
        {
            if (_recyclingMedium == "ReturnBox")
            {
                return DataStore.Items(_cCarriers).FirstOrDefault(c => IssuingData.Get(c, "State") == "Returned" && !_recycledInSeries.Contains(IssuingData.Get(c, "Number")));
            }
            string number = CodingDevice.ReadCarrier();
            XElement carrier = FindCarrier(number);
            if (number != null && carrier == null)
            {
                carrier = NewCarrier(number, "Keycard", "Returned");
            }
            return carrier == null || _recycledInSeries.Contains(IssuingData.Get(carrier, "Number")) ? null : carrier;
        }

        private static DataCarrierView Next()
        {
            XElement carrier = NextToRecycle();
            if (carrier != null)
            {
                _recycledInSeries.Add(IssuingData.Get(carrier, "Number"));
            }
            return ToView(carrier);
        }

        public DataCarrierView StartRecycleDataCarrier(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, AttributeView medium)
        {
            _recycledInSeries.Clear();
            _recyclingMedium = MediumCode(medium, "RecyclingMedia");
            return Next();
        }

        public DataCarrierView ContinueRecycleDataCarrier(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            return Next();
        }

        private static RecycleDataCarrierValidationView ValidateRecycle(XElement carrier)
        {
            if (carrier == null)
            {
                return new RecycleDataCarrierValidationView(RecycleDataCarrierValidationValueEnum.Forbidden, "The data carrier is unknown.");
            }
            string number = IssuingData.Get(carrier, "Number");
            if (IssuingData.Get(carrier, "Type") == "Ticket" || string.Equals(IssuingData.Get(carrier, "Recyclable"), "false", StringComparison.OrdinalIgnoreCase))
            {
                return new RecycleDataCarrierValidationView(RecycleDataCarrierValidationValueEnum.Forbidden, "The data carrier " + number + " can't be recycled.");
            }
            if (IssuingData.Get(carrier, "State") == "Stock")
            {
                return new RecycleDataCarrierValidationView(RecycleDataCarrierValidationValueEnum.Forbidden, "The data carrier " + number + " is blank already.");
            }
            if (Permissions(carrier).Any(IsValid))
            {
                return new RecycleDataCarrierValidationView(RecycleDataCarrierValidationValueEnum.Needed, "The data carrier " + number + " still holds valid permissions. Recycle it anyway?");
            }
            return new RecycleDataCarrierValidationView(RecycleDataCarrierValidationValueEnum.Allowed, null);
        }

        public RecycleDataCarrierValidationView ValidateRecycleDataCarrier(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier)
        {
            return ValidateRecycle(FindCarrier(dataCarrier == null ? null : dataCarrier.Id));
        }

        private static void Recycle(XElement carrier)
        {
            foreach (XElement permission in Permissions(carrier).Where(p => IssuingData.Get(p, "State") == "Valid"))
            {
                foreach (XElement ticket in DataStore.Items("Tickets").Where(t => IssuingData.Get(t, "PermissionNumber") == IssuingData.Get(permission, "Number")))
                {
                    IssuingData.Set(ticket, "Status", "Cancelled");
                }
            }
            carrier.Elements("Application").Remove();
            IssuingData.Set(carrier, "B2CCustomerId", null);
            IssuingData.Set(carrier, "State", "Stock");
            IssuingData.Set(carrier, "Recycled", DateTime.Now);
            CodingDevice.Encode(IssuingData.Get(carrier, "Number"), "erase (recycled into the stock)");
        }

        /// <summary>Erases the carrier and puts it back into the stock of the coding unit.</summary>
        public ValidationView RecycleDataCarrier(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, DataCarrierView dataCarrier)
        {
            XElement carrier = FindCarrier(dataCarrier == null ? null : dataCarrier.Id);
            RecycleDataCarrierValidationView validation = ValidateRecycle(carrier);
            if (validation.Value == RecycleDataCarrierValidationValueEnum.Forbidden)
            {
                return new ValidationView(false, validation.Message);
            }
            Recycle(carrier);
            Changed();
            return new ValidationView(true);
        }

        /// <summary>Recycles every carrier of the medium that may be recycled without a question; the others are left.</summary>
        public ValidationView RecycleDataCarriers(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, AttributeView medium)
        {
            _recycledInSeries.Clear();
            _recyclingMedium = MediumCode(medium, "RecyclingMedia");
            int done = 0;
            int total = 0;
            for (XElement carrier = NextToRecycle(); carrier != null; carrier = NextToRecycle())
            {
                _recycledInSeries.Add(IssuingData.Get(carrier, "Number"));
                total++;
                if (ValidateRecycle(carrier).Value == RecycleDataCarrierValidationValueEnum.Allowed)
                {
                    Recycle(carrier);
                    done++;
                }
                if (_recyclingMedium != "ReturnBox")
                {
                    CodingDevice.Eject();
                }
            }
            Changed();
            return new ValidationView(true, total == 0 ? "There is no data carrier to recycle." : done + " of " + total + " data carriers were recycled.");
        }

        #endregion
    }
}
