// Stand-in for the back-office server: the additional data of a payment: its attributes (types per payment
// type from the data file) and a tip added to a card payment.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    /// <summary>
    /// Keeps a payment's attributes and tip on its element in PaymentOperations. While the payment
    /// is not stored yet, they go on a detached Pending element held in a weak table keyed by the
    /// view object, and Pending lets other code read that element. An attribute type applies when
    /// its PaymentTypeIds list allows the payment's type. A payment type with VariationMax offers a
    /// Tip from 0 up to that value. SetPaymentAmountVariation adds the tip to Amount, recomputes
    /// AmountInMainCurrency and stores the tip as a Tip attribute.
    /// </summary>
    public class PaymentAdditionalDataServiceManager
    {
        private static readonly PaymentAdditionalDataServiceManager _myInstance = new PaymentAdditionalDataServiceManager();
        private static readonly ConditionalWeakTable<PaymentOperationView, XElement> _pending = new ConditionalWeakTable<PaymentOperationView, XElement>();

        public static PaymentAdditionalDataServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        internal static XElement Pending(PaymentOperationView paymentOperation)
        {
            XElement pending;
            return paymentOperation != null && _pending.TryGetValue(paymentOperation, out pending) ? pending : null;
        }

        private static XElement Holder(PaymentOperationView paymentOperation)
        {
            return SalesStore.Item("PaymentOperations", paymentOperation.Id) ?? _pending.GetValue(paymentOperation, p => new XElement("Pending"));
        }

        private static IEnumerable<XElement> TypesFor(PaymentOperationView paymentOperation)
        {
            return SalesStore.AttributeTypes("Payment").Where(t => paymentOperation != null && SalesStore.ListAllows(t, "PaymentTypeIds", paymentOperation.PaymentTypeId));
        }

        public AttributeTypeView[] GetPaymentAttributeTypes(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation)
        {
            return TypesFor(paymentOperation).Select(SalesStore.AttributeType).ToArray();
        }

        public AttributeView[] GetPaymentAttributes(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation)
        {
            return paymentOperation == null ? new AttributeView[0] : SalesStore.Attributes(Holder(paymentOperation), null);
        }

        public ValidationView ValidatePaymentAttribute(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation, AttributeView attribute)
        {
            if (attribute == null)
            {
                return ValidationView.Fail("No value.");
            }
            string problem = SalesStore.CheckValue(SalesStore.AttributeType(TypesFor(paymentOperation).FirstOrDefault(t => SalesStore.Str(t, "Id") == attribute.AttributeTypeId)), attribute.Value);
            return problem == null ? ValidationView.Ok() : ValidationView.Fail(problem);
        }

        public ValidationView AddPaymentAttribute(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation, AttributeView attribute)
        {
            ValidationView validation = ValidatePaymentAttribute(login, shift, transaction, paymentOperation, attribute);
            if (!validation.Value)
            {
                return validation;
            }
            SalesStore.SetAttribute(Holder(paymentOperation), attribute, 0);
            SalesStore.Changed();
            return ValidationView.Ok();
        }

        /// <summary>Payment types with a VariationMax let the cashier add a tip (up to that amount) to the payment.</summary>
        public NumericAttributeTypeView GetPaymentAmountVariationType(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation)
        {
            XElement type = paymentOperation == null ? null : SalesStore.Item("PaymentTypes", paymentOperation.PaymentTypeId);
            if (type == null || SalesStore.Str(type, "VariationMax") == null)
            {
                return null;
            }
            NumericAttributeTypeView variation = new NumericAttributeTypeView();
            variation.Id = "Tip";
            variation.StringRepresentation = "Tip";
            variation.NumericType = NumericAttributeTypeEnum.Decimal;
            variation.MinValue = 0m;
            variation.MaxValue = SalesStore.Dec(type, "VariationMax");
            variation.DefaultValue = 0m;
            return variation;
        }

        public ValidationView SetPaymentAmountVariation(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation, AttributeView attribute)
        {
            NumericAttributeTypeView type = GetPaymentAmountVariationType(login, shift, transaction, paymentOperation);
            if (type == null)
            {
                return ValidationView.Fail("This payment type takes no tip.");
            }
            if (attribute == null || attribute.Value == null)
            {
                return ValidationView.Ok();
            }
            string problem = SalesStore.CheckValue(type, attribute.Value);
            if (problem != null)
            {
                return ValidationView.Fail(problem);
            }
            decimal tip = attribute.Value is string ? decimal.Parse((string)attribute.Value, CultureInfo.InvariantCulture) : Convert.ToDecimal(attribute.Value, CultureInfo.InvariantCulture);
            paymentOperation.Amount += tip;
            paymentOperation.AmountInMainCurrency = PaymentOperationServiceManager.ToMainCurrency(paymentOperation.Amount, paymentOperation.CurrencyId);
            SalesStore.SetAttribute(Holder(paymentOperation), new AttributeView("Tip", "Tip", "Tip", tip, 0), 0);
            return ValidationView.Ok();
        }
    }
}
