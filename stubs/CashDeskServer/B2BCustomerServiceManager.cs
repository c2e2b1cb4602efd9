// Stand-in for the back-office server: B2B (company) customers, kept in the data file's section B2BCustomers:
// <B2BCustomer Id Name SaleProfileIds PreferredForSaleProfileIds PriceCategoryIds PriceCategoryId
// MustUseOrderVoucher VoucherLength Blocked> with <AttributeType .../> children (see CustomerData.cs) for the
// data asked at a sale. Rights are the role's rights "B2BCustomer" + function (e.g. B2BCustomerModify) and
// "TransactionPriceCategoryModification"; a sale profile with B2BCustomerMandatory="true" needs a customer.
// A closed sale's customer, price category (its lines' PriceCategoryId) and order voucher (VoucherId) can be changed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    [Serializable]
    public class B2BCustomerView : BaseView
    {
        public bool MustUseOrderVoucher { get; set; }
    }

    public enum B2BCustomerFunctionEnum
    {
        B2BCustomer,
        B2BCustomerForcingOnSale,
        Change,
        Choice,
        ManageB2BCustomers,
        ManageB2BReaders,
        ManageB2BSystemUsers,
        Modify
    }

    public class B2BCustomerServiceManager
    {
        private const string _cB2BCustomerId = "B2BCustomer";
        private const string _cPriceCategoryId = "PriceCategory";
        private const string _cVoucherId = "Voucher";
        private static readonly B2BCustomerServiceManager _myInstance = new B2BCustomerServiceManager();

        /// <summary>The choices of an open modification window, per transaction: customer, price category, voucher.</summary>
        private readonly Dictionary<string, string[]> _modifications = new Dictionary<string, string[]>();

        public static B2BCustomerServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        internal static B2BCustomerView View(XElement customer)
        {
            if (customer == null)
            {
                return null;
            }
            B2BCustomerView view = new B2BCustomerView();
            view.Id = CustomerData.Attr(customer, "Id");
            view.StringRepresentation = CustomerData.Attr(customer, "Name");
            view.MustUseOrderVoucher = CustomerData.Flag(customer, "MustUseOrderVoucher");
            return view;
        }

        /// <summary>Not blocked and open to the login's sale profile.</summary>
        private static bool Available(XElement customer, LoginView login)
        {
            return customer != null && !CustomerData.Flag(customer, "Blocked")
                && CustomerData.Allows(customer, "SaleProfileIds", login == null ? null : login.SaleProfileId);
        }

        public B2BCustomerView GetB2BCustomer(LoginView login, string id)
        {
            return View(CustomerData.Find("B2BCustomers", id));
        }

        /// <summary>The customers that may be set; a line's private customer who belongs to a company allows only that one.</summary>
        public B2BCustomerView[] GetB2BCustomers(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement b2cCustomer = productOperation == null ? null : CustomerData.Find("B2CCustomers", productOperation.B2CCustomerId);
            string linkedId = CustomerData.Attr(b2cCustomer, "B2BCustomerId");
            return DataStore.Items("B2BCustomers")
                .Where(c => Available(c, login) && (string.IsNullOrEmpty(linkedId) || CustomerData.Attr(c, "Id") == linkedId))
                .Select(View).ToArray();
        }

        /// <summary>The customer preferred by the login's sale profile (PreferredForSaleProfileIds), or null.</summary>
        public B2BCustomerView GetPreferredB2BCustomer(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            string saleProfileId = login == null ? null : login.SaleProfileId;
            return View(DataStore.Items("B2BCustomers").FirstOrDefault(c => Available(c, login)
                && !string.IsNullOrEmpty(saleProfileId) && CustomerData.Ids(c, "PreferredForSaleProfileIds").Contains(saleProfileId)));
        }

        /// <summary>
        /// Choice and B2BCustomerForcingOnSale tell whether the sale profile needs a customer (true = mandatory); the other
        /// functions are rights of the user's role.
        /// </summary>
        public ValidationView GetB2BCustomerRight(LoginView login, ShiftView shift, TransactionView transaction, B2BCustomerFunctionEnum function)
        {
            if (function == B2BCustomerFunctionEnum.Choice || function == B2BCustomerFunctionEnum.B2BCustomerForcingOnSale)
            {
                XElement saleProfile = CustomerData.Find("SaleProfiles", login == null ? null : login.SaleProfileId);
                return new ValidationView(CustomerData.Flag(saleProfile, "B2BCustomerMandatory"));
            }
            return BackOfficeData.Right(login, function == B2BCustomerFunctionEnum.B2BCustomer ? "B2BCustomer" : "B2BCustomer" + function);
        }

        public ValidationView ValidateB2BCustomer(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, B2BCustomerView b2bCustomer)
        {
            if (b2bCustomer == null)
            {
                return new ValidationView(true);
            }
            XElement customer = CustomerData.Find("B2BCustomers", b2bCustomer.Id);
            if (customer == null)
            {
                return new ValidationView(false, "The B2B customer " + b2bCustomer.StringRepresentation + " is unknown.");
            }
            if (CustomerData.Flag(customer, "Blocked"))
            {
                return new ValidationView(false, "The B2B customer " + CustomerData.Attr(customer, "Name") + " is blocked.");
            }
            if (!Available(customer, login))
            {
                return new ValidationView(false, "The B2B customer " + CustomerData.Attr(customer, "Name") + " is not served at this sale profile.");
            }
            XElement b2cCustomer = productOperation == null ? null : CustomerData.Find("B2CCustomers", productOperation.B2CCustomerId);
            string linkedId = CustomerData.Attr(b2cCustomer, "B2BCustomerId");
            if (!string.IsNullOrEmpty(linkedId) && linkedId != b2bCustomer.Id)
            {
                return new ValidationView(false, B2CCustomerServiceManager.Name(b2cCustomer) + " belongs to another B2B customer.");
            }
            return new ValidationView(true);
        }

        /// <summary>Sets (or clears) the sale's customer when he passes the checks; the sale's view and the stored sale follow.</summary>
        public ValidationView SetTransactionB2BCustomer(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, B2BCustomerView b2bCustomer)
        {
            if (transaction == null)
            {
                return new ValidationView(false, "No transaction.");
            }
            ValidationView validation = ValidateB2BCustomer(login, shift, transaction, productOperation, b2bCustomer);
            if (!validation.Value)
            {
                return validation;
            }
            transaction.B2BCustomerId = b2bCustomer == null ? null : b2bCustomer.Id;
            XElement element = TransactionServiceManager.Find(transaction);
            if (element != null)
            {
                element.SetAttributeValue("B2BCustomerId", transaction.B2BCustomerId);
                SalesStore.Changed();
            }
            return validation;
        }

        #region Modification of a closed sale

        /// <summary>A closed, not cancelled sale may be changed by a user with the right TransactionPriceCategoryModification.</summary>
        public ValidationView GetTransactionPriceCategoryModificationRight(LoginView login, ShiftView shift, TransactionView transaction)
        {
            XElement element = TransactionServiceManager.Find(transaction);
            if (element == null || CustomerData.Attr(element, "Status") != "Closed")
            {
                return new ValidationView(false, "Only a closed transaction can be changed.");
            }
            if (!string.IsNullOrEmpty(CustomerData.Attr(element, "CancelledByTransactionId")))
            {
                return new ValidationView(false, "The transaction is cancelled.");
            }
            return BackOfficeData.Right(login, "TransactionPriceCategoryModification");
        }

        private static IEnumerable<XElement> SaleLines(string transactionId)
        {
            return TransactionServiceManager.Lines(transactionId).Where(l => CustomerData.Attr(l, "Type") == "Sale");
        }

        /// <summary>The price categories open to a customer (PriceCategoryIds, all enabled ones when empty).</summary>
        private static PriceCategoryView[] PriceCategories(LoginView login, XElement customer)
        {
            return ProductOperationServiceManager.MyInstance.GetPriceCategories(login, null, null, null)
                .Where(p => customer == null || CustomerData.Allows(customer, "PriceCategoryIds", p.Id)).ToArray();
        }

        public AttributeTypeView[] GetTransactionB2BCustomerModificationAttributeTypes(LoginView login, ShiftView shift, TransactionView currentTransaction, TransactionView transactionToModify)
        {
            XElement element = TransactionServiceManager.Find(transactionToModify);
            if (element == null)
            {
                return null;
            }
            XElement line = SaleLines(transactionToModify.Id).FirstOrDefault();
            string[] state =
            {
                CustomerData.Attr(element, "B2BCustomerId") ?? string.Empty,
                CustomerData.Attr(element, "PriceCategoryId") ?? CustomerData.Attr(line, "PriceCategoryId"),
                CustomerData.Attr(element, "VoucherId") ?? string.Empty
            };
            lock (_modifications)
            {
                _modifications[transactionToModify.Id] = state;
            }
            return ModificationTypes(login, state);
        }

        /// <summary>Takes one choice of the modification window; the answer is the new set of choices, or null when nothing changed.</summary>
        public AttributeTypeView[] SetTransactionB2BCustomerModificationAttribute(LoginView login, ShiftView shift, TransactionView currentTransaction, TransactionView transactionToModify, AttributeView attribute)
        {
            string[] state;
            lock (_modifications)
            {
                if (transactionToModify == null || attribute == null || !_modifications.TryGetValue(transactionToModify.Id, out state))
                {
                    return null;
                }
            }
            string value = CustomerData.IdOf(attribute.Value) ?? string.Empty;
            int index = attribute.AttributeTypeId == _cB2BCustomerId ? 0 : attribute.AttributeTypeId == _cPriceCategoryId ? 1 : attribute.AttributeTypeId == _cVoucherId ? 2 : -1;
            if (index < 0 || state[index] == value)
            {
                return null;
            }
            state[index] = value;
            if (index == 0)
            {
                XElement customer = CustomerData.Find("B2BCustomers", value);
                PriceCategoryView[] categories = PriceCategories(login, customer);
                if (!categories.Any(p => p.Id == state[1]))
                {
                    string preferred = CustomerData.Attr(customer, "PriceCategoryId");
                    state[1] = categories.Any(p => p.Id == preferred) ? preferred : categories.Select(p => p.Id).FirstOrDefault();
                }
                if (!CustomerData.Flag(customer, "MustUseOrderVoucher"))
                {
                    state[2] = string.Empty;
                }
            }
            return ModificationTypes(login, state);
        }

        private static AttributeTypeView[] ModificationTypes(LoginView login, string[] state)
        {
            List<AttributeTypeView> types = new List<AttributeTypeView>();
            List<ListItemView> customers = new List<ListItemView> { new ListItemView(string.Empty, "(no B2B customer)") };
            customers.AddRange(DataStore.Items("B2BCustomers").Where(c => Available(c, login) || CustomerData.Attr(c, "Id") == state[0])
                .Select(c => new ListItemView(CustomerData.Attr(c, "Id"), CustomerData.Attr(c, "Name"))));
            types.Add(new ListAttributeTypeView(_cB2BCustomerId, "B2B customer", customers.FirstOrDefault(i => i.Id == state[0]),
                AttributeValueRestrictionsEnum.None, customers.ToArray(), false, false, null));
            XElement customer = CustomerData.Find("B2BCustomers", state[0]);
            ListItemView[] categories = PriceCategories(login, customer).Select(p => new ListItemView(p.Id, p.StringRepresentation)).ToArray();
            types.Add(new ListAttributeTypeView(_cPriceCategoryId, "Price category", categories.FirstOrDefault(i => i.Id == state[1]),
                AttributeValueRestrictionsEnum.Mandatory, categories, false, false, null));
            if (CustomerData.Flag(customer, "MustUseOrderVoucher"))
            {
                types.Add(new StringAttributeTypeView(_cVoucherId, "Order voucher", state[2], AttributeValueRestrictionsEnum.Mandatory, 1, VoucherLength(customer), CharacterCasingEnum.ToUpper));
            }
            return types.ToArray();
        }

        private static int VoucherLength(XElement customer)
        {
            int length;
            return int.TryParse(CustomerData.Attr(customer, "VoucherLength"), out length) ? length : 20;
        }

        public ValidationView ValidateTransactionB2BCustomerModification(LoginView login, ShiftView shift, TransactionView transaction, B2BCustomerView b2bCustomer, PriceCategoryView priceCategory, string voucherId)
        {
            ValidationView validation = GetTransactionPriceCategoryModificationRight(login, shift, transaction);
            if (!validation.Value)
            {
                return validation;
            }
            validation = ValidateB2BCustomer(login, shift, transaction, null, b2bCustomer);
            if (!validation.Value)
            {
                return validation;
            }
            XElement customer = b2bCustomer == null ? null : CustomerData.Find("B2BCustomers", b2bCustomer.Id);
            if (priceCategory == null || !PriceCategories(login, customer).Any(p => p.Id == priceCategory.Id))
            {
                return new ValidationView(false, "Choose a price category of the customer.");
            }
            if (CustomerData.Flag(customer, "MustUseOrderVoucher"))
            {
                if (string.IsNullOrEmpty(voucherId))
                {
                    return new ValidationView(false, CustomerData.Attr(customer, "Name") + " pays with order vouchers: enter the voucher.");
                }
                if (voucherId.Length > VoucherLength(customer))
                {
                    return new ValidationView(false, "The order voucher has at most " + VoucherLength(customer) + " characters.");
                }
            }
            return new ValidationView(true);
        }

        /// <summary>Writes the new customer, price category and voucher to the closed sale and its lines; returns the changed sale (null when refused).</summary>
        public TransactionView ModifyTransactionB2BCustomer(LoginView login, ShiftView shift, TransactionView transaction, B2BCustomerView b2bCustomer, PriceCategoryView priceCategory, string voucherId)
        {
            if (!ValidateTransactionB2BCustomerModification(login, shift, transaction, b2bCustomer, priceCategory, voucherId).Value)
            {
                return null;
            }
            XElement element = TransactionServiceManager.Find(transaction);
            element.SetAttributeValue("B2BCustomerId", b2bCustomer == null ? null : b2bCustomer.Id);
            element.SetAttributeValue("PriceCategoryId", priceCategory.Id);
            element.SetAttributeValue("VoucherId", b2bCustomer != null && b2bCustomer.MustUseOrderVoucher ? voucherId : null);
            foreach (XElement line in SaleLines(transaction.Id))
            {
                line.SetAttributeValue("PriceCategoryId", priceCategory.Id);
            }
            SalesStore.Changed();
            lock (_modifications)
            {
                _modifications.Remove(transaction.Id);
            }
            return TransactionServiceManager.ToView(element);
        }

        #endregion
    }
}
