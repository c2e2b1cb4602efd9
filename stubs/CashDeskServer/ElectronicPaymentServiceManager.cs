// Stand-in for the back-office server: card payments on the payment terminal (start, check, cancel),
// driven through the payment terminal stand-in (stubs/Devices/PaymentTerminal.cs).
using System;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    public enum ElectronicPaymentStatusEnum
    {
        None,
        Pending,
        Success,
        Fail,
        Cancel,
        Busy
    }

    /// <summary>The terminal's answer about one card payment.</summary>
    [Serializable]
    public class ElectronicPaymentView : BaseView
    {
        public ElectronicPaymentStatusEnum Status { get; set; }
        public string Message { get; set; }
        public string PaymentOperationId { get; set; }
    }

    public class ElectronicPaymentServiceManager
    {
        private static readonly ElectronicPaymentServiceManager _myInstance = new ElectronicPaymentServiceManager();

        public static ElectronicPaymentServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        private static ElectronicPaymentView Answer(string reference, string status, string message, PaymentOperationView paymentOperation)
        {
            ElectronicPaymentView view = new ElectronicPaymentView();
            view.Id = reference;
            view.StringRepresentation = reference;
            view.Status = (ElectronicPaymentStatusEnum)Enum.Parse(typeof(ElectronicPaymentStatusEnum), status);
            view.Message = message;
            view.PaymentOperationId = paymentOperation == null ? null : paymentOperation.Id;
            return view;
        }

        /// <summary>Connects the terminal when a payment type uses it, on the channel of the payment terminal configuration.</summary>
        public ValidationView InitPaymentTerminal(LoginView login)
        {
            XElement terminalType = null;
            foreach (XElement type in DataStore.Items("PaymentTypes"))
            {
                if (SalesStore.Bool(type, "Terminal"))
                {
                    terminalType = type;
                }
            }
            if (terminalType == null)
            {
                return ValidationView.Ok();
            }
            XElement configuration = null;
            foreach (XElement e in DataStore.Items("PaymentTerminalConfigurations"))
            {
                if (configuration == null || SalesStore.Str(e, "CashDeskId") == BackOfficeData.CashDeskId)
                {
                    configuration = e;
                }
            }
            XElement settings = DataStore.Section("PaymentTerminal");
            string channel = SalesStore.Str(configuration, "CommunicationChannel") ?? SalesStore.Str(settings, "CommunicationChannel");
            string deviceId = SalesStore.Str(configuration, "DeviceId") ?? SalesStore.Str(settings, "DeviceId");
            string message;
            return PaymentTerminal.Initialize(channel, deviceId, out message) ? ValidationView.Ok() : ValidationView.Fail(message);
        }

        /// <summary>Sends a card payment to the terminal; payments of other types need no terminal work (status None).</summary>
        public ElectronicPaymentView StartPayment(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation)
        {
            XElement type = paymentOperation == null ? null : SalesStore.Item("PaymentTypes", paymentOperation.PaymentTypeId);
            if (type == null || !SalesStore.Bool(type, "Terminal"))
            {
                return Answer(null, "None", null, paymentOperation);
            }
            string status;
            string message;
            string reference = PaymentTerminal.Start(paymentOperation.Amount, paymentOperation.CurrencyId ?? ProductOperationServiceManager.MainCurrencyId(), out status, out message);
            return Answer(reference, status, message, paymentOperation);
        }

        /// <summary>Asks the terminal again; a successful payment keeps the terminal's reference.</summary>
        public ElectronicPaymentView CheckPayment(LoginView login, ShiftView shift, TransactionView transaction, PaymentOperationView paymentOperation, ElectronicPaymentView payment)
        {
            if (payment == null || payment.Status == ElectronicPaymentStatusEnum.None)
            {
                return payment;
            }
            string message;
            string status = PaymentTerminal.Check(payment.Id, out message);
            if (status == PaymentTerminal.Success && paymentOperation != null)
            {
                XElement stored = SalesStore.Item("PaymentOperations", paymentOperation.Id);
                if (stored != null)
                {
                    SalesStore.Set(stored, "TerminalReference", payment.Id);
                    SalesStore.Changed();
                }
            }
            return Answer(payment.Id, status, message, paymentOperation);
        }

        public ValidationView CancelPayment(LoginView login, ShiftView shift, TransactionView transaction, ElectronicPaymentView payment)
        {
            if (payment != null && payment.Id != null)
            {
                PaymentTerminal.CancelPayment(payment.Id);
                payment.Status = ElectronicPaymentStatusEnum.Cancel;
            }
            return ValidationView.Ok();
        }
    }
}
