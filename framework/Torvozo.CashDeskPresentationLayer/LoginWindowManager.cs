using System.ComponentModel;
using System.Windows.Forms;
using Torvozo.PresentationLayer;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Base of the login window's manager: the login mode and the modes offered, sale profile and
    /// its password, user and password, the required message, which fields are shown and enabled,
    /// and the focused field. Closing with OK validates the login (<see cref="IsLoginValid"/>);
    /// the window stays open while it is not valid.
    /// </summary>
    public class LoginWindowManager : WindowManager
    {
        private OneToOneRelationStruct[] _availableLoginModes;
        private OneToOneRelationStruct _loginMode;
        private Controls4LoginWindowEnum _hiddenControls;
        private Controls4LoginWindowEnum _enabledControls;
        private Controls4LoginWindowEnum _focusedControl = Controls4LoginWindowEnum.User;
        private bool _allowDetails;
        private bool _showDetails;
        private ListItem[] _availableSaleProfiles;
        private string _saleProfileId;
        private string _saleProfilePassword;
        private string _user;
        private string _userPassword;
        private string _requiredMessage;

        public OneToOneRelationStruct[] AvailableLoginModes
        {
            get { return _availableLoginModes; }
            set { _availableLoginModes = value; OnPropertyChanged(new PropertyChangedEventArgs("AvailableLoginModes")); }
        }

        public OneToOneRelationStruct LoginMode
        {
            get
            {
                return _loginMode;
            }
            set
            {
                if (!Equals(_loginMode, value))
                {
                    _loginMode = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("LoginMode"));
                }
            }
        }

        public Controls4LoginWindowEnum HiddenControls
        {
            get { return _hiddenControls; }
            set { _hiddenControls = value; OnPropertyChanged(new PropertyChangedEventArgs("HiddenControls")); }
        }

        public Controls4LoginWindowEnum EnabledControls
        {
            get { return _enabledControls; }
            set { _enabledControls = value; OnPropertyChanged(new PropertyChangedEventArgs("EnabledControls")); }
        }

        /// <summary>
        /// The field that takes the focus when the window opens.
        /// </summary>
        public Controls4LoginWindowEnum FocusedControl
        {
            get { return _focusedControl; }
            set { _focusedControl = value; OnPropertyChanged(new PropertyChangedEventArgs("FocusedControl")); }
        }

        /// <summary>
        /// Whether the user may open the details (the control header: the local configuration).
        /// </summary>
        public bool AllowDetails
        {
            get { return _allowDetails; }
            set { _allowDetails = value; OnPropertyChanged(new PropertyChangedEventArgs("AllowDetails")); }
        }

        public bool ShowDetails
        {
            get { return _showDetails && _allowDetails; }
            set { _showDetails = value; OnPropertyChanged(new PropertyChangedEventArgs("ShowDetails")); }
        }

        /// <summary>
        /// The sale profiles to choose from; null when the sale profile is typed.
        /// </summary>
        public ListItem[] AvailableSaleProfiles
        {
            get { return _availableSaleProfiles; }
            set { _availableSaleProfiles = value; OnPropertyChanged(new PropertyChangedEventArgs("AvailableSaleProfiles")); }
        }

        public string SaleProfileId
        {
            get { return _saleProfileId; }
            set { SetText(ref _saleProfileId, value, "SaleProfileId"); }
        }

        public string SaleProfilePassword
        {
            get { return _saleProfilePassword; }
            set { SetText(ref _saleProfilePassword, value, "SaleProfilePassword"); }
        }

        public string User
        {
            get { return _user; }
            set { SetText(ref _user, value, "User"); }
        }

        public string UserPassword
        {
            get { return _userPassword; }
            set { SetText(ref _userPassword, value, "UserPassword"); }
        }

        /// <summary>
        /// A message the user must read before logging in (empty when none).
        /// </summary>
        public string RequiredMessage
        {
            get { return _requiredMessage; }
            set { SetText(ref _requiredMessage, value, "RequiredMessage"); }
        }

        /// <summary>
        /// Maximal length of the user field (0 = no limit).
        /// </summary>
        public virtual int UserMaxLength
        {
            get { return 0; }
        }

        public virtual CharacterCasing UserCharacterCasing
        {
            get { return CharacterCasing.Normal; }
        }

        /// <summary>
        /// Validates the entered login; the application's manager overrides it.
        /// </summary>
        public virtual LoginValidityEnum IsLoginValid()
        {
            return LoginValidityEnum.Validated;
        }

        /// <summary>
        /// Closing with OK is allowed only for a valid login; other closings are always allowed.
        /// </summary>
        public override bool FinishProcess()
        {
            if (DialogResult != DialogResult.OK)
            {
                return true;
            }
            if (IsLoginValid() == LoginValidityEnum.Validated)
            {
                DialogResult = DialogResult.OK;
                return true;
            }
            DialogResult = DialogResult.Cancel;
            return false;
        }

        public override Control CreateView()
        {
            return new LoginWindowView(this);
        }

        private void SetText(ref string field, string value, string name)
        {
            if (field != value)
            {
                field = value;
                OnPropertyChanged(new PropertyChangedEventArgs(name));
            }
        }
    }
}
