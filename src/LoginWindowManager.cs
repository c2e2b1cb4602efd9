/*
 * Drives the login dialog of the cash desk. The constructor sets the title and icon for the chosen
 * usage and builds the login modes the user may pick. It then raises a LoginMode change, so the
 * login service returns the attribute types that decide which fields are shown, enabled and
 * prefilled. Each later edit of the mode, sale profile, user or a password goes to the service as
 * an attribute in OnPropertyChanged, and the answer is fed back through UpdateLoginAttributeTypes,
 * which also stores the attribute-type fields that IsLoginValid reads. IsLoginValid assembles a
 * fresh login from the entered values, validates it, reports any failure and maps it to a validity
 * result; on success it exposes ValidatedLogin and, for an auto-logon update, saves it.
 */
using TorvoZo.Windows.Forms;
using System;
using System.Collections.Generic;
using System.Linq;
using Torvozo.CashDeskApplication.Localization;
using Torvozo.CashDeskServices;
using LoginView = Torvozo.CashDeskServices.LoginView;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.ConfiguratorApplication;
using Torvozo.CRMApplication;
using Torvozo.Helpers;
using Torvozo.Services;
using System.ComponentModel;
using Torvozo.PresentationLayer;
using System.Windows.Forms;
using Torvozo.Application;
using Torvozo.Internationalization;
using System.Drawing;
using TorvoZo.Resources;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// The log-in window manager.
    /// </summary>
    public class LoginWindowManager : Torvozo.CashDeskPresentationLayer.LoginWindowManager
    {
        #region member constants
        /// <summary>
        /// Localization domain passed with every lookup in FindMessage; each LocalizationEnum value
        /// is a text number inside this domain.
        /// </summary>
        private const Int32 _cLocalizationDomain = 51;

        /// <summary>
        /// Attribute type ids compared against AttributeTypeView.Id in UpdateLoginAttributeTypes;
        /// the switch there matches exactly and case-sensitively, so these strings must equal the
        /// ids the service returns.
        /// </summary>
        private const String _cSaleProfileAttributeType = "SaleProfileAttributeType";
        private const String _cSaleProfilePasswordAttributeType = "SaleProfilePasswordAttributeType";
        private const String _cUserAttributeType = "UserAttributeType";
        private const String _cUserPasswordAttributeType = "UserPasswordAttributeType";
        /// <summary>
        /// Unlike the four ids above, this one has no stored field; it is also reused as the
        /// attribute type id when the required message is sent back to the service.
        /// </summary>
        private const String _cMessageRequiredAttributeType = "MessageRequiredAttributeType";
        #endregion

        #region member fields
        /// <summary>
        /// Icons and image created by this manager; Dispose releases each one that is not null.
        /// </summary>
        private System.Drawing.Icon _defaultIcon;
        private System.Drawing.Icon _autoLogonIcon;
        private System.Drawing.Image _autoLogonImage;
        private System.Drawing.Icon _applicationIcon;

        /// <summary>
        /// Fixed at construction; it selects title and icon, limits the offered login modes and
        /// changes how IsLoginValid treats failures.
        /// </summary>
        private readonly LoginWindowManagerUsageEnum _usage;

        /// <summary>
        /// Latest attribute types received for each login field; they stay null until a service
        /// answer contains them. IsLoginValid sends a field's value only when its type is set, and
        /// OnPropertyChanged reads their ids.
        /// </summary>
        private AttributeTypeView _saleProfileAttributeType;
        private AttributeTypeView _saleProfilePasswordAttributeType;
        private AttributeTypeView _userAttributeType;
        private AttributeTypeView _userPasswordAttributeType;

        /// <summary>
        /// Working login used for service queries; it is built in the constructor when none is
        /// passed.
        /// </summary>
        private LoginView _contextLogin;
        /// <summary>
        /// Optional auto-logon login; when present it supplies company, culture, mode and prefilled
        /// values, and property changes are applied to it instead of _contextLogin.
        /// </summary>
        private LoginView _autoLogon;

        /// <summary>
        /// Limits for the user field, taken from a string attribute type; the length stays 0 and
        /// casing its default until such a type arrives.
        /// </summary>
        private Int32 _userMaxLength;
        private CharacterCasing _userCharacterCasing;
        #endregion

        #region constructors/destructor
        /// <summary>
        /// Specializes a <see cref="T:TorvoZo.Windows.Forms.WindowManager"/>.
        /// </summary>
        public LoginWindowManager (LoginView contextLogin, LoginView autoLogon, LoginWindowManagerUsageEnum usage)
        {
            // The default login icon is loaded before the usage switch because several usages and
            // the NormalLogin fallback show it.
            _defaultIcon = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Login");

            _usage = usage;
            // A missing touch-screen right counts as allowed, so the extension is on unless the
            // service returns a right whose Value is false.
            ValidationView touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            UseTouchScreenExtension = (touchScreenRight == null) ? true : touchScreenRight.Value;
            _autoLogon = autoLogon;
            _contextLogin = contextLogin;
            // Only when no context login is passed is one assembled here; a passed login keeps its
            // own company, culture and mode.
            if (_contextLogin == null)
            {
                _contextLogin = new LoginView();

                // The company comes from the auto logon when present; otherwise it is the first
                // company the service lists. An empty or null list, or a null first entry, leaves
                // CompanyId unset.
                if (_autoLogon != null)
                {
                    _contextLogin.CompanyId = _autoLogon.CompanyId;
                }
                else
                {
                    CompanyView[] companies = LoginServiceManager.MyInstance.GetCompanies(_contextLogin);

                    if (companies != null && companies.Length > 0 && companies[0] != null)
                    {
                        _contextLogin.CompanyId = companies[0].Id;
                    }
                }

                // The culture is resolved the same way, and the service query already receives the
                // login with its company set.
                if (_autoLogon != null)
                {
                    _contextLogin.CultureId = _autoLogon.CultureId;
                }
                else
                {
                    CultureView[] cultures = LoginServiceManager.MyInstance.GetCultures(_contextLogin);

                    if (cultures != null && cultures.Length > 0 && cultures[0] != null)
                    {
                        _contextLogin.CultureId = cultures[0].Id;
                    }
                }

                // Without an auto logon, the new login keeps its default mode.
                if (_autoLogon != null)
                {
                    _contextLogin.LoginMode = _autoLogon.LoginMode;
                }
            }

            // NormalLogin and UpdateAutoLogon also set the local configuration header. Only
            // UpdateAutoLogon sets a definition image, and only UnlockApplicationLogin sets a
            // definition text.
            switch (_usage)
            {
                case LoginWindowManagerUsageEnum.NormalLogin:
                    {
                        TitleText = ApplicationServiceManager.MyInstance.GetApplicationTitle();
                        // The application icon is kept in its own field so Dispose can release it;
                        // if the service returns null, the default icon is shown instead.
                        _applicationIcon = ApplicationServiceManager.MyInstance.GetApplicationIcon();
                        TitleIcon = _applicationIcon;
                        if (TitleIcon == null)
                        {
                            TitleIcon = _defaultIcon;
                        }
                        ControlHeader = HelperClass.FormatLocalConfigurationHeader();
                    }
                    
                    break;

                case LoginWindowManagerUsageEnum.SupervisorLogin:
                    {
                        TitleText = FindMessage(LocalizationEnum.UsageSupervisorLogin);
                        TitleIcon = _defaultIcon;
                    }
                    
                    break;

                case LoginWindowManagerUsageEnum.CreateEmptyClosedShiftLogin:
                    {
                        TitleText = FindMessage(LocalizationEnum.UsageCreateEmptyClosedShiftLogin);
                        TitleIcon = _defaultIcon;
                    }
                    
                    break;

                case LoginWindowManagerUsageEnum.UpdateAutoLogon:
                    {
                        TitleText = FindMessage(LocalizationEnum.UsageUpdateAutoLogon);
                        // The auto-logon icon and its 32 by 32 bitmap come from the cash desk
                        // resource accessor, cast to ResourceAccessorNew; both are stored so
                        // Dispose can release them.
                        ResourceAccessorNew cashDeskResources = (ResourceAccessorNew)TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance;
                        _autoLogonIcon = cashDeskResources.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.Login-Configuration");
                        TitleIcon = _autoLogonIcon;
                        _autoLogonImage = cashDeskResources.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.Login-Configuration", 32, 32);
                        DefinitionImage = _autoLogonImage;
                        ControlHeader = HelperClass.FormatLocalConfigurationHeader();
                    }

                    break;
                
                case LoginWindowManagerUsageEnum.UnlockApplicationLogin:
                    {
                        TitleText = FindMessage(LocalizationEnum.UsageUnlockTitle);
                        TitleIcon = _defaultIcon;
                        DefinitionText = FindMessage(LocalizationEnum.UsageUnlockDefinition);
                    }

                    break;
            }
            
            // initialLoginMode starts as a default struct and is replaced in every branch below,
            // so the selection always names one of the offered modes.
            List<OneToOneRelationStruct> allLoginModes = new List<OneToOneRelationStruct>();
            OneToOneRelationStruct initialLoginMode = new OneToOneRelationStruct();

            // Unlocking offers exactly one mode, that of the passed login. The constructor
            // parameter is read rather than _contextLogin, so with no passed login, or with any
            // unlisted mode, the single mode is Sale.
            if (_usage == LoginWindowManagerUsageEnum.UnlockApplicationLogin)
            {
                OneToOneRelationStruct loginMode;

                switch (contextLogin != null ? contextLogin.LoginMode : LoginModeEnum.Sale)
                {
                    case LoginModeEnum.Adjustment:
                        loginMode = new OneToOneRelationStruct(
                            LoginModeEnum.Adjustment,
                            FindMessage(LocalizationEnum.LoginModeAdjustment));
                        break;

                    case LoginModeEnum.Consulting:
                        loginMode = new OneToOneRelationStruct(
                            LoginModeEnum.Consulting,
                            FindMessage(LocalizationEnum.LoginModeConsulting));
                        break;

                    case LoginModeEnum.Supervisor:
                        loginMode = new OneToOneRelationStruct(
                            LoginModeEnum.Supervisor,
                            FindMessage(LocalizationEnum.LoginModeSupervisor));
                        break;

                    default:
                        loginMode = new OneToOneRelationStruct(
                            LoginModeEnum.Sale,
                            FindMessage(LocalizationEnum.LoginModeSale));
                        break;
                }

                allLoginModes.Add(loginMode);
                initialLoginMode = loginMode;
            }
            else if (_autoLogon != null && _autoLogon.LoginMode == LoginModeEnum.Supervisor)
            {
                OneToOneRelationStruct loginMode = new OneToOneRelationStruct(LoginModeEnum.Supervisor, FindMessage(LocalizationEnum.LoginModeSupervisor));
                allLoginModes.Add(loginMode);
                initialLoginMode = loginMode;
            }
            else
            {
                OneToOneRelationStruct loginMode = new OneToOneRelationStruct(LoginModeEnum.Sale, FindMessage(LocalizationEnum.LoginModeSale));
                allLoginModes.Add(loginMode);
                initialLoginMode = loginMode;

                // Auto-logon updates offer only Sale. Other usages add Consulting and Adjustment
                // when the service returns no right or a true right. Example: Consulting true and
                // Adjustment false gives Sale and Consulting, two modes.
                if (_usage != LoginWindowManagerUsageEnum.UpdateAutoLogon)
                {
                    ValidationView loginRightValidationView = LoginServiceManager.MyInstance.GetLoginRight(_contextLogin, LoginFunctionEnum.Consulting);

                    if (loginRightValidationView == null || loginRightValidationView.Value)
                    {
                        loginMode = new OneToOneRelationStruct(LoginModeEnum.Consulting, FindMessage(LocalizationEnum.LoginModeConsulting));
                        allLoginModes.Add(loginMode);

                        // An auto logon in Consulting mode preselects Consulting, but only when
                        // that mode was allowed and added.
                        if (_autoLogon != null && _autoLogon.LoginMode == LoginModeEnum.Consulting)
                        {
                            initialLoginMode = loginMode;
                        }
                    }

                    loginRightValidationView = LoginServiceManager.MyInstance.GetLoginRight(_contextLogin, LoginFunctionEnum.Adjustment);

                    if (loginRightValidationView == null || loginRightValidationView.Value)
                    {
                        loginMode = new OneToOneRelationStruct(LoginModeEnum.Adjustment, FindMessage(LocalizationEnum.LoginModeAdjustment));
                        allLoginModes.Add(loginMode);

                        // The same applies to Adjustment; since it is checked last, it would win
                        // if both matched.
                        if (_autoLogon != null && _autoLogon.LoginMode == LoginModeEnum.Adjustment)
                        {
                            initialLoginMode = loginMode;
                        }
                    }
                }
            }

            // The offered modes and the selection are set together, so the selection is always one
            // of the array's entries.
            AvailableLoginModes = allLoginModes.ToArray();
            LoginMode = initialLoginMode;

            // Hidden controls start empty; UpdateLoginAttributeTypes later hides every field that
            // received no attribute type.
            HiddenControls = (Controls4LoginWindowEnum)0;
            // The LoginMode bit is cleared for a full auto logon or when fewer than two modes
            // exist, and set otherwise; the base's other bits are kept. Sale plus Consulting
            // (count 2) enables the selector, while Sale alone disables it.
            EnabledControls =
                (Controls4LoginWindowEnum)
                (IsItFullAutoLogon(_autoLogon) || allLoginModes.Count < 2 ? (Int32)EnabledControls & ~(Int32)Controls4LoginWindowEnum.LoginMode : (Int32)EnabledControls | (Int32)Controls4LoginWindowEnum.LoginMode);

            // Unlike the mode rights above, a missing Details right denies details; only a
            // returned right with Value true allows them.
            ValidationView detailsValidationView = LoginServiceManager.MyInstance.GetLoginRight(_contextLogin, LoginFunctionEnum.Details);
            AllowDetails = (detailsValidationView != null && detailsValidationView.Value);

            // Raising the change runs the override below. It writes the mode onto the working
            // login, fetches that mode's attribute types and fills the stored types, field values
            // and control bits that IsLoginValid later relies on.
            OnPropertyChanged(new PropertyChangedEventArgs("LoginMode"));

            // Cancel is the starting result; IsLoginValid checks for Cancel to decide whether a
            // failed validation ends with an error result.
            DialogResult = DialogResult.Cancel;
        }
        #endregion

        #region private methods
        /// <summary>
        /// A full auto logon is one in Sale mode whose sale profile, user and password are all
        /// non-empty; a null auto logon gives false. Such a login disables the mode selector.
        /// </summary>
        private bool IsItFullAutoLogon(LoginView autoLogon)
        {
            return autoLogon != null
                && autoLogon.LoginMode == LoginModeEnum.Sale
                && !String.IsNullOrEmpty(autoLogon.SaleProfileId)
                && !String.IsNullOrEmpty(autoLogon.UserId)
                && !String.IsNullOrEmpty(autoLogon.UserPassword);
        }

        #endregion

        #region public methods
        /// <summary>
        /// Stops to use a <see cref="T:TorvoZo.Windows.Forms.WindowManager"/>.
        /// </summary>
        /// <param name="disposing">If set to <c>true</c> managed (strong) references are dropped too.</param>
        protected override void Dispose (Boolean disposing)
        {
            // Resources are released only when disposing. Each may be null: the auto-logon icon
            // and image exist only for UpdateAutoLogon, and the application icon only for
            // NormalLogin when the service returned one.
            if (disposing)
            {
                if (_defaultIcon != null)
                {
                    _defaultIcon.Dispose();
                }
                if (_autoLogonIcon != null)
                {
                    _autoLogonIcon.Dispose();
                }
                if (_autoLogonImage != null)
                {
                    _autoLogonImage.Dispose();
                }
                if (_applicationIcon != null)
                {
                    _applicationIcon.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Validates the entered login.
        /// </summary>
        /// <inheritdoc></inheritdoc>
        public override LoginValidityEnum IsLoginValid()
        {
            // The current cursor is saved so that every return path can restore it after the wait
            // cursor.
            Cursor cursor = Cursor;
            Cursor = Cursors.WaitCursor;

            // A fresh login is built on each attempt from the auto logon's id and text, or empty
            // strings without one. Nothing from earlier attempts carries over except what is set
            // below.
            LoginView validatedContextLogin = new LoginView(_autoLogon != null ? _autoLogon.Id : String.Empty, _autoLogon != null ? _autoLogon.StringRepresentation : String.Empty);

            // Company and culture follow the constructor's rules, but the service lists are
            // queried with _contextLogin.
            if (_autoLogon != null)
            {
                validatedContextLogin.CompanyId = _autoLogon.CompanyId;
            }
            else
            {
                CompanyView[] companies = LoginServiceManager.MyInstance.GetCompanies(_contextLogin);

                if (companies != null && companies.Length > 0 && companies[0] != null)
                {
                    validatedContextLogin.CompanyId = companies[0].Id;
                }
            }
            
            if (_autoLogon != null)
            {
                validatedContextLogin.CultureId = _autoLogon.CultureId;
            }
            else
            {
                CultureView[] cultures = LoginServiceManager.MyInstance.GetCultures(_contextLogin);

                if (cultures != null && cultures.Length > 0 && cultures[0] != null)
                {
                    validatedContextLogin.CultureId = cultures[0].Id;
                }
            }

            // The selected mode's related object decides the mode; any value that is not a
            // LoginModeEnum falls back to Sale.
            validatedContextLogin.LoginMode = LoginMode.RelatedObject is LoginModeEnum ? (LoginModeEnum)LoginMode.RelatedObject : LoginModeEnum.Sale;
            
            // Each entered value is sent as an attribute only if a service answer supplied that
            // field's type; fields whose type never arrived are not sent.
            if (_saleProfileAttributeType != null)
            {
                AttributeView inputAttribute = new AttributeView();
                inputAttribute.AttributeTypeId = _saleProfileAttributeType.Id;
                inputAttribute.Value = SaleProfileId;
                LoginServiceManager.MyInstance.SetLoginAttribute(validatedContextLogin, inputAttribute);
            }

            if (_saleProfilePasswordAttributeType != null)
            {
                AttributeView inputAttribute = new AttributeView();
                inputAttribute.AttributeTypeId = _saleProfilePasswordAttributeType.Id;
                inputAttribute.Value = SaleProfilePassword;
                LoginServiceManager.MyInstance.SetLoginAttribute(validatedContextLogin, inputAttribute);
            }

            if (_userAttributeType != null)
            {
                AttributeView inputAttribute = new AttributeView();
                inputAttribute.AttributeTypeId = _userAttributeType.Id;
                inputAttribute.Value = User;
                LoginServiceManager.MyInstance.SetLoginAttribute(validatedContextLogin, inputAttribute);
            }

            if (_userPasswordAttributeType != null)
            {
                AttributeView inputAttribute = new AttributeView();
                inputAttribute.AttributeTypeId = _userPasswordAttributeType.Id;
                inputAttribute.Value = UserPassword;
                LoginServiceManager.MyInstance.SetLoginAttribute(validatedContextLogin, inputAttribute);
            }

            // The service turns the collected attributes into the login to validate, and its
            // answer replaces the local object.
            validatedContextLogin = LoginServiceManager.MyInstance.UpdateLoginFromAttributes(validatedContextLogin);

            LoginValidationView validator = null;

            // In Supervisor mode, except when unlocking, the login's user must differ from the
            // context login's user. A match fails as UserId with the ForbiddenUserId text, and
            // service validation is skipped.
            if (validatedContextLogin != null
                && validatedContextLogin.LoginMode == LoginModeEnum.Supervisor
                && _usage != LoginWindowManagerUsageEnum.UnlockApplicationLogin
                && validatedContextLogin.UserId == _contextLogin.UserId)
            {
                validator = new LoginValidationView(LoginValidationValueEnum.UserId, FindMessage(LocalizationEnum.ForbiddenUserId));
            }

            if (validator == null)
            {
                // Runs only when the supervisor check above did not already fail.
                validator = LoginServiceManager.MyInstance.ValidateLogin(validatedContextLogin);
            }

            // A null validator is treated like LoginIsValid and goes straight to the success path.
            if (validator != null && validator.Value != LoginValidationValueEnum.LoginIsValid)
            {
                DialogResult = DialogResult.Cancel;

                // Without a message, no box is shown and the result stays Cancel, so the failure
                // is mapped and returned below.
                if (!String.IsNullOrEmpty(validator.Message))
                {
                    StandardMessageBoxEventArgs standardMessageBoxEventArgs = Torvozo.Application.HelperClass.GetStandardMessageBoxEventArgs(validator.Message, String.Empty);

                    // For auto-logon updates the failure becomes a question. OK lets the failed
                    // login be saved, while Cancel ends with the failure.
                    if (_usage == LoginWindowManagerUsageEnum.UpdateAutoLogon)
                    {
                        standardMessageBoxEventArgs.Parameters.Text += "\n" + FindMessage(LocalizationEnum.ContinueWithSaveQuestion);
                        standardMessageBoxEventArgs.Parameters.StandardMessageBoxIcon = StandardMessageBoxIcon.Question;
                        standardMessageBoxEventArgs.Parameters.StandardMessageBoxButtons = StandardMessageBoxButtons.OkCancel;
                    }
                    else
                    {
                        standardMessageBoxEventArgs.Parameters.StandardMessageBoxIcon = StandardMessageBoxIcon.Warning;
                        standardMessageBoxEventArgs.Parameters.StandardMessageBoxButtons = StandardMessageBoxButtons.Ok;
                    }

                    // The wait cursor is swapped for the default one while the box is open, then
                    // the saved cursor comes back.
                    Cursor = Cursors.Default;
                    PresentationLayerHelper.ShowStandardMessageBox(this, standardMessageBoxEventArgs);
                    Cursor = cursor;

                    // The failing password or user is cleared on the validated login before its
                    // attribute types are fetched again, so the refetch runs for a login without
                    // that value.
                    if (validator.Value == LoginValidationValueEnum.SaleProfilePassword)
                    {
                        validatedContextLogin.SaleProfilePassword = String.Empty;
                    }
                    else if (validator.Value == LoginValidationValueEnum.UserId)
                    {
                        validatedContextLogin.UserId = String.Empty;
                    }
                    else if (validator.Value == LoginValidationValueEnum.UserPassword)
                    {
                        validatedContextLogin.UserPassword = String.Empty;
                    }

                    if (_usage == LoginWindowManagerUsageEnum.UpdateAutoLogon && standardMessageBoxEventArgs.Result == StandardMessageBoxResult.Ok)
                    {
                        DialogResult = DialogResult.OK;
                    }
                }
                
                // Refreshing the attribute types resets the dialog's fields from the new types'
                // defaults or the auto logon. This runs both for a returned failure and for a
                // confirmed auto-logon save.
                UpdateLoginAttributeTypes(LoginServiceManager.MyInstance.GetLoginAttributeTypes(validatedContextLogin));

                if (DialogResult == DialogResult.Cancel)
                {
                    Cursor = cursor;

                    // LoginMode, SaleProfileId, SaleProfilePassword and UserId each map to their
                    // own validity value; UserPassword and any other failure give
                    // ValidationProblem.
                    switch (validator.Value)
                    {
                        case LoginValidationValueEnum.LoginMode:
                            return LoginValidityEnum.LoginModeInvalid;

                        case LoginValidationValueEnum.SaleProfileId:
                            return LoginValidityEnum.SaleProfileInvalid;

                        case LoginValidationValueEnum.SaleProfilePassword:
                            return LoginValidityEnum.SaleProfilePasswordInvalid;

                        case LoginValidationValueEnum.UserId:
                            return LoginValidityEnum.UserInvalid;
                    }

                    return LoginValidityEnum.ValidationProblem;
                }
            }
            // Reached on success, with a null validator, or after a confirmed auto-logon update;
            // this is the only place ValidatedLogin is set.
            ValidatedLogin = validatedContextLogin;

            if (_usage == LoginWindowManagerUsageEnum.UpdateAutoLogon)
            {
                // The save result is shown through the helper, but the method returns Validated
                // whatever that result is.
                ValidationView autoLogonValidation = LoginServiceManager.MyInstance.SetAutoLogon(ValidatedLogin);
                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, autoLogonValidation);
            }

            Cursor = cursor;

            return LoginValidityEnum.Validated;
        }

        /// <summary>
        /// Tells the maximal user length, if limited.
        /// </summary>
        public override Int32 UserMaxLength
        {
            get
            {
                // Returns 0 until a string-typed user attribute has been received.
                return _userMaxLength;
            }
        }

        /// <summary>
        /// Tells the user character casing, if limited.
        /// </summary>
        public override CharacterCasing UserCharacterCasing
        {
            get
            {
                return _userCharacterCasing;
            }
        }

        /// <summary>
        /// Gets the validated login.
        /// </summary>
        public LoginView ValidatedLogin
        {
            // Stays null until IsLoginValid reaches its success path.
            get;
            private set;
        }
        #endregion

        #region member event handlers
        /// <summary>
        /// Informs about a <see cref="E:TorvoZo.Windows.Forms.WindowManager.PropertyChanged"/> event.
        /// </summary>
        /// <inheritdoc></inheritdoc>
        protected override void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Changes are applied to the auto logon when one exists, otherwise to the context
            // login; the same object goes to every service call here.
            LoginView userLogin = _autoLogon != null ? _autoLogon : _contextLogin;

            // The base runs first, so observers learn of the change before the service round trip.
            base.OnPropertyChanged(e);
            if (e.PropertyName == "LoginMode")
            {
                // The cast needs a LoginModeEnum related object; every mode struct built in the
                // constructor carries one.
                userLogin.LoginMode = (LoginModeEnum)LoginMode.RelatedObject;

                // A mode change fetches the complete set of attribute types for the new mode,
                // which can show, hide or prefill every field.
                AttributeTypeView[] attributes =
                    LoginServiceManager.MyInstance.GetLoginAttributeTypes(userLogin);

                UpdateLoginAttributeTypes(attributes);
            }
            else if (e.PropertyName == "SaleProfileId")
            {
                // A field edit sends the new value under the stored type's id, and the returned
                // types re-lay out the fields. This branch needs _saleProfileAttributeType from an
                // earlier call to UpdateLoginAttributeTypes.
                AttributeView inputAttribute = new AttributeView();
                inputAttribute.AttributeTypeId = _saleProfileAttributeType.Id;
                inputAttribute.Value = SaleProfileId;

                AttributeTypeView[] attributes =
                    LoginServiceManager.MyInstance.SetLoginAttribute(userLogin, inputAttribute);

                UpdateLoginAttributeTypes(attributes);
            }
            else if (e.PropertyName == "SaleProfilePassword")
            {
                // The same round trip for the sale profile password, which uses the stored
                // password type's id.
                AttributeView inputAttribute = new AttributeView();
                inputAttribute.AttributeTypeId = _saleProfilePasswordAttributeType.Id;
                inputAttribute.Value = SaleProfilePassword;

                AttributeTypeView[] attributes =
                    LoginServiceManager.MyInstance.SetLoginAttribute(userLogin, inputAttribute);

                UpdateLoginAttributeTypes(attributes);
            }
            else if (e.PropertyName == "User")
            {
                // The same round trip for the user field, which needs _userAttributeType from an
                // earlier answer.
                AttributeView inputAttribute = new AttributeView();
                inputAttribute.AttributeTypeId = _userAttributeType.Id;
                inputAttribute.Value = User;

                AttributeTypeView[] attributes =
                    LoginServiceManager.MyInstance.SetLoginAttribute(userLogin, inputAttribute);

                UpdateLoginAttributeTypes(attributes);
            }
            else if (e.PropertyName == "UserPassword")
            {
                // The same round trip for the user password, which needs
                // _userPasswordAttributeType from an earlier answer.
                AttributeView inputAttribute = new AttributeView();
                inputAttribute.AttributeTypeId = _userPasswordAttributeType.Id;
                inputAttribute.Value = UserPassword;

                AttributeTypeView[] attributes =
                    LoginServiceManager.MyInstance.SetLoginAttribute(userLogin, inputAttribute);

                UpdateLoginAttributeTypes(attributes);
            }
        }

        #endregion

        #region member worker methods
        /// <summary>
        /// Updates the Login attribute types.
        /// </summary>
        private void UpdateLoginAttributeTypes (AttributeTypeView[] attributeTypes)
        {
            // A null or empty answer leaves the fields, the control bits and the stored types as
            // they were.
            if (attributeTypes == null || attributeTypes.Length == 0)
            {
                return;
            }

            // The enabled bits are rebuilt from zero rather than combined with the current value.
            // Only the mode selector bit and the bits of received editable fields end up set.
            Controls4LoginWindowEnum enabledControls = (Controls4LoginWindowEnum)0;
            enabledControls =
                (Controls4LoginWindowEnum)
                (IsItFullAutoLogon(_autoLogon) || AvailableLoginModes == null || AvailableLoginModes.Length < 2
                ? (Int32)enabledControls & ~(Int32)Controls4LoginWindowEnum.LoginMode : (Int32)enabledControls | (Int32)Controls4LoginWindowEnum.LoginMode);
            // All four field bits start hidden, and each received type unhides its own field, so a
            // field missing from the answer stays hidden and disabled. The stored type fields are
            // not reset, so a type from an earlier answer stays stored.
            Controls4LoginWindowEnum hiddenControls =
                Controls4LoginWindowEnum.SaleProfileId
                | Controls4LoginWindowEnum.SaleProfilePassword
                | Controls4LoginWindowEnum.User
                | Controls4LoginWindowEnum.UserPassword;

            foreach (AttributeTypeView attributeType in attributeTypes)
            {
                // Ids are compared with the constants by exact, case-sensitive match; any other id
                // is ignored.
                switch (attributeType.Id)
                {
                    case _cSaleProfileAttributeType:
                        {
                            _saleProfileAttributeType = attributeType;

                            // A list type with at least one item becomes a selection list; any
                            // other sale profile type is free entry.
                            if (_saleProfileAttributeType is ListAttributeTypeView
                                && ((ListAttributeTypeView)_saleProfileAttributeType).List != null
                                && ((ListAttributeTypeView)_saleProfileAttributeType).List.Length > 0)
                            {
                                List<ListItem> availableSaleProfiles = new List<ListItem>();
                                String initialSaleProfileId = null;
                                ListAttributeTypeView listAttributeType = (ListAttributeTypeView)_saleProfileAttributeType;

                                // Preselection ignores case. A ListItemView default is matched by
                                // its id, and a string default by its text; with no default, the
                                // auto logon's profile is matched. A later match overwrites an
                                // earlier one. Example: items "A" and "B" with default "b" give
                                // "B".
                                foreach (ListItemView listItem in listAttributeType.List)
                                {
                                    ListItem item = new ListItem(listItem.Id, listItem.StringRepresentation);
                                    availableSaleProfiles.Add(item);

                                    if (listAttributeType.DefaultValue != null
                                        && listAttributeType.DefaultValue is ListItemView
                                        && ((ListItemView)listAttributeType.DefaultValue).Id.ToLowerInvariant() == listItem.Id.ToLowerInvariant())
                                    {
                                        initialSaleProfileId = item.Id;
                                    }
                                    else if (listAttributeType.DefaultValue != null
                                        && listAttributeType.DefaultValue is String
                                        && listAttributeType.DefaultValue.ToString().ToLowerInvariant() == listItem.Id.ToLowerInvariant())
                                    {
                                        initialSaleProfileId = item.Id;
                                    }
                                    else if (listAttributeType.DefaultValue == null
                                        && _autoLogon != null
                                        && !String.IsNullOrEmpty(_autoLogon.SaleProfileId)
                                        && _autoLogon.SaleProfileId.ToLowerInvariant() == listItem.Id.ToLowerInvariant())
                                    {
                                        // This branch keeps the auto logon's own spelling rather
                                        // than the list item's id.
                                        initialSaleProfileId = _autoLogon.SaleProfileId;
                                    }
                                }

                                // The first item is chosen only when there is no default at all; a
                                // default that matches no item leaves the selection null.
                                if (listAttributeType.DefaultValue == null && String.IsNullOrEmpty(initialSaleProfileId) && availableSaleProfiles.Count > 0)
                                {
                                    initialSaleProfileId = availableSaleProfiles[0].Id;
                                }

                                AvailableSaleProfiles = availableSaleProfiles.ToArray();
                                SaleProfileId = initialSaleProfileId;
                            }
                            else
                            {
                                // Without a usable list, the choices are cleared and the value
                                // becomes the default's text, or empty when there is no default.
                                AvailableSaleProfiles = null;

                                if (_saleProfileAttributeType != null)
                                {
                                    SaleProfileId = _saleProfileAttributeType.DefaultValue != null ? _saleProfileAttributeType.DefaultValue.ToString() : String.Empty;
                                }
                                else if (_autoLogon != null && !String.IsNullOrEmpty(_autoLogon.SaleProfileId))
                                {
                                    SaleProfileId = _autoLogon.SaleProfileId;
                                }
                                else
                                {
                                    SaleProfileId = null;
                                }
                            }

                            // The field shows whenever its type is present, and is editable unless
                            // the ReadOnly restriction flag is set. Example: a ReadOnly type
                            // leaves the field visible but disabled.
                            hiddenControls = (Controls4LoginWindowEnum)((_saleProfileAttributeType != null
                                ? (Int32)hiddenControls & ~(Int32)Controls4LoginWindowEnum.SaleProfileId
                                : (Int32)hiddenControls | (Int32)Controls4LoginWindowEnum.SaleProfileId));
                            enabledControls = (Controls4LoginWindowEnum)(_saleProfileAttributeType == null
                                || (_saleProfileAttributeType.AttributeValueRestrictions & AttributeValueRestrictionEnum.ReadOnly) != 0
                                ? (Int32)enabledControls & ~(Int32)Controls4LoginWindowEnum.SaleProfileId
                                : (Int32)enabledControls | (Int32)Controls4LoginWindowEnum.SaleProfileId);

                            break;
                        }

                    case _cSaleProfilePasswordAttributeType:
                        {
                            _saleProfilePasswordAttributeType = attributeType;

                            // The preset is a non-empty default first, then the auto logon's
                            // password, then empty.
                            if (_saleProfilePasswordAttributeType != null
                                && _saleProfilePasswordAttributeType.DefaultValue != null
                                && !String.IsNullOrEmpty(_saleProfilePasswordAttributeType.DefaultValue.ToString()))
                            {
                                SaleProfilePassword = _saleProfilePasswordAttributeType.DefaultValue.ToString();
                            }
                            else
                            {
                                SaleProfilePassword = _autoLogon != null && !String.IsNullOrEmpty(_autoLogon.SaleProfilePassword) ? _autoLogon.SaleProfilePassword : String.Empty;
                            }

                            hiddenControls = (Controls4LoginWindowEnum)(_saleProfilePasswordAttributeType != null
                                ? (Int32)hiddenControls & ~(Int32)Controls4LoginWindowEnum.SaleProfilePassword
                                : (Int32)hiddenControls | (Int32)Controls4LoginWindowEnum.SaleProfilePassword);
                            enabledControls = (Controls4LoginWindowEnum)(_saleProfilePasswordAttributeType == null
                                || (_saleProfilePasswordAttributeType.AttributeValueRestrictions & AttributeValueRestrictionEnum.ReadOnly) != 0
                                ? (Int32)enabledControls & ~(Int32)Controls4LoginWindowEnum.SaleProfilePassword
                                : (Int32)enabledControls | (Int32)Controls4LoginWindowEnum.SaleProfilePassword);

                            break;
                        }

                    case _cUserAttributeType:
                        {
                            _userAttributeType = attributeType;

                            // Only string types set the length limit and casing. ToLower maps to
                            // Lower and ToUpper to Upper; any other casing gives Normal. Other
                            // types leave the previous limits in place.
                            if (_userAttributeType != null && _userAttributeType is StringAttributeTypeView)
                            {
                                StringAttributeTypeView stringAttributeType = (StringAttributeTypeView)_userAttributeType;
                                _userMaxLength = stringAttributeType.MaxLength;
                                _userCharacterCasing = CharacterCasing.Normal;

                                switch (stringAttributeType.CharacterCasing)
                                {
                                    case CharacterCasingEnum.ToLower:
                                        {
                                            _userCharacterCasing = CharacterCasing.Lower;
                                            break;
                                        }

                                    case CharacterCasingEnum.ToUpper:
                                        {
                                            _userCharacterCasing = CharacterCasing.Upper;
                                            break;
                                        }
                                }
                            }

                            // The preset is a non-empty default first, then the auto logon's user,
                            // then empty.
                            if (_userAttributeType != null
                                && _userAttributeType.DefaultValue != null
                                && !String.IsNullOrEmpty(_userAttributeType.DefaultValue.ToString()))
                            {
                                User = _userAttributeType.DefaultValue.ToString();
                            }
                            else if (_autoLogon != null && !String.IsNullOrEmpty(_autoLogon.UserId))
                            {
                                // The auto logon's user id is looked up and shown as the user's
                                // short name; an unknown user gives an empty field.
                                UserView userView = LoginServiceManager.MyInstance.GetUser(_autoLogon, _autoLogon.UserId);
                                User = userView != null ? userView.ShortName : String.Empty;
                            }
                            else
                            {
                                User = String.Empty;
                            }

                            hiddenControls = (Controls4LoginWindowEnum)(_userAttributeType != null
                                ? (Int32)hiddenControls & ~(Int32)Controls4LoginWindowEnum.User
                                : (Int32)hiddenControls | (Int32)Controls4LoginWindowEnum.User);
                            enabledControls = (Controls4LoginWindowEnum)(_userAttributeType == null
                                || (_userAttributeType.AttributeValueRestrictions & AttributeValueRestrictionEnum.ReadOnly) != 0
                                ? (Int32)enabledControls & ~(Int32)Controls4LoginWindowEnum.User
                                : (Int32)enabledControls | (Int32)Controls4LoginWindowEnum.User);

                            break;
                        }

                    case _cUserPasswordAttributeType:
                        {
                            _userPasswordAttributeType = attributeType;

                            // The value follows the same precedence as the sale profile password
                            // and is assigned to the property only once.
                            String userPassword = String.Empty;
                            if (_userPasswordAttributeType != null
                                && _userPasswordAttributeType.DefaultValue != null
                                && !String.IsNullOrEmpty(_userPasswordAttributeType.DefaultValue.ToString()))
                            {
                                userPassword = _userPasswordAttributeType.DefaultValue.ToString();
                            }
                            else
                            {
                                userPassword = _autoLogon != null && !String.IsNullOrEmpty(_autoLogon.UserPassword) ? _autoLogon.UserPassword : String.Empty;
                            }
                            
                            UserPassword = userPassword;

                            hiddenControls = (Controls4LoginWindowEnum)(_userPasswordAttributeType != null
                                ? (Int32)hiddenControls & ~(Int32)Controls4LoginWindowEnum.UserPassword
                                : (Int32)hiddenControls | (Int32)Controls4LoginWindowEnum.UserPassword);
                            enabledControls = (Controls4LoginWindowEnum)(_userPasswordAttributeType == null
                                || (_userPasswordAttributeType.AttributeValueRestrictions & AttributeValueRestrictionEnum.ReadOnly) != 0
                                ? (Int32)enabledControls & ~(Int32)Controls4LoginWindowEnum.UserPassword
                                : (Int32)enabledControls | (Int32)Controls4LoginWindowEnum.UserPassword);

                            break;
                        }

                    case _cMessageRequiredAttributeType:
                        {
                            // The required message comes from the type's default, or empty, and is
                            // sent back under the same id. A nested call handles the returned
                            // types and sets the control bits itself; this call then continues,
                            // and its own final assignment below overwrites those bits.
                            RequiredMessage = String.Empty;
                            RequiredMessage = attributeType.DefaultValue != null ? attributeType.DefaultValue.ToString() : String.Empty;

                            AttributeView inputAttribute = new AttributeView();
                            inputAttribute.AttributeTypeId = _cMessageRequiredAttributeType;
                            inputAttribute.Value = RequiredMessage;

                            AttributeTypeView[] attributes =
                                LoginServiceManager.MyInstance.SetLoginAttribute(_autoLogon != null ? _autoLogon : _contextLogin, inputAttribute);

                            UpdateLoginAttributeTypes(attributes);

                            break;
                        }
                }
            }

            // Both masks are assigned once, after the loop, so observers see only the combined
            // result for this answer.
            EnabledControls = enabledControls;
            HiddenControls = hiddenControls;
        }

        /// <summary>
        /// Text is looked up by the domain constant and the enum's numeric value. The order of
        /// LocalizationEnum members therefore fixes which text each member gets, and inserting or
        /// reordering members changes every lookup after it.
        /// </summary>
        internal static String FindMessage(LocalizationEnum localizationNumber)
        {
            return LocalizedText.MyInstance.GetLocalizedText(
                MyLocalization.MdbFileName,
                _cLocalizationDomain,
                (Int32)localizationNumber);
        }

        #endregion

        #region nested types
        /// <summary>
        /// The localization enumeration.
        /// </summary>
        internal enum LocalizationEnum
        {
            /// <summary>
            /// The login mode sale index.
            /// </summary>
            LoginModeSale,

            /// <summary>
            /// The login mode adjustment index.
            /// </summary>
            LoginModeAdjustment,

            /// <summary>
            /// The login mode consulting index.
            /// </summary>
            LoginModeConsulting,

            /// <summary>
            /// The login mode supervisor index.
            /// </summary>
            LoginModeSupervisor,

            /// <summary>
            /// The usage supervisor login index.
            /// </summary>
            UsageSupervisorLogin,

            /// <summary>
            /// The usage create empty closed shift login index.
            /// </summary>
            UsageCreateEmptyClosedShiftLogin,

            /// <summary>
            /// The usage update auto logon index.
            /// </summary>
            UsageUpdateAutoLogon,

            /// <summary>
            /// The forbidden user IDifier index.
            /// </summary>
            ForbiddenUserId,

            /// <summary>
            /// The continue with save question index.
            /// </summary>
            ContinueWithSaveQuestion,

            /// <summary>
            /// The usage unlock login index.
            /// </summary>
            UsageUnlockTitle,

            /// <summary>
            /// The usage unlock definion index.
            /// </summary>
            UsageUnlockDefinition
        }

        /// <summary>
        /// Identifies the usage of the login window.
        /// </summary>
        public enum LoginWindowManagerUsageEnum
        {
            /// <summary>
            /// A normal login.
            /// </summary>
            NormalLogin,

            /// <summary>
            /// A supervisor login.
            /// </summary>
            SupervisorLogin,

            /// <summary>
            /// A by supervisor activated login to create an empty closed shift.
            /// </summary>
            CreateEmptyClosedShiftLogin,

            /// <summary>
            /// An update of auto-login.
            /// </summary>
            UpdateAutoLogon,
            /// <summary>
            /// A login to unlock the application.
            /// </summary>
            UnlockApplicationLogin
        }
        #endregion
    }
}
