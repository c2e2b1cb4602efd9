// Stand-in for the back-office server: payment types (cash, card through the terminal, invoice, a second
// currency) with their rounding rules, payment operations, mandatory payments, refund preference and the
// payment report.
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
    [Serializable]
    public class PaymentTypeView : BaseView
    {
        public string CurrencyId { get; set; }
        public bool UseCashDrawer { get; set; }
        public bool UsePaymentTerminal { get; set; }
        public bool Invoice { get; set; }
        public decimal RoundingStep { get; set; }
    }

    [Serializable]
    public class PaymentOperationView : BaseView
    {
        public string TransactionId { get; set; }
        public string PaymentTypeId { get; set; }
        public string CurrencyId { get; set; }
        public string B2CCustomerId { get; set; }
        public decimal Amount { get; set; }
        public decimal AmountInMainCurrency { get; set; }
        public decimal AmountDifferenceInMainCurrency { get; set; }
        public bool MandatoryPayment { get; set; }
    }

    [Serializable]
    public class RefundPreferenceView
    {
        public bool AutomaticRefund { get; set; }
        public PaymentTypeView RefundPaymentType { get; set; }
    }

    public class PaymentOperationServiceManager
    {
        private static readonly PaymentOperationServiceManager _myInstance = new PaymentOperationServiceManager();

        public static PaymentOperationServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        internal static PaymentTypeView ToView(XElement e)
        {
            if (e == null)
            {
                return null;
            }
            PaymentTypeView view = new PaymentTypeView();
            view.Id = SalesStore.Str(e, "Id");
            view.StringRepresentation = SalesStore.Name(e);
            view.CurrencyId = SalesStore.Str(e, "CurrencyId") ?? ProductOperationServiceManager.MainCurrencyId();
            view.UseCashDrawer = SalesStore.Bool(e, "CashDrawer");
            view.UsePaymentTerminal = SalesStore.Bool(e, "Terminal");
            view.Invoice = SalesStore.Bool(e, "Invoice");
            view.RoundingStep = SalesStore.Dec(e, "RoundingStep");
            return view;
        }

        /// <summary>Rate of a currency: how much of the main currency one unit is worth (Rate attribute of the currency, 1 for the main one).</summary>
        internal static decimal Rate(string currencyId)
        {
            XElement currency = SalesStore.Item("Currencies", currencyId);
            decimal rate = SalesStore.Dec(currency, "Rate");
            return currency == null || rate == 0m ? 1m : rate;
        }

        internal static decimal ToMainCurrency(decimal amount, string currencyId)
        {
            return Math.Round(amount * Rate(currencyId), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>The amount still due on the transaction in the main currency (negative when money is to be given back).</summary>
        internal static decimal Remaining(TransactionView transaction)
        {
            if (transaction == null)
            {
                return 0m;
            }
            return TransactionServiceManager.Lines(transaction.Id).Sum(l => ProductOperationServiceManager.SignedAmount(l)) + Tips(transaction.Id)
                - TransactionServiceManager.Payments(transaction.Id).Sum(p => SalesStore.Dec(p, "AmountInMainCurrency") + SalesStore.Dec(p, "AmountDifferenceInMainCurrency"));
        }

        /// <summary>Tips added to card payments (main currency): paid, but not part of the sale.</summary>
        internal static decimal Tips(string transactionId)
        {
            return TransactionServiceManager.Payments(transactionId)
                .Sum(p => p.Elements("Attribute").Where(a => SalesStore.Str(a, "TypeId") == "Tip").Sum(a => ToMainCurrency(SalesStore.Dec(a, "Value"), SalesStore.Str(p, "CurrencyId"))));
        }

        public PaymentTypeView GetPaymentType(LoginView login, string id)
        {
            return ToView(SalesStore.Item("PaymentTypes", id));
        }

        public PaymentTypeView[] GetPaymentTypes(LoginView login, ShiftView shift, TransactionView transaction)
        {
            return DataStore.Items("PaymentTypes").Select(ToView).ToArray();
        }

        public PaymentTypeView GetPreferredPaymentType(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation)
        {
            decimal remaining = Remaining(transaction);
            IEnumerable<XElement> types = DataStore.Items("PaymentTypes").Where(t => remaining >= 0m || SalesStore.Bool(t, "Refund"));
            return ToView(types.FirstOrDefault(t => SalesStore.Bool(t, "Preferred")) ?? types.FirstOrDefault());
        }

        /// <summary>The cash payment type of a currency (the id given, else the main currency).</summary>
        public PaymentTypeView GetPaymentTypeForCash(LoginView login, ShiftView shift, TransactionView transaction, string currencyId)
        {
            string currency = SalesStore.Item("Currencies", currencyId) != null ? currencyId : ProductOperationServiceManager.MainCurrencyId();
            return ToView(DataStore.Items("PaymentTypes").FirstOrDefault(t => SalesStore.Bool(t, "CashDrawer")
                && (SalesStore.Str(t, "CurrencyId") ?? ProductOperationServiceManager.MainCurrencyId()) == currency));
        }

        public PaymentTypeView GetPaymentTypeForCreditCard(LoginView login, ShiftView shift, TransactionView transaction, string paymentTypeId)
        {
            XElement chosen = SalesStore.Item("PaymentTypes", paymentTypeId);
            return ToView(chosen != null && SalesStore.Bool(chosen, "Terminal") ? chosen : DataStore.Items("PaymentTypes").FirstOrDefault(t => SalesStore.Bool(t, "Terminal")));
        }

        /// <summary>
        /// A payment type is usable when known; an invoice needs a B2B customer; money is given back only with refundable
        /// types (a type the sale already holds a payment of stays usable, so that its payments are listed while money is
        /// due back); card and invoice payments can't exceed the amount due.
        /// </summary>
        public ValidationView ValidatePaymentType(LoginView login, ShiftView shift, TransactionView transaction, PaymentTypeView paymentType)
        {
            XElement type = paymentType == null ? null : SalesStore.Item("PaymentTypes", paymentType.Id);
            if (type == null)
            {
                return ValidationView.Fail("Choose a payment type.");
            }
            if (SalesStore.Bool(type, "Invoice") && (transaction == null || SalesStore.Item("B2BCustomers", transaction.B2BCustomerId) == null))
            {
                return ValidationView.Fail(SalesStore.Name(type) + " needs a B2B customer on the transaction.");
            }
            if (Remaining(transaction) < 0m && !SalesStore.Bool(type, "Refund")
                && !TransactionServiceManager.Payments(transaction.Id).Any(p => SalesStore.Str(p, "PaymentTypeId") == paymentType.Id))
            {
                return ValidationView.Fail("Money can't be given back by " + SalesStore.Name(type) + ".");
            }
            return ValidationView.Ok();
        }

        /// <summary>
        /// Rounds the payment to its type's rounding step, computes the main-currency amount, and books the rounding
        /// difference when the payment settles the amount due. Card and invoice payments may not exceed the amount due.
        /// </summary>
        public ValidationView ApplyPaymentOperationRoundingRules(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation, decimal remainingInMainCurrency)
        {
            if (paymentOperation == null)
            {
                return ValidationView.Fail("No payment.");
            }
            XElement type = SalesStore.Item("PaymentTypes", paymentOperation.PaymentTypeId);
            if (type == null)
            {
                paymentOperation.AmountInMainCurrency = paymentOperation.Amount;
                paymentOperation.AmountDifferenceInMainCurrency = 0m;
                return ValidationView.Ok();
            }
            string currencyId = SalesStore.Str(type, "CurrencyId") ?? ProductOperationServiceManager.MainCurrencyId();
            decimal step = SalesStore.Dec(type, "RoundingStep");
            if (step > 0m)
            {
                paymentOperation.Amount = Math.Round(paymentOperation.Amount / step, MidpointRounding.AwayFromZero) * step;
            }
            paymentOperation.CurrencyId = currencyId;
            paymentOperation.AmountInMainCurrency = ToMainCurrency(paymentOperation.Amount, currencyId);
            decimal difference = remainingInMainCurrency - paymentOperation.AmountInMainCurrency;
            decimal stepInMain = step > 0m ? step * Rate(currencyId) : 0.01m;
            paymentOperation.AmountDifferenceInMainCurrency = Math.Abs(difference) < stepInMain && difference != 0m ? difference : 0m;
            bool noOverpayment = SalesStore.Bool(type, "Terminal") || SalesStore.Bool(type, "Invoice");
            if (noOverpayment && remainingInMainCurrency >= 0m && paymentOperation.AmountInMainCurrency > remainingInMainCurrency)
            {
                return ValidationView.Fail(SalesStore.Name(type) + " can't pay more than the amount due.");
            }
            return ValidationView.Ok();
        }

        /// <summary>A B2B customer with a mandatory payment type pays the whole amount due that way; null when there is none.</summary>
        public PaymentOperationView[] GetMandatoryPaymentOperations(LoginView login, ShiftView shift, TransactionView transaction)
        {
            XElement customer = transaction == null ? null : SalesStore.Item("B2BCustomers", transaction.B2BCustomerId);
            XElement type = SalesStore.Item("PaymentTypes", SalesStore.Str(customer, "MandatoryPaymentTypeId"));
            decimal remaining = Remaining(transaction);
            if (type == null || remaining <= 0m
                || TransactionServiceManager.Payments(transaction.Id).Any(p => SalesStore.Str(p, "PaymentTypeId") == SalesStore.Str(type, "Id")))
            {
                return null;
            }
            PaymentOperationView payment = new PaymentOperationView();
            payment.PaymentTypeId = SalesStore.Str(type, "Id");
            payment.StringRepresentation = SalesStore.Name(type);
            payment.Amount = remaining / Rate(SalesStore.Str(type, "CurrencyId"));
            payment.MandatoryPayment = true;
            ApplyPaymentOperationRoundingRules(login, shift, transaction, payment, remaining);
            return new[] { payment };
        }

        /// <summary>Money to give back is refunded automatically in the transaction's first refundable payment type (cash).</summary>
        public RefundPreferenceView GetRefundPreference(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation)
        {
            RefundPreferenceView preference = new RefundPreferenceView();
            if (Remaining(transaction) >= 0m)
            {
                return preference;
            }
            XElement refund = DataStore.Items("PaymentTypes").FirstOrDefault(t => SalesStore.Bool(t, "Refund") && SalesStore.Str(t, "CurrencyId") == null)
                ?? DataStore.Items("PaymentTypes").FirstOrDefault(t => SalesStore.Bool(t, "Refund"));
            preference.AutomaticRefund = refund != null;
            preference.RefundPaymentType = ToView(refund);
            return preference;
        }

        public PaymentOperationView GetPaymentOperation(string id)
        {
            return TransactionServiceManager.ToPayment(SalesStore.Item("PaymentOperations", id));
        }

        public ReportDocument GetPaymentReport(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation)
        {
            ReportDocument report = new ReportDocument();
            XElement payment = paymentOperation == null ? null : SalesStore.Item("PaymentOperations", paymentOperation.Id);
            if (payment == null)
            {
                return report;
            }
            report.SummaryInfo.ReportTitle = "Payment " + paymentOperation.Id;
            report.Lines.Add(SalesStore.Str(payment, "StringRepresentation") + "   " + SalesStore.Money(SalesStore.Dec(payment, "Amount")) + " " + SalesStore.Currency(SalesStore.Str(payment, "CurrencyId")));
            report.Lines.Add("In main currency " + SalesStore.Money(SalesStore.Dec(payment, "AmountInMainCurrency"))
                + "   Rounding " + SalesStore.Money(SalesStore.Dec(payment, "AmountDifferenceInMainCurrency")));
            report.Lines.Add("Date " + SalesStore.Date(payment, "Date").ToString("g", CultureInfo.InvariantCulture) + "   Transaction:" + SalesStore.Str(payment, "TransactionId"));
            if (SalesStore.Str(payment, "TerminalReference") != null)
            {
                report.Lines.Add("Terminal reference " + SalesStore.Str(payment, "TerminalReference"));
            }
            foreach (AttributeView attribute in SalesStore.Attributes(payment, null))
            {
                report.Lines.Add(TransactionServiceManager.AttributeText(attribute));
            }
            return report;
        }

        public ReportDocument GetLinkedReportDocument(LoginView login, ShiftView shift, EventArgs e)
        {
            return TransactionServiceManager.LinkedReport(login, shift, e);
        }
    }
}
