// Stand-in for the back-office server: the attributes of a whole transaction (types from the data file,
// values kept on the transaction).
using System.Linq;
using System.Xml.Linq;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    public class TransactionAdditionalDataServiceManager
    {
        private static readonly TransactionAdditionalDataServiceManager _myInstance = new TransactionAdditionalDataServiceManager();

        public static TransactionAdditionalDataServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        /// <summary>The types, each with the value the transaction holds already as its default (so a later line keeps it).</summary>
        public AttributeTypeView[] GetTransactionAttributeTypes(LoginView login, ShiftView shift, TransactionView transaction)
        {
            AttributeView[] values = GetTransactionAttributes(login, shift, transaction);
            return SalesStore.AttributeTypes("Transaction").Select(SalesStore.AttributeType).Select(type =>
            {
                AttributeView held = values.FirstOrDefault(v => v.AttributeTypeId == type.Id && !string.IsNullOrEmpty(v.Value as string));
                if (held != null)
                {
                    type.DefaultValue = held.Value;
                }
                return type;
            }).ToArray();
        }

        public AttributeView[] GetTransactionAttributes(LoginView login, ShiftView shift, TransactionView transaction)
        {
            return SalesStore.Attributes(TransactionServiceManager.Find(transaction), null);
        }

        public ValidationView ValidateTransactionAttribute(LoginView login, ShiftView shift, TransactionView transaction, AttributeView attribute)
        {
            if (TransactionServiceManager.Find(transaction) == null)
            {
                return ValidationView.Fail("The transaction is unknown.");
            }
            if (attribute == null)
            {
                return ValidationView.Fail("No value.");
            }
            XElement type = SalesStore.AttributeTypes("Transaction").FirstOrDefault(t => SalesStore.Str(t, "Id") == attribute.AttributeTypeId);
            string problem = SalesStore.CheckValue(SalesStore.AttributeType(type), attribute.Value);
            return problem == null ? ValidationView.Ok() : ValidationView.Fail(problem);
        }

        public ValidationView AddTransactionAttribute(LoginView login, ShiftView shift, TransactionView transaction, AttributeView attribute)
        {
            ValidationView validation = ValidateTransactionAttribute(login, shift, transaction, attribute);
            if (!validation.Value)
            {
                return validation;
            }
            SalesStore.SetAttribute(TransactionServiceManager.Find(transaction), attribute, 0);
            SalesStore.Changed();
            return ValidationView.Ok();
        }
    }
}
