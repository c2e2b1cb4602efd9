// Stand-in for the back-office server: the data a B2B customer asks for at each sale (e.g. his cost centre),
// described by the <AttributeType/> children of his B2BCustomers item and stored on the sale as
// <Attribute TypeId Index Value/> children of its Transactions item.
using System.Linq;
using System.Xml.Linq;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    public class B2BCustomerAdditionalDataServiceManager
    {
        private static readonly B2BCustomerAdditionalDataServiceManager _myInstance = new B2BCustomerAdditionalDataServiceManager();

        public static B2BCustomerAdditionalDataServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        private static XElement Customer(B2BCustomerView b2bCustomer)
        {
            return b2bCustomer == null ? null : CustomerData.Find("B2BCustomers", b2bCustomer.Id);
        }

        public AttributeTypeView[] GetB2BCustomerAttributeTypes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, B2BCustomerView b2bCustomer)
        {
            XElement customer = Customer(b2bCustomer);
            return customer == null ? new AttributeTypeView[0] : customer.Elements("AttributeType").Select(e => CustomerData.AttributeType(e, null)).ToArray();
        }

        /// <summary>The values of the customer's data for the sale: the ones stored on it, else the defaults.</summary>
        public AttributeView[] GetB2BCustomerAttributes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, B2BCustomerView b2bCustomer)
        {
            XElement element = TransactionServiceManager.Find(transaction);
            return GetB2BCustomerAttributeTypes(login, shift, transaction, productOperation, b2bCustomer).Select(type =>
            {
                XElement stored = element == null ? null : element.Elements("Attribute").FirstOrDefault(a => CustomerData.Attr(a, "TypeId") == type.Id);
                object value = stored != null ? CustomerData.Attr(stored, "Value") : type.DefaultValue;
                return new AttributeView(type.Id, type.StringRepresentation, type.Id, value, 0);
            }).ToArray();
        }

        public ValidationView ValidateB2BCustomerAttribute(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, B2BCustomerView b2bCustomer, AttributeView attribute)
        {
            AttributeTypeView type = attribute == null ? null
                : GetB2BCustomerAttributeTypes(login, shift, transaction, productOperation, b2bCustomer).FirstOrDefault(t => t.Id == attribute.AttributeTypeId);
            if (type == null)
            {
                return new ValidationView(false, "The B2B customer asks for no such data.");
            }
            string reason = CustomerData.Check(type, attribute.Value);
            return reason == null ? new ValidationView(true) : new ValidationView(false, reason);
        }

        /// <summary>Stores the value on the sale (replacing an earlier one of the same kind).</summary>
        public ValidationView AddB2BCustomerAttribute(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, B2BCustomerView b2bCustomer, AttributeView attribute)
        {
            ValidationView validation = ValidateB2BCustomerAttribute(login, shift, transaction, productOperation, b2bCustomer, attribute);
            XElement element = TransactionServiceManager.Find(transaction);
            if (!validation.Value || element == null)
            {
                return element == null ? new ValidationView(false, "The transaction is unknown.") : validation;
            }
            element.Elements("Attribute").Where(a => CustomerData.Attr(a, "TypeId") == attribute.AttributeTypeId).Remove();
            element.Add(new XElement("Attribute", new XAttribute("TypeId", attribute.AttributeTypeId), new XAttribute("Index", 0),
                new XAttribute("Value", CustomerData.IdOf(attribute.Value) ?? string.Empty)));
            SalesStore.Changed();
            return validation;
        }
    }
}
