// Stand-in for the back-office server: the configurations of the fiscal device, the customer display, the
// payment terminal and the receipts, and the cash desk's preferences. They are kept per level in the data
// file (see ConfigurationStore); the channels that may be chosen are the data file's CommunicationPorts.
using System;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    /// <summary>
    /// Serves five singleton managers (fiscal device, customer display, payment terminal, receipts,
    /// preferences), each reading and writing its settings through ConfigurationStore under a fixed
    /// section name and asking BackOfficeData.Right for the permission to change them. The
    /// selectable ports come from CommunicationPorts, which filters the data file's ports by kind,
    /// lists all ports when the kind is null, and uses Name as the description when Description is
    /// missing. Validating a fiscal device configuration also starts the printer through
    /// InitializeFiscalDevice, so a good channel can still fail with the printer's error message.
    /// The receipt manager writes its id lists as comma-joined attributes on the stored element
    /// after ConfigurationStore.Set, then reads them back through ReceiptTypes and silently drops
    /// ids that are not found.
    /// </summary>
    internal static class CommunicationPorts
    {
        /// <summary>The ports of the data file, those of one kind when a kind is given.</summary>
        public static ListItemView[] Get(string kind)
        {
            return DataStore.Items("CommunicationPorts")
                .Where(p => kind == null || BackOfficeData.ListHas(p, "Kinds", kind))
                .Select(p => new ListItemView(BackOfficeData.Attr(p, "Name"), BackOfficeData.Attr(p, "Description") ?? BackOfficeData.Attr(p, "Name")))
                .ToArray();
        }

        public static bool Has(string kind, string channel)
        {
            return !string.IsNullOrEmpty(channel) && Get(kind).Any(p => string.Equals(p.Id, channel, StringComparison.OrdinalIgnoreCase));
        }
    }

    #region fiscal device

    public enum FiscalDeviceConfigurationValidationValueEnum
    {
        Ok,
        WrongCommunicationChannel,
        DeviceInitializationFailed
    }

    [Serializable]
    public class FiscalDeviceConfigurationView : ConfigurationView
    {
        public FiscalDeviceConfigurationView()
        {
        }

        public FiscalDeviceConfigurationView(SettingsLevelEnum level)
            : base(level)
        {
        }

        public string CommunicationChannel { get; set; }
        public string DeviceId { get; set; }
    }

    [Serializable]
    public class FiscalDeviceConfigurationValidationView
    {
        public FiscalDeviceConfigurationValidationView(FiscalDeviceConfigurationValidationValueEnum value, string message)
        {
            Value = value;
            Message = message;
        }

        public FiscalDeviceConfigurationValidationValueEnum Value { get; set; }
        public string Message { get; set; }
    }

    public class FiscalDeviceConfigurationServiceManager
    {
        private const string _cSection = "FiscalDeviceConfigurations";
        private static readonly FiscalDeviceConfigurationServiceManager _instance = new FiscalDeviceConfigurationServiceManager();

        public static FiscalDeviceConfigurationServiceManager MyInstance
        {
            get { return _instance; }
        }

        public FiscalDeviceConfigurationView GetFiscalDeviceConfiguration()
        {
            return ConfigurationStore.Get<FiscalDeviceConfigurationView>(_cSection, null);
        }

        public FiscalDeviceConfigurationView GetFiscalDeviceConfiguration(SettingsLevelEnum level)
        {
            return ConfigurationStore.Get<FiscalDeviceConfigurationView>(_cSection, level);
        }

        public ValidationView SetFiscalDeviceConfiguration(FiscalDeviceConfigurationView configuration)
        {
            return ConfigurationStore.Set(_cSection, configuration);
        }

        public ValidationView IsFiscalDeviceConfigurationModificationAllowed(LoginView login)
        {
            return BackOfficeData.Right(login, "ManageFiscalDeviceConfiguration");
        }

        /// <summary>The channel must be a serial port of the data file, and the printer must start on it.</summary>
        public FiscalDeviceConfigurationValidationView ValidateFiscalDeviceConfiguration(FiscalDeviceConfigurationView configuration)
        {
            if (configuration == null || !CommunicationPorts.Has("Serial", configuration.CommunicationChannel))
            {
                return new FiscalDeviceConfigurationValidationView(FiscalDeviceConfigurationValidationValueEnum.WrongCommunicationChannel,
                    "The fiscal printer needs one of the serial ports of this cash desk.");
            }
            ValidationView initialization = InitializeFiscalDevice(null, configuration);
            return initialization.Value
                ? new FiscalDeviceConfigurationValidationView(FiscalDeviceConfigurationValidationValueEnum.Ok, null)
                : new FiscalDeviceConfigurationValidationView(FiscalDeviceConfigurationValidationValueEnum.DeviceInitializationFailed, initialization.Message);
        }

        public ValidationView InitializeFiscalDevice(LoginView login, FiscalDeviceConfigurationView configuration)
        {
            if (configuration == null)
            {
                return new ValidationView(false, "There is no fiscal device configuration.");
            }
            string error = FiscalPrinter.Initialize(configuration.CommunicationChannel, configuration.DeviceId);
            return error == null ? new ValidationView(true) : new ValidationView(false, error);
        }

        public ValidationView ShowServiceDialog(IntPtr windowHandle)
        {
            string error = FiscalPrinter.ShowServiceDialog(windowHandle);
            return error == null ? new ValidationView(true) : new ValidationView(false, error);
        }
    }

    #endregion

    #region customer display

    public enum CustomerDisplayTypeEnum
    {
        SerialTwoLines,
        UsbTwoLines
    }

    public enum CustomerDisplayConfigurationValidationValueEnum
    {
        Validated,
        StopRequired,
        WrongCommunicationChannel,
        MessageTooLong
    }

    [Serializable]
    public class CustomerDisplayConfigurationView : ConfigurationView
    {
        public CustomerDisplayConfigurationView()
        {
            DisplayTimeEndTransactionMessage = 5;
        }

        public bool CustomerDisplayEnabled { get; set; }
        public CustomerDisplayTypeEnum DisplayType { get; set; }
        public string CommunicationChannel { get; set; }
        public string EndTransactionMessageLine1 { get; set; }
        public string EndTransactionMessageLine2 { get; set; }
        public int DisplayTimeEndTransactionMessage { get; set; }
    }

    [Serializable]
    public class CustomerDisplayConfigurationValidationView
    {
        public CustomerDisplayConfigurationValidationView(CustomerDisplayConfigurationValidationValueEnum value, string message)
        {
            Value = value;
            Message = message;
        }

        public CustomerDisplayConfigurationValidationValueEnum Value { get; set; }
        public string Message { get; set; }
    }

    public class CustomerDisplayConfigurationServiceManager
    {
        private const string _cSection = "CustomerDisplayConfigurations";
        private static readonly CustomerDisplayConfigurationServiceManager _instance = new CustomerDisplayConfigurationServiceManager();

        public static CustomerDisplayConfigurationServiceManager MyInstance
        {
            get { return _instance; }
        }

        public CustomerDisplayConfigurationView GetCustomerDisplayConfiguration()
        {
            return ConfigurationStore.Get<CustomerDisplayConfigurationView>(_cSection, null);
        }

        public CustomerDisplayConfigurationView GetCustomerDisplayConfiguration(SettingsLevelEnum level)
        {
            return ConfigurationStore.Get<CustomerDisplayConfigurationView>(_cSection, level);
        }

        public ValidationView SetCustomerDisplayConfiguration(CustomerDisplayConfigurationView configuration)
        {
            return ConfigurationStore.Set(_cSection, configuration);
        }

        public ValidationView IsCustomerDisplayConfigurationModificationAllowed(LoginView login)
        {
            return BackOfficeData.Right(login, "ManageCustomerDisplayConfiguration");
        }

        /// <summary>The display types of the data file (Id: the type's name).</summary>
        public ListItemView[] GetCustomerDisplayTypes()
        {
            return DataStore.Items("CustomerDisplayTypes")
                .Select(t => new ListItemView(BackOfficeData.Attr(t, "Type"), BackOfficeData.Attr(t, "Name")))
                .ToArray();
        }

        /// <summary>The ports of the kind that the display type is connected by.</summary>
        public ListItemView[] GetCustomerDisplayConfigurationPorts(CustomerDisplayTypeEnum displayType)
        {
            XElement type = DataStore.Items("CustomerDisplayTypes").FirstOrDefault(t => BackOfficeData.Attr(t, "Type") == displayType.ToString());
            return type == null ? new ListItemView[0] : CommunicationPorts.Get(BackOfficeData.Attr(type, "PortKind"));
        }

        /// <summary>An enabled display needs a port of its type; each message line holds at most the display's width.</summary>
        public CustomerDisplayConfigurationValidationView ValidateCustomerDisplayConfiguration(CustomerDisplayConfigurationView configuration)
        {
            if (configuration == null || !configuration.CustomerDisplayEnabled)
            {
                return new CustomerDisplayConfigurationValidationView(CustomerDisplayConfigurationValidationValueEnum.Validated, null);
            }
            if (!GetCustomerDisplayConfigurationPorts(configuration.DisplayType).Any(p => p.Id == configuration.CommunicationChannel))
            {
                return new CustomerDisplayConfigurationValidationView(CustomerDisplayConfigurationValidationValueEnum.WrongCommunicationChannel,
                    "The display needs one of the ports of its type.");
            }
            int width = CustomerDisplay.Width;
            if ((configuration.EndTransactionMessageLine1 ?? string.Empty).Length > width || (configuration.EndTransactionMessageLine2 ?? string.Empty).Length > width)
            {
                return new CustomerDisplayConfigurationValidationView(CustomerDisplayConfigurationValidationValueEnum.MessageTooLong,
                    "A line of the display holds at most " + width + " characters.");
            }
            return new CustomerDisplayConfigurationValidationView(CustomerDisplayConfigurationValidationValueEnum.Validated, null);
        }

        /// <summary>Starts the display on its channel (or stops it when it is switched off).</summary>
        public ValidationView InitializeCustomerDisplay(LoginView login, CustomerDisplayConfigurationView configuration)
        {
            if (configuration == null || !configuration.CustomerDisplayEnabled)
            {
                CustomerDisplay.Close();
                return new ValidationView(true);
            }
            string error = CustomerDisplay.Initialize(configuration.DisplayType.ToString(), configuration.CommunicationChannel);
            if (error != null)
            {
                return new ValidationView(false, error);
            }
            CustomerDisplay.ShowLines(configuration.EndTransactionMessageLine1, configuration.EndTransactionMessageLine2);
            return new ValidationView(true);
        }
    }

    #endregion

    #region payment terminal

    [Serializable]
    public class PaymentTerminalConfigurationView : ConfigurationView
    {
        public string CommunicationChannel { get; set; }
        public string DeviceId { get; set; }
    }

    public class PaymentTerminalConfigurationServiceManager
    {
        private const string _cSection = "PaymentTerminalConfigurations";
        private static readonly PaymentTerminalConfigurationServiceManager _instance = new PaymentTerminalConfigurationServiceManager();

        public static PaymentTerminalConfigurationServiceManager MyInstance
        {
            get { return _instance; }
        }

        public PaymentTerminalConfigurationView GetPaymentTerminalConfiguration()
        {
            return ConfigurationStore.Get<PaymentTerminalConfigurationView>(_cSection, null);
        }

        public PaymentTerminalConfigurationView GetPaymentTerminalConfiguration(SettingsLevelEnum level)
        {
            return ConfigurationStore.Get<PaymentTerminalConfigurationView>(_cSection, level);
        }

        /// <summary>The channel must be one of the serial ports of the data file.</summary>
        public ValidationView SetPaymentTerminalConfiguration(PaymentTerminalConfigurationView configuration)
        {
            if (configuration == null || !CommunicationPorts.Has("Serial", configuration.CommunicationChannel))
            {
                return new ValidationView(false, "The payment terminal needs one of the serial ports of this cash desk.");
            }
            return ConfigurationStore.Set(_cSection, configuration);
        }

        public ValidationView IsPaymentTerminalConfigurationModificationAllowed(LoginView login)
        {
            return BackOfficeData.Right(login, "ManagePaymentTerminalConfiguration");
        }

        public ListItemView[] GetPaymentTerminalConfigurationPorts()
        {
            return CommunicationPorts.Get("Serial");
        }
    }

    #endregion

    #region receipts

    /// <summary>Which receipts are printed at the end of each sale and which only on demand (ids of the data file's ReceiptTypes).</summary>
    [Serializable]
    public class ReceiptConfigurationView : ConfigurationView
    {
        public ListItemView[] AutomaticReceipts { get; set; }
        public ListItemView[] OnDemandReceipts { get; set; }
        public string Comment { get; set; }
    }

    public class ReceiptConfigurationServiceManager
    {
        private const string _cSection = "ReceiptConfigurations";
        private static readonly ReceiptConfigurationServiceManager _instance = new ReceiptConfigurationServiceManager();

        public static ReceiptConfigurationServiceManager MyInstance
        {
            get { return _instance; }
        }

        public ReceiptConfigurationView GetReceiptConfiguration()
        {
            return Complete(ConfigurationStore.Get<ReceiptConfigurationView>(_cSection, null), null);
        }

        public ReceiptConfigurationView GetReceiptConfiguration(SettingsLevelEnum level)
        {
            return Complete(ConfigurationStore.Get<ReceiptConfigurationView>(_cSection, level), level);
        }

        /// <summary>A receipt is either automatic or on demand, not both.</summary>
        public ValidationView SetReceiptConfiguration(ReceiptConfigurationView configuration)
        {
            if (configuration == null)
            {
                return new ValidationView(false, "There is no receipt configuration.");
            }
            string[] automatic = Ids(configuration.AutomaticReceipts);
            string[] onDemand = Ids(configuration.OnDemandReceipts);
            if (automatic.Intersect(onDemand).Any())
            {
                return new ValidationView(false, "A receipt is printed either automatically or on demand.");
            }
            ValidationView result = ConfigurationStore.Set(_cSection, configuration);
            XElement stored = ConfigurationStore.Find(_cSection, configuration.Level == SettingsLevelEnum.General ? SettingsLevelEnum.General : SettingsLevelEnum.CashDesk);
            stored.SetAttributeValue("AutomaticReceipts", string.Join(",", automatic));
            stored.SetAttributeValue("OnDemandReceipts", string.Join(",", onDemand));
            DataStore.Save();
            return result;
        }

        public ValidationView IsReceiptConfigurationModificationAllowed(LoginView login)
        {
            return BackOfficeData.Right(login, "ManageReceiptConfiguration");
        }

        private static ReceiptConfigurationView Complete(ReceiptConfigurationView view, SettingsLevelEnum? level)
        {
            XElement stored = ConfigurationStore.Find(_cSection, level) ?? ConfigurationStore.Find(_cSection, null);
            view.AutomaticReceipts = Receipts(BackOfficeData.Attr(stored, "AutomaticReceipts"));
            view.OnDemandReceipts = Receipts(BackOfficeData.Attr(stored, "OnDemandReceipts"));
            return view;
        }

        private static ListItemView[] Receipts(string ids)
        {
            return (ids ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(id => BackOfficeData.Find("ReceiptTypes", id.Trim()))
                .Where(r => r != null)
                .Select(r => new ListItemView(BackOfficeData.Attr(r, "Id"), BackOfficeData.Attr(r, "Name")))
                .ToArray();
        }

        private static string[] Ids(ListItemView[] items)
        {
            return items == null ? new string[0] : items.Where(i => i != null).Select(i => i.Id).ToArray();
        }
    }

    #endregion

    #region preferences

    [Serializable]
    public class PreferencesView : ConfigurationView
    {
        public int CheckOnLineStatusInMinutes { get; set; }
        public int DeadlineBeforeProductionInMinutes { get; set; }
        public bool IsDynamicPricing { get; set; }
    }

    public class PreferencesServiceManager
    {
        private const string _cSection = "Preferences";
        private static readonly PreferencesServiceManager _instance = new PreferencesServiceManager();

        public static PreferencesServiceManager MyInstance
        {
            get { return _instance; }
        }

        public PreferencesView GetPreferences()
        {
            return ConfigurationStore.Get<PreferencesView>(_cSection, null);
        }

        /// <summary>The status check needs 1 to 1440 minutes; the production deadline may not be negative.</summary>
        public ValidationView SetPreferences(PreferencesView preferences)
        {
            if (preferences == null || preferences.CheckOnLineStatusInMinutes < 1 || preferences.CheckOnLineStatusInMinutes > 1440)
            {
                return new ValidationView(false, "The on-line status is checked every 1 to 1440 minutes.");
            }
            if (preferences.DeadlineBeforeProductionInMinutes < 0)
            {
                return new ValidationView(false, "The deadline before production may not be negative.");
            }
            return ConfigurationStore.Set(_cSection, preferences);
        }

        public ValidationView IsPreferencesModificationAllowed(LoginView login)
        {
            return BackOfficeData.Right(login, "ManagePreferences");
        }
    }

    #endregion
}
