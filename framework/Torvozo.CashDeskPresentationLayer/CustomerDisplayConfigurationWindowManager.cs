/*
 * Holds the customer display settings behind a row view and checks them when the dialog is
 * confirmed. CreateView builds rows that bind to the properties by name and records that the view
 * exists. FinishProcess checks only when that view was created and the result is OK. A missing
 * display type, or a missing channel while the display is enabled, brings a warning and withdraws
 * the OK; otherwise the overridable validity check decides.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The customer display configuration: whether there is one, its type and channel, and the two lines
    /// shown at the end of a sale with how long they stay. OK is accepted only when
    /// IsCustomerDisplayConfigurationValid answers Validated.
    /// </summary>
    public class CustomerDisplayConfigurationWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// Set only by CreateView; while false, FinishProcess accepts any result without checks.
        /// </summary>
        private bool _viewCreated;
        /// <summary>
        /// The choice lists start empty and their setters turn null into an empty array, so the
        /// rows never read a null list.
        /// </summary>
        private OneToOneRelationStruct[] _availableDisplayTypes = new OneToOneRelationStruct[0];
        private OneToOneRelationStruct[] _availableCommunicationChannels = new OneToOneRelationStruct[0];
        private bool _customerDisplayEnabled;
        private OneToOneRelationStruct _displayType;
        private OneToOneRelationStruct _communicationChannel;
        /// <summary>
        /// The message lines start empty and their setters turn null into empty.
        /// </summary>
        private string _endTransactionMessageLine1 = string.Empty;
        private string _endTransactionMessageLine2 = string.Empty;
        private int _displayTimeEndTransactionMessage;

        public CustomerDisplayConfigurationWindowManager()
        {
            TitleText = "Customer display";
            Size = new System.Drawing.Size(480, 320);
        }


        public OneToOneRelationStruct[] AvailableDisplayTypes
        {
            get { return _availableDisplayTypes; }
            // Raises the change directly rather than through Set, so every assignment is
            // announced, even one of the same array.
            set { _availableDisplayTypes = value ?? new OneToOneRelationStruct[0]; OnPropertyChanged(new PropertyChangedEventArgs("AvailableDisplayTypes")); }
        }

        /// <summary>The channels of the display type (RelatedObject: the channel's id).</summary>
        public OneToOneRelationStruct[] AvailableCommunicationChannels
        {
            get { return _availableCommunicationChannels; }
            set { _availableCommunicationChannels = value ?? new OneToOneRelationStruct[0]; OnPropertyChanged(new PropertyChangedEventArgs("AvailableCommunicationChannels")); }
        }

        public bool CustomerDisplayEnabled
        {
            get { return _customerDisplayEnabled; }
            set { Set(ref _customerDisplayEnabled, value, "CustomerDisplayEnabled"); }
        }

        public virtual OneToOneRelationStruct DisplayType
        {
            get { return _displayType; }
            set { Set(ref _displayType, value, "DisplayType"); }
        }

        public OneToOneRelationStruct CommunicationChannel
        {
            get { return _communicationChannel; }
            set { Set(ref _communicationChannel, value, "CommunicationChannel"); }
        }

        public string EndTransactionMessageLine1
        {
            get { return _endTransactionMessageLine1; }
            set { Set(ref _endTransactionMessageLine1, value ?? string.Empty, "EndTransactionMessageLine1"); }
        }

        public string EndTransactionMessageLine2
        {
            get { return _endTransactionMessageLine2; }
            set { Set(ref _endTransactionMessageLine2, value ?? string.Empty, "EndTransactionMessageLine2"); }
        }

        /// <summary>How long the end-of-sale lines stay on the display (seconds).</summary>
        public int DisplayTimeEndTransactionMessage
        {
            get { return _displayTimeEndTransactionMessage; }
            set { Set(ref _displayTimeEndTransactionMessage, value, "DisplayTimeEndTransactionMessage"); }
        }

        /// <summary>
        /// Always Validated here, so OK is accepted once the type and channel checks pass; an
        /// override that answers anything else makes FinishProcess withdraw the OK without a
        /// message of its own.
        /// </summary>
        public virtual CustomerDisplayConfigurationValidityEnum IsCustomerDisplayConfigurationValid()
        {
            return CustomerDisplayConfigurationValidityEnum.Validated;
        }

        /// <summary>OK of the configuration's own view is checked; the manager as a mere frame (settings level) is not.</summary>
        public override bool FinishProcess()
        {
            // Without the view, or for Cancel and any other result, the window may close at once.
            if (!_viewCreated || DialogResult != DialogResult.OK)
            {
                return true;
            }
            // The type is required even when the display is disabled, the channel only when it is
            // enabled. Example: display off, a type chosen and no channel passes on to the
            // validity check.
            if (DisplayType.RelatedObject == null || (CustomerDisplayEnabled && CommunicationChannel.RelatedObject == null))
            {
                OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs("Choose the display type and its channel.", TitleText, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Warning));
            }
            else if (IsCustomerDisplayConfigurationValid() == CustomerDisplayConfigurationValidityEnum.Validated && DialogResult == DialogResult.OK)
            {
                return true;
            }
            // Reached after the warning or after a check that did not answer Validated; resetting
            // the result to None withdraws the OK.
            DialogResult = DialogResult.None;
            return false;
        }

        public override Control CreateView()
        {
            // Recorded before the rows are built, so an OK given in this view gets checked.
            _viewCreated = true;
            PropertyRowsView view = new PropertyRowsView(this);
            // Each row binds to the property named by its second argument, and list rows take
            // their choices from the property named by the third; these strings must match the
            // property names exactly.
            view.Add("Customer display", "CustomerDisplayEnabled");
            view.Add("Display type", "DisplayType", "AvailableDisplayTypes");
            view.Add("Channel", "CommunicationChannel", "AvailableCommunicationChannels");
            view.Add("End of sale, line 1", "EndTransactionMessageLine1");
            view.Add("End of sale, line 2", "EndTransactionMessageLine2");
            view.Add("Shown for (seconds)", "DisplayTimeEndTransactionMessage");
            return view;
        }
    }
}
