/*
 * Holds what the coding unit's maintenance window shows: two device texts and one enabled flag for
 * each of three actions, all changed through the base class's Set. CreateView builds a
 * PropertyRowsView whose rows and buttons are given delegates that read these properties, and
 * whose buttons call the three empty virtual hooks that a subclass overrides. Requests for a file
 * dialog or a waiting window go to subscribers first. Only when no handler is attached does the
 * manager call Show or Run on the event arguments itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The maintenance of the coding unit: its serial number and version, cleaning and testing its thermo
    /// head and updating its firmware. A file dialog and a waiting window are asked for through
    /// OpenFileDialogRequired and WaitingFormRequired; without a handler the manager shows them itself.
    /// </summary>
    public class CoderMaintenanceWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// The three flags start false, so every action starts switched off until a caller sets it.
        /// </summary>
        private bool _cleanThermoHeadEnabled;
        private bool _testThermoHeadEnabled;
        private bool _updateFirmwareEnabled;
        /// <summary>
        /// Both texts start empty and their setters turn null into empty, so the text delegates in
        /// CreateView never return null.
        /// </summary>
        private string _deviceSerialNumber = string.Empty;
        private string _deviceVersion = string.Empty;

        public event EventHandler<OpenFileDialogEventArgs> OpenFileDialogRequired;
        public event EventHandler<WaitingFormEventArgs> WaitingFormRequired;

        public CoderMaintenanceWindowManager()
        {
            TitleText = "Coding unit";
            Size = new System.Drawing.Size(440, 300);
        }


        public bool CleanThermoHeadEnabled
        {
            get { return _cleanThermoHeadEnabled; }
            set { Set(ref _cleanThermoHeadEnabled, value, "CleanThermoHeadEnabled"); }
        }

        public bool TestThermoHeadEnabled
        {
            get { return _testThermoHeadEnabled; }
            set { Set(ref _testThermoHeadEnabled, value, "TestThermoHeadEnabled"); }
        }

        public bool UpdateFirmwareEnabled
        {
            get { return _updateFirmwareEnabled; }
            set { Set(ref _updateFirmwareEnabled, value, "UpdateFirmwareEnabled"); }
        }

        public string DeviceSerialNumber
        {
            get { return _deviceSerialNumber; }
            set { Set(ref _deviceSerialNumber, value ?? string.Empty, "DeviceSerialNumber"); }
        }

        public string DeviceVersion
        {
            get { return _deviceVersion; }
            set { Set(ref _deviceVersion, value ?? string.Empty, "DeviceVersion"); }
        }

        /// <summary>
        /// Empty hook that the "Clean the thermo head" button calls; the real work comes only from
        /// an override.
        /// </summary>
        public virtual void OnCleanThermoHead()
        {
        }

        public virtual void OnTestThermoHead()
        {
        }

        public virtual void OnUpdateFirmware()
        {
        }

        protected virtual void OnOpenFileDialogRequired(OpenFileDialogEventArgs e)
        {
            // The handler is copied to a local before the null check, so a subscriber removed
            // between the check and the call cannot cause a call on null.
            EventHandler<OpenFileDialogEventArgs> handler = OpenFileDialogRequired;
            if (handler != null)
            {
                handler(this, e);
            }
            else
            {
                // Form.ActiveForm is null when no form of the application is active, so the dialog
                // may then be shown with no owner.
                e.Show(Form.ActiveForm);
            }
        }

        protected virtual void OnWaitingFormRequired(WaitingFormEventArgs e)
        {
            EventHandler<WaitingFormEventArgs> handler = WaitingFormRequired;
            if (handler != null)
            {
                handler(this, e);
            }
            else
            {
                // With no subscriber the arguments' own Run is called here, on the caller's
                // thread.
                e.Run();
            }
        }

        public override Control CreateView()
        {
            PropertyRowsView view = new PropertyRowsView(this);
            // Each row gets a delegate that reads the property when it is called, not the value
            // the property has now.
            view.AddText("Serial number", delegate { return DeviceSerialNumber; });
            view.AddText("Version", delegate { return DeviceVersion; });
            view.AddButton("Clean the thermo head", OnCleanThermoHead, delegate { return CleanThermoHeadEnabled; });
            view.AddButton("Test the thermo head", OnTestThermoHead, delegate { return TestThermoHeadEnabled; });
            view.AddButton("Update the firmware...", OnUpdateFirmware, delegate { return UpdateFirmwareEnabled; });
            return view;
        }
    }
}
