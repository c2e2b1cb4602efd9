// Stand-in for the back-office server, part 4: the issuing queue of the coding device (tickets of a sale
// line, of a transaction, duplicates and receipts), its follow-up questions, pause / restart / clear, the
// issuing configuration with its lists and checks, the device's capabilities, maintenance and firmware
// updates, rights, preference and the variable ticket text.
//
// Data file: sections IssuingPreference, IssuingState, IssuingConfigurations, IssuingPrinterTypes,
// IssuingMedia, IssuingVariableText, FirmwareUpdates and CodingDevice (seed, part 4); at run time
//   Issuings: <Issuing Id TransactionId ProductOperationId Kind="Sale|Duplicate|Receipt" Medium Quantity Issued
//              Status="Running|ManualRequest|Done" Mode Message Cancelled Reason .../>
//   Tickets:  <Ticket Id TransactionId ProductOperationId IssuingId DataCarrierId DataCarrierNumber PermissionNumber
//              Medium ProductId Duplicate="true|false" Status="Valid|Cancelled|Replaced" Issued/>
// (one Ticket per medium issued; DataCarriers holds the encoded carriers, see DataCarrierServiceManager.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;

namespace Torvozo.CashDeskServices
{
    public enum IssuingStatusEnum
    {
        Unknown,
        Running,
        Paused,
        ManualRequest,
        Done,
        AllIssued,
        AlreadyIssued
    }

    [Flags]
    public enum IssuingStatusManagementModeEnum
    {
        None = 0,
        UserMessage = 1,
        ManualIssuingWithQuestion = 2,
        ManualIssuingWithQuestionAndWithCancellationQuestion = 4,
        SupportCardCollectErrorWithQuestion = 8,
        WarmingUp = 16,
        UserReasonIfCancellationRequired = 32,
        Ok = 64,
        Continue = 128,
        Cancel = 256,
        WarnAndCancel = 512,
        Retry = 1024,
        Collect = 2048
    }

    public enum IssuingAutomaticModeEnum
    {
        None,
        PerOperation,
        PerTransaction
    }

    [Flags]
    public enum IssuingDeviceCapabilityEnum
    {
        None = 0,
        HasThermoHead = 1,
        HasFirmware = 2
    }

    public enum IssuingConfigurationValidationValueEnum
    {
        Ok,
        Invalid,
        PrinterTypeUnsupported,
        PrinterPortNotAvailable,
        CustomerChipUnavailable,
        NoUsablePrintLocationAvailable
    }

    /// <summary>Where a medium is fed from; the list ids of GetIssuingConfigurationFeedPositions are these names.</summary>
    [Flags]
    public enum FeedPositionEnum
    {
        NotDefined = 0,
        Manual = 1,
        Tray1 = 2,
        Tray2 = 4,
        Tray3 = 8
    }

    public enum IssuingFunctionEnum
    {
        Abort,
        Duplicate,
        ReprintLast
    }

    /// <summary>One job of the issuing queue, updated in place by UpdateIssuing and ContinueIssuing.</summary>
    [Serializable]
    public class IssuingView : BaseView
    {
        public string ProductOperationId { get; set; }
        public IssuingStatusEnum Status { get; set; }
        public int IssuingQuantity { get; set; }
        public bool IsPausedIssuing { get; set; }
        public string WarningMessage { get; set; }
        public string InformationMessage { get; set; }
        public IssuingStatusManagementModeEnum MessageManagementMode { get; set; }
        public string MessageSource { get; set; }
        public string MessageName { get; set; }
    }

    [Serializable]
    public class ProductOperationIssuingStatusView
    {
        public string ProductOperationId { get; set; }
        public IssuingStatusEnum Status { get; set; }
        public int IssuingQuantity { get; set; }
    }

    [Serializable]
    public class IssuingPreferenceView
    {
        public IssuingAutomaticModeEnum IssuingAutomaticMode { get; set; }
    }

    [Serializable]
    public class IssuingDeviceInformationView
    {
        public string SerialNumber { get; set; }
        public string VersionString { get; set; }
    }

    [Serializable]
    public class FirmwareUpdateView
    {
        public string Filename { get; set; }
        public string SubDeviceId { get; set; }
        public string Version { get; set; }
    }

    /// <summary>The issuing settings of one level. Every public property is settable (the window restores them by reflection).</summary>
    [Serializable]
    public class IssuingConfigurationView : ConfigurationView
    {
        public IssuingConfigurationView()
        {
        }

        public IssuingConfigurationView(SettingsLevelEnum level)
        {
            Level = level;
        }

        public bool UseLocalPrinter { get; set; }
        public string PrinterServer { get; set; }
        public string PrinterTypeId { get; set; }
        public string PrinterPortId { get; set; }
        public int KeycardPrintIntensity { get; set; }
        public int KeycardEraseIntensity { get; set; }
        public int BarcodePrintIntensity { get; set; }
        public bool TicketSoftEject { get; set; }
        public bool ReadSerialNumberOnly { get; set; }
        public bool EraseImprintBeforeIssuing { get; set; }
        public bool BarcodeInfraredRead { get; set; }
        public bool BarcodeVerification { get; set; }
        public bool BatchPrintCut { get; set; }
        public FeedPositionEnum FeedPositionsForKeycards { get; set; }
        public FeedPositionEnum FeedPositionsForBarcodes { get; set; }
        public IssuingMediaConfigurationView[] IssuingMediaConfigurations { get; set; }
        public IssuingMediaPrintConfigurationView[] IssuingMediaPrintConfigurations { get; set; }
    }

    [Serializable]
    public class IssuingMediaConfigurationView : BaseView
    {
        public IssuingMediaConfigurationView()
        {
        }

        public IssuingMediaConfigurationView(string id, string stringRepresentation)
            : base(id, stringRepresentation)
        {
        }

        public FeedPositionEnum FeedPositions { get; set; }
    }

    [Serializable]
    public class IssuingMediaPrintConfigurationView : BaseView
    {
        public IssuingMediaPrintConfigurationView()
        {
        }

        public IssuingMediaPrintConfigurationView(string id, string stringRepresentation)
            : base(id, stringRepresentation)
        {
        }

        public int PrintIntensity { get; set; }
        public int EraseIntensity { get; set; }
    }

    [Serializable]
    public class IssuingConfigurationValidationView
    {
        public IssuingConfigurationValidationView(IssuingConfigurationValidationValueEnum value, string message)
        {
            Value = value;
            Message = message;
        }

        public IssuingConfigurationValidationValueEnum Value { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Result of saving settings that the cash desk loads at start.</summary>
    [Serializable]
    public class CashDeskLoadingValidationView : ValidationView
    {
        public CashDeskLoadingValidationView(bool value, string message)
            : base(value, message)
        {
        }
    }

    /// <summary>Small helpers of part 4 for items of the data file.</summary>
    internal static class IssuingData
    {
        public static string Get(XElement e, string name)
        {
            XAttribute attribute = e == null ? null : e.Attribute(name);
            return attribute == null ? null : attribute.Value;
        }

        public static int Int(XElement e, string name)
        {
            int value;
            return int.TryParse(Get(e, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        public static decimal Dec(XElement e, string name)
        {
            decimal value;
            return decimal.TryParse(Get(e, name), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : 0m;
        }

        public static bool Bool(XElement e, string name)
        {
            return string.Equals(Get(e, name), "true", StringComparison.OrdinalIgnoreCase);
        }

        public static DateTime? Date(XElement e, string name)
        {
            DateTime value;
            return DateTime.TryParse(Get(e, name), CultureInfo.InvariantCulture, DateTimeStyles.None, out value) ? value : (DateTime?)null;
        }

        public static string[] List(XElement e, string name)
        {
            return (Get(e, name) ?? string.Empty).Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static void Set(XElement e, string name, object value)
        {
            if (value is DateTime)
            {
                value = ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
            }
            else if (value is decimal)
            {
                value = ((decimal)value).ToString(CultureInfo.InvariantCulture);
            }
            e.SetAttributeValue(name, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        public static XElement Find(string section, string id)
        {
            return DataStore.Items(section).FirstOrDefault(e => Get(e, "Id") == id);
        }

        public static XElement Add(string section, string element)
        {
            XElement item = new XElement(element, new XAttribute("Id", DataStore.NextId(section)));
            DataStore.Section(section).Add(item);
            return item;
        }

        public static string Name(XElement e)
        {
            return Get(e, "Name") ?? Get(e, "Code") ?? Get(e, "Id");
        }

        public static ListItemView Item(XElement e)
        {
            return new ListItemView(Get(e, "Code") ?? Get(e, "Id"), Name(e));
        }

        public static ValidationView Right(LoginView login, string right)
        {
            return BackOfficeData.Right(login, right);
        }
    }

    public class IssuingServiceManager
    {
        private const string _cIssuings = "Issuings";
        private const string _cTickets = "Tickets";
        private const string _cSource = "Coding unit";
        private static readonly IssuingServiceManager _myInstance = new IssuingServiceManager();
        private static readonly object _lock = new object();

        public static IssuingServiceManager MyInstance
        {
            get { return _myInstance; }
        }

        private static XElement State
        {
            get { return DataStore.Section("IssuingState"); }
        }

        private static bool Paused
        {
            get { return IssuingData.Bool(State, "Paused"); }
        }

        #region Queue

        public IssuingPreferenceView GetIssuingPreference(LoginView login, ShiftView shift, TransactionView transaction)
        {
            IssuingPreferenceView view = new IssuingPreferenceView();
            IssuingAutomaticModeEnum mode;
            view.IssuingAutomaticMode = Enum.TryParse(IssuingData.Get(DataStore.Section("IssuingPreference"), "AutomaticMode"), out mode)
                ? mode : IssuingAutomaticModeEnum.None;
            return view;
        }

        public ValidationView GetIssuingRight(LoginView login, ShiftView shift, TransactionView transaction, IssuingFunctionEnum function)
        {
            return IssuingData.Right(login, "Issuing" + function);
        }

        /// <summary>The medium a sale line is issued on (Keycard, Ticket, Swatch), or null when it needs none.</summary>
        internal static string MediumOf(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            if (productOperation == null || productOperation.Type != ProductOperationTypeEnum.Sale)
            {
                return null;
            }
            IssuingMediaTypeEnum medium = productOperation.PreferredIssuingMediaType;
            if (medium != IssuingMediaTypeEnum.Keycard && medium != IssuingMediaTypeEnum.Ticket && medium != IssuingMediaTypeEnum.Swatch)
            {
                IssuingMediaTypeEnum? preferred = ProductOperationServiceManager.MyInstance.GetPreferredIssuingMediaType(login, shift, transaction, productOperation);
                medium = preferred ?? IssuingMediaTypeEnum.NoMedium;
            }
            return medium == IssuingMediaTypeEnum.Keycard ? "Keycard" : medium == IssuingMediaTypeEnum.Ticket ? "Ticket"
                : medium == IssuingMediaTypeEnum.Swatch ? "Swatch" : null;
        }

        internal static IEnumerable<XElement> TicketsOf(string productOperationId)
        {
            return DataStore.Items(_cTickets).Where(t => IssuingData.Get(t, "ProductOperationId") == productOperationId);
        }

        /// <summary>The units issued for a sale line (duplicates not counted).</summary>
        private static int IssuedCount(string productOperationId)
        {
            return TicketsOf(productOperationId).Where(t => !IssuingData.Bool(t, "Duplicate")).Sum(t => Math.Max(1, IssuingData.Int(t, "Units")));
        }

        /// <summary>The job of the line not done yet (only its sale job when saleOnly), or null.</summary>
        private static XElement ActiveIssuingOf(string productOperationId, bool saleOnly)
        {
            return DataStore.Items(_cIssuings).FirstOrDefault(i => IssuingData.Get(i, "ProductOperationId") == productOperationId
                && IssuingData.Get(i, "Status") != "Done" && (!saleOnly || IssuingData.Get(i, "Kind") == "Sale"));
        }

        private static IssuingView ToView(XElement issuing, IssuingView view)
        {
            view = view ?? new IssuingView();
            view.Id = IssuingData.Get(issuing, "Id");
            string kind = IssuingData.Get(issuing, "Kind");
            // Only a sale's job reports its line: the cash desk drops a line whose issued quantity falls short.
            view.ProductOperationId = kind == "Sale" ? IssuingData.Get(issuing, "ProductOperationId") : null;
            view.StringRepresentation = kind + " " + IssuingData.Get(issuing, "Medium");
            view.IssuingQuantity = kind == "Sale" ? IssuedCount(view.ProductOperationId) : IssuingData.Int(issuing, "Issued");
            string status = IssuingData.Get(issuing, "Status");
            view.IsPausedIssuing = Paused && status != "Done";
            view.Status = status == "Done" ? IssuingStatusEnum.Done
                : status == "ManualRequest" ? IssuingStatusEnum.ManualRequest
                : view.IsPausedIssuing ? IssuingStatusEnum.Paused : IssuingStatusEnum.Running;
            IssuingStatusManagementModeEnum mode;
            view.MessageManagementMode = Enum.TryParse(IssuingData.Get(issuing, "Mode"), out mode) && !view.IsPausedIssuing
                ? mode : IssuingStatusManagementModeEnum.None;
            view.MessageSource = _cSource;
            view.MessageName = IssuingData.Get(issuing, "Message");
            return view;
        }

        private static XElement NewIssuing(TransactionView transaction, string productOperationId, string kind, string medium, int quantity)
        {
            XElement issuing = IssuingData.Add(_cIssuings, "Issuing");
            IssuingData.Set(issuing, "TransactionId", transaction == null ? null : transaction.Id);
            IssuingData.Set(issuing, "ProductOperationId", productOperationId);
            IssuingData.Set(issuing, "Kind", kind);
            IssuingData.Set(issuing, "Medium", medium);
            IssuingData.Set(issuing, "Quantity", quantity);
            IssuingData.Set(issuing, "Issued", 0);
            IssuingData.Set(issuing, "Status", "Running");
            IssuingData.Set(issuing, "Started", DateTime.Now);
            return issuing;
        }

        public IssuingView StartTicketsIssuing(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            lock (_lock)
            {
                if (productOperation == null || string.IsNullOrEmpty(productOperation.Id))
                {
                    return null;
                }
                XElement active = ActiveIssuingOf(productOperation.Id, true);
                if (active != null)
                {
                    return ToView(active, null);
                }
                string medium = MediumOf(login, shift, transaction, productOperation);
                int quantity = productOperation.Quantity - IssuedCount(productOperation.Id);
                if (medium == null || quantity <= 0)
                {
                    return null;
                }
                bool reload = !string.IsNullOrEmpty(productOperation.DataCarrierId) && DataCarrierServiceManager.FindCarrier(productOperation.DataCarrierId) != null;
                XElement issuing = NewIssuing(transaction, productOperation.Id, "Sale", medium, quantity);
                IssuingData.Set(issuing, "ForceManualFeed", productOperation.ForceManualFeed ? "true" : null);
                IssuingData.Set(issuing, "DataCarrierId", reload ? productOperation.DataCarrierId : null);
                DataStore.Save();
                return ToView(issuing, null);
            }
        }

        public IssuingView[] StartBatchTicketsIssuing(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView[] productOperations)
        {
            if (productOperations == null)
            {
                return null;
            }
            List<IssuingView> views = productOperations.Select(po => StartTicketsIssuing(login, shift, transaction, po)).Where(v => v != null).ToList();
            if (views.Count > 0 && CurrentConfiguration().BatchPrintCut)
            {
                XElement last = IssuingData.Find(_cIssuings, views[views.Count - 1].Id);
                IssuingData.Set(last, "CutAfter", "true");
                DataStore.Save();
            }
            return views.ToArray();
        }

        /// <summary>Queues the receipt of a sale when the receipt configuration prints receipts automatically.</summary>
        public IssuingView StartReceiptIssuing(LoginView login, ShiftView shift, TransactionView transaction)
        {
            lock (_lock)
            {
                ListItemView[] automatic = ReceiptConfigurationServiceManager.MyInstance.GetReceiptConfiguration().AutomaticReceipts;
                if (transaction == null || automatic == null || automatic.Length == 0)
                {
                    return null;
                }
                XElement issuing = NewIssuing(transaction, null, "Receipt", "Receipt", 1);
                DataStore.Save();
                return ToView(issuing, null);
            }
        }

        public ValidationView ValidateDuplicateTicketIssuing(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            if (productOperation == null || productOperation.Type != ProductOperationTypeEnum.Sale)
            {
                return new ValidationView(false, "Only the tickets of a sale can be duplicated.");
            }
            if (ActiveIssuingOf(productOperation.Id, false) != null)
            {
                return new ValidationView(false, "The tickets of this line are still being issued.");
            }
            if (!TicketsOf(productOperation.Id).Any(t => IssuingData.Get(t, "Status") == "Valid"))
            {
                return new ValidationView(false, "This line has no valid ticket to duplicate.");
            }
            return new ValidationView(true);
        }

        public AttributeTypeView[] GetDuplicateTicketAttributeTypes(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            int valid = productOperation == null ? 0 : TicketsOf(productOperation.Id).Count(t => IssuingData.Get(t, "Status") == "Valid");
            if (valid <= 1)
            {
                return null;
            }
            NumericAttributeTypeView quantity = new NumericAttributeTypeView();
            quantity.Id = "DuplicateQuantity";
            quantity.StringRepresentation = "Number of duplicates";
            quantity.NumericType = NumericAttributeTypeEnum.Integer;
            quantity.MinValue = 1;
            quantity.MaxValue = valid;
            quantity.DefaultValue = 1;
            quantity.AttributeValueRestrictions = AttributeValueRestrictionsEnum.Mandatory;
            return new AttributeTypeView[] { quantity };
        }

        public IssuingView[] StartDuplicateTicketIssuing(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, AttributeView[] attributes)
        {
            lock (_lock)
            {
                ValidationView validation = ValidateDuplicateTicketIssuing(login, shift, transaction, productOperation);
                if (!validation.Value)
                {
                    return null;
                }
                int quantity = 1;
                AttributeView quantityAttribute = attributes == null ? null : attributes.FirstOrDefault(a => a != null && a.AttributeTypeId == "DuplicateQuantity");
                if (quantityAttribute != null && quantityAttribute.Value != null)
                {
                    int.TryParse(Convert.ToString(quantityAttribute.Value, CultureInfo.InvariantCulture), NumberStyles.Number, CultureInfo.InvariantCulture, out quantity);
                }
                int valid = TicketsOf(productOperation.Id).Count(t => IssuingData.Get(t, "Status") == "Valid");
                quantity = Math.Max(1, Math.Min(quantity, valid));
                string medium = IssuingData.Get(TicketsOf(productOperation.Id).First(t => IssuingData.Get(t, "Status") == "Valid"), "Medium");
                XElement issuing = NewIssuing(transaction, productOperation.Id, "Duplicate", medium, quantity);
                DataStore.Save();
                return new IssuingView[] { ToView(issuing, null) };
            }
        }

        /// <summary>Issues the next medium of the job (one per call), or asks what the device needs; the view is updated in place.</summary>
        public void UpdateIssuing(LoginView login, ShiftView shift, TransactionView transaction, IssuingView issuing)
        {
            if (issuing == null)
            {
                return;
            }
            lock (_lock)
            {
                XElement record = IssuingData.Find(_cIssuings, issuing.Id);
                if (record == null)
                {
                    issuing.Status = IssuingStatusEnum.Done;
                    issuing.MessageManagementMode = IssuingStatusManagementModeEnum.None;
                    return;
                }
                if (IssuingData.Get(record, "Status") != "Done" && !Paused && string.IsNullOrEmpty(IssuingData.Get(record, "Mode")))
                {
                    Advance(login, record, issuing);
                    DataStore.Save();
                }
                ToView(record, issuing);
            }
        }

        private static void Ask(XElement record, IssuingStatusManagementModeEnum mode, string message)
        {
            IssuingData.Set(record, "Mode", mode);
            IssuingData.Set(record, "Message", message);
        }

        private static void Advance(LoginView login, XElement record, IssuingView view)
        {
            if (!CodingDevice.IsWarm)
            {
                Ask(record, IssuingStatusManagementModeEnum.WarmingUp, "The coding unit is warming up.");
                return;
            }
            string kind = IssuingData.Get(record, "Kind");
            string medium = IssuingData.Get(record, "Medium");
            int quantity = IssuingData.Int(record, "Quantity");
            int issued = IssuingData.Int(record, "Issued");
            if (kind == "Receipt")
            {
                CodingDevice.PrintTicket(string.Empty, "receipt of transaction " + IssuingData.Get(record, "TransactionId") + VariableTextSuffix());
                Finish(record, 1);
                return;
            }
            ProductOperationView productOperation = ProductOperationServiceManager.MyInstance.GetProductOperation(login, IssuingData.Get(record, "ProductOperationId"));
            if (productOperation == null)
            {
                Finish(record, issued);
                return;
            }
            XElement original = null;
            if (kind == "Duplicate")
            {
                original = TicketsOf(productOperation.Id).FirstOrDefault(t => IssuingData.Get(t, "Status") == "Valid");
                if (original == null)
                {
                    Finish(record, issued);
                    return;
                }
            }
            XElement carrier;
            string reloadId = IssuingData.Get(record, "DataCarrierId");
            if (reloadId != null)
            {
                carrier = DataCarrierServiceManager.FindCarrier(reloadId);
            }
            else if (medium == "Ticket")
            {
                carrier = DataCarrierServiceManager.NewBarcodeCarrier();
            }
            else if (IssuingData.Bool(record, "ForceManualFeed") || IssuingData.Bool(record, "ManualFeed"))
            {
                if (!IssuingData.Bool(record, "ManualConfirmed"))
                {
                    IssuingData.Set(record, "Status", "ManualRequest");
                    Ask(record, IssuingStatusManagementModeEnum.ManualIssuingWithQuestionAndWithCancellationQuestion | IssuingStatusManagementModeEnum.UserReasonIfCancellationRequired,
                        "Put a " + medium.ToLowerInvariant() + " on the reader of the coding unit and confirm, or cancel the issuing.");
                    return;
                }
                IssuingData.Set(record, "ManualConfirmed", null);
                string number = CodingDevice.ReadCarrier();
                if (string.IsNullOrEmpty(number))
                {
                    IssuingData.Set(record, "Status", "ManualRequest");
                    Ask(record, IssuingStatusManagementModeEnum.ManualIssuingWithQuestionAndWithCancellationQuestion | IssuingStatusManagementModeEnum.UserReasonIfCancellationRequired,
                        "No " + medium.ToLowerInvariant() + " lies on the reader. Put one there and confirm, or cancel the issuing.");
                    return;
                }
                carrier = DataCarrierServiceManager.FindCarrier(number) ?? DataCarrierServiceManager.NewCarrier(number, medium, "Stock");
            }
            else
            {
                carrier = DataCarrierServiceManager.StockCarrier(medium);
                if (carrier == null)
                {
                    IssuingData.Set(record, "ManualFeed", "true");
                    IssuingData.Set(record, "Status", "ManualRequest");
                    Ask(record, IssuingStatusManagementModeEnum.ManualIssuingWithQuestionAndWithCancellationQuestion | IssuingStatusManagementModeEnum.UserReasonIfCancellationRequired,
                        "The " + medium.ToLowerInvariant() + " stock is empty. Put one on the reader and confirm, or cancel the issuing.");
                    return;
                }
                if (IssuingData.Bool(carrier, "Defective"))
                {
                    IssuingData.Set(record, "FailedCarrierId", IssuingData.Get(carrier, "Id"));
                    Ask(record, IssuingStatusManagementModeEnum.SupportCardCollectErrorWithQuestion,
                        "The " + medium.ToLowerInvariant() + " " + IssuingData.Get(carrier, "Number") + " could not be encoded and lies in the collect tray. Retry with the next one, or continue without it?");
                    DeviceLog.Write("CodingDevice", "encode failed on " + IssuingData.Get(carrier, "Number") + ", collected");
                    return;
                }
            }
            IssuingData.Set(record, "Status", "Running");
            int units = reloadId != null ? quantity - issued : 1;
            XElement ticket = DataCarrierServiceManager.Encode(carrier, record, productOperation, original, units);
            if (original != null)
            {
                IssuingData.Set(original, "Status", "Replaced");
            }
            issued += units;
            IssuingData.Set(record, "Issued", issued);
            if (medium == "Ticket")
            {
                CodingDevice.PrintTicket(IssuingData.Get(carrier, "Number"), IssuingData.Get(ticket, "Text") + VariableTextSuffix());
            }
            else
            {
                CodingDevice.Encode(IssuingData.Get(carrier, "Number"), IssuingData.Get(ticket, "Text"));
                CodingDevice.Eject(IssuingData.Get(carrier, "Number"));
                if (CurrentConfiguration().ReadSerialNumberOnly)
                {
                    view.InformationMessage = "The " + medium.ToLowerInvariant() + " " + IssuingData.Get(carrier, "Number") + " is not secured: only its serial number was read.";
                }
            }
            int left = DataCarrierServiceManager.StockCount(medium);
            int warnBelow = IssuingData.Int(DataStore.Section("CodingDevice"), "LowStockWarning");
            if (medium != "Ticket" && reloadId == null && left < warnBelow && !IssuingData.Bool(record, "Warned"))
            {
                IssuingData.Set(record, "Warned", "true");
                view.WarningMessage = "Only " + left + " " + medium.ToLowerInvariant() + "(s) left in the stock of the coding unit.";
            }
            if (issued >= quantity)
            {
                Finish(record, issued);
            }
        }

        private static void Finish(XElement record, int issued)
        {
            IssuingData.Set(record, "Issued", issued);
            IssuingData.Set(record, "Status", "Done");
            IssuingData.Set(record, "Mode", null);
            IssuingData.Set(record, "Message", null);
            IssuingData.Set(record, "Finished", DateTime.Now);
            if (IssuingData.Bool(record, "CutAfter"))
            {
                DeviceLog.Write("CodingDevice", "cut");
            }
        }

        private static string VariableTextSuffix()
        {
            string text = IssuingData.Get(DataStore.Section("IssuingVariableText"), "Text");
            return string.IsNullOrEmpty(text) ? string.Empty : " / " + text.Replace("\r", string.Empty).Replace("\n", " / ");
        }

        /// <summary>The answer to the question of the job: go on, retry, collect or cancel (with the reason).</summary>
        public void ContinueIssuing(LoginView login, ShiftView shift, TransactionView transaction, IssuingView issuing, IssuingStatusManagementModeEnum answer, string reason)
        {
            if (issuing == null)
            {
                return;
            }
            lock (_lock)
            {
                XElement record = IssuingData.Find(_cIssuings, issuing.Id);
                if (record == null)
                {
                    return;
                }
                IssuingStatusManagementModeEnum asked;
                Enum.TryParse(IssuingData.Get(record, "Mode"), out asked);
                IssuingData.Set(record, "Mode", null);
                IssuingData.Set(record, "Message", null);
                if (answer == IssuingStatusManagementModeEnum.Cancel || answer == IssuingStatusManagementModeEnum.WarnAndCancel)
                {
                    IssuingData.Set(record, "Cancelled", "true");
                    IssuingData.Set(record, "Reason", reason);
                    Finish(record, IssuingData.Int(record, "Issued"));
                    DeviceLog.Write("CodingDevice", "issuing " + issuing.Id + " cancelled" + (string.IsNullOrEmpty(reason) ? string.Empty : ": " + reason));
                }
                else if (answer == IssuingStatusManagementModeEnum.Retry || answer == IssuingStatusManagementModeEnum.Collect)
                {
                    XElement failed = DataCarrierServiceManager.FindCarrierById(IssuingData.Get(record, "FailedCarrierId"));
                    if (failed != null)
                    {
                        IssuingData.Set(failed, "State", "Collected");
                    }
                    IssuingData.Set(record, "FailedCarrierId", null);
                    if (answer == IssuingStatusManagementModeEnum.Collect)
                    {
                        IssuingData.Set(record, "Quantity", IssuingData.Int(record, "Quantity") - 1);
                        if (IssuingData.Int(record, "Issued") >= IssuingData.Int(record, "Quantity"))
                        {
                            Finish(record, IssuingData.Int(record, "Issued"));
                        }
                    }
                }
                else if ((asked & (IssuingStatusManagementModeEnum.ManualIssuingWithQuestion | IssuingStatusManagementModeEnum.ManualIssuingWithQuestionAndWithCancellationQuestion)) != 0)
                {
                    IssuingData.Set(record, "ManualConfirmed", "true");
                }
                if (IssuingData.Get(record, "Status") == "ManualRequest")
                {
                    IssuingData.Set(record, "Status", "Running");
                }
                DataStore.Save();
                ToView(record, issuing);
            }
        }

        public int GetCodingDeviceWarmingUpPercent()
        {
            return CodingDevice.WarmingUpPercent;
        }

        public void PauseIssuing(LoginView login, ShiftView shift, TransactionView transaction)
        {
            IssuingData.Set(State, "Paused", "true");
            DataStore.Save();
            DeviceLog.Write("CodingDevice", "issuing paused");
        }

        public void RestartIssuing(LoginView login, ShiftView shift, TransactionView transaction)
        {
            IssuingData.Set(State, "Paused", null);
            DataStore.Save();
            DeviceLog.Write("CodingDevice", "issuing restarted");
        }

        /// <summary>Drops every job not done yet, keeping the media issued so far.</summary>
        public void ClearIssuingWaitingQueue(LoginView login, ShiftView shift, TransactionView transaction, string reason)
        {
            lock (_lock)
            {
                foreach (XElement record in DataStore.Items(_cIssuings).Where(i => IssuingData.Get(i, "Status") != "Done").ToList())
                {
                    IssuingData.Set(record, "Cancelled", "true");
                    IssuingData.Set(record, "Reason", reason);
                    Finish(record, IssuingData.Int(record, "Issued"));
                }
                DataStore.Save();
                DeviceLog.Write("CodingDevice", "waiting queue cleared" + (string.IsNullOrEmpty(reason) ? string.Empty : ": " + reason));
            }
        }

        public ProductOperationIssuingStatusView GetProductOperationIssuingStatus(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation)
        {
            if (productOperation == null)
            {
                return null;
            }
            ProductOperationIssuingStatusView view = new ProductOperationIssuingStatusView();
            view.ProductOperationId = productOperation.Id;
            XElement active = ActiveIssuingOf(productOperation.Id, false);
            int issued = IssuedCount(productOperation.Id);
            view.IssuingQuantity = issued;
            if (active != null)
            {
                view.Status = IssuingData.Get(active, "Status") == "ManualRequest" ? IssuingStatusEnum.ManualRequest
                    : Paused ? IssuingStatusEnum.Paused : IssuingStatusEnum.Running;
            }
            else if (MediumOf(login, shift, transaction, productOperation) == null)
            {
                view.Status = IssuingStatusEnum.AllIssued;
                view.IssuingQuantity = productOperation.Quantity;
            }
            else if (issued >= productOperation.Quantity)
            {
                view.Status = TicketsOf(productOperation.Id).All(t => IssuingData.Get(t, "TransactionId") == productOperation.TransactionId)
                    ? IssuingStatusEnum.AllIssued : IssuingStatusEnum.AlreadyIssued;
            }
            else
            {
                view.Status = IssuingStatusEnum.Unknown;
            }
            return view;
        }

        #endregion

        #region Configuration

        private const string _cConfigurations = "IssuingConfigurations";

        /// <summary>The settings of a level (null: those in force, the cash desk's own else the general ones), with their trays and print media.</summary>
        private static IssuingConfigurationView Configuration(SettingsLevelEnum? level)
        {
            IssuingConfigurationView view = ConfigurationStore.Get<IssuingConfigurationView>(_cConfigurations, level);
            XElement stored = ConfigurationStore.Find(_cConfigurations, level) ?? ConfigurationStore.Find(_cConfigurations, null);
            if (stored == null)
            {
                return view;
            }
            view.IssuingMediaConfigurations = stored.Elements("Tray").Select(t =>
            {
                IssuingMediaConfigurationView tray = new IssuingMediaConfigurationView(IssuingData.Get(t, "MediumId"), MediumName(IssuingData.Get(t, "MediumId")));
                tray.FeedPositions = FeedPositions(IssuingData.Get(t, "FeedPositions"));
                return tray;
            }).ToArray();
            view.IssuingMediaPrintConfigurations = stored.Elements("Print").Select(p =>
            {
                IssuingMediaPrintConfigurationView print = new IssuingMediaPrintConfigurationView(IssuingData.Get(p, "MediumId"), MediumName(IssuingData.Get(p, "MediumId")));
                print.PrintIntensity = IssuingData.Int(p, "PrintIntensity");
                print.EraseIntensity = IssuingData.Int(p, "EraseIntensity");
                return print;
            }).ToArray();
            return view;
        }

        private static FeedPositionEnum FeedPositions(string text)
        {
            FeedPositionEnum value;
            return Enum.TryParse(text, out value) ? value : FeedPositionEnum.NotDefined;
        }

        private static string MediumName(string id)
        {
            XElement medium = DataStore.Items("IssuingMedia").FirstOrDefault(m => IssuingData.Get(m, "Code") == id);
            return medium == null ? id : IssuingData.Name(medium);
        }

        internal static IssuingConfigurationView CurrentConfiguration()
        {
            return Configuration(null);
        }

        public IssuingConfigurationView GetIssuingConfiguration()
        {
            return Configuration(null);
        }

        public IssuingConfigurationView GetIssuingConfiguration(SettingsLevelEnum level)
        {
            return Configuration(level);
        }

        public ValidationView IsIssuingConfigurationModificationAllowed(LoginView login)
        {
            return IssuingData.Right(login, "ManageIssuingSystemConfiguration");
        }

        private static XElement PrinterType(string id)
        {
            return DataStore.Items("IssuingPrinterTypes").FirstOrDefault(t => IssuingData.Get(t, "Code") == id);
        }

        private static ListItemView[] ListOf(XElement printerType, string attribute, Func<string, string> name)
        {
            return IssuingData.List(printerType, attribute).Select(code => new ListItemView(code, name(code))).ToArray();
        }

        public ListItemView[] GetIssuingConfigurationPrinterTypes()
        {
            return DataStore.Items("IssuingPrinterTypes").Select(t =>
            {
                ListItemView item = IssuingData.Item(t);
                item.Image = Placeholders.BlankBitmap(32, 32);
                return item;
            }).ToArray();
        }

        public ListItemView[] GetIssuingConfigurationChips(IssuingConfigurationView configuration)
        {
            return configuration == null ? null : ListOf(PrinterType(configuration.PrinterTypeId), "Chips", c => c);
        }

        public ListItemView[] GetIssuingConfigurationFeedPositions(IssuingConfigurationView configuration)
        {
            return configuration == null ? null : ListOf(PrinterType(configuration.PrinterTypeId), "FeedPositions", c => c == "Manual" ? "Manual feed" : "Tray " + c.Substring(4));
        }

        public ListItemView[] GetAvailableIssuingMedias(IssuingConfigurationView configuration)
        {
            return configuration == null ? null : ListOf(PrinterType(configuration.PrinterTypeId), "Media", MediumName);
        }

        public ListItemView[] GetIssuingConfigurationPrinterPorts(string printerTypeId)
        {
            return ListOf(PrinterType(printerTypeId), "Ports", p => p);
        }

        public IssuingConfigurationValidationView ValidateIssuingConfiguration(IssuingConfigurationView configuration)
        {
            if (configuration == null || string.IsNullOrEmpty(configuration.PrinterTypeId))
            {
                return new IssuingConfigurationValidationView(IssuingConfigurationValidationValueEnum.Invalid, "Choose the printer type of the coding unit.");
            }
            XElement type = PrinterType(configuration.PrinterTypeId);
            if (type == null)
            {
                return new IssuingConfigurationValidationView(IssuingConfigurationValidationValueEnum.PrinterTypeUnsupported, "The printer type " + configuration.PrinterTypeId + " is not supported.");
            }
            if (configuration.UseLocalPrinter && !IssuingData.List(type, "Ports").Contains(configuration.PrinterPortId ?? string.Empty))
            {
                return new IssuingConfigurationValidationView(IssuingConfigurationValidationValueEnum.PrinterPortNotAvailable, "The port " + configuration.PrinterPortId + " is not available for " + IssuingData.Name(type) + ".");
            }
            if (!configuration.UseLocalPrinter && string.IsNullOrWhiteSpace(configuration.PrinterServer))
            {
                return new IssuingConfigurationValidationView(IssuingConfigurationValidationValueEnum.Invalid, "Name the printer server, or use a local printer.");
            }
            int[] intensities = { configuration.KeycardPrintIntensity, configuration.KeycardEraseIntensity, configuration.BarcodePrintIntensity };
            intensities = intensities.Concat((configuration.IssuingMediaPrintConfigurations ?? new IssuingMediaPrintConfigurationView[0])
                .Where(p => p != null).SelectMany(p => new[] { p.PrintIntensity, p.EraseIntensity })).ToArray();
            if (intensities.Any(i => i < 0 || i > 100))
            {
                return new IssuingConfigurationValidationView(IssuingConfigurationValidationValueEnum.Invalid, "Intensities lie between 0 and 100.");
            }
            string chip = IssuingData.Get(DataStore.Section("CodingDevice"), "CustomerChip");
            if (!string.IsNullOrEmpty(chip) && !IssuingData.List(type, "Chips").Contains(chip))
            {
                return new IssuingConfigurationValidationView(IssuingConfigurationValidationValueEnum.CustomerChipUnavailable, IssuingData.Name(type) + " can't encode the " + chip + " chips of the keycards in use.");
            }
            FeedPositionEnum offered = IssuingData.List(type, "FeedPositions").Select(FeedPositions).Aggregate(FeedPositionEnum.NotDefined, (a, b) => a | b);
            bool trays = (configuration.IssuingMediaConfigurations ?? new IssuingMediaConfigurationView[0])
                .Any(t => t != null && (t.FeedPositions & offered) != FeedPositionEnum.NotDefined);
            if (((configuration.FeedPositionsForKeycards | configuration.FeedPositionsForBarcodes) & offered) == FeedPositionEnum.NotDefined && !trays)
            {
                return new IssuingConfigurationValidationView(IssuingConfigurationValidationValueEnum.NoUsablePrintLocationAvailable, "No feed position of " + IssuingData.Name(type) + " is chosen for any medium.");
            }
            return new IssuingConfigurationValidationView(IssuingConfigurationValidationValueEnum.Ok, null);
        }

        public CashDeskLoadingValidationView SetIssuingConfiguration(IssuingConfigurationView configuration)
        {
            IssuingConfigurationValidationView validation = ValidateIssuingConfiguration(configuration);
            if (validation.Value != IssuingConfigurationValidationValueEnum.Ok)
            {
                return new CashDeskLoadingValidationView(false, validation.Message);
            }
            IssuingConfigurationView before = CurrentConfiguration();
            ValidationView stored = ConfigurationStore.Set(_cConfigurations, configuration);
            if (!stored.Value)
            {
                return new CashDeskLoadingValidationView(false, stored.Message);
            }
            SettingsLevelEnum level = configuration.Level == SettingsLevelEnum.General ? SettingsLevelEnum.General : SettingsLevelEnum.CashDesk;
            XElement e = ConfigurationStore.Find(_cConfigurations, level);
            e.Elements("Tray").Remove();
            e.Elements("Print").Remove();
            foreach (IssuingMediaConfigurationView tray in (configuration.IssuingMediaConfigurations ?? new IssuingMediaConfigurationView[0]).Where(t => t != null))
            {
                e.Add(new XElement("Tray", new XAttribute("MediumId", tray.Id ?? string.Empty), new XAttribute("FeedPositions", tray.FeedPositions)));
            }
            foreach (IssuingMediaPrintConfigurationView print in (configuration.IssuingMediaPrintConfigurations ?? new IssuingMediaPrintConfigurationView[0]).Where(p => p != null))
            {
                e.Add(new XElement("Print", new XAttribute("MediumId", print.Id ?? string.Empty), new XAttribute("PrintIntensity", print.PrintIntensity), new XAttribute("EraseIntensity", print.EraseIntensity)));
            }
            IssuingConfigurationView after = CurrentConfiguration();
            if (before.PrinterTypeId != after.PrinterTypeId || before.PrinterPortId != after.PrinterPortId
                || before.UseLocalPrinter != after.UseLocalPrinter || before.PrinterServer != after.PrinterServer)
            {
                IssuingData.Set(State, "RestartNeeded", "true");
            }
            DataStore.Save();
            DeviceLog.Write("CodingDevice", "configuration " + level + ": " + after.PrinterTypeId + " on " + (after.UseLocalPrinter ? after.PrinterPortId : after.PrinterServer));
            return new CashDeskLoadingValidationView(true, null);
        }

        /// <summary>True once after a change of printer or port (the device is opened at start only).</summary>
        public ValidationView IsRestartNeededAfterSetIssuingConfiguration()
        {
            bool needed = IssuingData.Bool(State, "RestartNeeded");
            if (needed)
            {
                IssuingData.Set(State, "RestartNeeded", null);
                DataStore.Save();
            }
            return new ValidationView(needed);
        }

        public MultilineStringAttributeTypeView GetIssuingVariableText()
        {
            XElement e = DataStore.Section("IssuingVariableText");
            MultilineStringAttributeTypeView view = new MultilineStringAttributeTypeView();
            view.Id = "IssuingVariableText";
            view.StringRepresentation = "Variable text of the tickets";
            view.MinLength = 0;
            view.MaxLength = IssuingData.Int(e, "MaxLength") > 0 ? IssuingData.Int(e, "MaxLength") : 120;
            view.DefaultValue = IssuingData.Get(e, "Text") ?? string.Empty;
            return view;
        }

        public ValidationView SetIssuingVariableText(MultilineStringAttributeTypeView text)
        {
            XElement e = DataStore.Section("IssuingVariableText");
            string value = text == null || text.DefaultValue == null ? string.Empty : Convert.ToString(text.DefaultValue, CultureInfo.InvariantCulture);
            int maxLength = IssuingData.Int(e, "MaxLength") > 0 ? IssuingData.Int(e, "MaxLength") : 120;
            int maxLines = IssuingData.Int(e, "MaxLines") > 0 ? IssuingData.Int(e, "MaxLines") : 3;
            if (value.Length > maxLength)
            {
                return new ValidationView(false, "The variable text may have at most " + maxLength + " characters.");
            }
            if (value.Replace("\r", string.Empty).Split('\n').Length > maxLines)
            {
                return new ValidationView(false, "The variable text may have at most " + maxLines + " lines.");
            }
            IssuingData.Set(e, "Text", value.Length == 0 ? null : value);
            DataStore.Save();
            return new ValidationView(true);
        }

        #endregion

        #region Device

        public IssuingDeviceCapabilityEnum GetIssuingDeviceCapabilities()
        {
            IssuingDeviceCapabilityEnum capabilities = IssuingDeviceCapabilityEnum.None;
            foreach (string name in CodingDevice.Capabilities.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                IssuingDeviceCapabilityEnum capability;
                if (Enum.TryParse(name, out capability))
                {
                    capabilities |= capability;
                }
            }
            return capabilities;
        }

        public IssuingDeviceInformationView GetIssuingDeviceInformations()
        {
            IssuingDeviceInformationView view = new IssuingDeviceInformationView();
            view.SerialNumber = CodingDevice.SerialNumber;
            view.VersionString = CodingDevice.FirmwareVersion;
            return view;
        }

        public ValidationView CleanThermoHead()
        {
            if ((GetIssuingDeviceCapabilities() & IssuingDeviceCapabilityEnum.HasThermoHead) == 0)
            {
                return new ValidationView(false, "The coding unit has no thermo head.");
            }
            string error = CodingDevice.CleanThermoHead();
            return new ValidationView(error == null, error ?? "The thermo head was cleaned.");
        }

        public ValidationView TestThermoHead()
        {
            if ((GetIssuingDeviceCapabilities() & IssuingDeviceCapabilityEnum.HasThermoHead) == 0)
            {
                return new ValidationView(false, "The coding unit has no thermo head.");
            }
            string error = CodingDevice.TestThermoHead();
            return new ValidationView(error == null, error ?? "The thermo head test page was printed.");
        }

        public ValidationView IsFirmwareUpdateAllowed(LoginView login)
        {
            if ((GetIssuingDeviceCapabilities() & IssuingDeviceCapabilityEnum.HasFirmware) == 0)
            {
                return new ValidationView(false, "The firmware of the coding unit can't be updated.");
            }
            return IssuingData.Right(login, "UpdateFirmware");
        }

        /// <summary>The firmware files offered (paths relative to the data file's folder are made absolute).</summary>
        public FirmwareUpdateView[] GetFirmwareUpdates(LoginView login)
        {
            string folder = Path.GetDirectoryName(Path.GetFullPath(DataStore.FilePath));
            return DataStore.Items("FirmwareUpdates").Select(f =>
            {
                FirmwareUpdateView view = new FirmwareUpdateView();
                view.Filename = Path.Combine(folder, IssuingData.Get(f, "File") ?? string.Empty);
                view.SubDeviceId = IssuingData.Get(f, "SubDevice");
                view.Version = IssuingData.Get(f, "Version");
                return view;
            }).ToArray();
        }

        public ValidationView UpdateFirmware(LoginView login, FirmwareUpdateView firmware)
        {
            ValidationView allowed = IsFirmwareUpdateAllowed(login);
            if (!allowed.Value)
            {
                return allowed;
            }
            if (firmware == null || string.IsNullOrEmpty(firmware.Filename))
            {
                return new ValidationView(false, "Choose a firmware file.");
            }
            FirmwareUpdateView known = GetFirmwareUpdates(login).FirstOrDefault(f => string.Equals(Path.GetFileName(f.Filename), Path.GetFileName(firmware.Filename), StringComparison.OrdinalIgnoreCase));
            string version = firmware.Version ?? (known != null ? known.Version : null) ?? Path.GetFileNameWithoutExtension(firmware.Filename);
            string error = CodingDevice.UpdateFirmware(firmware.Filename, version);
            return new ValidationView(error == null, error ?? "The firmware of the coding unit is now version " + version + ".");
        }

        public int GetFirmwareUpdateProgress(LoginView login, FirmwareUpdateView firmware)
        {
            return CodingDevice.FirmwareUpdateProgress;
        }

        #endregion
    }
}
