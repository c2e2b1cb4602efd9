/*
 * Lets the user edit the communication channel and device id of a fiscal device, check the entry
 * with the fiscal configuration service and open the device's service dialog. The constructor
 * prefills the fields from an optional stored configuration and fills the channel choice from the
 * payment terminal port list. IsFiscalDeviceConfigurationValid writes the entered channel into the
 * stored configuration and validates it. On failure it restores all writable properties from a
 * reflection snapshot. OnFiscalDeviceServiceDialogRequired initializes the device with the entered
 * values and the login, then shows the service dialog. Afterwards it reinitializes the device with
 * the stored values when they differ.
 */
namespace Torvozo.CashDeskApplication
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Drawing;
  using System.Windows.Forms;

  using Torvozo.CashDeskPresentationLayer;
  using Torvozo.CashDeskServices;
  using LoginView = Torvozo.CashDeskServices.LoginView;
  using Torvozo.Internationalization;
  using Torvozo.PresentationLayer;
  using TorvoZo.Windows.Forms;
  using System.Reflection;
  using Torvozo.Services;
  using Torvozo.Application;
  public class FiscalDeviceConfigurationWindowManager : Torvozo.CashDeskPresentationLayer.FiscalDeviceConfigurationWindowManager
  {
    /// <summary>
    /// Domain number for the text lookup; the enum members below are explicitly 1 and 2, so
    /// FindMessage asks for ids 1 and 2 within this domain.
    /// </summary>
    private const int _cLocalizationDomain = 59;

    private enum LocalizationEnum
    {
      TitleText=1,
      DefinitionText=2
    }

    /// <summary>
    /// Stored configuration from the constructor. Validation edits it in place, and the service
    /// dialog handler compares against it and reads its Level. It is null with the parameterless
    /// constructor.
    /// </summary>
    private FiscalDeviceConfigurationView _fiscalDeviceConfiguration = null;
    /// <summary>
    /// Login passed to both device initializations in OnFiscalDeviceServiceDialogRequired.
    /// </summary>
    private LoginView _login = null;

    private static string FindMessage(LocalizationEnum localizationNumber)
    {
      return LocalizedText.MyInstance.GetLocalizedText(
        MyLocalization.MdbFileName,
        _cLocalizationDomain,
        (int)localizationNumber);
    }

    private System.Drawing.Icon _defaultIcon =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.FiscalPrinter-Configuration");

    private System.Drawing.Image _defaultImage =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.FiscalPrinter-Configuration", 32, 32);

    public FiscalDeviceConfigurationWindowManager()
      : this(null, null, null)
    {
    }
    
    public FiscalDeviceConfigurationWindowManager(FiscalDeviceConfigurationView fiscalDeviceConfiguration, LoginView login, string additionalInfo)
    {
      ValidationView touchScreen = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
      // True when no touch-screen right is returned or its Value is true.
      UseTouchScreenExtension = (touchScreen == null || touchScreen.Value) ? true : false;

      this.TitleIcon = _defaultIcon;
      this.TitleText = FindMessage(LocalizationEnum.TitleText);
      this.ControlHeader = String.Empty;

      this.DefinitionText = FindMessage(LocalizationEnum.DefinitionText);
      this.DefinitionImage = _defaultImage;

      _fiscalDeviceConfiguration = fiscalDeviceConfiguration;
      _login = login;

      // Ports, channel and device id are loaded only with a stored configuration; otherwise
      // neither AvailableCommunicationChannels nor UseAvailableCommunicationChannels is set here.
      if (_fiscalDeviceConfiguration != null)
      {
        if (!String.IsNullOrEmpty(additionalInfo))
        {
          this.ControlHeader = additionalInfo;
        }

        // The available ports can be null, then no port selection is offered
        ListItemView[] availablePorts = PaymentTerminalConfigurationServiceManager.MyInstance.GetPaymentTerminalConfigurationPorts();
        if (availablePorts != null)
        {
          List<OneToOneRelationStruct> strList = new List<OneToOneRelationStruct>();
          foreach (ListItemView port in availablePorts)
          {
            // Each port becomes an id and display-text pair in the order the service returned
            // them; an empty array still enables the selection, but with no entries.
            strList.Add(new OneToOneRelationStruct(port.Id, port.StringRepresentation));
          }
          this.AvailableCommunicationChannels = strList.ToArray();
          UseAvailableCommunicationChannels = true;
        }
        else
        {
          UseAvailableCommunicationChannels = false;
        }
        this.CommunicationChannel = _fiscalDeviceConfiguration.CommunicationChannel;
        this.DeviceId = _fiscalDeviceConfiguration.DeviceId;
      }

      this.DialogResult = DialogResult.Cancel;
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        if (_defaultIcon != null)
        {
          this._defaultIcon.Dispose();
        }
        if (_defaultImage != null)
        {
          this._defaultImage.Dispose();
        }
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Validates the fiscal configuration given to the constructor; without one there is nothing
    /// to validate.
    /// </summary>
    public override FiscalDeviceConfigurationValidityEnum IsFiscalDeviceConfigurationValid()
    {
      if (_fiscalDeviceConfiguration == null)
      {
        return FiscalDeviceConfigurationValidityEnum.Valid;
      }

      // Saves the current cursor; it is put back after the message box and again before the final
      // Valid return.
      Cursor cursor = this.Cursor;
      this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

      // Backup of fiscal device values
      Dictionary<PropertyInfo, object> backupList = new Dictionary<PropertyInfo, object>();
      PropertyInfo[] properties = _fiscalDeviceConfiguration.GetType().GetProperties(BindingFlags.Public
        | BindingFlags.Instance);

      if (properties != null && properties.Length > 0)
      {
        foreach (PropertyInfo property in properties)
        {
          // Snapshot of every public instance property, so that a failed validation leaves the
          // stored configuration as it was.
          backupList[property] = property.GetValue(_fiscalDeviceConfiguration, null);
        }
      }

      // Initialize the fiscal device with the settings provided by the user
      _fiscalDeviceConfiguration.CommunicationChannel = this.CommunicationChannel;

      // Validate the fiscal device configuration using user entered setting
      FiscalDeviceConfigurationValidationView validation =
        FiscalDeviceConfigurationServiceManager.MyInstance.ValidateFiscalDeviceConfiguration(_fiscalDeviceConfiguration);

      // Only the channel was copied into the configuration, so DeviceId is validated with its
      // stored value; a null result or Ok keeps the new channel in place.
      if (validation != null && validation.Value != FiscalDeviceConfigurationValidationValueEnum.Ok)
      {
        // The validation was not successful, restore old values
        if (properties != null && properties.Length > 0)
        {
          foreach (PropertyInfo property in properties)
          {
            if (property.CanWrite)
            {
              property.SetValue(_fiscalDeviceConfiguration, backupList[property], null);
            }
          }
        }

        // Show error message
        this.DialogResult = DialogResult.Cancel;

        // The message box is shown only when the service supplied text; the return codes below do
        // not depend on whether it was shown.
        if (!String.IsNullOrEmpty(validation.Message))
        {
          // Modal message box
          StandardMessageBoxEventArgs eventArgs = Torvozo.Application.HelperClass.GetStandardMessageBoxEventArgs(validation.Message, String.Empty);
          eventArgs.Parameters.StandardMessageBoxIcon = System.Windows.Forms.StandardMessageBoxIcon.Error;
          eventArgs.Parameters.StandardMessageBoxButtons = System.Windows.Forms.StandardMessageBoxButtons.OK;
          // The default cursor replaces the wait cursor while the modal box is open, and the saved
          // cursor is restored afterwards.
          this.Cursor = Cursors.Default;

          PresentationLayerHelper.ShowStandardMessageBox(this, eventArgs);
          this.Cursor = cursor;
        }

        // Return error code
        if (validation.Value == FiscalDeviceConfigurationValidationValueEnum.DeviceInitializationFailed)
        {
          return FiscalDeviceConfigurationValidityEnum.DeviceInitializationFailed;
        }
        else if (validation.Value == FiscalDeviceConfigurationValidationValueEnum.WrongCommunicationChannel)
        {
          return FiscalDeviceConfigurationValidityEnum.WrongCommunicationChannel;
        }
      }

      this.Cursor = cursor;

      // Fiscal device settings are valid 
      return FiscalDeviceConfigurationValidityEnum.Valid;
    }

    public override void OnFiscalDeviceServiceDialogRequired(IntPtr windowsHandle)
    {
      // Unknown is used when there is no stored configuration to take the settings level from.
      SettingsLevelEnum level = SettingsLevelEnum.Unknown;
      if (_fiscalDeviceConfiguration != null)
      {
        level = _fiscalDeviceConfiguration.Level;
      }

      FiscalDeviceConfigurationView config =
        new FiscalDeviceConfigurationView(level);

      // A fresh configuration carries the values currently entered in the dialog, so the device
      // can be tried with them without changing the stored one.
      config.CommunicationChannel = this.CommunicationChannel;
      config.DeviceId = this.DeviceId;

      // Initialize the fiscal device before showing the service dialog
      ValidationView resultView =
        FiscalDeviceConfigurationServiceManager.MyInstance.InitializeFiscalDevice(
        _login, config);

      // When initialization fails, the service dialog is not opened and the stored settings are
      // not reapplied.
      if (!resultView.Value)
      {
        // The initialization failed
        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, resultView);
        return;
      }

      // The caller's window handle is passed unchanged to the service.
      resultView =
        FiscalDeviceConfigurationServiceManager.MyInstance.ShowServiceDialog(windowsHandle);

      // Inform the user about problems
      Torvozo.Application.HelperClass.ShowValidationViewMessage(this, resultView);

      // Initialize the fiscal device with the stored values again if they differ from the entered ones
      if (_fiscalDeviceConfiguration != null &&
        (config.CommunicationChannel != _fiscalDeviceConfiguration.CommunicationChannel ||
        config.DeviceId != _fiscalDeviceConfiguration.DeviceId))
      {
        // For example, a stored channel A with an entered channel B initializes for B before the
        // dialog and back to A afterwards; when both channel and device id match, no second
        // initialization happens.
        FiscalDeviceConfigurationServiceManager.MyInstance.InitializeFiscalDevice(
          _login, _fiscalDeviceConfiguration);
      }
    }
  }
}
