// Stand-in for the back-office server: transactions (sales) of a shift with their product and payment
// operations, totals computed from the lines, persistence brackets, cancellation of lines, closing, and the
// transaction and invoice reports.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using CrystalDecisions.CrystalReports.Engine;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    public enum TransactionFunctionEnum
    {
        ManualSales,
        CancelOnlySelectedOperation,
        OrderVoucher,
        Discount,
        ExtendedProductOperationAdding,
        Cancel,
        Additional_ProductOperations_Adding = ExtendedProductOperationAdding
    }

    public enum ProductOperationDeletionModeEnum
    {
        ByOperation,
        ByTransaction,
        // CashDeskWindowManager.cs enables Delete for ByOperation where .6.cs removes the line for this name
        DeleteFromTransactionInProgress = ByOperation
    }

    public enum ProductCancellationModeEnum
    {
        MoneyWithTicket,
        Variation,
        ProductException,
        DefaultRefund,
        OperationCanceled
    }

    public enum InvoiceProductionModeEnum
    {
        OnDemand,
        Print,
        ManualReportAndMail,
        ManualMailing,
        AutomaticReport,
        AutomaticMailing,
        PrintedWithoutDataCarrier,
        BlockingNotValidatedYieldsProduction,
        InStadium,
        InPeripheral
    }

    [Serializable]
    public class TransactionView : BaseView
    {
        public string TransactionNumber { get; set; }
        public DateTime TransactionDate { get; set; }
        public decimal Amount { get; set; }
        public string ShiftId { get; set; }
        public string SaleProfileId { get; set; }
        public string CashDeskId { get; set; }
        public string UserId { get; set; }
        public string OrderId { get; set; }
        public string B2BCustomerId { get; set; }
        public string DataCarrierId { get; set; }
    }

    public enum TransactionLimitationEnum
    {
        None
    }

    /// <summary>A limit on the transactions an object pad lists (none, or a kind with its value).</summary>
    [Serializable]
    public class TransactionLimitationView
    {
        public TransactionLimitationView(TransactionLimitationEnum limitation, object value)
        {
            Limitation = limitation;
            Value = value;
        }

        public TransactionLimitationEnum Limitation { get; set; }
        public object Value { get; set; }
    }

    /// <summary>An invoice that can be produced for a transaction: its format and how it is produced.</summary>
    [Serializable]
    public class InvoiceReportView : BaseView
    {
        public InvoiceProductionModeEnum ProductionMode { get; set; }
        public bool AddresseeCapture { get; set; }
        public bool KeycardSerialNumberDisplay { get; set; }
        public int CopiesQuantity { get; set; }
        public bool ReducedFormat { get; set; }
    }

    /// <summary>An action offered on a transaction, a line or a ticket in the transaction's sheet.</summary>
    [Serializable]
    public class TransactionActionView : BaseView
    {
        public TransactionActionView()
        {
        }

        public TransactionActionView(string id, string stringRepresentation)
            : base(id, stringRepresentation)
        {
        }
    }

    public class TransactionServiceManager : ObjectPadServiceManager
    {
        private static readonly TransactionServiceManager _myInstance = new TransactionServiceManager();

        public static TransactionServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        #region Store access

        internal static XElement Find(TransactionView transaction)
        {
            return transaction == null ? null : SalesStore.Item("Transactions", transaction.Id);
        }

        internal static IEnumerable<XElement> Lines(string transactionId)
        {
            return DataStore.Items("ProductOperations").Where(e => SalesStore.Str(e, "TransactionId") == transactionId);
        }

        internal static IEnumerable<XElement> Payments(string transactionId)
        {
            return DataStore.Items("PaymentOperations").Where(e => SalesStore.Str(e, "TransactionId") == transactionId);
        }

        internal static TransactionView ToView(XElement e)
        {
            if (e == null)
            {
                return null;
            }
            TransactionView view = new TransactionView();
            view.Id = SalesStore.Str(e, "Id");
            view.TransactionNumber = SalesStore.Str(e, "Number");
            view.TransactionDate = SalesStore.Date(e, "Date");
            view.Amount = SalesStore.Dec(e, "Amount");
            view.ShiftId = SalesStore.Str(e, "ShiftId");
            view.SaleProfileId = SalesStore.Str(e, "SaleProfileId");
            view.CashDeskId = SalesStore.Str(e, "CashDeskId");
            view.UserId = SalesStore.Str(e, "UserId");
            view.OrderId = SalesStore.Str(e, "OrderId");
            view.B2BCustomerId = SalesStore.Str(e, "B2BCustomerId");
            view.DataCarrierId = SalesStore.Str(e, "DataCarrierId");
            view.StringRepresentation = "Transaction " + (view.TransactionNumber ?? view.Id) + " (" + SalesStore.Str(e, "Status") + ")";
            return view;
        }

        private static readonly string[] _lineFields =
        {
            "ProductId", "CatalogId", "PriceCategoryId", "ProductCategoryId", "ValidityCategoryId", "ConsumerCategoryId", "CurrencyId",
            "B2CCustomerId", "DataCarrierId", "ApplicationId", "MainProductOperationId", "SourceId", "PrimaryShortStringRepresentation",
            "SecondaryShortStringRepresentation", "StringRepresentation", "Type", "PreferredIssuingMediaType", "Quantity", "QuantityPerMainProduct",
            "UnitPrice", "Amount", "VariableValue", "ValidityStartDate", "ValidityEndDate", "NoValidityEndDate", "NoUnitPrice", "Deposit",
            "OrderVoucher", "ForceManualFeed"
        };

        internal static ProductOperationView ToProductOperation(XElement e)
        {
            if (e == null)
            {
                return null;
            }
            ProductOperationView view = new ProductOperationView();
            view.Id = SalesStore.Str(e, "Id");
            view.TransactionId = SalesStore.Str(e, "TransactionId");
            foreach (string field in _lineFields)
            {
                string text = SalesStore.Str(e, field);
                if (text == null)
                {
                    continue;
                }
                System.Reflection.PropertyInfo property = typeof(ProductOperationView).GetProperty(field);
                Type type = property.PropertyType;
                object value = type == typeof(string) ? text
                    : type.IsEnum ? Enum.Parse(type, text)
                    : type == typeof(DateTime) ? (object)SalesStore.Date(e, field)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                property.SetValue(view, value, null);
            }
            string sources = SalesStore.Str(e, "SourceParameterIds");
            view.SourceParameterIds = string.IsNullOrEmpty(sources) ? null : sources.Split(' ');
            return view;
        }

        private static void WriteLine(XElement e, ProductOperationView view)
        {
            foreach (string field in _lineFields)
            {
                SalesStore.Set(e, field, typeof(ProductOperationView).GetProperty(field).GetValue(view, null));
            }
            SalesStore.Set(e, "SourceParameterIds", view.SourceParameterIds == null ? null : string.Join(" ", view.SourceParameterIds));
        }

        /// <summary>Writes a counter line into its (new) element and updates the transaction's totals.</summary>
        internal static void Record(XElement element, ProductOperationView line, TransactionView transaction)
        {
            SalesStore.Set(element, "TransactionId", transaction.Id);
            SalesStore.Set(element, "Date", DateTime.Now);
            WriteLine(element, line);
            UpdateTotals(Find(transaction), transaction);
        }

        internal static PaymentOperationView ToPayment(XElement e)
        {
            if (e == null)
            {
                return null;
            }
            PaymentOperationView view = new PaymentOperationView();
            view.Id = SalesStore.Str(e, "Id");
            view.TransactionId = SalesStore.Str(e, "TransactionId");
            view.PaymentTypeId = SalesStore.Str(e, "PaymentTypeId");
            view.CurrencyId = SalesStore.Str(e, "CurrencyId");
            view.B2CCustomerId = SalesStore.Str(e, "B2CCustomerId");
            view.Amount = SalesStore.Dec(e, "Amount");
            view.AmountInMainCurrency = SalesStore.Dec(e, "AmountInMainCurrency");
            view.AmountDifferenceInMainCurrency = SalesStore.Dec(e, "AmountDifferenceInMainCurrency");
            view.MandatoryPayment = SalesStore.Bool(e, "MandatoryPayment");
            view.StringRepresentation = SalesStore.Str(e, "StringRepresentation");
            return view;
        }

        /// <summary>Sum of the lines that are not discounts (the base of a percentage discount).</summary>
        internal static decimal GoodsTotal(TransactionView transaction)
        {
            return transaction == null ? 0m : Lines(transaction.Id)
                .Where(l => SalesStore.Str(SalesStore.Item("Products", SalesStore.Str(l, "ProductId")), "Percent") == null)
                .Sum(l => ProductOperationServiceManager.SignedAmount(l));
        }

        /// <summary>Recomputes the transaction's amount from its lines and writes it to the store and the view.</summary>
        private static void UpdateTotals(XElement transaction, TransactionView view)
        {
            string id = SalesStore.Str(transaction, "Id");
            decimal amount = Lines(id).Sum(l => ProductOperationServiceManager.SignedAmount(l));
            decimal paid = Payments(id).Sum(p => SalesStore.Dec(p, "AmountInMainCurrency"));
            SalesStore.Set(transaction, "Amount", amount);
            SalesStore.Set(transaction, "Paid", paid);
            if (view != null)
            {
                view.Amount = amount;
            }
        }

        /// <summary>A line recorded in the transaction already: saving it again changes its data.</summary>
        private static bool Recorded(string section, string id, TransactionView transaction)
        {
            return transaction != null && id != null && SalesStore.Str(SalesStore.Item(section, id), "TransactionId") == transaction.Id;
        }

        /// <summary>closedToo: the data of a closed transaction is changed (from the shift history), not its sale.</summary>
        private static ValidationView OpenTransaction(TransactionView transaction, out XElement element, bool closedToo = false)
        {
            element = Find(transaction);
            if (element == null)
            {
                return ValidationView.Fail("The transaction is unknown.");
            }
            if (!closedToo && SalesStore.Str(element, "Status") != "Open")
            {
                return ValidationView.Fail("The transaction is already closed.");
            }
            return ValidationView.Ok();
        }

        #endregion

        #region Creation, reads and rights

        /// <summary>A new open transaction of a shift that is not closed (an open one without lines and payments is reused for this user).</summary>
        public TransactionView CreateTransaction(LoginView login, ShiftView shift)
        {
            XElement shiftElement = shift == null ? null : SalesStore.Item("Shifts", shift.Id);
            if (shiftElement == null || SalesStore.Str(shiftElement, "Status") == "Closed")
            {
                return null;
            }
            XElement empty = DataStore.Items("Transactions").FirstOrDefault(t => SalesStore.Str(t, "ShiftId") == shift.Id && SalesStore.Str(t, "Status") == "Open"
                && !Lines(SalesStore.Str(t, "Id")).Any() && !Payments(SalesStore.Str(t, "Id")).Any());
            if (empty != null)
            {
                SalesStore.Set(empty, "Date", DateTime.Now);
                SalesStore.Set(empty, "UserId", login == null ? null : login.UserId);
                SalesStore.Set(empty, "SaleProfileId", login == null ? null : login.SaleProfileId);
                SalesStore.Set(empty, "B2BCustomerId", null);
                SalesStore.Set(empty, "OrderId", null);
                SalesStore.Changed();
                return ToView(empty);
            }
            XElement transaction = new XElement("Transaction");
            SalesStore.Set(transaction, "Id", DataStore.NextId("Transactions"));
            SalesStore.Set(transaction, "ShiftId", shift.Id);
            SalesStore.Set(transaction, "CashDeskId", BackOfficeData.CashDeskId);
            SalesStore.Set(transaction, "UserId", login == null ? null : login.UserId);
            SalesStore.Set(transaction, "SaleProfileId", login == null ? null : login.SaleProfileId);
            SalesStore.Set(transaction, "Date", DateTime.Now);
            SalesStore.Set(transaction, "Status", "Open");
            SalesStore.Set(transaction, "Amount", 0m);
            DataStore.Section("Transactions").Add(transaction);
            SalesStore.Changed();
            return ToView(transaction);
        }

        public TransactionView GetTransaction(LoginView login, string id)
        {
            return ToView(SalesStore.Item("Transactions", id));
        }

        public override object GetFullView(Torvozo.Services.LoginView login, string id)
        {
            return ToView(SalesStore.Item("Transactions", id));
        }

        public override ShortView GetShortView(Torvozo.Services.LoginView login, string id)
        {
            TransactionView view = ToView(SalesStore.Item("Transactions", id));
            return view == null ? null : new ShortView(view.Id, view.StringRepresentation, view.TransactionNumber ?? view.Id);
        }

        /// <summary>The transactions of this cash desk with lines or payments, newest first.</summary>
        public override ShortView[] GetShortViews(Torvozo.Services.LoginView login)
        {
            string deskId = BackOfficeData.CashDeskId;
            return DataStore.Items("Transactions").Where(t => SalesStore.Str(t, "CashDeskId") == deskId
                    && (Lines(SalesStore.Str(t, "Id")).Any() || Payments(SalesStore.Str(t, "Id")).Any()))
                .Reverse().Select(t => GetShortView(login, SalesStore.Str(t, "Id"))).ToArray();
        }

        /// <summary>Only the transactions of an open shift can be changed (cancelled, invoiced, ...).</summary>
        public override ValidationView GetObjectRight(Torvozo.Services.LoginView login, ShortView shortView, ObjectFunctionEnum objectFunction)
        {
            XElement transaction = shortView == null ? null : SalesStore.Item("Transactions", shortView.Id);
            XElement shift = SalesStore.Item("Shifts", SalesStore.Str(transaction, "ShiftId"));
            return SalesStore.Str(shift, "Status") == "Open" ? ValidationView.Ok() : ValidationView.Fail("The transaction's shift is closed.");
        }

        public ProductOperationView[] GetProductOperations(LoginView login, ShiftView shift, TransactionView transaction)
        {
            return transaction == null ? new ProductOperationView[0] : Lines(transaction.Id).Select(ToProductOperation).ToArray();
        }

        public PaymentOperationView[] GetPaymentOperations(LoginView login, ShiftView shift, TransactionView transaction)
        {
            return transaction == null ? new PaymentOperationView[0] : Payments(transaction.Id).Select(ToPayment).ToArray();
        }

        /// <summary>A right of the user's role (the role lists "Transaction" + function, e.g. TransactionDiscount).</summary>
        public ValidationView GetTransactionRight(LoginView login, ShiftView shift, TransactionView transaction, TransactionFunctionEnum transactionFunction)
        {
            if (transactionFunction == TransactionFunctionEnum.OrderVoucher)
            {
                XElement customer = transaction == null ? null : SalesStore.Item("B2BCustomers", transaction.B2BCustomerId);
                if (customer == null)
                {
                    return ValidationView.Fail("Order vouchers need a B2B customer.");
                }
            }
            if (transactionFunction == TransactionFunctionEnum.Discount)
            {
                XElement discount = DataStore.Items("Products").FirstOrDefault(p => SalesStore.Str(p, "Percent") != null);
                if (discount == null || GoodsTotal(transaction) < SalesStore.Dec(discount, "MinimumAmount") || GoodsTotal(transaction) <= 0m
                    || Lines(transaction.Id).Any(l => SalesStore.Str(l, "ProductId") == SalesStore.Str(discount, "Id") && !SalesStore.Bool(l, "Cancelled")))
                {
                    return ValidationView.Fail("The transaction gets no discount.");
                }
            }
            return BackOfficeData.Right(login, "Transaction" + transactionFunction);
        }

        /// <summary>The transaction sheet's action on a closed sale: its invoice.</summary>
        public TransactionActionView[] GetTransactionActions(LoginView login, ShiftView shift, TransactionView transaction)
        {
            XElement element = Find(transaction);
            return element != null && SalesStore.Str(element, "Status") == "Closed" && Lines(transaction.Id).Any()
                ? new[] { new TransactionActionView("Invoice", "Invoice") }
                : new TransactionActionView[0];
        }

        public Image GetTransactionLogo(LoginView login, ShiftView shift, TransactionView transaction)
        {
            return transaction == null ? null : Placeholders.BlankBitmap(48, 48);
        }

        /// <summary>An order's basket is only filled here and paid later: the transaction of an order without payments.</summary>
        public ValidationView IsBasketFiller(LoginView login, ShiftView shift, TransactionView transaction)
        {
            XElement element = Find(transaction);
            bool filler = element != null && !string.IsNullOrEmpty(SalesStore.Str(element, "OrderId")) && !Payments(SalesStore.Str(element, "Id")).Any();
            return new ValidationView(filler);
        }

        /// <summary>Lines bought on an order voucher are written to the order's account (the transaction keeps a zero balance).</summary>
        public ValidationView UpdateShiftFromOrderVoucher(LoginView login, ShiftView shift, TransactionView transaction)
        {
            XElement element;
            ValidationView validation = OpenTransaction(transaction, out element);
            if (!validation.Value)
            {
                return validation;
            }
            decimal voucherAmount = Lines(transaction.Id).Where(l => SalesStore.Bool(l, "OrderVoucher")).Sum(l => SalesStore.Dec(l, "Amount"));
            SalesStore.Set(element, "OrderVoucherAmount", voucherAmount);
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        #endregion

        #region Persistence brackets

        public ValidationView BeginPersistence(LoginView login, ShiftView shift, TransactionView transaction)
        {
            XElement element;
            ValidationView validation = OpenTransaction(transaction, out element, true);
            return validation.Value ? SalesStore.Begin() : validation;
        }

        public ValidationView EndPersistence(bool commit)
        {
            return SalesStore.End(commit);
        }

        #endregion

        #region Product operations

        public ValidationView ValidateProductOperation(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement element;
            ValidationView validation = OpenTransaction(transaction, out element, Recorded("ProductOperations", productOperation == null ? null : productOperation.Id, transaction));
            if (!validation.Value)
            {
                return validation;
            }
            if (productOperation == null || SalesStore.Item("Products", productOperation.ProductId) == null)
            {
                return ValidationView.Fail("Choose a product first.");
            }
            if (productOperation.Quantity == int.MinValue || productOperation.Quantity == 0)
            {
                return ValidationView.Fail("Enter a quantity.");
            }
            NumericAttributeTypeView quantity = ProductOperationServiceManager.MyInstance.GetQuantityFilter(login, shift, transaction, productOperation);
            if (Math.Abs(productOperation.Quantity) > quantity.MaxValue)
            {
                return ValidationView.Fail("At most " + quantity.MaxValue + " pieces can be sold on one line.");
            }
            return ValidationView.Ok();
        }

        /// <summary>Records a line: the unit price comes from the price table, the amount from quantity and price; the transaction's total follows.</summary>
        public ValidationView AddProductOperation(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            ValidationView validation = ValidateProductOperation(login, shift, transaction, productOperation);
            if (!validation.Value)
            {
                return validation;
            }
            validation = ProductOperationServiceManager.MyInstance.SetProductUnitPrice(login, shift, transaction, productOperation);
            if (!validation.Value)
            {
                return validation;
            }
            if (productOperation.ValidityEndDate == DateTime.MinValue)
            {
                ProductOperationServiceManager.MyInstance.SetProductValidityEndDate(login, shift, transaction, productOperation);
            }
            if (string.IsNullOrEmpty(productOperation.StringRepresentation))
            {
                ProductOperationServiceManager.MyInstance.SetProductOperationStringRepresentations(login, shift, transaction, productOperation);
            }
            XElement line = SalesStore.Item("ProductOperations", productOperation.Id);
            if (line == null || SalesStore.Str(line, "TransactionId") != transaction.Id)
            {
                line = new XElement("ProductOperation");
                productOperation.Id = SalesStore.NextOperationId();
                SalesStore.Set(line, "Id", productOperation.Id);
                SalesStore.Set(line, "Date", DateTime.Now);
                DataStore.Section("ProductOperations").Add(line);
            }
            string[] source = (productOperation.SourceId ?? string.Empty).Split(':');
            if (source.Length == 2 && (source[0] == "Package" || source[0] == "Additional")
                && SalesStore.Str(SalesStore.Item("ProductOperations", productOperation.MainProductOperationId), "TransactionId") != transaction.Id)
            {
                // the main line is the last one of its product, a package's part too (the extras of a part follow it)
                XElement main = Lines(transaction.Id).LastOrDefault(l => SalesStore.Str(l, "ProductId") == source[1]);
                productOperation.MainProductOperationId = SalesStore.Str(main, "Id");
            }
            productOperation.TransactionId = transaction.Id;
            SalesStore.Set(line, "TransactionId", transaction.Id);
            WriteLine(line, productOperation);
            XElement pending = ProductAdditionalDataServiceManager.Pending(productOperation);
            if (pending != null)
            {
                foreach (XElement attribute in pending.Elements("Attribute"))
                {
                    line.Add(new XElement(attribute));
                }
            }
            UpdateTotals(Find(transaction), transaction);
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        public ValidationView AddProductOperations(LoginView login, ShiftView shift, TransactionView transaction, ExtendedProductOperationView[] extendedProductOperations)
        {
            if (extendedProductOperations == null)
            {
                return ValidationView.Ok();
            }
            string mainId = null;
            foreach (ExtendedProductOperationView extended in extendedProductOperations.Where(x => x != null && x.ProductOperation != null))
            {
                ProductOperationView line = extended.ProductOperation;
                if (mainId != null && string.IsNullOrEmpty(line.MainProductOperationId))
                {
                    line.MainProductOperationId = mainId;
                }
                ValidationView validation = AddProductOperation(login, shift, transaction, line);
                if (!validation.Value)
                {
                    return validation;
                }
                mainId = mainId ?? line.Id;
                if (extended.AttributeViews != null)
                {
                    XElement element = SalesStore.Item("ProductOperations", line.Id);
                    foreach (AttributeView attribute in extended.AttributeViews.Where(a => a != null))
                    {
                        SalesStore.SetAttribute(element, attribute, attribute.Index);
                    }
                }
            }
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        /// <summary>Lines of the open transaction are simply removed; lines of a closed one are cancelled by a counter line.
        /// Sale and return lines can be; counter lines and other kinds can't.</summary>
        public ProductOperationDeletionModeEnum? GetProductOperationDeletionMode(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement line = productOperation == null ? null : SalesStore.Item("ProductOperations", productOperation.Id);
            ProductOperationTypeEnum type;
            if (line == null || SalesStore.Bool(line, "Cancelled") || !Enum.TryParse(SalesStore.Str(line, "Type"), out type)
                || (type != ProductOperationTypeEnum.Sale && type != ProductOperationTypeEnum.Refund))
            {
                return null;
            }
            XElement owner = SalesStore.Item("Transactions", SalesStore.Str(line, "TransactionId"));
            if (SalesStore.Str(owner, "Status") == "Open")
            {
                return string.IsNullOrEmpty(SalesStore.Str(owner, "OrderId")) ? ProductOperationDeletionModeEnum.ByOperation : ProductOperationDeletionModeEnum.DeleteFromTransactionInProgress;
            }
            return ProductOperationDeletionModeEnum.ByTransaction;
        }

        public ValidationView ValidateRemoveProductOperation(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement element;
            ValidationView validation = OpenTransaction(transaction, out element);
            if (!validation.Value)
            {
                return validation;
            }
            XElement line = productOperation == null ? null : SalesStore.Item("ProductOperations", productOperation.Id);
            if (line == null || SalesStore.Str(line, "TransactionId") != transaction.Id)
            {
                return ValidationView.Fail("The line is not part of this transaction.");
            }
            if (IssuingServiceManager.TicketsOf(productOperation.Id).Any())
            {
                return ValidationView.Fail("The line's tickets are issued already: cancel it instead.");
            }
            return ValidationView.Ok();
        }

        /// <summary>A line and the lines that depend on it, their own dependants too (a package's parts with their extras).</summary>
        private static List<XElement> WithDependants(IEnumerable<XElement> lines, string id)
        {
            HashSet<string> ids = new HashSet<string> { id };
            // a dependant line is recorded after its main line
            return lines.Where(l => ids.Contains(SalesStore.Str(l, "Id")) || (ids.Contains(SalesStore.Str(l, "MainProductOperationId")) && ids.Add(SalesStore.Str(l, "Id")))).ToList();
        }

        /// <summary>Removes a line of the open transaction together with its additional products.</summary>
        public ValidationView RemoveProductOperation(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            ValidationView validation = ValidateRemoveProductOperation(login, shift, transaction, productOperation);
            if (!validation.Value)
            {
                return validation;
            }
            foreach (XElement line in WithDependants(Lines(transaction.Id), productOperation.Id))
            {
                line.Remove();
            }
            UpdateTotals(Find(transaction), transaction);
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        public ValidationView ValidateCancelProductOperation(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ProductCancellationModeEnum mode)
        {
            XElement line = productOperation == null ? null : SalesStore.Item("ProductOperations", productOperation.Id);
            if (line == null)
            {
                return ValidationView.Fail("The line is unknown.");
            }
            if (SalesStore.Bool(line, "Cancelled"))
            {
                return ValidationView.Fail("The line is cancelled already.");
            }
            if (SalesStore.Str(line, "Type") != "Sale")
            {
                return ValidationView.Fail("Only a sale can be cancelled.");
            }
            if (SalesStore.Date(line, "ValidityEndDate") != DateTime.MinValue && SalesStore.Date(line, "ValidityEndDate") < DateTime.Now && !SalesStore.Bool(line, "NoValidityEndDate"))
            {
                return ValidationView.Fail("The line's validity is over.");
            }
            return BackOfficeData.Right(login, "TransactionCancel");
        }

        /// <summary>Cancels a recorded sale line (and its additional products): counter lines with negative amounts are added to the current transaction.</summary>
        public ProductOperationView[] CancelProductOperation(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, ProductCancellationModeEnum mode)
        {
            if (!ValidateCancelProductOperation(login, shift, transaction, productOperation, mode).Value || Find(transaction) == null)
            {
                return new ProductOperationView[0];
            }
            return CancelLines(SalesStore.Item("ProductOperations", productOperation.Id), transaction);
        }

        /// <summary>Adds cancelling counter lines of a line and its dependants to the transaction, marks the originals and cancels their tickets.</summary>
        internal static ProductOperationView[] CancelLines(XElement original, TransactionView transaction)
        {
            string originalId = SalesStore.Str(original, "Id");
            List<XElement> originals = WithDependants(DataStore.Items("ProductOperations"), originalId);
            List<ProductOperationView> counterLines = new List<ProductOperationView>();
            string mainCounterId = null;
            foreach (XElement line in originals.Where(l => !SalesStore.Bool(l, "Cancelled")))
            {
                ProductOperationView counter = ToProductOperation(line);
                counter.Id = SalesStore.NextOperationId();
                counter.TransactionId = transaction.Id;
                counter.Type = ProductOperationTypeEnum.Cancellation;
                counter.Amount = -Math.Abs(counter.Amount);
                counter.SourceId = SalesStore.Str(line, "Id");
                counter.MainProductOperationId = SalesStore.Str(line, "Id") == originalId ? null : mainCounterId;
                counter.StringRepresentation = "Cancellation: " + counter.StringRepresentation;
                XElement element = new XElement("ProductOperation", new XAttribute("Id", counter.Id), new XAttribute("TransactionId", transaction.Id));
                WriteLine(element, counter);
                SalesStore.Set(element, "Date", DateTime.Now);
                DataStore.Section("ProductOperations").Add(element);
                SalesStore.Set(line, "Cancelled", true);
                SalesStore.Set(line, "CancelledBy", counter.Id);
                foreach (XElement ticket in IssuingServiceManager.TicketsOf(SalesStore.Str(line, "Id")))
                {
                    SalesStore.Set(ticket, "Status", "Cancelled");
                }
                if (SalesStore.Str(line, "Id") == originalId)
                {
                    mainCounterId = counter.Id;
                }
                counterLines.Add(counter);
            }
            UpdateTotals(Find(transaction), transaction);
            SalesStore.Changed();
            return counterLines.ToArray();
        }

        /// <summary>The discount line of the transaction: the discount product (a percentage of the goods) once the goods reach its minimum.</summary>
        public ProductOperationView GetTransactionDiscountProductOperation(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement product = DataStore.Items("Products").FirstOrDefault(p => SalesStore.Str(p, "Percent") != null);
            if (product == null || transaction == null || !GetTransactionRight(login, shift, transaction, TransactionFunctionEnum.Discount).Value)
            {
                return null;
            }
            ProductOperationView discount = new ProductOperationView();
            discount.ProductId = SalesStore.Str(product, "Id");
            discount.CatalogId = SalesStore.Str(product, "CatalogId");
            discount.ProductCategoryId = SalesStore.Str(product, "ProductCategoryId");
            discount.PriceCategoryId = productOperation == null ? null : productOperation.PriceCategoryId;
            discount.Quantity = 1;
            discount.PreferredIssuingMediaType = IssuingMediaTypeEnum.NoMedium;
            discount.NoValidityEndDate = true;
            ProductOperationServiceManager.MyInstance.SetProductUnitPrice(login, shift, transaction, discount);
            discount.StringRepresentation = SalesStore.Name(product);
            discount.PrimaryShortStringRepresentation = SalesStore.Str(product, "ShortName") ?? SalesStore.Name(product);
            return discount;
        }

        #endregion

        #region Payment operations

        public ValidationView AddPaymentOperation(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation)
        {
            XElement element;
            ValidationView validation = OpenTransaction(transaction, out element, Recorded("PaymentOperations", paymentOperation == null ? null : paymentOperation.Id, transaction));
            if (!validation.Value)
            {
                return validation;
            }
            PaymentTypeView paymentType = paymentOperation == null ? null : PaymentOperationServiceManager.MyInstance.GetPaymentType(login, paymentOperation.PaymentTypeId);
            if (paymentType == null)
            {
                return ValidationView.Fail("Choose a payment type first.");
            }
            if (paymentOperation.Amount == 0m)
            {
                return ValidationView.Fail("Enter an amount.");
            }
            paymentOperation.CurrencyId = paymentType.CurrencyId;
            paymentOperation.AmountInMainCurrency = PaymentOperationServiceManager.ToMainCurrency(paymentOperation.Amount, paymentType.CurrencyId);
            if (string.IsNullOrEmpty(paymentOperation.StringRepresentation))
            {
                paymentOperation.StringRepresentation = paymentType.StringRepresentation;
            }
            XElement payment = SalesStore.Item("PaymentOperations", paymentOperation.Id);
            if (payment == null || SalesStore.Str(payment, "TransactionId") != transaction.Id)
            {
                paymentOperation.Id = SalesStore.NextOperationId();
                payment = new XElement("PaymentOperation", new XAttribute("Id", paymentOperation.Id));
                DataStore.Section("PaymentOperations").Add(payment);
            }
            paymentOperation.TransactionId = transaction.Id;
            SalesStore.Set(payment, "TransactionId", transaction.Id);
            SalesStore.Set(payment, "ShiftId", shift == null ? null : shift.Id);
            SalesStore.Set(payment, "Date", DateTime.Now);
            SalesStore.Set(payment, "PaymentTypeId", paymentOperation.PaymentTypeId);
            SalesStore.Set(payment, "CurrencyId", paymentOperation.CurrencyId);
            SalesStore.Set(payment, "B2CCustomerId", paymentOperation.B2CCustomerId);
            SalesStore.Set(payment, "Amount", paymentOperation.Amount);
            SalesStore.Set(payment, "AmountInMainCurrency", paymentOperation.AmountInMainCurrency);
            SalesStore.Set(payment, "AmountDifferenceInMainCurrency", paymentOperation.AmountDifferenceInMainCurrency);
            SalesStore.Set(payment, "MandatoryPayment", paymentOperation.MandatoryPayment);
            SalesStore.Set(payment, "StringRepresentation", paymentOperation.StringRepresentation);
            XElement pending = PaymentAdditionalDataServiceManager.Pending(paymentOperation);
            if (pending != null)
            {
                foreach (XElement attribute in pending.Elements("Attribute"))
                {
                    payment.Add(new XElement(attribute));
                }
            }
            UpdateTotals(element, transaction);
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        public ValidationView RemovePaymentOperation(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation)
        {
            XElement element;
            ValidationView validation = OpenTransaction(transaction, out element);
            if (!validation.Value)
            {
                return validation;
            }
            XElement payment = paymentOperation == null ? null : SalesStore.Item("PaymentOperations", paymentOperation.Id);
            if (payment == null || SalesStore.Str(payment, "TransactionId") != transaction.Id)
            {
                return ValidationView.Fail("The payment is not part of this transaction.");
            }
            if (SalesStore.Bool(payment, "MandatoryPayment"))
            {
                return ValidationView.Fail("This payment is mandatory.");
            }
            payment.Remove();
            UpdateTotals(element, transaction);
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        #endregion

        #region Closing

        /// <summary>
        /// Closes the transaction when the payments (in the main currency) cover the amount, or when it cancels a sale in a
        /// mode without payments; a cash overpayment becomes the change given back; the carriers' permissions it refunds lose the refunded units. An empty transaction stays open for the next sale.
        /// </summary>
        public ValidationView CloseTransaction(LoginView login, ShiftView shift, TransactionView transaction)
        {
            XElement element;
            ValidationView validation = OpenTransaction(transaction, out element);
            if (!validation.Value)
            {
                return validation;
            }
            UpdateTotals(element, transaction);
            if (!Lines(transaction.Id).Any() && !Payments(transaction.Id).Any())
            {
                return ValidationView.Ok();
            }
            decimal amount = SalesStore.Dec(element, "Amount") - SalesStore.Dec(element, "OrderVoucherAmount");
            decimal paid = SalesStore.Dec(element, "Paid");
            decimal rounding = Payments(transaction.Id).Sum(p => SalesStore.Dec(p, "AmountDifferenceInMainCurrency"));
            decimal open = amount + PaymentOperationServiceManager.Tips(transaction.Id) - paid - rounding;
            bool basketFiller = IsBasketFiller(login, shift, transaction).Value;
            bool withoutPayments = new[] { "WithTickets", "NegativeSalesOnly" }.Contains(SalesStore.Str(element, "CancellationMode"));
            if (!basketFiller && !withoutPayments && (amount >= 0m ? open > 0m : open < 0m))
            {
                return ValidationView.Fail("The transaction is not paid: " + SalesStore.Money(open) + " remain open.");
            }
            SalesStore.Set(element, "Change", withoutPayments ? 0m : -open);
            SalesStore.Set(element, "Status", "Closed");
            SalesStore.Set(element, "ClosedDate", DateTime.Now);
            int number = DataStore.Items("Transactions").Where(t => SalesStore.Str(t, "ShiftId") == SalesStore.Str(element, "ShiftId") && SalesStore.Str(t, "Number") != null).Count() + 1;
            SalesStore.Set(element, "Number", SalesStore.Str(element, "ShiftId") + "-" + number.ToString(CultureInfo.InvariantCulture));
            transaction.TransactionNumber = SalesStore.Str(element, "Number");
            foreach (XElement line in Lines(transaction.Id).Where(l => SalesStore.Str(l, "Type") == "Refund" && (SalesStore.Str(l, "SourceId") ?? string.Empty).StartsWith("Permission:", StringComparison.Ordinal)))
            {
                DataCarrierServiceManager.Refunded(SalesStore.Str(line, "DataCarrierId"), SalesStore.Str(line, "SourceId").Substring("Permission:".Length), SalesStore.Int(line, "Quantity", 1));
            }
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        #endregion

        #region Reports and invoices

        internal static IEnumerable<string> LineReport(ProductOperationView line)
        {
            yield return line.Quantity.ToString(CultureInfo.InvariantCulture) + " x " + line.StringRepresentation + "   ProductOperation:" + line.Id;
            yield return "  Unit price " + SalesStore.Money(line.UnitPrice) + "   Amount " + SalesStore.Money(line.Amount) + " " + SalesStore.Currency(line.CurrencyId);
            if (!line.NoValidityEndDate && line.ValidityEndDate != DateTime.MinValue)
            {
                yield return "  Valid " + line.ValidityStartDate.ToString("g", CultureInfo.InvariantCulture) + " - " + line.ValidityEndDate.ToString("g", CultureInfo.InvariantCulture);
            }
            foreach (AttributeView attribute in SalesStore.Attributes(SalesStore.Item("ProductOperations", line.Id), null))
            {
                yield return "  " + AttributeText(attribute);
            }
        }

        /// <summary>"Name: value" of a stored attribute (a list value by its item's name).</summary>
        internal static string AttributeText(AttributeView attribute)
        {
            XElement type = SalesStore.Item("AttributeTypes", attribute.AttributeTypeId);
            XElement item = type == null ? null : type.Elements("Item").FirstOrDefault(i => SalesStore.Str(i, "Id") == SalesStore.Text(attribute.Value));
            return (type == null ? attribute.AttributeTypeId : SalesStore.Name(type)) + ": " + (item == null ? SalesStore.Text(attribute.Value) : SalesStore.Name(item));
        }

        private static List<string> Body(TransactionView transaction)
        {
            List<string> lines = new List<string>();
            XElement element = Find(transaction);
            if (element == null)
            {
                return lines;
            }
            lines.Add("Date " + SalesStore.Date(element, "Date").ToString("g", CultureInfo.InvariantCulture) + "   Cash desk " + SalesStore.Str(element, "CashDeskId")
                + "   User " + SalesStore.Str(element, "UserId") + "   Status " + SalesStore.Str(element, "Status"));
            foreach (ProductOperationView line in Lines(transaction.Id).Select(ToProductOperation))
            {
                lines.AddRange(LineReport(line));
            }
            lines.Add("Total " + SalesStore.Money(SalesStore.Dec(element, "Amount")));
            foreach (PaymentOperationView payment in Payments(transaction.Id).Select(ToPayment))
            {
                lines.Add("Paid " + payment.StringRepresentation + " " + SalesStore.Money(payment.Amount) + " " + SalesStore.Currency(payment.CurrencyId)
                    + " (" + SalesStore.Money(payment.AmountInMainCurrency) + ")   PaymentOperation:" + payment.Id);
            }
            if (SalesStore.Dec(element, "Change") != 0m)
            {
                lines.Add("Change " + SalesStore.Money(SalesStore.Dec(element, "Change")));
            }
            foreach (AttributeView attribute in SalesStore.Attributes(element, null))
            {
                lines.Add(AttributeText(attribute));
            }
            return lines;
        }

        public ReportDocument GetTransactionReport(LoginView login, ShiftView shift, TransactionView transaction)
        {
            ReportDocument report = new ReportDocument();
            if (Find(transaction) != null)
            {
                report.SummaryInfo.ReportTitle = ToView(Find(transaction)).StringRepresentation;
                report.Lines.AddRange(Body(transaction));
            }
            return report;
        }

        /// <summary>
        /// Follows a link of a report: "Transaction:id", "ProductOperation:id" or "PaymentOperation:id" (the link is the
        /// event's HyperLink; the viewer's event type lives above the server, so it is read by name).
        /// </summary>
        internal static ReportDocument LinkedReport(LoginView login, ShiftView shift, EventArgs e)
        {
            System.Reflection.PropertyInfo property = e == null ? null : e.GetType().GetProperty("HyperLink");
            string link = property == null ? null : property.GetValue(e, null) as string;
            string[] parts = (link ?? string.Empty).Split(':');
            if (parts.Length != 2)
            {
                return null;
            }
            switch (parts[0])
            {
                case "Transaction":
                    return MyInstance.GetTransactionReport(login, shift, MyInstance.GetTransaction(login, parts[1]));
                case "ProductOperation":
                    ProductOperationView line = ProductOperationServiceManager.MyInstance.GetProductOperation(login, parts[1]);
                    return ProductOperationServiceManager.MyInstance.GetProductReport(login, shift, null, line);
                case "PaymentOperation":
                    return PaymentOperationServiceManager.MyInstance.GetPaymentReport(login, shift, null, PaymentOperationServiceManager.MyInstance.GetPaymentOperation(parts[1]));
                default:
                    return null;
            }
        }

        public ReportDocument GetLinkedReportDocument(LoginView login, ShiftView shift, EventArgs e)
        {
            return LinkedReport(login, shift, e);
        }

        private static InvoiceReportView Invoice(string id, string text, InvoiceProductionModeEnum mode, bool reduced, bool addresseeCapture)
        {
            InvoiceReportView invoice = new InvoiceReportView();
            invoice.Id = id;
            invoice.StringRepresentation = text;
            invoice.ProductionMode = mode;
            invoice.ReducedFormat = reduced;
            invoice.AddresseeCapture = addresseeCapture;
            invoice.CopiesQuantity = 1;
            return invoice;
        }

        private static bool PaidByInvoice(string transactionId)
        {
            return Payments(transactionId).Any(p => SalesStore.Bool(SalesStore.Item("PaymentTypes", SalesStore.Str(p, "PaymentTypeId")), "Invoice"));
        }

        /// <summary>
        /// An invoice is produced at the end of a transaction paid (in part) by invoice, and at the end of the capture of
        /// an order or quote in the production mode its data gives (InvoiceProductionMode).
        /// </summary>
        public InvoiceReportView[] GetInvoiceReportsForEndTransaction(LoginView login, ShiftView shift, TransactionView transaction)
        {
            string orderMode = transaction == null ? null : CustomerData.Attr(OrderServiceManager.OrderElement(transaction.OrderId), "InvoiceProductionMode");
            if (orderMode != null)
            {
                return new[] { Invoice("Invoice", "Invoice", (InvoiceProductionModeEnum)Enum.Parse(typeof(InvoiceProductionModeEnum), orderMode), false, string.IsNullOrEmpty(transaction.B2BCustomerId)) };
            }
            return transaction != null && PaidByInvoice(transaction.Id)
                ? new[] { Invoice("Invoice", "Invoice", InvoiceProductionModeEnum.Print, false, string.IsNullOrEmpty(transaction.B2BCustomerId)) }
                : new InvoiceReportView[0];
        }

        public InvoiceReportView[] GetInvoiceReportsForTransactionBatch(LoginView login, ShiftView shift, TransactionView[] transactions)
        {
            return transactions != null && transactions.Any(t => t != null && PaidByInvoice(t.Id))
                ? new[] { Invoice("Invoice", "Collective invoice", InvoiceProductionModeEnum.Print, false, false) }
                : new InvoiceReportView[0];
        }

        public InvoiceReportView[] GetInvoiceReportsOnDemandWithStandardFormat(LoginView login, ShiftView shift, TransactionView transaction)
        {
            return Find(transaction) == null ? new InvoiceReportView[0]
                : new[] { Invoice("Invoice", "Invoice", InvoiceProductionModeEnum.OnDemand, false, true) };
        }

        public InvoiceReportView[] GetInvoiceReportsOnDemandWithReducedFormat(LoginView login, ShiftView shift, TransactionView transaction)
        {
            return Find(transaction) == null ? new InvoiceReportView[0]
                : new[] { Invoice("ShortInvoice", "Short invoice", InvoiceProductionModeEnum.OnDemand, true, false) };
        }

        /// <summary>The addressee must be a known customer (B2C, or the transaction's B2B customer).</summary>
        public ValidationView ValidateInvoiceAttribute(LoginView login, ShiftView shift, TransactionView transaction, string addresseeId, InvoiceReportView invoiceReport)
        {
            if (invoiceReport != null && !invoiceReport.AddresseeCapture)
            {
                return ValidationView.Ok();
            }
            if (string.IsNullOrEmpty(addresseeId))
            {
                return ValidationView.Fail("The invoice needs an addressee.");
            }
            bool known = SalesStore.Item("B2CCustomers", addresseeId) != null || SalesStore.Item("B2BCustomers", addresseeId) != null;
            return known ? ValidationView.Ok() : ValidationView.Fail("The addressee is unknown.");
        }

        private static ReportDocument InvoiceDocument(TransactionView[] transactions, AttributeView[] addressee, InvoiceReportView invoiceReport)
        {
            ReportDocument report = new ReportDocument();
            report.SummaryInfo.ReportTitle = (invoiceReport == null ? "Invoice" : invoiceReport.StringRepresentation) + " " + string.Join(", ", transactions.Where(t => t != null).Select(t => t.TransactionNumber ?? t.Id).ToArray());
            foreach (AttributeView attribute in addressee ?? new AttributeView[0])
            {
                XElement customer = SalesStore.Item("B2CCustomers", SalesStore.Text(attribute.Value));
                string name = customer == null ? SalesStore.Text(attribute.Value)
                    : (SalesStore.Str(customer, "Name") ?? (SalesStore.Str(customer, "FirstName") + " " + SalesStore.Str(customer, "LastName")).Trim());
                report.Lines.Add("To: " + name);
            }
            decimal total = 0m;
            foreach (TransactionView transaction in transactions.Where(t => Find(t) != null))
            {
                if (invoiceReport != null && invoiceReport.ReducedFormat)
                {
                    report.Lines.Add(ToView(Find(transaction)).StringRepresentation + "   " + SalesStore.Money(SalesStore.Dec(Find(transaction), "Amount")));
                }
                else
                {
                    report.Lines.AddRange(Body(transaction));
                }
                total += SalesStore.Dec(Find(transaction), "Amount");
            }
            report.Lines.Add("Invoice total " + SalesStore.Money(total));
            return report;
        }

        public ReportDocument GetInvoiceReport(LoginView login, ShiftView shift, TransactionView transaction, AttributeView[] addressee, InvoiceReportView invoiceReport)
        {
            return InvoiceDocument(new[] { transaction }, addressee, invoiceReport);
        }

        public ValidationView PrintInvoiceReport(LoginView login, ShiftView shift, TransactionView transaction, AttributeView[] addressee, InvoiceReportView invoiceReport)
        {
            return PrintInvoiceReports(login, shift, new[] { transaction }, addressee, invoiceReport);
        }

        public ValidationView PrintInvoiceReports(LoginView login, ShiftView shift, TransactionView[] transactions, AttributeView[] addressee, InvoiceReportView invoiceReport)
        {
            if (transactions == null || !transactions.Any(t => Find(t) != null))
            {
                return ValidationView.Fail("No transaction to invoice.");
            }
            using (ReportDocument report = InvoiceDocument(transactions, addressee, invoiceReport))
            {
                report.PrintToPrinter(invoiceReport == null ? 1 : Math.Max(1, invoiceReport.CopiesQuantity), true, 0, 0);
            }
            return ValidationView.Ok();
        }

        #endregion
    }
}
