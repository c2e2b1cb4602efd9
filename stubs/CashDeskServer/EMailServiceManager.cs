// Stand-in for the back-office server: the e-mail configuration (section EMailConfigurations of the data
// file), its validation against the configured SMTP server, and sending mails through that server.
using System;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;

namespace Torvozo.Services
{
    [Serializable]
    public class EMailConfigurationView : ConfigurationView
    {
        public EMailConfigurationView()
        {
        }

        public EMailConfigurationView(SettingsLevelEnum level)
            : base(level)
        {
        }

        public string ShipperAddress { get; set; }
        public string SMTPServerAddress { get; set; }
        public int SMTPPortNumber { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public bool UseSSLEncryption { get; set; }
        public string FeedbackEMailAddress { get; set; }
    }

    public enum EMailConfigurationValidationValueEnum
    {
        Ok,
        InvalidInput,
        MailAddressFormatInvalid,
        PortNumberInvalid,
        SMTPServerCommunicationFailed,
        SMTPServerEncryptionNotSupported,
        ShipperAddressValidationFailed
    }

    [Serializable]
    public class EMailConfigurationValidationView
    {
        public EMailConfigurationValidationView(EMailConfigurationValidationValueEnum value, string message)
        {
            Value = value;
            Message = message;
        }

        public EMailConfigurationValidationValueEnum Value { get; set; }
        public string Message { get; set; }
    }

    /// <summary>A mail to send: sender name, addressee, subject, body and attached files.</summary>
    [Serializable]
    public class EMailView
    {
        public string DisplayNameFrom { get; set; }
        public string AddressTo { get; set; }
        public string Email { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public bool IsBodyHtml { get; set; }
        public string[] Attachments { get; set; }
    }

    public class EMailServiceManager
    {
        private const string _cSection = "EMailConfigurations";
        private static readonly EMailServiceManager _instance = new EMailServiceManager();

        public static EMailServiceManager MyInstance
        {
            get { return _instance; }
        }

        public EMailConfigurationView GetEMailConfiguration()
        {
            return ConfigurationStore.Get<EMailConfigurationView>(_cSection, null);
        }

        public EMailConfigurationView GetEMailConfiguration(SettingsLevelEnum level)
        {
            return ConfigurationStore.Get<EMailConfigurationView>(_cSection, level);
        }

        public ValidationView SetEMailConfiguration(EMailConfigurationView configuration)
        {
            return ConfigurationStore.Set(_cSection, configuration);
        }

        public ValidationView IsEMailConfigurationModificationAllowed(LoginView login)
        {
            return Torvozo.CashDeskServices.BackOfficeData.Right(login, "ManageEMailConfiguration");
        }

        /// <summary>Checks the addresses and the port, then talks to the SMTP server (greeting, EHLO, STARTTLS when asked).</summary>
        public EMailConfigurationValidationView ValidateEMailConfiguration(EMailConfigurationView configuration)
        {
            if (configuration == null || string.IsNullOrEmpty(configuration.SMTPServerAddress))
            {
                return new EMailConfigurationValidationView(EMailConfigurationValidationValueEnum.InvalidInput, "The SMTP server is missing.");
            }
            if (configuration.SMTPPortNumber < 0 || configuration.SMTPPortNumber > 65535)
            {
                return new EMailConfigurationValidationView(EMailConfigurationValidationValueEnum.PortNumberInvalid, "The port number must lie between 1 and 65535.");
            }
            if (!IsAddress(configuration.ShipperAddress))
            {
                return new EMailConfigurationValidationView(EMailConfigurationValidationValueEnum.ShipperAddressValidationFailed, "The sender address is not a valid e-mail address.");
            }
            if (!string.IsNullOrEmpty(configuration.FeedbackEMailAddress) && !IsAddress(configuration.FeedbackEMailAddress))
            {
                return new EMailConfigurationValidationView(EMailConfigurationValidationValueEnum.MailAddressFormatInvalid, "The feedback address is not a valid e-mail address.");
            }
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult connecting = client.BeginConnect(configuration.SMTPServerAddress, Port(configuration), null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(5000) || !client.Connected)
                    {
                        throw new IOException("no answer");
                    }
                    client.EndConnect(connecting);
                    client.ReceiveTimeout = 5000;
                    using (NetworkStream stream = client.GetStream())
                    using (StreamReader reader = new StreamReader(stream))
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        if (!Reply(reader).StartsWith("220", StringComparison.Ordinal))
                        {
                            throw new IOException("no greeting");
                        }
                        writer.Write("EHLO " + Dns.GetHostName() + "\r\n");
                        writer.Flush();
                        string extensions = Reply(reader);
                        writer.Write("QUIT\r\n");
                        writer.Flush();
                        if (configuration.UseSSLEncryption && extensions.IndexOf("STARTTLS", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            return new EMailConfigurationValidationView(EMailConfigurationValidationValueEnum.SMTPServerEncryptionNotSupported, "The SMTP server does not offer encryption.");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                return new EMailConfigurationValidationView(EMailConfigurationValidationValueEnum.SMTPServerCommunicationFailed,
                    "The SMTP server " + configuration.SMTPServerAddress + ":" + Port(configuration) + " does not answer (" + exception.Message + ").");
            }
            return new EMailConfigurationValidationView(EMailConfigurationValidationValueEnum.Ok, null);
        }

        /// <summary>Sends the mail through the configured server; failures are thrown.</summary>
        public void SendEMail(EMailConfigurationView configuration, EMailView eMail)
        {
            using (SmtpClient client = new SmtpClient(configuration.SMTPServerAddress, Port(configuration)))
            using (MailMessage message = new MailMessage())
            {
                client.EnableSsl = configuration.UseSSLEncryption;
                if (!string.IsNullOrEmpty(configuration.Login))
                {
                    client.Credentials = new NetworkCredential(configuration.Login, configuration.Password);
                }
                message.From = new MailAddress(configuration.ShipperAddress, eMail.DisplayNameFrom ?? string.Empty);
                message.To.Add(eMail.AddressTo ?? eMail.Email);
                message.Subject = eMail.Subject ?? string.Empty;
                message.Body = eMail.Body ?? string.Empty;
                message.IsBodyHtml = eMail.IsBodyHtml;
                if (eMail.Attachments != null)
                {
                    foreach (string path in eMail.Attachments)
                    {
                        message.Attachments.Add(new Attachment(path));
                    }
                }
                client.Send(message);
            }
        }

        private static int Port(EMailConfigurationView configuration)
        {
            return configuration.SMTPPortNumber > 0 ? configuration.SMTPPortNumber : 25;
        }

        private static bool IsAddress(string text)
        {
            try
            {
                return !string.IsNullOrEmpty(text) && new MailAddress(text).Address == text.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>Reads one SMTP reply (all its "nnn-" lines up to the "nnn " one).</summary>
        private static string Reply(StreamReader reader)
        {
            string all = string.Empty;
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                all += line + "\n";
                if (line.Length < 4 || line[3] != '-')
                {
                    break;
                }
            }
            return all;
        }
    }
}
