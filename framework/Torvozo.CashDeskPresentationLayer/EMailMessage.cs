/*
 * Holds one outgoing mail as plain strings. Recipients and attachment paths live in private lists,
 * which the window edits directly through the internal list properties; the public setters and Add
 * methods first normalise each address through Checked. The Enabled and Visible flags are read
 * only by the window when it builds its fields, so they must be set before the view is created.
 * Send is the last step: it demands a sender and at least one recipient, builds a MailMessage from
 * the lists and hands it to SmtpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The mail of the e-mail window: sender, recipients (to, cc, bcc), subject, body and attachments, which
    /// fields the user may change, and the SMTP client that sends it. Addresses are checked when set
    /// (FormatException for a malformed one).
    /// </summary>
    public class EMailMessage
    {
        private string _addressFrom = string.Empty;
        private readonly List<string> _addressesTo = new List<string>();
        private readonly List<string> _addressesCC = new List<string>();
        private readonly List<string> _addressesBCC = new List<string>();
        private readonly List<string> _attachments = new List<string>();

        public EMailMessage()
        {
            // A new SmtpClient takes its host and port from the application's mail configuration,
            // if there is one; callers may replace it through the property before sending.
            SmtpClient = new SmtpClient();
            Subject = string.Empty;
            Body = string.Empty;
            AddressFromEnabled = true;
            AddressesToEnabled = true;
            AddressesCCVisible = true;
            AddressesBCCVisible = true;
            AttachmentsVisible = true;
        }

        public SmtpClient SmtpClient { get; set; }

        /// <summary>The sender; empty until set.</summary>
        public string AddressFrom
        {
            get { return _addressFrom; }
            set { _addressFrom = Checked(value); }
        }

        public bool AddressFromEnabled { get; set; }

        public bool AddressesToEnabled { get; set; }

        public bool AddressesCCVisible { get; set; }

        public bool AddressesBCCVisible { get; set; }

        public bool AttachmentsVisible { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Returns the live list, not a copy, so whatever a caller writes here is exactly what Send
        /// uses.
        /// </summary>
        internal List<string> AddressesTo
        {
            get { return _addressesTo; }
        }

        internal List<string> AddressesCC
        {
            get { return _addressesCC; }
        }

        internal List<string> AddressesBCC
        {
            get { return _addressesBCC; }
        }

        internal List<string> Attachments
        {
            get { return _attachments; }
        }

        public void AddAddressTo(string address)
        {
            string checkedAddress = Checked(address);
            if (checkedAddress.Length > 0 && !_addressesTo.Contains(checkedAddress))
            {
                _addressesTo.Add(checkedAddress);
            }
        }

        /// <summary>Adds a file to send with the mail.</summary>
        public void AddAttachment(string fileName)
        {
            // Null or empty names are ignored and an exact duplicate is not added again; whether
            // the file exists is checked only by Send.
            if (!string.IsNullOrEmpty(fileName) && !_attachments.Contains(fileName))
            {
                _attachments.Add(fileName);
            }
        }

        /// <summary>The address as given, or empty; FormatException when it is not a mail address.</summary>
        internal static string Checked(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                return string.Empty;
            }
            return new MailAddress(address.Trim()).Address;
        }

        /// <summary>Addresses separated by ';' or ',' (FormatException for a malformed one).</summary>
        internal static List<string> Split(string addresses)
        {
            List<string> list = new List<string>();
            foreach (string part in (addresses ?? string.Empty).Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string address = Checked(part);
                // Pieces made only of spaces come back empty from Checked and are skipped.
                if (address.Length > 0)
                {
                    list.Add(address);
                }
            }
            return list;
        }

        /// <summary>Sends the mail through SmtpClient.</summary>
        internal void Send()
        {
            // Both checks run before any MailMessage is built, so a mail missing its sender or
            // every recipient fails with nothing to dispose.
            if (_addressFrom.Length == 0)
            {
                throw new InvalidOperationException("The mail has no sender.");
            }
            if (_addressesTo.Count == 0 && _addressesCC.Count == 0 && _addressesBCC.Count == 0)
            {
                throw new InvalidOperationException("The mail has no recipient.");
            }
            // Disposing the MailMessage also disposes its attachments, which releases the
            // attachment files after a send or after a failure.
            using (MailMessage message = new MailMessage())
            {
                message.From = new MailAddress(_addressFrom);
                _addressesTo.ForEach(a => message.To.Add(a));
                _addressesCC.ForEach(a => message.CC.Add(a));
                _addressesBCC.ForEach(a => message.Bcc.Add(a));
                message.Subject = Subject ?? string.Empty;
                message.Body = Body ?? string.Empty;
                foreach (string file in _attachments)
                {
                    // A file that has gone since it was added stops the whole send; attachments
                    // already opened are released by the using block.
                    if (!File.Exists(file))
                    {
                        throw new FileNotFoundException("The attachment is missing.", file);
                    }
                    message.Attachments.Add(new Attachment(file));
                }
                // The send is synchronous, and SMTP errors reach the caller as exceptions.
                SmtpClient.Send(message);
            }
        }
    }
}
