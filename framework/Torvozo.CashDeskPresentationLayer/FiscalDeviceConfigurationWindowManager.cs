using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The fiscal device configuration: its communication channel (chosen from the available ones, or typed
    /// when there is no list) and its device id, with the device's own service dialog. OK is accepted only
    /// when IsFiscalDeviceConfigurationValid answers Valid.
    /// </summary>
    public class FiscalDeviceConfigurationWindowManager : SecondaryWindowManager
    {
        private bool _viewCreated;
        private OneToOneRelationStruct[] _availableCommunicationChannels = new OneToOneRelationStruct[0];
        private bool _useAvailableCommunicationChannels;
        private string _communicationChannel = string.Empty;
        private string _deviceId = string.Empty;

        public FiscalDeviceConfigurationWindowManager()
        {
            TitleText = "Fiscal device";
            Size = new System.Drawing.Size(460, 260);
        }


        /// <summary>The channels that may be chosen (RelatedObject: the channel's id).</summary>
        public OneToOneRelationStruct[] AvailableCommunicationChannels
        {
            get { return _availableCommunicationChannels; }
            set { _availableCommunicationChannels = value ?? new OneToOneRelationStruct[0]; OnPropertyChanged(new PropertyChangedEventArgs("AvailableCommunicationChannels")); }
        }

        public bool UseAvailableCommunicationChannels
        {
            get { return _useAvailableCommunicationChannels; }
            set { Set(ref _useAvailableCommunicationChannels, value, "UseAvailableCommunicationChannels"); }
        }

        public string CommunicationChannel
        {
            get { return _communicationChannel; }
            set { Set(ref _communicationChannel, value ?? string.Empty, "CommunicationChannel"); }
        }

        public string DeviceId
        {
            get { return _deviceId; }
            set { Set(ref _deviceId, value ?? string.Empty, "DeviceId"); }
        }

        public virtual FiscalDeviceConfigurationValidityEnum IsFiscalDeviceConfigurationValid()
        {
            return FiscalDeviceConfigurationValidityEnum.Valid;
        }

        /// <summary>Opens the device's service dialog over the window whose handle is given.</summary>
        public virtual void OnFiscalDeviceServiceDialogRequired(IntPtr windowsHandle)
        {
        }

        /// <summary>OK of the configuration's own view is checked; the manager as a mere frame (settings level) is not.</summary>
        public override bool FinishProcess()
        {
            if (!_viewCreated || DialogResult != DialogResult.OK || (IsFiscalDeviceConfigurationValid() == FiscalDeviceConfigurationValidityEnum.Valid && DialogResult == DialogResult.OK))
            {
                return true;
            }
            DialogResult = DialogResult.None;
            return false;
        }

        public override Control CreateView()
        {
            _viewCreated = true;
            PropertyRowsView view = new PropertyRowsView(this);
            ChannelChoice choice = new ChannelChoice(delegate { return AvailableCommunicationChannels; }, delegate { return CommunicationChannel; }, delegate(string channel) { CommunicationChannel = channel; });
            view.AddFor("Channel", choice, "Channel", "Channels", null, delegate { return UseAvailableCommunicationChannels; });
            view.Add("Channel", "CommunicationChannel", null, null, delegate { return !UseAvailableCommunicationChannels; });
            view.Add("Device id", "DeviceId");
            Button service = null;
            service = view.AddButton("Service dialog...", delegate { OnFiscalDeviceServiceDialogRequired(service.FindForm() != null ? service.FindForm().Handle : IntPtr.Zero); });
            return view;
        }
    }
}
