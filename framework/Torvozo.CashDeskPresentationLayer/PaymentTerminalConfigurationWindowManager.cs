/*
 * Edits a payment terminal's communication channel and device id in a dialog that starts as
 * Cancel. The constructor copies both values from the given configuration and, only in that case,
 * loads the terminal ports from the configuration service as the channel choices. Without a
 * configuration, the channel list and both strings stay empty. The view binds the device id
 * directly. The channel goes through a ChannelChoice whose delegates read the port list and read
 * and write CommunicationChannel, so a choice made there raises this manager's change event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using Torvozo.Services;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The payment terminal configuration: its communication channel (one of the terminal ports) and its
    /// device id. The parameterless form is only the frame of the settings-level choice.
    /// </summary>
    public class PaymentTerminalConfigurationWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// Filled once in the constructor and never replaced; it is empty, not null, when no
        /// configuration or no ports were given.
        /// </summary>
        private readonly OneToOneRelationStruct[] _availableCommunicationChannels;
        private string _communicationChannel = string.Empty;
        private string _deviceId = string.Empty;

        public PaymentTerminalConfigurationWindowManager()
            : this(null, null)
        {
        }

        public PaymentTerminalConfigurationWindowManager(PaymentTerminalConfigurationView paymentTerminalConfiguration, string additionalInfo)
        {
            TitleText = "Payment terminal";
            ControlHeader = additionalInfo ?? string.Empty;
            Size = new System.Drawing.Size(460, 240);
            ValidationView touchRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            // A missing touch-screen answer counts as allowed, so only an explicit false turns the
            // extension off.
            UseTouchScreenExtension = touchRight == null || touchRight.Value;
            List<OneToOneRelationStruct> channels = new List<OneToOneRelationStruct>();
            if (paymentTerminalConfiguration != null)
            {
                ListItemView[] ports = PaymentTerminalConfigurationServiceManager.MyInstance.GetPaymentTerminalConfigurationPorts();
                if (ports != null)
                {
                    foreach (ListItemView port in ports)
                    {
                        channels.Add(new OneToOneRelationStruct(port.Id, port.StringRepresentation));
                    }
                }
                _communicationChannel = paymentTerminalConfiguration.CommunicationChannel ?? string.Empty;
                _deviceId = paymentTerminalConfiguration.DeviceId ?? string.Empty;
            }
            _availableCommunicationChannels = channels.ToArray();
            DialogResult = DialogResult.Cancel;
        }

        public string CommunicationChannel
        {
            get { return _communicationChannel; }
            set
            {
                // The comparison runs before null is turned into an empty string, so assigning
                // null while the channel is already empty still raises the event once.
                if (_communicationChannel != value)
                {
                    _communicationChannel = value ?? string.Empty;
                    OnPropertyChanged(new PropertyChangedEventArgs("CommunicationChannel"));
                }
            }
        }

        public string DeviceId
        {
            get { return _deviceId; }
            set
            {
                if (_deviceId != value)
                {
                    _deviceId = value ?? string.Empty;
                    OnPropertyChanged(new PropertyChangedEventArgs("DeviceId"));
                }
            }
        }

        public override Control CreateView()
        {
            PropertyRowsView view = new PropertyRowsView(this);
            // AddFor reflects over the choice object, not this manager, for its Channel and
            // Channels properties; the row is still refreshed whenever this manager raises
            // PropertyChanged.
            ChannelChoice choice = new ChannelChoice(delegate { return _availableCommunicationChannels; }, delegate { return CommunicationChannel; }, delegate(string channel) { CommunicationChannel = channel; });
            view.AddFor("Channel", choice, "Channel", "Channels");
            view.Add("Device id", "DeviceId");
            return view;
        }
    }
}
