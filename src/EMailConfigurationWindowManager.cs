/*
 * Lets the user edit e-mail sending settings in a dialog and checks them with the e-mail service
 * before they are kept. The constructor copies seven settings from an optional view into the
 * dialog and sets the title, texts and images from localized resources. IsEMailConfigurationValid
 * writes the edited values back into that same view and asks the service to validate it. On
 * failure it restores every writable property from a reflection snapshot, shows the service
 * message and maps the failure to a validity code. Without a view, no fields are prefilled and
 * validation reports Valid at once.
 */
#region Using Directives

using Torvozo.ConfiguratorApplication;
using Torvozo.CRMApplication;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

#endregion

namespace Torvozo.CashDeskApplication
{
  public class EMailConfigurationWindowManager : PresentationLayer.EMailConfigurationWindowManager
  {
    #region Privates

    /// <summary>
    /// Domain number passed with each text id to the localized text lookup; FindMessage combines it
    /// with the enum value.
    /// </summary>
    private const int _cLocalizationDomain = 58;

    /// <summary>
    /// Members take the implicit values 0, 1 and 2, which FindMessage casts to the text id, so
    /// reordering or inserting members changes which text is fetched.
    /// </summary>
    private enum LocalizationEnum
    {
      TitleText
        ,
      DefinitionText

        ,
      EMailConfigurationIsWrong
    }

    /// <summary>
    /// View passed to the constructor. It is both the source of the prefilled fields and the object
    /// that validation overwrites and, on failure, restores. It is null with the parameterless
    /// constructor.
    /// </summary>
    private readonly EMailConfigurationView _eMailConfigurationView;

    private static string FindMessage(LocalizationEnum localizationNumber)
    {
      return LocalizedText.MyInstance.GetLocalizedText(
        MyLocalization.MdbFileName,
        _cLocalizationDomain,
        (int)localizationNumber);
    }

    /// <summary>
    /// Loaded during field initialization, before the constructor body assigns it to TitleIcon, and
    /// released in Dispose.
    /// </summary>
    private System.Drawing.Icon _defaultIcon =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.At-Configuration");

    private System.Drawing.Image _defaultImage =
      TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.At-Configuration", 32, 32);

    #endregion

    #region Constructors

    public EMailConfigurationWindowManager()
      : this(null, null)
    {
    }

    public EMailConfigurationWindowManager(EMailConfigurationView eMailConfigurationView, string additionalInfo)
    {
      ValidationView touchScreen = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
      // True when no touch-screen right is returned or its Value is true; false only when a right
      // comes back with Value false.
      UseTouchScreenExtension = (touchScreen == null || touchScreen.Value) ? true : false;

      this.TitleIcon = _defaultIcon;
      this.TitleText = FindMessage(LocalizationEnum.TitleText);
      this.ControlHeader = String.Empty;

      this.DefinitionText = FindMessage(LocalizationEnum.DefinitionText);
      this.DefinitionImage = _defaultImage;

      _eMailConfigurationView = eMailConfigurationView;

      // The header text and field values are taken only when a view exists; otherwise
      // ControlHeader stays empty even if additionalInfo is given.
      if (_eMailConfigurationView != null)
      {
        if (!String.IsNullOrEmpty(additionalInfo))
        {
          this.ControlHeader = additionalInfo;
        }

        this.ShipperAddress = _eMailConfigurationView.ShipperAddress;
        this.SMTPServerAddress = _eMailConfigurationView.SMTPServerAddress;
        this.SMTPPortNumber = _eMailConfigurationView.SMTPPortNumber;
        this.Login = _eMailConfigurationView.Login;
        this.Password = _eMailConfigurationView.Password;
        this.UseSSLEncryption = _eMailConfigurationView.UseSSLEncryption;
        this.FeedbackEMailAddress = _eMailConfigurationView.FeedbackEMailAddress;
      }

      // Starts the dialog with Cancel as its result; this class only ever sets Cancel, here and on
      // a failed validation.
      this.DialogResult = DialogResult.Cancel;
    }

    protected override void Dispose(bool disposing)
    {
      // Managed resources are released only on an explicit dispose; the base class is disposed in
      // either case.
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
    /// Validates the view given to the constructor; with the parameterless constructor there is
    /// nothing to validate.
    /// </summary>
    public override EMailConfigurationValidityEnum IsEMailConfigurationValid()
    {
      if (_eMailConfigurationView == null)
      {
        return EMailConfigurationValidityEnum.Valid;
      }

      // Saves the current cursor so that every path leaving the method after this point can put it
      // back.
      Cursor cursor = this.Cursor;
      this.Cursor = System.Windows.Forms.Cursors.WaitCursor;

      // Backup of the email configuration values
      Dictionary<PropertyInfo, object> backupList = new Dictionary<PropertyInfo, object>();
      PropertyInfo[] properties = _eMailConfigurationView.GetType().GetProperties(BindingFlags.Public
        | BindingFlags.Instance);

      if (properties != null && properties.Length > 0)
      {
        foreach (PropertyInfo property in properties)
        {
          // Captures every public instance property value, not just the seven edited ones, so a
          // failed validation can return the view's writable properties to exactly their earlier
          // state.
          backupList[property] = property.GetValue(_eMailConfigurationView, null);
        }
      }

      // Initialize the email configuration with the settings provided by the user
      _eMailConfigurationView.ShipperAddress = this.ShipperAddress;
      _eMailConfigurationView.SMTPServerAddress = this.SMTPServerAddress;
      _eMailConfigurationView.SMTPPortNumber = this.SMTPPortNumber;
      _eMailConfigurationView.Login = this.Login;
      _eMailConfigurationView.Password = this.Password;
      _eMailConfigurationView.UseSSLEncryption = this.UseSSLEncryption;
      _eMailConfigurationView.FeedbackEMailAddress = this.FeedbackEMailAddress;


      // Validate the email configuration using user entered setting
      EMailConfigurationValidationView validation =
        Torvozo.Services.EMailServiceManager.MyInstance.ValidateEMailConfiguration(_eMailConfigurationView);

      // A null result counts as success, as does Ok; in both cases the edited values stay in the
      // view.
      if (validation != null && validation.Value != EMailConfigurationValidationValueEnum.Ok)
      {
        // The validation was not successful, restore old values
        if (properties != null && properties.Length > 0)
        {
          foreach (PropertyInfo property in properties)
          {
            // Read-only properties are skipped because SetValue would throw for them.
            if (property.CanWrite)
            {
              property.SetValue(_eMailConfigurationView, backupList[property], null);
            }
          }
        }

        // Show error message
        this.DialogResult = DialogResult.Cancel;
        // The cursor is restored before the message box request is raised, so the wait cursor is
        // not left showing while the modal box is open.
        this.Cursor = cursor;

        // Modal message box
        this.OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(validation.Message, this.TitleText, 
          StandardMessageBoxButtons.OK, StandardMessageBoxIcon.Error));

        // Return error code
        switch (validation.Value)
        {
          // Each service failure code maps one to one to the validity code of the same name; for
          // example, PortNumberInvalid becomes EMailConfigurationValidityEnum.PortNumberInvalid.
          case EMailConfigurationValidationValueEnum.InvalidInput:
            {
              return EMailConfigurationValidityEnum.InvalidInput;
            }
          case EMailConfigurationValidationValueEnum.MailAddressFormatInvalid:
            {
              return EMailConfigurationValidityEnum.MailAddressFormatInvalid;
            }
          case EMailConfigurationValidationValueEnum.PortNumberInvalid:
            {
              return EMailConfigurationValidityEnum.PortNumberInvalid;
            }
          case EMailConfigurationValidationValueEnum.SMTPServerCommunicationFailed:
            {
              return EMailConfigurationValidityEnum.SMTPServerCommunicationFailed;
            }
          case EMailConfigurationValidationValueEnum.SMTPServerEncryptionNotSupported:
            {
              return EMailConfigurationValidityEnum.SMTPServerEncryptionNotSupported;
            }
          case EMailConfigurationValidationValueEnum.ShipperAddressValidationFailed:
            {
              return EMailConfigurationValidityEnum.ShipperAddressValidationFailed;
            }
        }
      }

      this.Cursor = cursor;
      return EMailConfigurationValidityEnum.Valid;
    }

    #endregion
  }
}
