// Stand-in for the back-office server: orders and quotes (section Orders: <Order Id Kind="Order|Quote" Name
// ShortName B2CCustomerId B2BCustomerId PriceCategoryId Status="Open|Captured|Closed" TransactionId InvoiceProductionMode> with
// <Line ProductId Quantity UnitPrice/> children) and the payments due on them (section OrderPayments:
// <OrderPayment Id OrderId Name ShortName Amount ProductId Status="Open|Paid" TransactionId/>). A quote's
// view id is "Quote<Id>" and an order payment's "OrderPayment<Id>", so that the ids of a pad never clash.
using System;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    [Serializable]
    public class OrderView : BaseView
    {
        public string B2CCustomerId { get; set; }
        public string B2BCustomerId { get; set; }
    }

    [Serializable]
    public class OrderPaymentView : BaseView
    {
        public string B2CCustomerId { get; set; }
        public string B2BCustomerId { get; set; }
    }

    public class OrderServiceManager
    {
        private const string _cQuote = "Quote";
        private const string _cOrderPayment = "OrderPayment";
        private static readonly OrderServiceManager _myInstance = new OrderServiceManager();

        public static OrderServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        internal static XElement OrderElement(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            bool quote = id.StartsWith(_cQuote, StringComparison.Ordinal);
            XElement order = CustomerData.Find("Orders", quote ? id.Substring(_cQuote.Length) : id);
            return order != null && IsQuote(order) == quote ? order : null;
        }

        private static XElement PaymentElement(string id)
        {
            return id != null && id.StartsWith(_cOrderPayment, StringComparison.Ordinal)
                ? CustomerData.Find("OrderPayments", id.Substring(_cOrderPayment.Length)) : null;
        }

        private static bool IsQuote(XElement order)
        {
            return CustomerData.Attr(order, "Kind") == _cQuote;
        }

        internal static string ViewId(XElement order)
        {
            return (IsQuote(order) ? _cQuote : string.Empty) + CustomerData.Attr(order, "Id");
        }

        private static string Status(XElement e)
        {
            return CustomerData.Attr(e, "Status") ?? "Open";
        }

        public OrderView GetOrder(LoginView login, string id)
        {
            XElement order = OrderElement(id);
            if (order == null)
            {
                return null;
            }
            return new OrderView
            {
                Id = ViewId(order),
                StringRepresentation = CustomerData.Attr(order, "Name"),
                B2CCustomerId = CustomerData.Attr(order, "B2CCustomerId"),
                B2BCustomerId = CustomerData.Attr(order, "B2BCustomerId")
            };
        }

        public OrderPaymentView GetOrderPayment(LoginView login, string id)
        {
            XElement payment = PaymentElement(id);
            if (payment == null)
            {
                return null;
            }
            XElement order = CustomerData.Find("Orders", CustomerData.Attr(payment, "OrderId"));
            return new OrderPaymentView
            {
                Id = id,
                StringRepresentation = CustomerData.Attr(payment, "Name") + " " + CustomerData.Attr(payment, "Amount"),
                B2CCustomerId = CustomerData.Attr(payment, "B2CCustomerId") ?? CustomerData.Attr(order, "B2CCustomerId"),
                B2BCustomerId = CustomerData.Attr(payment, "B2BCustomerId") ?? CustomerData.Attr(order, "B2BCustomerId")
            };
        }

        public ShortView GetOrderShortView(LoginView login, string id)
        {
            XElement order = OrderElement(id);
            return order == null ? null : new ShortView(ViewId(order), CustomerData.Attr(order, "Name"), CustomerData.Attr(order, "ShortName") ?? CustomerData.Attr(order, "Name"));
        }

        /// <summary>The orders and quotes of a status (Open, Captured, Closed; null: all), of one private customer when given.</summary>
        public ShortView[] GetOrderShortViews(LoginView login, string status, string b2cCustomerId)
        {
            return DataStore.Items("Orders")
                .Where(o => status == null || Status(o) == status)
                .Where(o => string.IsNullOrEmpty(b2cCustomerId) || CustomerData.Attr(o, "B2CCustomerId") == b2cCustomerId)
                .Select(o => new ShortView(ViewId(o), CustomerData.Attr(o, "Name"), CustomerData.Attr(o, "ShortName") ?? CustomerData.Attr(o, "Name")))
                .ToArray();
        }

        public ShortView GetOrderPaymentShortView(LoginView login, string id)
        {
            XElement payment = PaymentElement(id);
            return payment == null ? null : new ShortView(id, CustomerData.Attr(payment, "Name"), CustomerData.Attr(payment, "ShortName") ?? CustomerData.Attr(payment, "Name"));
        }

        /// <summary>
        /// Puts the order's lines into the sale. When the sale captures this order (its OrderId), the order is being
        /// edited; otherwise the sale closes it, and the lines are settled on the order's account (as lines bought on
        /// an order voucher are), so that the sale closes without a payment. A closed order, or a quote to be sold,
        /// is refused.
        /// </summary>
        public ValidationView UpdateShiftFromOrder(LoginView login, ShiftView shift, TransactionView transaction, OrderView order)
        {
            XElement element = order == null ? null : OrderElement(order.Id);
            if (element == null || transaction == null)
            {
                return new ValidationView(false, "The order is not known.");
            }
            if (Status(element) == "Closed")
            {
                return new ValidationView(false, "The order " + CustomerData.Attr(element, "Name") + " is closed already.");
            }
            bool capture = transaction.OrderId == order.Id;
            if (!capture && IsQuote(element))
            {
                return new ValidationView(false, "A quote cannot be sold; capture it as an order first.");
            }
            decimal settled = 0m;
            foreach (XElement line in element.Elements("Line"))
            {
                ProductOperationView productOperation = new ProductOperationView();
                productOperation.TransactionId = transaction.Id;
                productOperation.ProductId = CustomerData.Attr(line, "ProductId");
                productOperation.Quantity = (int)CustomerData.Amount(line, "Quantity");
                productOperation.PriceCategoryId = CustomerData.Attr(line, "PriceCategoryId") ?? CustomerData.Attr(element, "PriceCategoryId");
                productOperation.ConsumerCategoryId = CustomerData.Attr(line, "ConsumerCategoryId");
                productOperation.B2CCustomerId = CustomerData.Attr(element, "B2CCustomerId");
                ValidationView validation = Price(login, shift, transaction, productOperation, CustomerData.Attr(line, "UnitPrice") == null ? (decimal?)null : CustomerData.Amount(line, "UnitPrice"));
                if (validation != null && !validation.Value)
                {
                    return validation;
                }
                validation = TransactionServiceManager.MyInstance.AddProductOperation(login, shift, transaction, productOperation);
                if (validation != null && !validation.Value)
                {
                    return validation;
                }
                settled += productOperation.Amount;
            }
            element.SetAttributeValue("Status", capture ? "Captured" : "Closed");
            element.SetAttributeValue("TransactionId", transaction.Id);
            XElement sale = TransactionServiceManager.Find(transaction);
            if (capture && sale != null)
            {
                sale.SetAttributeValue("OrderId", order.Id);
            }
            else if (sale != null)
            {
                SalesStore.Set(sale, "OrderVoucherAmount", SalesStore.Dec(sale, "OrderVoucherAmount") + settled);
            }
            SalesStore.Changed();
            return new ValidationView(true);
        }

        /// <summary>Ends the capture of an order without taking the sale's lines: Captured becomes Open again.</summary>
        public ValidationView ReleaseOrder(LoginView login, string id)
        {
            XElement element = OrderElement(id);
            if (element == null)
            {
                return new ValidationView(false, "The order is not known.");
            }
            if (Status(element) == "Captured")
            {
                element.SetAttributeValue("Status", "Open");
                element.SetAttributeValue("TransactionId", null);
                SalesStore.Changed();
            }
            return new ValidationView(true);
        }

        /// <summary>Moves the captured sale's lines into the order (a quote stays a quote) and opens it again.</summary>
        public ValidationView UpdateOrderFromShift(LoginView login, ShiftView shift, TransactionView transaction, OrderView order)
        {
            XElement element = order == null ? null : OrderElement(order.Id);
            if (element == null || transaction == null)
            {
                return new ValidationView(false, "The order is not known.");
            }
            if (Status(element) == "Closed")
            {
                return new ValidationView(false, "The order " + CustomerData.Attr(element, "Name") + " is closed already.");
            }
            ProductOperationView[] productOperations = TransactionServiceManager.MyInstance.GetProductOperations(login, shift, transaction) ?? new ProductOperationView[0];
            element.Elements("Line").Remove();
            decimal total = 0m;
            foreach (ProductOperationView productOperation in productOperations.Where(p => p != null && p.Type == ProductOperationTypeEnum.Sale && !string.IsNullOrEmpty(p.ProductId)))
            {
                XElement line = new XElement("Line",
                    new XAttribute("ProductId", productOperation.ProductId),
                    new XAttribute("Quantity", productOperation.Quantity),
                    new XAttribute("UnitPrice", CustomerData.Text(productOperation.UnitPrice)));
                line.SetAttributeValue("ConsumerCategoryId", productOperation.ConsumerCategoryId);
                line.SetAttributeValue("PriceCategoryId", productOperation.PriceCategoryId);
                line.SetAttributeValue("Name", productOperation.StringRepresentation);
                element.Add(line);
                total += productOperation.Amount;
            }
            element.SetAttributeValue("Amount", CustomerData.Text(total));
            element.SetAttributeValue("Status", "Open");
            element.SetAttributeValue("TransactionId", null);
            if (!string.IsNullOrEmpty(transaction.B2BCustomerId))
            {
                element.SetAttributeValue("B2BCustomerId", transaction.B2BCustomerId);
            }
            XElement sale = TransactionServiceManager.Find(transaction);
            if (sale != null && CustomerData.Attr(sale, "Status") == "Open")
            {
                // the lines move into the order: the sale is empty again for the next customer
                TransactionServiceManager.Lines(transaction.Id).Remove();
                sale.SetAttributeValue("OrderId", null);
                sale.SetAttributeValue("Amount", "0");
                transaction.Amount = 0m;
            }
            SalesStore.Changed();
            return new ValidationView(true);
        }

        /// <summary>Sells the order payment: a line of its amount (product ProductId) in the sale; the payment is then paid.</summary>
        public ValidationView UpdateShiftFromOrderPayment(LoginView login, ShiftView shift, TransactionView transaction, OrderPaymentView orderPayment)
        {
            XElement payment = orderPayment == null ? null : PaymentElement(orderPayment.Id);
            if (payment == null || transaction == null)
            {
                return new ValidationView(false, "The order payment is not known.");
            }
            if (Status(payment) == "Paid")
            {
                return new ValidationView(false, CustomerData.Attr(payment, "Name") + " is paid already.");
            }
            XElement order = CustomerData.Find("Orders", CustomerData.Attr(payment, "OrderId"));
            if (order != null && Status(order) == "Closed")
            {
                return new ValidationView(false, "The order " + CustomerData.Attr(order, "Name") + " is closed already.");
            }
            ProductOperationView productOperation = new ProductOperationView();
            productOperation.TransactionId = transaction.Id;
            productOperation.ProductId = CustomerData.Attr(payment, "ProductId");
            productOperation.Quantity = 1;
            productOperation.PriceCategoryId = CustomerData.Attr(order, "PriceCategoryId");
            productOperation.B2CCustomerId = orderPayment.B2CCustomerId;
            ValidationView validation = Price(login, shift, transaction, productOperation, CustomerData.Amount(payment, "Amount"));
            if (validation != null && !validation.Value)
            {
                return validation;
            }
            validation = TransactionServiceManager.MyInstance.AddProductOperation(login, shift, transaction, productOperation);
            if (validation != null && !validation.Value)
            {
                return validation;
            }
            payment.SetAttributeValue("Status", "Paid");
            payment.SetAttributeValue("TransactionId", transaction.Id);
            SalesStore.Changed();
            return new ValidationView(true);
        }

        /// <summary>A quote whose private customer has a mail address may be mailed.</summary>
        public ValidationView IsQuoteAndMailable(LoginView login, OrderView order)
        {
            XElement element = order == null ? null : OrderElement(order.Id);
            if (element == null || !IsQuote(element))
            {
                return new ValidationView(false, "This is not a quote.");
            }
            XElement customer = CustomerData.Find("B2CCustomers", CustomerData.Attr(element, "B2CCustomerId"));
            return string.IsNullOrEmpty(CustomerData.Attr(customer, "EMail"))
                ? new ValidationView(false, "The customer of the quote has no mail address.")
                : new ValidationView(true);
        }

        /// <summary>
        /// Completes the line from its product (categories) and prices it from the price table; an agreed price is kept
        /// as the individual price change (VariableValue) on top of the table's price, as the sale records it.
        /// </summary>
        private static ValidationView Price(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, decimal? unitPrice)
        {
            ProductView product = ProductOperationServiceManager.MyInstance.GetProduct(login, productOperation.ProductId);
            if (product == null)
            {
                return new ValidationView(false, "The product " + productOperation.ProductId + " is not known.");
            }
            productOperation.ProductCategoryId = product.ProductCategoryId;
            productOperation.ValidityCategoryId = product.ValidityCategoryId;
            productOperation.ConsumerCategoryId = string.IsNullOrEmpty(productOperation.ConsumerCategoryId) ? product.ConsumerCategoryId : productOperation.ConsumerCategoryId;
            ValidationView validation = ProductOperationServiceManager.MyInstance.SetProductUnitPrice(login, shift, transaction, productOperation);
            if (validation != null && !validation.Value)
            {
                return validation;
            }
            if (unitPrice.HasValue)
            {
                productOperation.VariableValue += unitPrice.Value - productOperation.UnitPrice;
                productOperation.UnitPrice = unitPrice.Value;
                productOperation.Amount = productOperation.Quantity * unitPrice.Value;
            }
            validation = ProductOperationServiceManager.MyInstance.SetProductValidityEndDate(login, shift, transaction, productOperation);
            if (validation != null && !validation.Value)
            {
                return validation;
            }
            return ProductOperationServiceManager.MyInstance.SetProductOperationStringRepresentations(login, shift, transaction, productOperation);
        }
    }
}
