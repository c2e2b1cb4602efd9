// Stand-in for the back-office server: the shift's history. It reads the sales that part 2 stores (sections
// Transactions, ProductOperations, PaymentOperations) and the tickets of part 4 (Tickets), and offers:
// - GetShiftHistory: one row per line and per payment of the shift's closed sales, newest sale first, into the
//   caller's DataTable with the columns TransactionId, TransactionNumber, Date (DateTime), OperationId,
//   IsProductOperation (bool), Text, Quantity (int), UnitPrice and Amount (decimal), Status, B2BCustomer,
//   optionally narrowed by a shift filter and its attribute values;
// - the shift filters (section ShiftFilters: <ShiftFilter Id Key Name> with <AttributeType/> children, see
//   CustomerData.cs; a list's items come from the shift's data named by Source; a type with DependsOn is sent
//   again, with its new items, when the value it depends on changes);
// - the cancellation of a whole sale (counter lines, and counter payments when the mode says so, in the
//   current sale) and the rows of one sale for the transaction sheet (GetShiftItems).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    /// <summary>A filter of the shift's history (its Id is the filter's key, e.g. "TransactionFilter").</summary>
    [Serializable]
    public class FilterView : BaseView
    {
    }

    public enum TransactionCancellationModeEnum
    {
        MixedWithTickets,
        WithTickets,
        NegativeSalesWithTickets,
        NegativeSalesOnly
    }

    public partial class ShiftServiceManager
    {
        /// <summary>The values chosen so far in an open filter window, per login and filter.</summary>
        private readonly Dictionary<string, Dictionary<string, string>> _filterValues = new Dictionary<string, Dictionary<string, string>>();

        #region Reading the shift's sales

        private static IEnumerable<XElement> ClosedTransactions(ShiftView shift)
        {
            return DataStore.Items("Transactions").Where(t => shift != null && CustomerData.Attr(t, "ShiftId") == shift.Id && CustomerData.Attr(t, "Status") == "Closed");
        }

        private static string TransactionNumber(XElement transaction)
        {
            return CustomerData.Attr(transaction, "Number") ?? CustomerData.Attr(transaction, "Id");
        }

        private static IEnumerable<XElement> Tickets(string transactionId)
        {
            return DataStore.Items("Tickets").Where(t => CustomerData.Attr(t, "TransactionId") == transactionId);
        }

        private static string AttributeTypeName(string typeId)
        {
            XElement type = CustomerData.Find("AttributeTypes", typeId);
            return CustomerData.Attr(type, "Name") ?? typeId;
        }

        private static string DateId(DateTime date)
        {
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        private static decimal? Number(object value)
        {
            if (value == null)
            {
                return null;
            }
            decimal number;
            return decimal.TryParse(CustomerData.IdOf(value), NumberStyles.Number, CultureInfo.InvariantCulture, out number) ? number : (decimal?)null;
        }

        /// <summary>The private customers of a sale: of its lines, its payments and its order.</summary>
        private static IEnumerable<string> B2CCustomerIds(XElement transaction)
        {
            string id = CustomerData.Attr(transaction, "Id");
            return TransactionServiceManager.Lines(id).Concat(TransactionServiceManager.Payments(id)).Concat(Orders(transaction))
                .Select(e => CustomerData.Attr(e, "B2CCustomerId"))
                .Where(c => !string.IsNullOrEmpty(c)).Distinct();
        }

        /// <summary>The orders of a sale: the one it captures (OrderId) and the ones it closed (their TransactionId).</summary>
        private static IEnumerable<XElement> Orders(XElement transaction)
        {
            string id = CustomerData.Attr(transaction, "Id");
            XElement captured = OrderServiceManager.OrderElement(CustomerData.Attr(transaction, "OrderId"));
            return DataStore.Items("Orders").Where(o => o == captured || CustomerData.Attr(o, "TransactionId") == id);
        }

        #endregion

        #region History and count

        public int GetFinishedTransactionCount(LoginView login, ShiftView shift)
        {
            return ClosedTransactions(shift).Count();
        }

        /// <summary>Fills the table with the rows of the shift's closed sales that pass the filter; returns how many sales passed.</summary>
        public int GetShiftHistory(LoginView login, ShiftView shift, FilterView filter, AttributeView[] attributes, DataTable table)
        {
            if (table == null)
            {
                return 0;
            }
            AddColumns(table, new[] { "TransactionId", "TransactionNumber" }, typeof(string));
            AddColumns(table, new[] { "Date" }, typeof(DateTime));
            AddColumns(table, new[] { "OperationId" }, typeof(string));
            AddColumns(table, new[] { "IsProductOperation" }, typeof(bool));
            AddColumns(table, new[] { "Text" }, typeof(string));
            AddColumns(table, new[] { "Quantity" }, typeof(int));
            AddColumns(table, new[] { "UnitPrice", "Amount" }, typeof(decimal));
            AddColumns(table, new[] { "Status", "B2BCustomer" }, typeof(string));
            int count = 0;
            foreach (XElement transaction in ClosedTransactions(shift).OrderByDescending(t => CustomerData.Date(t, "Date")).ToList())
            {
                if (filter != null && !Matches(filter.Id, attributes, transaction))
                {
                    continue;
                }
                count++;
                string id = CustomerData.Attr(transaction, "Id");
                string number = TransactionNumber(transaction);
                DateTime date = CustomerData.Date(transaction, "Date");
                string b2bCustomer = CustomerData.Attr(CustomerData.Find("B2BCustomers", CustomerData.Attr(transaction, "B2BCustomerId")), "Name") ?? string.Empty;
                foreach (XElement line in TransactionServiceManager.Lines(id))
                {
                    string status = CustomerData.Attr(line, "Type") == "Sale" ? (CustomerData.Flag(line, "Cancelled") ? "Cancelled" : "Sold") : CustomerData.Attr(line, "Type");
                    table.Rows.Add(id, number, date, CustomerData.Attr(line, "Id"), true, CustomerData.Attr(line, "StringRepresentation") ?? string.Empty,
                        (int)CustomerData.Amount(line, "Quantity"), CustomerData.Amount(line, "UnitPrice"), CustomerData.Amount(line, "Amount"), status, b2bCustomer);
                }
                foreach (XElement payment in TransactionServiceManager.Payments(id))
                {
                    decimal amount = CustomerData.Amount(payment, "AmountInMainCurrency");
                    table.Rows.Add(id, number, date, CustomerData.Attr(payment, "Id"), false, CustomerData.Attr(payment, "StringRepresentation") ?? string.Empty,
                        1, amount, amount, amount < 0m ? "Refunded" : "Paid", b2bCustomer);
                }
            }
            return count;
        }

        private static void AddColumns(DataTable table, string[] names, Type type)
        {
            foreach (string name in names.Where(n => !table.Columns.Contains(n)))
            {
                table.Columns.Add(name, type);
            }
        }

        /// <summary>Whether a sale passes the filter with the values chosen for it (a missing value does not narrow).</summary>
        private static bool Matches(string filterId, AttributeView[] attributes, XElement transaction)
        {
            string id = CustomerData.Attr(transaction, "Id");
            Func<string, object> value = typeId => CustomerData.ValueOf(attributes, typeId);
            switch (filterId)
            {
                case "B2CCustomerFilter":
                    string customerId = CustomerData.IdOf(value("B2CCustomer"));
                    return string.IsNullOrEmpty(customerId) || B2CCustomerIds(transaction).Contains(customerId);
                case "B2BCustomerFilter":
                    string b2bCustomerId = CustomerData.IdOf(value("B2BCustomer"));
                    return string.IsNullOrEmpty(b2bCustomerId) || CustomerData.Attr(transaction, "B2BCustomerId") == b2bCustomerId;
                case "AttributeFilter":
                    string typeId = CustomerData.IdOf(value("TransactionAttribute"));
                    string typeValue = CustomerData.IdOf(value("TransactionAttributeValue"));
                    return string.IsNullOrEmpty(typeId) || transaction.Elements("Attribute").Any(a => CustomerData.Attr(a, "TypeId") == typeId
                        && (string.IsNullOrEmpty(typeValue) || CustomerData.Attr(a, "Value") == typeValue));
                case "OrderFilter":
                    string orderId = CustomerData.IdOf(value("Order"));
                    return string.IsNullOrEmpty(orderId) || Orders(transaction).Any(o => OrderServiceManager.ViewId(o) == orderId);
                case "PermissionFilter":
                    string permission = CustomerData.IdOf(value("PermissionNumber"));
                    return string.IsNullOrEmpty(permission) || Tickets(id).Any(t => CustomerData.Attr(t, "PermissionNumber") == permission);
                case "StartValidityDateFilter":
                    string start = CustomerData.IdOf(value("StartValidityDate"));
                    return string.IsNullOrEmpty(start) || TransactionServiceManager.Lines(id).Any(l => CustomerData.Attr(l, "Type") == "Sale" && DateId(CustomerData.Date(l, "ValidityStartDate")) == start);
                case "PaymentFilter":
                    string paymentTypeId = CustomerData.IdOf(value("PaymentType"));
                    decimal? paymentAmount = true.Equals(value("IndifferentPaymentAmount")) ? null : Number(value("PaymentAmount"));
                    string attributeId = CustomerData.IdOf(value("PaymentAttribute"));
                    string attributeValue = CustomerData.IdOf(value("PaymentAttributeValue"));
                    return TransactionServiceManager.Payments(id).Any(p =>
                        (string.IsNullOrEmpty(paymentTypeId) || CustomerData.Attr(p, "PaymentTypeId") == paymentTypeId)
                        && (!paymentAmount.HasValue || CustomerData.Amount(p, "Amount") == paymentAmount.Value)
                        && (string.IsNullOrEmpty(attributeId) || p.Elements("Attribute").Any(a => CustomerData.Attr(a, "TypeId") == attributeId
                            && (string.IsNullOrEmpty(attributeValue) || CustomerData.Attr(a, "Value") == attributeValue))));
                case "TransactionFilter":
                    decimal? transactionNumber = true.Equals(value("IndifferentTransactionNumber")) ? null : Number(value("TransactionNumber"));
                    decimal? transactionAmount = true.Equals(value("IndifferentTransactionAmount")) ? null : Number(value("TransactionAmount"));
                    string numberText = TransactionNumber(transaction);
                    string counter = numberText.Substring(numberText.LastIndexOf('-') + 1);
                    return (!transactionNumber.HasValue || transactionNumber.Value == 0m || counter == transactionNumber.Value.ToString("0", CultureInfo.InvariantCulture))
                        && (!transactionAmount.HasValue || CustomerData.Amount(transaction, "Amount") == transactionAmount.Value);
                default:
                    return true;
            }
        }

        #endregion

        #region Filters

        private static FilterView Filter(XElement filter)
        {
            if (filter == null)
            {
                return null;
            }
            FilterView view = new FilterView();
            view.Id = CustomerData.Attr(filter, "Key");
            view.StringRepresentation = CustomerData.Attr(filter, "Name");
            view.Image = Placeholders.BlankBitmap(32, 32);
            return view;
        }

        public FilterView[] GetShiftFilters(LoginView login, ShiftView shift)
        {
            return DataStore.Items("ShiftFilters").Select(Filter).ToArray();
        }

        public FilterView GetShiftFilter(LoginView login, string id)
        {
            return Filter(CustomerData.FindByKey("ShiftFilters", id));
        }

        private Dictionary<string, string> FilterValues(LoginView login, FilterView filter, bool reset)
        {
            string key = (login == null ? string.Empty : login.Id + "/" + login.UserId) + "/" + (filter == null ? string.Empty : filter.Id);
            lock (_filterValues)
            {
                Dictionary<string, string> values;
                if (reset || !_filterValues.TryGetValue(key, out values))
                {
                    values = new Dictionary<string, string>();
                    _filterValues[key] = values;
                }
                return values;
            }
        }

        /// <summary>The filter's attribute types with the items that the shift's sales offer; starts the filter window's choices afresh.</summary>
        public AttributeTypeView[] GetShiftFilterAttributeTypes(LoginView login, ShiftView shift, FilterView filter)
        {
            XElement element = filter == null ? null : CustomerData.FindByKey("ShiftFilters", filter.Id);
            if (element == null)
            {
                return null;
            }
            Dictionary<string, string> values = FilterValues(login, filter, true);
            return element.Elements("AttributeType").Select(e => FilterAttributeType(e, shift, values)).ToArray();
        }

        /// <summary>Takes a value chosen in the filter window; answers the attribute types that depend on it (null when none changes).</summary>
        public AttributeTypeView[] SetShiftFilterAttribute(LoginView login, ShiftView shift, FilterView filter, AttributeView attribute)
        {
            XElement element = filter == null ? null : CustomerData.FindByKey("ShiftFilters", filter.Id);
            if (element == null || attribute == null)
            {
                return null;
            }
            Dictionary<string, string> values = FilterValues(login, filter, false);
            string value = CustomerData.IdOf(attribute.Value);
            string old;
            values.TryGetValue(attribute.AttributeTypeId ?? string.Empty, out old);
            if (old == value)
            {
                return null;
            }
            values[attribute.AttributeTypeId ?? string.Empty] = value;
            List<string> changed = new List<string> { attribute.AttributeTypeId };
            List<AttributeTypeView> answer = new List<AttributeTypeView>();
            foreach (XElement type in element.Elements("AttributeType"))
            {
                if (changed.Contains(CustomerData.Attr(type, "DependsOn")))
                {
                    values.Remove(CustomerData.Attr(type, "Id"));
                    changed.Add(CustomerData.Attr(type, "Id"));
                    answer.Add(FilterAttributeType(type, shift, values));
                }
            }
            return answer.Count == 0 ? null : answer.ToArray();
        }

        private static AttributeTypeView FilterAttributeType(XElement type, ShiftView shift, Dictionary<string, string> values)
        {
            return CustomerData.AttributeType(type, CustomerData.Attr(type, "Kind") == "List" ? Items(CustomerData.Attr(type, "Source"), shift, values) : null);
        }

        /// <summary>The items of a filter list, taken from the shift's closed sales.</summary>
        private static IEnumerable<ListItemView> Items(string source, ShiftView shift, Dictionary<string, string> values)
        {
            List<XElement> transactions = ClosedTransactions(shift).ToList();
            List<string> ids = transactions.Select(t => CustomerData.Attr(t, "Id")).ToList();
            string paymentTypeId;
            values.TryGetValue("PaymentType", out paymentTypeId);
            string attributeId;
            values.TryGetValue("PaymentAttribute", out attributeId);
            List<XElement> payments = ids.SelectMany(TransactionServiceManager.Payments)
                .Where(p => string.IsNullOrEmpty(paymentTypeId) || CustomerData.Attr(p, "PaymentTypeId") == paymentTypeId).ToList();
            switch (source)
            {
                case "ShiftB2CCustomers":
                    return transactions.SelectMany(B2CCustomerIds).Distinct().Select(c => CustomerData.Find("B2CCustomers", c)).Where(c => c != null)
                        .Select(c => new ListItemView(CustomerData.Attr(c, "Id"), B2CCustomerServiceManager.Name(c)));
                case "ShiftB2BCustomers":
                    return transactions.Select(t => CustomerData.Attr(t, "B2BCustomerId")).Distinct().Select(c => CustomerData.Find("B2BCustomers", c)).Where(c => c != null)
                        .Select(c => new ListItemView(CustomerData.Attr(c, "Id"), CustomerData.Attr(c, "Name")));
                case "TransactionAttributes":
                    return transactions.SelectMany(t => t.Elements("Attribute")).Select(a => CustomerData.Attr(a, "TypeId")).Distinct()
                        .Select(a => new ListItemView(a, AttributeTypeName(a)));
                case "TransactionAttributeValues":
                    string transactionAttributeId;
                    values.TryGetValue("TransactionAttribute", out transactionAttributeId);
                    return string.IsNullOrEmpty(transactionAttributeId) ? Enumerable.Empty<ListItemView>()
                        : transactions.SelectMany(t => t.Elements("Attribute")).Where(a => CustomerData.Attr(a, "TypeId") == transactionAttributeId)
                            .Select(a => CustomerData.Attr(a, "Value")).Where(v => !string.IsNullOrEmpty(v)).Distinct().Select(v => new ListItemView(v, v));
                case "ShiftOrders":
                    return transactions.SelectMany(Orders).Distinct()
                        .Select(o => new ListItemView(OrderServiceManager.ViewId(o), CustomerData.Attr(o, "Name")));
                case "ShiftPermissionNumbers":
                    return ids.SelectMany(Tickets).Select(t => CustomerData.Attr(t, "PermissionNumber")).Where(n => !string.IsNullOrEmpty(n)).Distinct()
                        .Select(n => new ListItemView(n, n));
                case "ShiftValidityStartDates":
                    return ids.SelectMany(TransactionServiceManager.Lines).Where(l => CustomerData.Attr(l, "Type") == "Sale")
                        .Select(l => CustomerData.Date(l, "ValidityStartDate").Date).Where(d => d != DateTime.MinValue).Distinct().OrderBy(d => d)
                        .Select(d => new ListItemView(DateId(d), d.ToString("d", CultureInfo.CurrentCulture)));
                case "ShiftPaymentTypes":
                    return ids.SelectMany(TransactionServiceManager.Payments).Select(p => CustomerData.Attr(p, "PaymentTypeId")).Distinct()
                        .Select(p => CustomerData.Find("PaymentTypes", p)).Where(p => p != null)
                        .Select(p => new ListItemView(CustomerData.Attr(p, "Id"), CustomerData.Attr(p, "Name")));
                case "PaymentAttributes":
                    return payments.SelectMany(p => p.Elements("Attribute")).Select(a => CustomerData.Attr(a, "TypeId")).Distinct()
                        .Select(a => new ListItemView(a, AttributeTypeName(a)));
                case "PaymentAttributeValues":
                    return string.IsNullOrEmpty(attributeId) ? Enumerable.Empty<ListItemView>()
                        : payments.SelectMany(p => p.Elements("Attribute")).Where(a => CustomerData.Attr(a, "TypeId") == attributeId)
                            .Select(a => CustomerData.Attr(a, "Value")).Where(v => !string.IsNullOrEmpty(v)).Distinct().Select(v => new ListItemView(v, v));
                default:
                    return null;
            }
        }

        #endregion

        #region Cancellation of a sale

        /// <summary>
        /// A closed sale of this shift that is not cancelled yet and cancels no other can be cancelled into the current sale, which must be open
        /// and empty, by a user with the right TransactionCancel.
        /// </summary>
        public ValidationView ValidateCancelTransaction(LoginView login, ShiftView shift, TransactionView currentTransaction, TransactionView transactionToCancel)
        {
            XElement target = TransactionServiceManager.Find(transactionToCancel);
            if (target == null || CustomerData.Attr(target, "Status") != "Closed")
            {
                return new ValidationView(false, "Only a closed transaction can be cancelled.");
            }
            if (!string.IsNullOrEmpty(CustomerData.Attr(target, "CancelledByTransactionId")))
            {
                return new ValidationView(false, "The transaction is cancelled already.");
            }
            if (!string.IsNullOrEmpty(CustomerData.Attr(target, "CancelledTransactionId")))
            {
                return new ValidationView(false, "The transaction cancels another transaction.");
            }
            if (shift != null && CustomerData.Attr(target, "ShiftId") != shift.Id)
            {
                return new ValidationView(false, "Only a transaction of the current shift can be cancelled.");
            }
            XElement current = TransactionServiceManager.Find(currentTransaction);
            if (current == null || CustomerData.Attr(current, "Status") != "Open" || current == target)
            {
                return new ValidationView(false, "A new transaction is needed to take the cancellation.");
            }
            if (TransactionServiceManager.Lines(currentTransaction.Id).Any() || TransactionServiceManager.Payments(currentTransaction.Id).Any())
            {
                return new ValidationView(false, "Finish the current transaction first.");
            }
            return BackOfficeData.Right(login, "TransactionCancel");
        }

        /// <summary>
        /// Cancels every line of the sale by counter lines in the current sale (negative sales in the NegativeSales modes)
        /// and, in the modes MixedWithTickets and NegativeSalesWithTickets, its payments by counter payments. Returns the
        /// counter lines. The mode is kept on the current sale: in WithTickets and NegativeSalesOnly it closes without payments.
        /// </summary>
        public ProductOperationView[] CancelTransaction(LoginView login, ShiftView shift, TransactionView currentTransaction, TransactionView transactionToCancel, TransactionCancellationModeEnum mode)
        {
            ValidationView validation = ValidateCancelTransaction(login, shift, currentTransaction, transactionToCancel);
            if (!validation.Value)
            {
                return null;
            }
            XElement target = TransactionServiceManager.Find(transactionToCancel);
            bool negativeSales = mode == TransactionCancellationModeEnum.NegativeSalesWithTickets || mode == TransactionCancellationModeEnum.NegativeSalesOnly;
            List<ProductOperationView> counterLines = new List<ProductOperationView>();
            foreach (XElement line in TransactionServiceManager.Lines(transactionToCancel.Id)
                .Where(l => CustomerData.Attr(l, "Type") == "Sale" && string.IsNullOrEmpty(CustomerData.Attr(l, "MainProductOperationId"))).ToList())
            {
                if (CustomerData.Flag(line, "Cancelled"))
                {
                    continue;
                }
                foreach (ProductOperationView counter in TransactionServiceManager.CancelLines(line, currentTransaction))
                {
                    if (negativeSales)
                    {
                        counter.Type = ProductOperationTypeEnum.Return;
                        CustomerData.Find("ProductOperations", counter.Id).SetAttributeValue("Type", ProductOperationTypeEnum.Return.ToString());
                    }
                    counterLines.Add(counter);
                }
            }
            if (mode == TransactionCancellationModeEnum.MixedWithTickets || mode == TransactionCancellationModeEnum.NegativeSalesWithTickets)
            {
                foreach (PaymentOperationView payment in TransactionServiceManager.MyInstance.GetPaymentOperations(login, shift, transactionToCancel))
                {
                    PaymentOperationView counter = new PaymentOperationView();
                    counter.PaymentTypeId = payment.PaymentTypeId;
                    counter.B2CCustomerId = payment.B2CCustomerId;
                    counter.Amount = -payment.Amount;
                    counter.StringRepresentation = "Refund: " + payment.StringRepresentation;
                    TransactionServiceManager.MyInstance.AddPaymentOperation(login, shift, currentTransaction, counter);
                }
            }
            target.SetAttributeValue("CancelledByTransactionId", currentTransaction.Id);
            XElement current = TransactionServiceManager.Find(currentTransaction);
            current.SetAttributeValue("CancelledTransactionId", transactionToCancel.Id);
            current.SetAttributeValue("CancellationMode", mode.ToString());
            current.SetAttributeValue("B2BCustomerId", CustomerData.Attr(target, "B2BCustomerId"));
            SalesStore.Changed();
            return counterLines.ToArray();
        }

        #endregion

        #region Rows of one sale (transaction sheet)

        /// <summary>
        /// The rows of a sale for the transaction sheet: one per line, per ticket of a line and per payment, with the
        /// sheet's columns (Filtered, Qty, B2BCustomer, TransactionIdentifier, TransactionLabel, TransactionCode, InternalRef,
        /// Identifier, TicketIdentifier, DataCarrierNumber, PermissionNumber, Status, Quantity, Type, OperationData,
        /// SaleStatus, PermissionStatus, IsCancelable, UnitPrice, Price, Amount).
        /// </summary>
        public DataTable GetShiftItems(LoginView login, ShiftView shift, TransactionView transaction)
        {
            DataTable table = new DataTable("ShiftItems");
            table.Columns.Add("Filtered", typeof(int));
            table.Columns.Add("Qty", typeof(short));
            foreach (string name in new[] { "B2BCustomer", "TransactionIdentifier", "TransactionLabel", "TransactionCode" })
            {
                table.Columns.Add(name, typeof(string));
            }
            table.Columns.Add("InternalRef", typeof(int));
            foreach (string name in new[] { "Identifier", "TicketIdentifier", "DataCarrierNumber", "PermissionNumber" })
            {
                table.Columns.Add(name, typeof(string));
            }
            table.Columns.Add("Status", typeof(short));
            table.Columns.Add("Quantity", typeof(string));
            table.Columns.Add("Type", typeof(byte));
            foreach (string name in new[] { "OperationData", "SaleStatus", "PermissionStatus" })
            {
                table.Columns.Add(name, typeof(string));
            }
            table.Columns.Add("IsCancelable", typeof(bool));
            foreach (string name in new[] { "UnitPrice", "Price", "Amount" })
            {
                table.Columns.Add(name, typeof(double));
            }
            XElement element = TransactionServiceManager.Find(transaction);
            if (element == null)
            {
                return table;
            }
            string id = CustomerData.Attr(element, "Id");
            string number = TransactionNumber(element);
            string label = number.PadLeft(10, '0') + " #@# Transaction " + number + "  " + CustomerData.Date(element, "Date").ToString("g", CultureInfo.CurrentCulture)
                + "  " + CustomerData.Attr(element, "Amount");
            string b2bCustomer = CustomerData.Attr(CustomerData.Find("B2BCustomers", CustomerData.Attr(element, "B2BCustomerId")), "Name") ?? string.Empty;
            bool open = CustomerData.Attr(element, "Status") == "Open";
            int reference = 0;
            foreach (XElement line in TransactionServiceManager.Lines(id))
            {
                bool sale = CustomerData.Attr(line, "Type") == "Sale";
                bool cancelled = CustomerData.Flag(line, "Cancelled");
                short quantity = (short)CustomerData.Amount(line, "Quantity");
                double amount = (double)CustomerData.Amount(line, "Amount");
                ProductOperationType type = sale ? ProductOperationType.Issue : amount < 0 ? ProductOperationType.Cancellation : ProductOperationType.Refund;
                string lineId = CustomerData.Attr(line, "Id");
                table.Rows.Add(0, quantity, b2bCustomer, id, label, number, reference++, lineId, string.Empty, string.Empty, string.Empty,
                    (short)(cancelled ? ProductOperationSaleStatuses.Canceled : ProductOperationSaleStatuses.Sold), quantity.ToString(CultureInfo.CurrentCulture),
                    (byte)type, CustomerData.Attr(line, "StringRepresentation") ?? string.Empty, cancelled ? "Cancelled" : sale ? "Sold" : CustomerData.Attr(line, "Type"),
                    string.Empty, sale && !cancelled && !open, (double)CustomerData.Amount(line, "UnitPrice"), amount, amount);
                foreach (XElement ticket in DataStore.Items("Tickets").Where(t => CustomerData.Attr(t, "ProductOperationId") == lineId))
                {
                    bool valid = (CustomerData.Attr(ticket, "Status") ?? "Valid") == "Valid";
                    table.Rows.Add(0, (short)1, b2bCustomer, id, label, number, reference++, lineId, CustomerData.Attr(ticket, "Id"),
                        CustomerData.Attr(ticket, "DataCarrierNumber") ?? string.Empty, CustomerData.Attr(ticket, "PermissionNumber") ?? string.Empty,
                        (short)(valid ? ProductOperationSaleStatuses.Sold : ProductOperationSaleStatuses.Canceled), "1", (byte)TicketType(CustomerData.Attr(ticket, "Medium"), valid),
                        "Ticket " + (CustomerData.Attr(ticket, "PermissionNumber") ?? CustomerData.Attr(ticket, "Id")), valid ? "Sold" : "Cancelled",
                        CustomerData.Attr(ticket, "Status") ?? "Valid", valid && !open, 0d, 0d, 0d);
                }
            }
            foreach (XElement payment in TransactionServiceManager.Payments(id))
            {
                double amount = (double)CustomerData.Amount(payment, "AmountInMainCurrency");
                table.Rows.Add(0, (short)1, b2bCustomer, id, label, number, reference++, CustomerData.Attr(payment, "Id"), string.Empty, string.Empty, string.Empty,
                    (short)ProductOperationSaleStatuses.Sold, "1", (byte)(amount < 0 ? ProductOperationType.Refund : ProductOperationType.Payment),
                    CustomerData.Attr(payment, "StringRepresentation") ?? string.Empty, amount < 0 ? "Refunded" : "Paid", string.Empty, false, amount, amount, amount);
            }
            return table;
        }

        private static ProductOperationType TicketType(string medium, bool valid)
        {
            switch (medium)
            {
                case "Keycard":
                    return valid ? ProductOperationType.KeycardTicket : ProductOperationType.KeycardTicketCancellation;
                case "Swatch":
                    return valid ? ProductOperationType.SwatchTicket : ProductOperationType.SwatchTicketCancellation;
                default:
                    return valid ? ProductOperationType.BarcodeTicket : ProductOperationType.BarcodeTicketCancellation;
            }
        }

        #endregion
    }
}
