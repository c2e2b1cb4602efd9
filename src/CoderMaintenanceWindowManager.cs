using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using LoginView = Torvozo.CashDeskServices.LoginView;
using Torvozo.Application;
using Torvozo.Internationalization;
using Torvozo.Services;
using Torvozo.Helpers;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Represents a window manager for the coding unit maintenance.
    /// </summary>
    public class CoderMaintenanceWindowManager: Torvozo.CashDeskPresentationLayer.CoderMaintenanceWindowManager
    {
        #region LocalizationEnum

        private enum LocalizationEnum
        {
            TitleText,
            DefinitionText,
            AllFiles,
            FirmwaresUpdateConfirmation,
            Firmware,
            UpdatingCodingUnitFirmware
        }
        #endregion

        /// <summary>
        /// Localization domain shared by every message this manager looks up. Each LocalizationEnum
        /// value is an id within it, starting at 0.
        /// </summary>
        private const int _cLocalizationDomain = 64;
        private Icon _defaultIcon;
        private Image _defaultImage;

        private Context _currentContext;

        private static string FindMessage(LocalizationEnum localizationNumber)
        {
            return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, CoderMaintenanceWindowManager._cLocalizationDomain, (int)localizationNumber);
        }

        /// <summary>
        /// Constructor of <see cref="CoderMaintenanceWindowManager"/> class.
        /// </summary>
        /// <param name="context">The context of the application.</param>
        public CoderMaintenanceWindowManager(Context context)
            : base()
        {
            _defaultIcon = Torvozo.CashDeskApplication.Properties.Resources.CoderMaintenance;
            // The image is a separate bitmap made from the icon. Both are disposed in Dispose.
            _defaultImage = Torvozo.CashDeskApplication.Properties.Resources.CoderMaintenance.ToBitmap();

            _currentContext = context;

            ValidationView right = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            // With no touch screen right returned, the touch extension is enabled by default.
            this.UseTouchScreenExtension = (right == null || right.Value == true);

            this.TitleIcon = _defaultIcon;
            this.TitleText = FindMessage(LocalizationEnum.TitleText);
            this.ControlHeader = string.Empty;
            this.DefinitionText = FindMessage(LocalizationEnum.DefinitionText);
            this.DefinitionImage = _defaultImage;
            this.DialogResult = DialogResult.Cancel;

            IssuingDeviceCapabilityEnum issuingCapabilities = IssuingServiceManager.MyInstance.GetIssuingDeviceCapabilities();
            // Cleaning and testing both depend on the same HasThermoHead flag, so the two buttons
            // are always enabled together.
            base.CleanThermoHeadEnabled = ((issuingCapabilities & IssuingDeviceCapabilityEnum.HasThermoHead) == IssuingDeviceCapabilityEnum.HasThermoHead);
            base.TestThermoHeadEnabled = ((issuingCapabilities & IssuingDeviceCapabilityEnum.HasThermoHead) == IssuingDeviceCapabilityEnum.HasThermoHead);

            // Firmware update needs both the device capability and a user right. A null right
            // counts as refused.
            if ((issuingCapabilities & IssuingDeviceCapabilityEnum.HasFirmware) == IssuingDeviceCapabilityEnum.HasFirmware)
            {
                ValidationView updateFirmwareRight = IssuingServiceManager.MyInstance.IsFirmwareUpdateAllowed(_currentContext.Login);
                base.UpdateFirmwareEnabled = (updateFirmwareRight != null && updateFirmwareRight.Value == true);
            }
            else
            {
                base.UpdateFirmwareEnabled = false;
            }
            IssuingDeviceInformationView issuingDeviceInformationView = IssuingServiceManager.MyInstance.GetIssuingDeviceInformations();
            // With no device information, the serial number and version keep the base class
            // defaults.
            if (issuingDeviceInformationView != null)
            {
                base.DeviceSerialNumber = issuingDeviceInformationView.SerialNumber;
                base.DeviceVersion = issuingDeviceInformationView.VersionString;
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing == true)
            {
                if (_defaultIcon != null)
                {
                    _defaultIcon.Dispose();
                }
                if (_defaultImage != null)
                {
                    _defaultImage.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Called when [clean thermo head].
        /// </summary>
        public override void OnCleanThermoHead()
        {
            ValidationView validationView = IssuingServiceManager.MyInstance.CleanThermoHead();
            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
        }

        /// <summary>
        /// Called when [test thermo head].
        /// </summary>
        public override void OnTestThermoHead()
        {
            ValidationView validationView = IssuingServiceManager.MyInstance.TestThermoHead();
            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
        }

        /// <summary>
        /// Called when [update firmware].
        /// </summary>
        public override void OnUpdateFirmware()
        {
            // Initialize a dictionary to gather the extension (key) of the file(s) to update the firmware's subdevice (value). File extension is the way to define the subdevice.
            // One or several firmwares may exist, each of them are defined by their filename's extension.
            Dictionary<string, string> firmwaresSubDevicesInformation = new Dictionary<string, string>();

            // Get the firmwares available relative to the issuing device.
            FirmwareUpdateView[] firmwareUpdates = IssuingServiceManager.MyInstance.GetFirmwareUpdates(_currentContext.Login);

            if (firmwareUpdates != null && firmwareUpdates.Length > 0)
            {
                // Initialize the filename open file dialog to the user.
                OpenFileDialogEventArgs openFileDialogEventArgs = new OpenFileDialogEventArgs();

                // For each firmware available, complete the firmware subdevices information dictionary and the open file dialog filters.
                foreach (FirmwareUpdateView firmwareUpdate in firmwareUpdates)
                {
                    // Update files that do not exist on disk are skipped entirely. If none exist,
                    // the dialog offers only the all files filter and no default file name.
                    if (File.Exists(firmwareUpdate.Filename) == true)
                    {
                        // The first existing file found becomes the dialog's default selection.
                        if (string.IsNullOrEmpty(openFileDialogEventArgs.FileName) == true)
                        {
                            openFileDialogEventArgs.FileName = firmwareUpdate.Filename;
                        }

                        // Get the file extension.
                        string extension = Path.GetExtension(firmwareUpdate.Filename);

                        // Add the extension and the subdevice id in the dictionary.
                        if (firmwaresSubDevicesInformation.ContainsKey(extension) == false)
                        {
                            firmwaresSubDevicesInformation.Add(extension, firmwareUpdate.SubDeviceId);
                        }

                        // Complete the open file dialog filters.
                        if (string.IsNullOrEmpty(openFileDialogEventArgs.Filter) == true || openFileDialogEventArgs.Filter.Contains(extension) == false)
                        {
                            if (string.IsNullOrEmpty(openFileDialogEventArgs.Filter) == false)
                            {
                                openFileDialogEventArgs.Filter += '|';
                            }
                            openFileDialogEventArgs.Filter += ("*" + Path.GetExtension(firmwareUpdate.Filename) + "|*" + Path.GetExtension(firmwareUpdate.Filename));
                        }
                    }
                }
                // A separator is added only when earlier filters exist, so the filter never starts
                // with '|'.
                if (string.IsNullOrEmpty(openFileDialogEventArgs.Filter) == false)
                {
                    openFileDialogEventArgs.Filter += '|';
                }
                openFileDialogEventArgs.Filter += FindMessage(LocalizationEnum.AllFiles) + "|*.*";

                // Open the open file dialog.
                this.OnOpenFileDialogRequired(openFileDialogEventArgs);

                // Check the result of the open file dialog.
                if (openFileDialogEventArgs.DialogResult == DialogResult.OK)
                {
                    // Ask to the user a confirmation before to continue.
                    StandardMessageBoxEventArgs confirmationDownoadMessageBoxEventArgs = new StandardMessageBoxEventArgs();
                    confirmationDownoadMessageBoxEventArgs.Parameters.StandardMessageBoxIcon = StandardMessageBoxIcon.Question;
                    confirmationDownoadMessageBoxEventArgs.Parameters.Caption = ApplicationServiceManager.MyInstance.GetApplicationTitle();
                    if (confirmationDownoadMessageBoxEventArgs.Parameters.Caption == null)
                    {
                        confirmationDownoadMessageBoxEventArgs.Parameters.Caption = string.Empty;
                    }
                    confirmationDownoadMessageBoxEventArgs.Parameters.Text = string.Format(LocalizedText.StringConcatenationBrackets, FindMessage(LocalizationEnum.FirmwaresUpdateConfirmation) + '\n', string.Format(LocalizedText.StringConcatenationColon, FindMessage(LocalizationEnum.Firmware), openFileDialogEventArgs.FileName));
                    confirmationDownoadMessageBoxEventArgs.Parameters.StandardMessageBoxButtons = StandardMessageBoxButtons.YesNo | StandardMessageBoxButtons.NoDefaultButton;
                    OnStandardMessageBoxRequired(confirmationDownoadMessageBoxEventArgs);

                    // NoDefaultButton means a stray Enter does not start the update. Only an
                    // explicit Yes continues.
                    if (confirmationDownoadMessageBoxEventArgs.Result == StandardMessageBoxResult.Yes)
                    {
                        // Initialize firmware' information.
                        FirmwareUpdateView firmwareUpdateView = new FirmwareUpdateView();
                        firmwareUpdateView.Filename = openFileDialogEventArgs.FileName;
                        // Initialize subdevice id using the firmwares subdevices information dictionary previously completed.
                        string subDeviceId = null;
                        // A file chosen with an extension that is not in the dictionary, for
                        // example through the all files filter, is sent with no subdevice id.
                        if (firmwaresSubDevicesInformation.TryGetValue(Path.GetExtension(openFileDialogEventArgs.FileName), out subDeviceId) == true && subDeviceId != null)
                        {
                            firmwareUpdateView.SubDeviceId = subDeviceId;
                        }

                        // Start a thread to report the progress.
                        AbortableTask abortableTask = new AbortableTask();
                        abortableTask.WaitingFormMessage = FindMessage(LocalizationEnum.UpdatingCodingUnitFirmware) + ' ' + "0%";

                        FirmwareUpdateThreadHelper firmwareUpdateThreadHelper = new FirmwareUpdateThreadHelper(_currentContext.Login, firmwareUpdateView, abortableTask);
                        Thread helper = new Thread(firmwareUpdateThreadHelper.UpdateFirmware);
                        // OwnerThread must be set before the waiting form starts polling. A null
                        // owner makes the progress loop return immediately.
                        firmwareUpdateThreadHelper.OwnerThread = helper;
                        // The worker gets the UI thread's culture so that service calls and
                        // messages on it use the same culture.
                        helper.CurrentCulture = Thread.CurrentThread.CurrentCulture;
                        helper.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                        helper.Start();

                        AbortableTask.Worker progress = new AbortableTask.Worker(firmwareUpdateThreadHelper.ReportProgressForFirmwareUpdate);
                        // This call is expected to block until the progress worker returns, which
                        // happens once the update thread has ended. Only then is ValidationView
                        // read below.
                        this.OnWaitingFormRequired(new WaitingFormEventArgs(abortableTask, progress, 0, true, false));

                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, firmwareUpdateThreadHelper.ValidationView);
                    }
                }
            }
        }

        /// <summary>
        /// Represents a utility class to update the firmware of the issuing device.
        /// </summary>
        private class FirmwareUpdateThreadHelper
        {
            private LoginView _login;
            private FirmwareUpdateView _firmware;
            private AbortableTask _abortableTask;

            /// <summary>
            /// Constructor of <see cref="FirmwareUpdateThreadHelper"/> class.
            /// </summary>
            /// <param name="login">The login utility.</param>
            /// <param name="firmware">The firmware information.</param>
            /// <param name="abortableTask">The abortable task used to report the progress of the firmware update,</param>
            public FirmwareUpdateThreadHelper(LoginView login, FirmwareUpdateView firmware, AbortableTask abortableTask)
            {
                _login = login;
                _firmware = firmware;
                _abortableTask = abortableTask;
            }

            /// <summary>
            /// Gets or sets the owner thread.
            /// </summary>
            /// <value>The owner thread.</value>
            public Thread OwnerThread
            {
                get;
                set;
            }

            /// <summary>
            /// Gets the validation view.
            /// </summary>
            /// <value>The validation view.</value>
            public ValidationView ValidationView
            {
                get;
                private set;
            }

            /// <summary>
            /// Updates the firmware on the issuing device..
            /// </summary>
            public void UpdateFirmware()
            {
                // Runs on the helper thread. ValidationView is written here and read by the UI
                // thread after this thread ends.
                this.ValidationView = IssuingServiceManager.MyInstance.UpdateFirmware(_login, _firmware);
            }

            /// <summary>
            /// Reports the progress of firmware update.
            /// </summary>
            public void ReportProgressForFirmwareUpdate()
            {
                if (this.OwnerThread == null)
                {
                    return;
                }
                // Polls once a second until the update thread ends, so the last progress value
                // shown may be below 100.
                while (this.OwnerThread.IsAlive == true)
                {
                    int progress = IssuingServiceManager.MyInstance.GetFirmwareUpdateProgress(_login, _firmware);
                    // The message is rebuilt on every tick, for example "<text> 42%" with a bar
                    // value of 42.
                    _abortableTask.UpdateWaitingForm(CoderMaintenanceWindowManager.FindMessage(LocalizationEnum.UpdatingCodingUnitFirmware) + ' ' + progress + '%', progress);
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
