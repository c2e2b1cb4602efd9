// Stand-in for the back-office server: B2C (private) customers and their families, kept in the data file's
// sections B2CCustomers (<B2CCustomer Id FirstName LastName EMail B2BCustomerId FamilyId Blocked/>) and
// Families (<Family Id Name><Member B2CCustomerId Role="Parent|Child"/></Family>); the mail text sent to a
// customer is the Body of section B2CMail ({0} = the customer's name). The preferred family and customer
// live in the login's session. Letters (<Letter Id Name Subject Body/>, {0} = the customer's name) are mailed
// to a customer, or to the customers of a mailing list (<MailingList Id Name LetterId B2CCustomerIds/>).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    [Serializable]
    public class B2CCustomerView : BaseView
    {
        public string FamilyId { get; set; }
        public string B2BCustomerId { get; set; }
    }

    [Serializable]
    public class FamilyView : BaseView
    {
    }

    public class B2CCustomerServiceManager
    {
        private static readonly B2CCustomerServiceManager _myInstance = new B2CCustomerServiceManager();

        public static B2CCustomerServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        internal static string Name(XElement customer)
        {
            return ((CustomerData.Attr(customer, "FirstName") ?? string.Empty) + " " + (CustomerData.Attr(customer, "LastName") ?? string.Empty)).Trim();
        }

        internal static B2CCustomerView View(XElement customer)
        {
            if (customer == null)
            {
                return null;
            }
            B2CCustomerView view = new B2CCustomerView();
            view.Id = CustomerData.Attr(customer, "Id");
            view.StringRepresentation = Name(customer);
            view.FamilyId = CustomerData.Attr(customer, "FamilyId");
            view.B2BCustomerId = CustomerData.Attr(customer, "B2BCustomerId");
            return view;
        }

        private static IEnumerable<XElement> FamiliesOf(string customerId)
        {
            return DataStore.Items("Families").Where(f => f.Elements("Member").Any(m => CustomerData.Attr(m, "B2CCustomerId") == customerId));
        }

        private static FamilyView Family(XElement family)
        {
            return family == null ? null : new FamilyView { Id = CustomerData.Attr(family, "Id"), StringRepresentation = CustomerData.Attr(family, "Name") };
        }

        public B2CCustomerView GetB2CCustomer(LoginView login, string id)
        {
            return View(CustomerData.Find("B2CCustomers", id));
        }

        /// <summary>The customer with its name only.</summary>
        public B2CCustomerView GetB2CCustomerShortView(LoginView login, string id)
        {
            XElement customer = CustomerData.Find("B2CCustomers", id);
            return customer == null ? null : new B2CCustomerView { Id = id, StringRepresentation = Name(customer) };
        }

        /// <summary>The customer whose customer card (attribute CardId) is the card, or null.</summary>
        public string GetB2CCustomerIdFromCardId(LoginView login, string cardId)
        {
            XElement customer = string.IsNullOrEmpty(cardId) ? null : DataStore.Items("B2CCustomers").FirstOrDefault(c => CustomerData.Attr(c, "CardId") == cardId);
            return customer == null ? null : CustomerData.Attr(customer, "Id");
        }

        /// <summary>The members of a family (null: of every family) with a role (Parent or Child; null: any), each once.</summary>
        public B2CCustomerView[] GetFamilyMembers(LoginView login, string familyId, string role)
        {
            IEnumerable<XElement> families = familyId == null ? DataStore.Items("Families") : DataStore.Items("Families").Where(f => CustomerData.Attr(f, "Id") == familyId);
            return families.SelectMany(f => f.Elements("Member"))
                .Where(m => role == null || CustomerData.Attr(m, "Role") == role)
                .Select(m => CustomerData.Attr(m, "B2CCustomerId")).Distinct()
                .Select(id => View(CustomerData.Find("B2CCustomers", id)))
                .Where(v => v != null).ToArray();
        }

        /// <summary>The customers that may be chosen: not blocked; with a B2B customer on the sale, only its own people and those without one.</summary>
        public B2CCustomerView[] GetB2CCustomers(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            string b2bCustomerId = transaction == null ? null : transaction.B2BCustomerId;
            return DataStore.Items("B2CCustomers")
                .Where(c => !CustomerData.Flag(c, "Blocked"))
                .Where(c => string.IsNullOrEmpty(b2bCustomerId) || string.IsNullOrEmpty(CustomerData.Attr(c, "B2BCustomerId")) || CustomerData.Attr(c, "B2BCustomerId") == b2bCustomerId)
                .Select(View).ToArray();
        }

        public ValidationView ValidateB2CCustomer(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, B2CCustomerView b2cCustomer)
        {
            if (b2cCustomer == null)
            {
                return new ValidationView(true);
            }
            XElement customer = CustomerData.Find("B2CCustomers", b2cCustomer.Id);
            if (customer == null)
            {
                return new ValidationView(false, "The private customer " + b2cCustomer.StringRepresentation + " is unknown.");
            }
            if (CustomerData.Flag(customer, "Blocked"))
            {
                return new ValidationView(false, "The private customer " + Name(customer) + " is blocked.");
            }
            return new ValidationView(true);
        }

        /// <summary>The customer chosen last in this login's session (kept for the next lines of the sale), or null.</summary>
        public B2CCustomerView GetPreferredB2CCustomer(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            XElement customer = CustomerData.Find("B2CCustomers", CustomerData.Preferred(login)[0]);
            return customer == null || CustomerData.Flag(customer, "Blocked") ? null : View(customer);
        }

        /// <summary>
        /// Without a customer: the session's family. With one: the session's family if he belongs to it, else his
        /// own preferred family, else the first family he belongs to.
        /// </summary>
        public FamilyView GetPreferredFamily(LoginView login, B2CCustomerView b2cCustomer)
        {
            string sessionFamilyId = CustomerData.Preferred(login)[1];
            if (b2cCustomer == null)
            {
                return Family(CustomerData.Find("Families", sessionFamilyId));
            }
            List<XElement> families = FamiliesOf(b2cCustomer.Id).ToList();
            XElement customer = CustomerData.Find("B2CCustomers", b2cCustomer.Id);
            XElement family = families.FirstOrDefault(f => CustomerData.Attr(f, "Id") == sessionFamilyId)
                ?? families.FirstOrDefault(f => CustomerData.Attr(f, "Id") == CustomerData.Attr(customer, "FamilyId"))
                ?? families.FirstOrDefault();
            return Family(family);
        }

        /// <summary>Makes the family the session's preferred one and, with a customer (who must belong to it), his own.</summary>
        public ValidationView SetPreferredFamily(LoginView login, B2CCustomerView b2cCustomer, string familyId)
        {
            XElement family = null;
            if (!string.IsNullOrEmpty(familyId))
            {
                family = CustomerData.Find("Families", familyId);
                if (family == null)
                {
                    return new ValidationView(false, "The family " + familyId + " is unknown.");
                }
            }
            string[] session = CustomerData.Preferred(login);
            if (b2cCustomer == null)
            {
                session[0] = null;
                session[1] = family == null ? null : familyId;
                return new ValidationView(true);
            }
            XElement customer = CustomerData.Find("B2CCustomers", b2cCustomer.Id);
            if (customer == null)
            {
                return new ValidationView(false, "The private customer " + b2cCustomer.StringRepresentation + " is unknown.");
            }
            if (family != null && !FamiliesOf(b2cCustomer.Id).Contains(family))
            {
                return new ValidationView(false, Name(customer) + " does not belong to the family " + CustomerData.Attr(family, "Name") + ".");
            }
            session[0] = b2cCustomer.Id;
            session[1] = family == null ? null : familyId;
            if (CustomerData.Attr(customer, "FamilyId") != (family == null ? null : familyId))
            {
                customer.SetAttributeValue("FamilyId", family == null ? null : familyId);
                SalesStore.Changed();
            }
            return new ValidationView(true);
        }

        /// <summary>The private customers of a sale (of its lines, its payments and its order): the invoice addressees to choose from.</summary>
        public ListAttributeTypeView GetTransactionB2CCustomers(LoginView login, ShiftView shift, TransactionView transaction)
        {
            List<string> ids = new List<string>();
            if (transaction != null)
            {
                ProductOperationView[] productOperations = TransactionServiceManager.MyInstance.GetProductOperations(login, shift, transaction);
                if (productOperations != null)
                {
                    ids.AddRange(productOperations.Where(p => p != null).Select(p => p.B2CCustomerId));
                }
                PaymentOperationView[] paymentOperations = TransactionServiceManager.MyInstance.GetPaymentOperations(login, shift, transaction);
                if (paymentOperations != null)
                {
                    ids.AddRange(paymentOperations.Where(p => p != null).Select(p => p.B2CCustomerId));
                }
                OrderView order = OrderServiceManager.MyInstance.GetOrder(login, transaction.OrderId);
                if (order != null)
                {
                    ids.Add(order.B2CCustomerId);
                }
                ids.AddRange(DataStore.Items("Orders").Where(o => CustomerData.Attr(o, "TransactionId") == transaction.Id).Select(o => CustomerData.Attr(o, "B2CCustomerId")));
            }
            ListItemView[] list = ids.Where(i => !string.IsNullOrEmpty(i)).Distinct()
                .Select(i => CustomerData.Find("B2CCustomers", i)).Where(c => c != null)
                .Select(c => new ListItemView(CustomerData.Attr(c, "Id"), Name(c))).ToArray();
            return new ListAttributeTypeView("B2CCustomer", "Private customer", list.FirstOrDefault(), AttributeValueRestrictionsEnum.None, list, false, false, null);
        }

        /// <summary>The customer's mail address and the text of a mail to him (null when he has no address).</summary>
        public EMailView GetB2CMail(LoginView login, string id)
        {
            XElement customer = CustomerData.Find("B2CCustomers", id);
            string address = CustomerData.Attr(customer, "EMail");
            if (string.IsNullOrEmpty(address))
            {
                return null;
            }
            string body = CustomerData.Attr(DataStore.Section("B2CMail"), "Body") ?? "{0}";
            return new EMailView { AddressTo = address, Email = address, Body = string.Format(body.Replace("\\n", Environment.NewLine), Name(customer)) };
        }

        public ShortView[] GetLetters(LoginView login)
        {
            return DataStore.Items("Letters").Select(e => new ShortView(CustomerData.Attr(e, "Id"), CustomerData.Attr(e, "Name"), CustomerData.Attr(e, "Subject"))).ToArray();
        }

        public ShortView[] GetMailingLists(LoginView login)
        {
            return DataStore.Items("MailingLists").Select(e => new ShortView(CustomerData.Attr(e, "Id"), CustomerData.Attr(e, "Name"), CustomerData.Attr(e, "Name"))).ToArray();
        }

        /// <summary>The letter as a mail to the customer (null when he has no address or the letter is unknown).</summary>
        public EMailView GetLetterMail(LoginView login, string letterId, string b2cCustomerId)
        {
            XElement letter = CustomerData.Find("Letters", letterId);
            EMailView mail = letter == null ? null : GetB2CMail(login, b2cCustomerId);
            if (mail != null)
            {
                mail.Subject = CustomerData.Attr(letter, "Subject");
                mail.Body = string.Format((CustomerData.Attr(letter, "Body") ?? "{0}").Replace("\\n", Environment.NewLine), Name(CustomerData.Find("B2CCustomers", b2cCustomerId)));
            }
            return mail;
        }

        /// <summary>The mailing list's letter as a mail to each of its customers who has an address.</summary>
        public EMailView[] GetMailingListMails(LoginView login, string mailingListId)
        {
            XElement list = CustomerData.Find("MailingLists", mailingListId);
            return CustomerData.Ids(list, "B2CCustomerIds").Select(id => GetLetterMail(login, CustomerData.Attr(list, "LetterId"), id)).Where(m => m != null).ToArray();
        }
    }
}
