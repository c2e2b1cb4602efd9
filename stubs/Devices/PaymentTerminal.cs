// Stand-in for the payment terminal (card payments): a payment answers Pending on its first check and then
// Success; an amount above the limit of the data file's PaymentTerminal section (attribute Limit) is
// refused; a payment started while another one is open answers Busy; a cancelled payment answers Cancel.
// The attribute NextAnswer of that section (Fail, Busy or Cancel) forces the next payment's answer once.
// Everything asked is written to the device log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace CashDeskStandIns
{
    public static class PaymentTerminal
    {
        public const string Pending = "Pending";
        public const string Success = "Success";
        public const string Fail = "Fail";
        public const string Busy = "Busy";
        public const string Cancel = "Cancel";

        private class Payment
        {
            public decimal Amount;
            public string Currency;
            public int Checks;
            public string Status;
        }

        private static readonly Dictionary<string, Payment> _payments = new Dictionary<string, Payment>();
        private static readonly object _lock = new object();
        private static string _openReference;
        private static int _counter;

        public static bool IsInitialized { get; private set; }

        /// <summary>Connects the terminal on the configured channel; false (and a reason) when none is configured.</summary>
        public static bool Initialize(string channel, string deviceId, out string message)
        {
            message = null;
            DeviceLog.Write("PaymentTerminal", "initialize channel=" + channel + " device=" + deviceId);
            if (string.IsNullOrEmpty(channel))
            {
                message = "The payment terminal has no communication channel configured.";
                return false;
            }
            IsInitialized = true;
            return true;
        }

        private static XElement Settings
        {
            get { return DataStore.Section("PaymentTerminal"); }
        }

        /// <summary>Starts a payment; returns its reference and the first answer (Pending, Busy or Fail).</summary>
        public static string Start(decimal amount, string currency, out string status, out string message)
        {
            lock (_lock)
            {
                message = null;
                string reference = "T" + DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture) + "-" + (++_counter).ToString(CultureInfo.InvariantCulture);
                DeviceLog.Write("PaymentTerminal", "start " + reference + " amount=" + amount.ToString("0.00", CultureInfo.InvariantCulture) + " " + currency);
                string forced = (string)Settings.Attribute("NextAnswer");
                if (forced != null)
                {
                    Settings.SetAttributeValue("NextAnswer", null);
                }
                decimal limit;
                bool hasLimit = decimal.TryParse((string)Settings.Attribute("Limit"), NumberStyles.Number, CultureInfo.InvariantCulture, out limit);
                Payment payment = new Payment { Amount = amount, Currency = currency, Status = Pending };
                if (forced == Busy || (_openReference != null && _payments[_openReference].Status == Pending))
                {
                    status = Busy;
                    message = "Another payment is still open on the terminal.";
                    if (_openReference != null)
                    {
                        reference = _openReference;
                    }
                    DeviceLog.Write("PaymentTerminal", "answer " + reference + " " + status);
                    return reference;
                }
                if (forced == Fail || (hasLimit && Math.Abs(amount) > limit))
                {
                    payment.Status = Fail;
                    message = "The terminal refused the amount.";
                }
                else if (forced == Cancel)
                {
                    payment.Status = Cancel;
                    message = "The customer cancelled the payment on the terminal.";
                }
                _payments[reference] = payment;
                if (payment.Status == Pending)
                {
                    _openReference = reference;
                }
                status = payment.Status == Pending ? Pending : payment.Status;
                DeviceLog.Write("PaymentTerminal", "answer " + reference + " " + status);
                return reference;
            }
        }

        /// <summary>Pending on the first check, then Success (or the payment's final answer).</summary>
        public static string Check(string reference, out string message)
        {
            lock (_lock)
            {
                message = null;
                Payment payment;
                if (reference == null || !_payments.TryGetValue(reference, out payment))
                {
                    message = "The terminal knows no such payment.";
                    DeviceLog.Write("PaymentTerminal", "check " + reference + " unknown");
                    return Fail;
                }
                payment.Checks++;
                if (payment.Status == Pending && payment.Checks > 1)
                {
                    payment.Status = Success;
                    _openReference = null;
                }
                if (payment.Status == Cancel)
                {
                    message = "The payment was cancelled.";
                }
                DeviceLog.Write("PaymentTerminal", "check " + reference + " " + payment.Status);
                return payment.Status;
            }
        }

        public static void CancelPayment(string reference)
        {
            lock (_lock)
            {
                DeviceLog.Write("PaymentTerminal", "cancel " + reference);
                Payment payment;
                if (reference != null && _payments.TryGetValue(reference, out payment) && payment.Status == Pending)
                {
                    payment.Status = Cancel;
                }
                if (_openReference == reference)
                {
                    _openReference = null;
                }
            }
        }
    }
}
