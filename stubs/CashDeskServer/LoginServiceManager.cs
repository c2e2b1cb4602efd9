// Stand-in for the back-office server: logins. Companies, cultures, this cash desk, sale profiles (with
// passwords), users (with passwords and roles), the login modes with the fields each asks for, the rights of
// each role, and the automatic logon all come from the data file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.Services;
using ServicesLoginView = Torvozo.Services.LoginView;

namespace Torvozo.CashDeskServices
{
    /// <summary>
    /// Answers the cash desk's login questions from XML elements: lookups of companies, cultures,
    /// this desk, sale profiles and users, the fields each login mode asks for, validation, rights,
    /// and writes of the session and the automatic logon. Modes are matched against comma-separated
    /// attribute lists by enum value, so aliases such as Backoffice and BackOffice count as one
    /// mode, and ModeName gives one fixed name for the modes that have two. GetLoginAttributeTypes
    /// builds the fields from the mode's Fields list. SetLoginAttribute writes one field into the
    /// login and then rebuilds the fields. UpdateLoginFromAttributes resolves the user and may
    /// switch Sale to Administration or ReportsOnly. ValidateLogin checks the desk, culture, mode,
    /// sale profile and user in that order, and SetLogin stores the session only once that check
    /// passes.
    /// </summary>
    public enum LoginModeEnum
    {
        Sale,
        Consulting,
        Adjustment,
        Supervisor,
        Vkis,
        Administration,
        ReportsOnly,
        Associated,
        AutoLogon,
        BackOffice,
        CashCollector,
        LastEditionMode,
        Live,
        Load1,
        RemoteAutomatic,
        RemoteManual,
        StandAlone,
        WithPrivilege,
        WithoutTransaction,
        Cashier,
        Backoffice = BackOffice,
        // the supervisor's login taken over at the desk (ConnectAsSupervisor asks for Supervisor, DoAction's toggle reads this name)
        LastEditionModeSupervisor = Supervisor
    }

    public enum LoginFunctionEnum
    {
        Consulting,
        Adjustment,
        Details,
        Blocking,
        CreditSalesNegative,
        LockApplication,
        ManageApplicationConfiguration,
        ShowShell,
        // The CRM and configurator modules' rights (names listed in the role's Rights):
        B2CCustomerObjectPad,
        B2CCustomerSelection,
        B2CCustomerSelectionWarning,
        GroupWizard,
        OrderReport,
        OrderObjectPad,
        ManageLetterConfiguration,
        DisplayPreferenceObjectPad
    }

    public enum LoginValidationValueEnum
    {
        LoginIsValid,
        LoginMode,
        SaleProfileId,
        SaleProfilePassword,
        UserId,
        UserPassword,
        InvalidCashDesk,
        InvalidCulture,
        Valid = LoginIsValid,
        InvalidPointOfSale = SaleProfileId,
        InvalidPassword = UserPassword
    }

    [Serializable]
    public class LoginValidationView
    {
        public LoginValidationView()
        {
        }

        public LoginValidationView(LoginValidationValueEnum value, string message)
        {
            Value = value;
            Message = message;
        }

        public LoginValidationValueEnum Value { get; set; }
        public string Message { get; set; }
    }

    /// <summary>The cash desk's login: who works at which desk, in which mode and sale profile.</summary>
    [Serializable]
    public class LoginView : BaseView
    {
        public LoginView()
        {
            LoginMode = LoginModeEnum.Sale;
        }

        public LoginView(string id, string stringRepresentation)
            : base(id, stringRepresentation)
        {
            LoginMode = LoginModeEnum.Sale;
        }

        public string CompanyId { get; set; }
        public string CultureId { get; set; }
        public string SaleProfileId { get; set; }
        public string SaleProfilePassword { get; set; }
        public string UserId { get; set; }
        public string UserPassword { get; set; }
        public LoginModeEnum LoginMode { get; set; }

        /// <summary>The same login as the general services know it.</summary>
        public ServicesLoginView GetServicesLogin()
        {
            ServicesLoginView login = new ServicesLoginView();
            login.Id = Id;
            login.StringRepresentation = StringRepresentation;
            login.CompanyId = CompanyId;
            login.CultureId = CultureId;
            login.SaleProfileId = SaleProfileId;
            login.UserId = UserId;
            login.Mode = LoginServiceManager.ModeName(LoginMode);
            return login;
        }
    }

    [Serializable]
    public class CompanyView : BaseView
    {
    }

    [Serializable]
    public class CultureView : BaseView
    {
        public string IetfLanguageTag { get; set; }
    }

    [Serializable]
    public class UserView : ShortView
    {
    }

    [Serializable]
    public class SaleProfileView : BaseView
    {
        public bool HasPassword { get; set; }
    }

    public class LoginServiceManager
    {
        public const string SaleProfileAttributeTypeId = "SaleProfileAttributeType";
        public const string SaleProfilePasswordAttributeTypeId = "SaleProfilePasswordAttributeType";
        public const string UserAttributeTypeId = "UserAttributeType";
        public const string UserPasswordAttributeTypeId = "UserPasswordAttributeType";

        private static readonly LoginServiceManager _instance = new LoginServiceManager();

        public static LoginServiceManager MyInstance
        {
            get { return _instance; }
        }

        #region companies, cultures, cash desk, profiles, users

        public CompanyView[] GetCompanies(LoginView login)
        {
            return DataStore.Items("Companies").Select(ToCompany).ToArray();
        }

        public CompanyView GetCompany(LoginView login, string id)
        {
            XElement company = BackOfficeData.Find("Companies", id);
            return company == null ? null : ToCompany(company);
        }

        public CultureView[] GetCultures(LoginView login)
        {
            return DataStore.Items("Cultures").Select(ToCulture).ToArray();
        }

        public CultureView GetCulture(LoginView login, string id)
        {
            XElement culture = BackOfficeData.Find("Cultures", id);
            return culture == null ? null : ToCulture(culture);
        }

        public ShortView GetCashDesk(LoginView login)
        {
            XElement desk = BackOfficeData.CashDesk;
            return desk == null ? null : new ShortView(BackOfficeData.Attr(desk, "Id"), BackOfficeData.Attr(desk, "Name"), BackOfficeData.Attr(desk, "ShortName"));
        }

        public SaleProfileView GetSaleProfile(LoginView login, string id)
        {
            XElement profile = BackOfficeData.Find("SaleProfiles", id);
            if (profile == null)
            {
                return null;
            }
            SaleProfileView view = new SaleProfileView();
            view.Id = BackOfficeData.Attr(profile, "Id");
            view.StringRepresentation = BackOfficeData.Attr(profile, "Name");
            view.HasPassword = !string.IsNullOrEmpty(BackOfficeData.Attr(profile, "Password"));
            return view;
        }

        public UserView GetUser(LoginView login, string id)
        {
            XElement user = BackOfficeData.User(id);
            if (user == null)
            {
                return null;
            }
            UserView view = new UserView();
            view.Id = BackOfficeData.Attr(user, "Id");
            view.ShortName = BackOfficeData.Attr(user, "ShortName");
            view.StringRepresentation = BackOfficeData.Attr(user, "Name");
            return view;
        }

        /// <summary>The season of the login's company.</summary>
        public string GetSeasonName(LoginView login)
        {
            XElement company = BackOfficeData.Find("Companies", login == null ? null : login.CompanyId)
                ?? DataStore.Items("Companies").FirstOrDefault();
            return BackOfficeData.Attr(company, "Season") ?? string.Empty;
        }

        /// <summary>Done once the main window shows: loads the data file, so that the first sale does not wait for it.</summary>
        public void LoadCashDeskAfterOnShown(LoginView login)
        {
            DataStore.Root.Elements().Count();
        }

        #endregion

        #region login attribute types

        /// <summary>The fields that the login's mode asks for, filled with the login's current values.</summary>
        public AttributeTypeView[] GetLoginAttributeTypes(LoginView login)
        {
            List<AttributeTypeView> types = new List<AttributeTypeView>();
            XElement mode = Mode(login == null ? LoginModeEnum.Sale : login.LoginMode);
            if (login == null || mode == null)
            {
                return types.ToArray();
            }

            if (BackOfficeData.ListHas(mode, "Fields", "SaleProfile"))
            {
                ListItemView[] profiles = DataStore.Items("SaleProfiles")
                    .Where(p => ModeIn(p, "Modes", login.LoginMode))
                    .Select(p => new ListItemView(BackOfficeData.Attr(p, "Id"), BackOfficeData.Attr(p, "Name")))
                    .ToArray();
                object defaultValue = profiles.Any(p => p.Id == login.SaleProfileId) ? login.SaleProfileId : null;
                types.Add(new ListAttributeTypeView(SaleProfileAttributeTypeId, "Sale profile", defaultValue,
                    AttributeValueRestrictionsEnum.ListOnly, profiles, false, false, null));

            }

            if (BackOfficeData.ListHas(mode, "Fields", "SaleProfilePassword"))
            {
                // read-only once the chosen sale profile turns out to have no password
                XElement profile = BackOfficeData.Find("SaleProfiles", login.SaleProfileId);
                bool noPassword = profile != null && string.IsNullOrEmpty(BackOfficeData.Attr(profile, "Password"));
                types.Add(new StringAttributeTypeView(SaleProfilePasswordAttributeTypeId, "Sale profile password",
                    login.SaleProfilePassword ?? string.Empty,
                    noPassword ? AttributeValueRestrictionsEnum.ReadOnly : AttributeValueRestrictionsEnum.None, 0, 20, CharacterCasingEnum.Normal));
            }

            if (BackOfficeData.ListHas(mode, "Fields", "User"))
            {
                XElement user = BackOfficeData.User(login.UserId);
                string shownUser = user != null ? BackOfficeData.Attr(user, "ShortName") : login.UserId;
                types.Add(new StringAttributeTypeView(UserAttributeTypeId, "User", shownUser ?? string.Empty,
                    AttributeValueRestrictionsEnum.None, 1, 20, CharacterCasingEnum.ToLower));
            }

            if (BackOfficeData.ListHas(mode, "Fields", "UserPassword"))
            {
                types.Add(new StringAttributeTypeView(UserPasswordAttributeTypeId, "Password",
                    login.UserPassword ?? string.Empty, AttributeValueRestrictionsEnum.None, 0, 20, CharacterCasingEnum.Normal));
            }

            return types.ToArray();
        }

        /// <summary>Takes one field's value into the login and answers the fields as they now are.</summary>
        public AttributeTypeView[] SetLoginAttribute(LoginView login, AttributeView attribute)
        {
            if (login == null || attribute == null)
            {
                return new AttributeTypeView[0];
            }
            string value = attribute.Value is BaseView ? ((BaseView)attribute.Value).Id
                : attribute.Value == null ? string.Empty : attribute.Value.ToString();
            switch (attribute.AttributeTypeId)
            {
                case SaleProfileAttributeTypeId:
                    if (login.SaleProfileId != value)
                    {
                        login.SaleProfilePassword = string.Empty;
                    }
                    login.SaleProfileId = value;
                    break;
                case SaleProfilePasswordAttributeTypeId:
                    login.SaleProfilePassword = value;
                    break;
                case UserAttributeTypeId:
                    XElement user = BackOfficeData.UserByName(value) ?? BackOfficeData.User(value);
                    login.UserId = user != null ? BackOfficeData.Attr(user, "Id") : value;
                    break;
                case UserPasswordAttributeTypeId:
                    login.UserPassword = value;
                    break;
            }
            return GetLoginAttributeTypes(login);
        }

        /// <summary>Completes the login from its fields: the user's id, the text that names the login.</summary>
        public LoginView UpdateLoginFromAttributes(LoginView login)
        {
            if (login == null)
            {
                return null;
            }
            XElement user = BackOfficeData.User(login.UserId) ?? BackOfficeData.UserByName(login.UserId);
            if (user != null)
            {
                login.UserId = BackOfficeData.Attr(user, "Id");
                // A role that may not sell but administers or only reads reports logs in in that mode.
                foreach (LoginModeEnum own in new[] { LoginModeEnum.Administration, LoginModeEnum.ReportsOnly })
                {
                    if (login.LoginMode == LoginModeEnum.Sale && !ModeIn(BackOfficeData.RoleOf(user), "Modes", LoginModeEnum.Sale) && ModeIn(BackOfficeData.RoleOf(user), "Modes", own))
                    {
                        login.LoginMode = own;
                    }
                }
            }
            if (string.IsNullOrEmpty(login.CompanyId))
            {
                login.CompanyId = BackOfficeData.Attr(BackOfficeData.CashDesk, "CompanyId");
            }
            XElement profile = BackOfficeData.Find("SaleProfiles", login.SaleProfileId);
            login.StringRepresentation = (user != null ? BackOfficeData.Attr(user, "Name") : login.UserId)
                + (profile != null ? " - " + BackOfficeData.Attr(profile, "Name") : string.Empty);
            return login;
        }

        #endregion

        #region validation, rights, session

        public LoginValidationView ValidateLogin(LoginView login)
        {
            if (login == null)
            {
                return new LoginValidationView(LoginValidationValueEnum.LoginMode, "There is no login.");
            }
            if (BackOfficeData.CashDesk == null)
            {
                return new LoginValidationView(LoginValidationValueEnum.InvalidCashDesk, "This cash desk is not known to the server.");
            }
            if (!string.IsNullOrEmpty(login.CultureId) && BackOfficeData.Find("Cultures", login.CultureId) == null)
            {
                return new LoginValidationView(LoginValidationValueEnum.InvalidCulture, "The language is not known.");
            }
            XElement mode = Mode(login.LoginMode);
            if (mode == null)
            {
                return new LoginValidationView(LoginValidationValueEnum.LoginMode, "The login mode " + ModeName(login.LoginMode) + " is not allowed at this cash desk.");
            }

            if (BackOfficeData.ListHas(mode, "Fields", "SaleProfile"))
            {
                XElement profile = BackOfficeData.Find("SaleProfiles", login.SaleProfileId);
                if (profile == null || !ModeIn(profile, "Modes", login.LoginMode))
                {
                    return new LoginValidationView(LoginValidationValueEnum.SaleProfileId, "Please choose a sale profile.");
                }
                string password = BackOfficeData.Attr(profile, "Password");
                if (!string.IsNullOrEmpty(password) && password != login.SaleProfilePassword)
                {
                    return new LoginValidationView(LoginValidationValueEnum.SaleProfilePassword, "The sale profile password is wrong.");
                }
            }

            if (BackOfficeData.ListHas(mode, "Fields", "User"))
            {
                XElement user = BackOfficeData.User(login.UserId);
                if (user == null || BackOfficeData.Flag(user, "Disabled"))
                {
                    return new LoginValidationView(LoginValidationValueEnum.UserId, "The user is not known.");
                }
                if (!ModeIn(BackOfficeData.RoleOf(user), "Modes", login.LoginMode))
                {
                    return new LoginValidationView(LoginValidationValueEnum.LoginMode, "The user may not log in in the mode " + ModeName(login.LoginMode) + ".");
                }
                if (BackOfficeData.ListHas(mode, "Fields", "UserPassword") && BackOfficeData.Attr(user, "Password") != (login.UserPassword ?? string.Empty))
                {
                    return new LoginValidationView(LoginValidationValueEnum.UserPassword, "The password is wrong.");
                }
            }
            return new LoginValidationView(LoginValidationValueEnum.LoginIsValid, null);
        }

        /// <summary>
        /// The modes (Consulting, Adjustment) and Details are granted by this cash desk's login modes and, once
        /// the user is known, by his role; every other function by the user's role.
        /// </summary>
        public ValidationView GetLoginRight(LoginView login, LoginFunctionEnum function)
        {
            if (login == null)
            {
                return new ValidationView(false, "There is no login.");
            }
            switch (function)
            {
                case LoginFunctionEnum.Consulting:
                case LoginFunctionEnum.Adjustment:
                    LoginModeEnum mode = function == LoginFunctionEnum.Consulting ? LoginModeEnum.Consulting : LoginModeEnum.Adjustment;
                    XElement user = BackOfficeData.User(login.UserId);
                    bool granted = Mode(mode) != null
                        && (user == null || ModeIn(BackOfficeData.RoleOf(user), "Modes", mode));
                    return granted ? new ValidationView(true) : new ValidationView(false, "The mode " + ModeName(mode) + " is not allowed.");
                case LoginFunctionEnum.Details:
                    return new ValidationView(BackOfficeData.Flag(DataStore.Section("LoginModes"), "AllowDetails"));
                default:
                    return BackOfficeData.Right(login, function.ToString());
            }
        }

        /// <summary>Blocking: locks (true) or unlocks (false) this cash desk for the login's user.</summary>
        public ValidationView SetLoginRight(LoginView login, LoginFunctionEnum function, bool value)
        {
            ValidationView right = BackOfficeData.Right(login, function.ToString());
            if (!right.Value)
            {
                return right;
            }
            XElement desk = BackOfficeData.CashDesk;
            desk.SetAttributeValue(function.ToString(), value ? "true" : null);
            desk.SetAttributeValue(function + "By", value ? login.UserId : null);
            DataStore.Save();
            return new ValidationView(true);
        }

        /// <summary>Makes the login the working session of this cash desk.</summary>
        public ValidationView SetLogin(LoginView login)
        {
            LoginValidationView validation = ValidateLogin(login);
            if (validation.Value != LoginValidationValueEnum.LoginIsValid)
            {
                return new ValidationView(false, validation.Message);
            }
            XElement session = DataStore.Section("Session");
            session.SetAttributeValue("CashDeskId", BackOfficeData.CashDeskId);
            session.SetAttributeValue("UserId", login.UserId);
            session.SetAttributeValue("SaleProfileId", login.SaleProfileId);
            session.SetAttributeValue("LoginMode", ModeName(login.LoginMode));
            session.SetAttributeValue("Since", DateTime.Now.ToString("s"));
            DataStore.Save();
            return new ValidationView(true);
        }

        #endregion

        #region automatic logon

        /// <summary>The stored automatic logon, or null when it is off.</summary>
        public LoginView GetAutoLogon()
        {
            XElement auto = DataStore.Section("AutoLogon");
            if (!BackOfficeData.Flag(auto, "Enabled"))
            {
                return null;
            }
            LoginView login = new LoginView("AutoLogon", BackOfficeData.Attr(auto, "Name") ?? "Automatic logon");
            login.CompanyId = BackOfficeData.Attr(auto, "CompanyId");
            login.CultureId = BackOfficeData.Attr(auto, "CultureId");
            login.SaleProfileId = BackOfficeData.Attr(auto, "SaleProfileId");
            login.SaleProfilePassword = BackOfficeData.Attr(auto, "SaleProfilePassword");
            login.UserId = BackOfficeData.Attr(auto, "UserId");
            login.UserPassword = BackOfficeData.Attr(auto, "UserPassword");
            LoginModeEnum mode;
            login.LoginMode = Enum.TryParse(BackOfficeData.Attr(auto, "LoginMode"), out mode) ? mode : LoginModeEnum.Sale;
            return login;
        }

        /// <summary>Stores the login as automatic logon; a login without a user switches the automatic logon off.</summary>
        public ValidationView SetAutoLogon(LoginView login)
        {
            XElement auto = DataStore.Section("AutoLogon");
            bool enabled = login != null && !string.IsNullOrEmpty(login.UserId);
            auto.SetAttributeValue("Enabled", enabled ? "true" : "false");
            auto.SetAttributeValue("CompanyId", login == null ? null : login.CompanyId);
            auto.SetAttributeValue("CultureId", login == null ? null : login.CultureId);
            auto.SetAttributeValue("LoginMode", login == null ? null : ModeName(login.LoginMode));
            auto.SetAttributeValue("SaleProfileId", login == null ? null : login.SaleProfileId);
            auto.SetAttributeValue("SaleProfilePassword", login == null ? null : login.SaleProfilePassword);
            auto.SetAttributeValue("UserId", login == null ? null : login.UserId);
            auto.SetAttributeValue("UserPassword", login == null ? null : login.UserPassword);
            auto.SetAttributeValue("Changed", "true");
            DataStore.Save();
            return new ValidationView(true, enabled ? "The automatic logon is stored." : "The automatic logon is switched off.");
        }

        /// <summary>True (with the reason) when the automatic logon was changed since the program started.</summary>
        public ValidationView IsRestartNeededAfterSetAutologon()
        {
            XElement auto = DataStore.Section("AutoLogon");
            bool changed = BackOfficeData.Flag(auto, "Changed");
            auto.SetAttributeValue("Changed", null);
            DataStore.Save();
            return changed
                ? new ValidationView(true, "The automatic logon takes effect when the program starts again.")
                : new ValidationView(false);
        }

        #endregion

        internal static XElement Mode(LoginModeEnum mode)
        {
            return DataStore.Items("LoginModes").FirstOrDefault(m => ModeIn(m, "Mode", mode)
                && !string.Equals(BackOfficeData.Attr(m, "Enabled"), "false", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Whether the attribute's comma separated list names the mode (by value: some modes have two names).</summary>
        internal static bool ModeIn(XElement e, string name, LoginModeEnum mode)
        {
            LoginModeEnum listed;
            return (BackOfficeData.Attr(e, name) ?? string.Empty).Split(',')
                .Any(s => Enum.TryParse(s.Trim(), true, out listed) && listed == mode);
        }

        /// <summary>The mode's first name (ToString may give the other name of a mode with two).</summary>
        internal static string ModeName(LoginModeEnum mode)
        {
            return mode == LoginModeEnum.Sale ? "Sale" : mode == LoginModeEnum.BackOffice ? "BackOffice" : mode == LoginModeEnum.Supervisor ? "Supervisor" : mode.ToString();
        }

        private static CompanyView ToCompany(XElement e)
        {
            CompanyView view = new CompanyView();
            view.Id = BackOfficeData.Attr(e, "Id");
            view.StringRepresentation = BackOfficeData.Attr(e, "Name");
            return view;
        }

        private static CultureView ToCulture(XElement e)
        {
            CultureView view = new CultureView();
            view.Id = BackOfficeData.Attr(e, "Id");
            view.StringRepresentation = BackOfficeData.Attr(e, "Name");
            view.IetfLanguageTag = BackOfficeData.Attr(e, "IetfLanguageTag");
            return view;
        }
    }
}
