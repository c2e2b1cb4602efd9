/*
 * Edits a customer display configuration object in place. The constructor loads the available
 * display types from the service, skipping ids that do not parse as CustomerDisplayTypeEnum. It
 * then preselects the stored type; the DisplayType setter reloads the communication channels for
 * that type, and the stored channel is picked from the reloaded list.
 * IsCustomerDisplayConfigurationValid snapshots the object's public properties by reflection,
 * copies the window's values into the object and asks the service to validate it. On rejection it
 * restores the writable properties, sets DialogResult to Cancel and shows the service message.
 * Without a configuration object the window only gets its title, icon and texts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Application;
using Torvozo.Services;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Represents a window manager to manage customer display configuration in a cash desk.
    /// </summary>
    public class CustomerDisplayConfigurationWindowManager : Torvozo.CashDeskPresentationLayer.CustomerDisplayConfigurationWindowManager
    {
        #region LocalizationEnum

        /// <summary>
        /// Message numbers within localization domain 60: TitleText is 1 and DefinitionText is 2.
        /// </summary>
        private enum LocalizationEnum
        {
            TitleText = 1,
            DefinitionText
        }
        #endregion

        /// <summary>
        /// Passed with each message number so that lookups read this window's domain.
        /// </summary>
        private const int _cLocalizationDomain = 60;

        private CustomerDisplayConfigurationView _customerDisplayConfiguration;

        private static string FindMessage(LocalizationEnum localizationNumber)
        {
            return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, CustomerDisplayConfigurationWindowManager._cLocalizationDomain, (int)localizationNumber);
        }
        
        /// <summary>
        /// Constructor of <see cref="CustomerDisplayConfigurationWindowManager"/> class.
        /// </summary>
        public CustomerDisplayConfigurationWindowManager()
            : this(null, null)
        {
        }
        /// <summary>
        /// Field initializers run before either constructor body, so the icon and image exist
        /// whichever constructor is used. Dispose releases them.
        /// </summary>
        private Icon _defaultIcon = TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.CustomerDisplay-Configuration");
        private Image _defaultImage = TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.CustomerDisplay-Configuration", 32, 32);

        /// <summary>
        /// Constructor of <see cref="CustomerDisplayConfigurationWindowManager"/> class.
        /// </summary>
        /// <param name="customerDisplayConfiguration">Certain number may be the identifier of a property of either a view either a view element.</param>
        /// <param name="additionalInfo">The additional info to be shown</param>
        public CustomerDisplayConfigurationWindowManager(CustomerDisplayConfigurationView customerDisplayConfiguration, string additionalInfo)
        {
            // Only an explicit false right disables the touch screen extension. A missing right
            // leaves it on.
            ValidationView right = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            this.UseTouchScreenExtension = (right == null || right.Value == true);

            this.TitleIcon = _defaultIcon;
            this.TitleText = FindMessage(LocalizationEnum.TitleText);
            this.ControlHeader = string.Empty;
            this.DefinitionText = FindMessage(LocalizationEnum.DefinitionText);
            this.DefinitionImage = _defaultImage;

            this._customerDisplayConfiguration = customerDisplayConfiguration;

            if (_customerDisplayConfiguration != null)
            {
                // The header text is replaced only when non-empty additional info is given with a
                // configuration.
                if (!string.IsNullOrEmpty(additionalInfo))
                { 
                    base.ControlHeader = additionalInfo; 
                }

                List<OneToOneRelationStruct> availableDisplayTypes = new List<OneToOneRelationStruct>();
                ListItemView[] customerDisplayTypes = CustomerDisplayConfigurationServiceManager.MyInstance.GetCustomerDisplayTypes();
                if (customerDisplayTypes != null)
                {
                    foreach (ListItemView customerDisplayTypeView in customerDisplayTypes)
                    {
                        CustomerDisplayTypeEnum customerDisplayType;
                        try
                        {
                            // Enum.Parse throws on an id that names no member, and such types are
                            // skipped. A numeric id string parses even when it is not a defined
                            // value.
                            customerDisplayType = (CustomerDisplayTypeEnum)Enum.Parse(typeof(CustomerDisplayTypeEnum), customerDisplayTypeView.Id);
                        }
                        catch
                        {
                            continue;
                        }

                        availableDisplayTypes.Add(new OneToOneRelationStruct(customerDisplayType, customerDisplayTypeView.StringRepresentation));
                    }
                }
                // This is assigned even when the service returns no types, giving an empty array.
                // In that case DisplayType is not set below.
                this.AvailableDisplayTypes = availableDisplayTypes.ToArray();

                this.CustomerDisplayEnabled = this._customerDisplayConfiguration.CustomerDisplayEnabled;

                // The stored DisplayType is preselected when available, otherwise the first
                // available type. Its setter refills the channel list, which has to happen before
                // the stored channel is searched for below.
                if (this.AvailableDisplayTypes.Length > 0)
                {
                    OneToOneRelationStruct selectedDisplayType = this.AvailableDisplayTypes[0];
                    foreach (OneToOneRelationStruct availableDisplayType in this.AvailableDisplayTypes)
                    {
                        // The stored enum is compared by value with the boxed RelatedObject of
                        // each available type.
                        if (this._customerDisplayConfiguration.DisplayType.Equals(availableDisplayType.RelatedObject))
                        {
                            selectedDisplayType = availableDisplayType;
                            break;
                        }
                    }
                    this.DisplayType = selectedDisplayType;
                }

                // Channels are matched by their string id. With no match, CommunicationChannel
                // keeps whatever value the base holds.
                foreach (OneToOneRelationStruct availableCommunicationChannel in this.AvailableCommunicationChannels)
                {
                    if ((string)availableCommunicationChannel.RelatedObject == this._customerDisplayConfiguration.CommunicationChannel)
                    {
                        this.CommunicationChannel = availableCommunicationChannel;
                        break;
                    }
                }

                this.EndTransactionMessageLine1 = _customerDisplayConfiguration.EndTransactionMessageLine1;
                this.EndTransactionMessageLine2 = _customerDisplayConfiguration.EndTransactionMessageLine2;
                this.DisplayTimeEndTransactionMessage = _customerDisplayConfiguration.DisplayTimeEndTransactionMessage;
            }

            // Cancel is the default result for both constructors. A rejected validation sets it
            // back to Cancel.
            this.DialogResult = DialogResult.Cancel;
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
        /// Determines whether this instance is customer display configuration valid.
        /// </summary>
        /// <returns></returns>
        public override CustomerDisplayConfigurationValidityEnum IsCustomerDisplayConfigurationValid()
        {
            // Without a configuration passed to the constructor, there is nothing to validate.
            if (_customerDisplayConfiguration == null)
            {
                // Reports success without touching anything.
                return CustomerDisplayConfigurationValidityEnum.Validated;
            }

            Cursor oldCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            // The snapshot of every public instance property value is taken before the window
            // values are written, so a rejected configuration can be rolled back.
            Dictionary<PropertyInfo, object> oldProperties = new Dictionary<PropertyInfo, object>();
            PropertyInfo[] properties = _customerDisplayConfiguration.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public);
            if (properties != null && properties.Length > 0)
            {
                foreach (PropertyInfo propertyInfo in properties)
                {
                    oldProperties[propertyInfo] = propertyInfo.GetValue(_customerDisplayConfiguration, null);
                }
            }

            // The object passed to the constructor is modified directly, so the caller sees the
            // new values when validation succeeds.
            this._customerDisplayConfiguration.CustomerDisplayEnabled = this.CustomerDisplayEnabled;
            // Channel RelatedObject values are the port ids loaded by the DisplayType setter.
            this._customerDisplayConfiguration.CommunicationChannel = (string)this.CommunicationChannel.RelatedObject;
            this._customerDisplayConfiguration.DisplayType = (CustomerDisplayTypeEnum)this.DisplayType.RelatedObject;

            _customerDisplayConfiguration.EndTransactionMessageLine1 = this.EndTransactionMessageLine1;
            _customerDisplayConfiguration.EndTransactionMessageLine2 = this.EndTransactionMessageLine2;
            _customerDisplayConfiguration.DisplayTimeEndTransactionMessage = this.DisplayTimeEndTransactionMessage;

            CustomerDisplayConfigurationValidationView customerDisplayConfigurationValidationView = CustomerDisplayConfigurationServiceManager.MyInstance.ValidateCustomerDisplayConfiguration(_customerDisplayConfiguration);
            // A null validation view counts as success. Control falls through to Validated and the
            // new values are kept.
            if (customerDisplayConfigurationValidationView != null && customerDisplayConfigurationValidationView.Value != CustomerDisplayConfigurationValidationValueEnum.Validated)
            {
                if (properties != null && properties.Length > 0)
                {
                    foreach (PropertyInfo propertyInfo in properties)
                    {
                        // Read-only properties were captured but cannot be restored, so only
                        // writable ones are set back.
                        if (propertyInfo.CanWrite == true)
                        {
                            propertyInfo.SetValue(_customerDisplayConfiguration, oldProperties[propertyInfo], null);
                        }
                    }
                }
                this.DialogResult = DialogResult.Cancel;

                if (!string.IsNullOrEmpty(customerDisplayConfigurationValidationView.Message))
                {
                    StandardMessageBoxEventArgs standardMessageBoxEventArgs = Torvozo.Application.HelperClass.GetStandardMessageBoxEventArgs(customerDisplayConfigurationValidationView.Message, string.Empty);
                    standardMessageBoxEventArgs.Parameters.StandardMessageBoxIcon = StandardMessageBoxIcon.Exclamation;
                    standardMessageBoxEventArgs.Parameters.StandardMessageBoxButtons = StandardMessageBoxButtons.Ok;
                    // The normal cursor is shown while the message box is open. Afterwards the
                    // cursor saved at entry is restored.
                    this.Cursor = Cursors.Default;
                    PresentationLayerHelper.ShowStandardMessageBox(this, standardMessageBoxEventArgs);
                    this.Cursor = oldCursor;
                }

                // Only StopRequired is passed on. Any other rejected value still rolls back and
                // shows the message, but the method returns Validated.
                if (customerDisplayConfigurationValidationView.Value == CustomerDisplayConfigurationValidationValueEnum.StopRequired)
                {
                    return CustomerDisplayConfigurationValidityEnum.StopRequired;
                }
            }

            this.Cursor = oldCursor;
            return CustomerDisplayConfigurationValidityEnum.Validated;
        }

        /// <summary>
        /// Gets or sets the display type.
        /// </summary>
        public override OneToOneRelationStruct DisplayType
        {
            get
            {
                return base.DisplayType;
            }
            set
            {
                // The base value is set first, then the port list for the new type is loaded. A
                // null port list keeps the previous channel list.
                base.DisplayType = value;
                // RelatedObject must be a CustomerDisplayTypeEnum, as the constructor builds it.
                // Unboxing any other type throws InvalidCastException.
                CustomerDisplayTypeEnum customerDisplayType = (CustomerDisplayTypeEnum)value.RelatedObject;
                ListItemView[] listItemViews = CustomerDisplayConfigurationServiceManager.MyInstance.GetCustomerDisplayConfigurationPorts(customerDisplayType);
                if (listItemViews != null)
                {
                    List<OneToOneRelationStruct> availableCommunicationChannels = new List<OneToOneRelationStruct>();
                    foreach (ListItemView listItemView in listItemViews)
                    {
                        // Each port id becomes a RelatedObject. The constructor's channel match
                        // and the string cast during validation both rely on this.
                        availableCommunicationChannels.Add(new OneToOneRelationStruct(listItemView.Id, listItemView.StringRepresentation));
                    }
                    this.AvailableCommunicationChannels = availableCommunicationChannels.ToArray();
                }
            }
        }
    }
}
