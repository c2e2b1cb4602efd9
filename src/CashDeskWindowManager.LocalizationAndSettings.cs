/*
 * Holds the localization message numbers and several mode enums, along with two helpers.
 * GetSettingsLevel finds a secondary window for the given kind of configuration view. In that
 * window it asks the user to pick General or CashDesk from a single-choice list, then maps the
 * chosen item id back to SettingsLevelEnum. GetServersStatus polls server availability and turns
 * each server into an Information entry. It compares those entries with the snapshot kept in
 * _lastGetServersStatus from the previous call. When a matching server's value or image has
 * changed, it raises a "ServersStatus" property change, but only if the caller asked for it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.Application;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CRMApplication;
using Torvozo.CashDeskServices;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Resources;
using TorvoZo.Windows.Forms;
using TorvoZo.Windows.Forms.CrystalReportControls;
using Torvozo.Helpers;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Represents a window manager centralizing user actions.
    /// </summary>
    internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
    {
        #region LocalizationEnum

        /// <summary>
        /// Message numbers passed to FindMessage. Explicit assignments restart the count, so later
        /// members number on from them: InvalidUser is 1, ReportInvoiceTitle is 15,
        /// EndTransactionLabel is 18 and TransactionAttributeGuaranteeTitleBar is 20. Inserting a
        /// member shifts the implicit number of every later member up to the next explicit
        /// assignment.
        /// </summary>
        private enum LocalizationEnum
        {
            InvalidUser = 1,
            ShiftClosingButtonYes,
            ShiftClosingButtonNo,
            ShiftClosingMessageQuestion,
            ShiftClosingSuccess,
            InvalidDataCarrier,
            ShiftAdjustment,
            Deposit,
            ShiftClosingHeaderOpenDate,
            ShiftClosingHeaderAccountingDate,
            QuantityThreshold,
            Quantity,
            Supervisor,
            InvalidSupervisor,
            ReportInvoiceTitle,
            EndTransactionLabel = 18,
            EndTransactionLabelAdjustment,
            TransactionAttributeGuaranteeTitleBar,
            TransactionAttributeGuaranteeDefinition,
            HeaderSelection,
            HeaderCapture,
            NoB2CCustomerFound,
            OrderCapture,
            OrderInvoicePrinting,
            OrdersClose = 28,
            OrderClose,
            OrderPaymentsClose,
            OrderPaymentClose,
            OrderEndLabel,
            OrderPaymentEndLabel,
            B2BCustomersAreNotCompatible = 36,
            ShiftTurnover,
            IssuingMustBeDone,
            AskForCancellingIssuingErrors,
            AskForCancellingTransactionWithPayments,
            AskForNegativeSales,
            B2BCustomerIsMandatory = 44,
            ErrorPrinter,
            ShiftExitMessageQuestion = 48,
            SaveExitButtonLabel,
            ExitButtonLabel,
            CancelButtonLabel,
            WithMandatoryAdditionalProductsPrices,
            GlossaryDefinitionForVariableText = 56,
            SingularTextForVariableText,
            RestartIsNeeded,
            CloseNow,
            StayInApplication,
            SoftwareUpdateAvailable,
            NoSoftwareUpdateAvailable,
            RecyclingWaitingMessage,
            RecycledDataCarriers,
            FeedbackSubject = 66,
            CannotUpdateApplicationNowTransactionMustBeFinished,
            OrderVoucherCapture,
            LockApplicationButtonLabel,
            UnlockApplicationButtonLabel,
            LockedApplicationMessage,
            NoAvailableReport,
            NotificationWarning,
            NotificationError,
            NotificationValidity,
            ConfigurationLevel,
            ConfigurationLevelGeneral = 78,
            ConfigurationLevelCashDesk,
            NoProductOperationsFound,
            QuoteCapture,
            QuoteClose,
            QuotesClose,
            GlossaryDefinitionForMailOrPrint,
            SingularTextForMailOrPrint,
            SendByMail,
            PrintOnly,
            SubjectForQuote
        }

        #endregion

        enum DepositMode
        {
            None,
            Deposit,
            DepositAndBlocked
        }

        enum FrontalFeedingMode
        {
            None,
            FrontalFeeding,
            FrontalFeedingAndBlocked
        }

        enum TimeMode
        {
            Now,
            SpecificTime,
            SpecificTimeAndBlocked
        }

        enum DateMode
        {
            Today,
            Tomorrow,
            TomorrowAndBlocked,
            SpecificDate,
            SpecificDateAndBlocked
        }

        enum TicketMediumTypeMode
        {
            Keycard,
            KeycardAndBlocked,
            Barcode,
            BarcodeAndBlocked,
            Swatch,
            SwatchAndBlocked
        }

        /// <summary>
        /// Apart from All and None, each member is a distinct single bit, so members combine into a
        /// mask: Quantity | Date gives 0x03. All and None are both 0.
        /// </summary>
        [Flags]
        enum PreferredDataEnum
        {
            All = 0x00,
            None = All,
            Quantity = 0x01,
            Date = 0x02,
            B2CCustomer = 0x04,
            B2BCustomer = 0x08,
            Currency = 0x10,
            Catalog = 0x20,
            PriceCategory = 0x40,
            Product = 0x80,
            ProductCategory = 0x100,
            ValidityCategory = 0x200,
            ConsumerCategory = 0x400,
            DataCarrierMode = 0x800,
            CashDeskPad = 0x1000,
            IssuingMediaType = 0x2000,
            FavoriteCustomPad = 0x4000,
            CurrentActionType = 0x8000
        }
        
        /// <summary>
        /// Gets the settings level
        /// </summary>
        /// <param name="currentConfiguration">The configuration view</param>
        /// <param name="additionalStringRepresentation">The additional string representation</param>
        /// <returns></returns>
        private SettingsLevelEnum? GetSettingsLevel(ConfigurationView currentConfiguration, out string additionalStringRepresentation)
        {
            // Assigned first so that every return path leaves the out parameter set. Only a
            // CashDesk choice with a known cash desk fills it.
            additionalStringRepresentation = null;
            SecondaryWindowManager settingsWindowManager = null;

            // Any view type not listed below leaves settingsWindowManager null. That makes the
            // method return null without showing a window, just as a null configuration does.
            if (currentConfiguration is IssuingConfigurationView)
            {
                settingsWindowManager = new IssuingConfigurationWindowManager();
            }
            else if (currentConfiguration is FiscalDeviceConfigurationView)
            {
                settingsWindowManager = new FiscalDeviceConfigurationWindowManager();
            }
            else if (currentConfiguration is CustomerDisplayConfigurationView)
            {
                settingsWindowManager = new CustomerDisplayConfigurationWindowManager();
            }
            else if (currentConfiguration is PaymentTerminalConfigurationView)
            {
                settingsWindowManager = new PaymentTerminalConfigurationWindowManager();
            }
            else if (currentConfiguration is ReceiptConfigurationView)
            {
                settingsWindowManager = new Torvozo.CashDeskApplication.ReceiptConfigurationWindowManager();
            }
            else if (currentConfiguration is EMailConfigurationView)
            {
                settingsWindowManager = new Torvozo.CashDeskApplication.EMailConfigurationWindowManager();
            }

            if (currentConfiguration == null || settingsWindowManager == null)
            {
                // Null means no level was chosen, which is the same result as a cancelled dialog.
                return null;
            }

            // The item ids are the enum names. The selection is matched against these same strings
            // after the dialog closes.
            ListItemView general = new ListItemView(SettingsLevelEnum.General.ToString(), FindMessage(LocalizationEnum.ConfigurationLevelGeneral));
            ListItemView cashDesk = new ListItemView(SettingsLevelEnum.CashDesk.ToString(), FindMessage(LocalizationEnum.ConfigurationLevelCashDesk));
            // When a cash desk is found for the current login, its text is appended to the
            // CashDesk label. The label becomes the localized level text, a space, then the cash
            // desk text.
            ShortView cashDeskShortView = LoginServiceManager.MyInstance.GetCashDesk(_currentContext.Login);
            if (cashDeskShortView != null)
            {
                cashDesk.StringRepresentation += " " + cashDeskShortView.StringRepresentation;
            }

            ListItemView[] settingLevelList = new ListItemView[] { general, cashDesk };
            ListAttributeTypeView listAttributeTypeView = new ListAttributeTypeView();
            // The user must pick exactly one of the two items and cannot type a value outside the
            // list.
            listAttributeTypeView.AttributeValueRestrictions = AttributeValueRestrictionsEnum.ReadOnlyFromList;
            // General is preselected only for a General configuration. Every other level
            // preselects CashDesk.
            if (currentConfiguration != null && currentConfiguration.Level == SettingsLevelEnum.General)
            {
                listAttributeTypeView.DefaultValue = general;
            }
            else
            {
                listAttributeTypeView.DefaultValue = cashDesk;
            }
            listAttributeTypeView.List = settingLevelList;
            listAttributeTypeView.MultiSelectionAuthorized = false;
            listAttributeTypeView.StringRepresentation = FindMessage(LocalizationEnum.ConfigurationLevel);
            listAttributeTypeView.ValueOutsideList = null;
            listAttributeTypeView.ValueOutsideListAuthorized = false;

            SettingsLevelEnum? result = null;
            // Both using blocks dispose the list control manager and list data once the dialog is
            // done. The window manager itself is disposed separately below.
            using (IListDataControlManager listDataControlManager = Torvozo.Application.HelperClass.GetListAttributeTypeViewControlManager(listAttributeTypeView))
            {
                using (ControlListData settingsControlListData = new ControlListData(listDataControlManager))
                {
                    // The large secondary size applies to every kind of settings window chosen
                    // above.
                    settingsWindowManager.Size = PresentationLayerHelper.cSecondaryWindowBigSize;
                    SecondaryWindowEventArgs asksSettingsLevelEventArgs = new SecondaryWindowEventArgs(settingsWindowManager, settingsControlListData);
                    // The dialog result and the selected value are read right after this call
                    // returns.
                    this.OnSecondaryWindowRequired(asksSettingsLevelEventArgs);

                    // A level is produced only for OK with a ListItem value. Cancel, an empty
                    // selection or any other value type leaves the result null.
                    if (settingsWindowManager.DialogResult == DialogResult.OK && listDataControlManager.Value != null && listDataControlManager.Value is ListItem)
                    {
                        // The id is compared with the enum names used when the two list items were
                        // built.
                        string selectedSettingsLevel = ((ListItem)listDataControlManager.Value).Id;
                        if (selectedSettingsLevel == SettingsLevelEnum.General.ToString())
                        {
                            result = SettingsLevelEnum.General;
                        }
                        else if (selectedSettingsLevel == SettingsLevelEnum.CashDesk.ToString())
                        {
                            result = SettingsLevelEnum.CashDesk;
                            if (cashDeskShortView != null)
                            {
                                additionalStringRepresentation = cashDeskShortView.StringRepresentation;
                            }
                        }
                    }
                }
            }
            settingsWindowManager.Dispose();

            return result;
        }

        /// <summary>
        /// Gets the servers status.
        /// </summary>
        /// <param name="withServersStatusUpdate">true : OnServersListUpdated must be raised if the list has changed, false : OnServersListUpdated should not be raised otherwise.</param>
        /// <returns>the servers status.</returns>
        private List<Information> GetServersStatus(bool withServersStatusUpdate)
        {
            // The cursor is swapped only when an update is requested. Otherwise the caller's
            // cursor is left untouched.
            Cursor oldCursor = null;

            if (withServersStatusUpdate)
            {
                oldCursor = this.Cursor;
                this.Cursor = Cursors.WaitCursor;
            }

            // The cursor is restored as soon as the service call returns, before the result is
            // processed.
            OnLineServiceShortView[] serversStatus = OnLineServiceManager.MyInstance.GetServers(_currentContext.Login);

            if (withServersStatusUpdate)
            {
                this.Cursor = oldCursor;
            }

            if (serversStatus == null)
            {
                // A null server list returns null and leaves the cache unchanged. The next call
                // therefore compares against the older snapshot.
                return null;
            }

            List<Information> informations = new List<Information>();
            foreach (OnLineServiceShortView data in serversStatus)
            {
                informations.Add(new Information(data.Id, data.AvailabilityImage, data.AvailabilityString));
            }
            // On the first successful call the entries only seed the cache. No change is reported,
            // even when updates were requested.
            if (this._lastGetServersStatus == null)
            {
                this._lastGetServersStatus = informations;
                return informations;
            }
            // For each new entry, the cached entry with the same identifier is looked up. A
            // different Value or Image marks a change and exits both loops. Servers present in
            // only one of the two lists are not counted: a newly added server B is not a change,
            // but cached A "Online" against new A "Offline" is.
            bool hasChanges = false;
            foreach (Information information in informations)
            {
                foreach (Information lastInformation in this._lastGetServersStatus)
                {
                    if (lastInformation.Identifier == information.Identifier)
                    {
                        if (lastInformation.Value != information.Value || lastInformation.Image != information.Image)
                        {
                            hasChanges = true;
                            break;
                        }
                    }
                }
                if (hasChanges == true)
                {
                    break;
                }
            }
            // The cache is replaced whether or not a change was found. A change detected while
            // updates were not requested is therefore never reported afterwards.
            this._lastGetServersStatus = informations;
            if (hasChanges == true)
            {
                if (withServersStatusUpdate)
                {
                    OnPropertyChanged(new PropertyChangedEventArgs("ServersStatus"));
                }
            }
            return informations;
        }
    }
}
