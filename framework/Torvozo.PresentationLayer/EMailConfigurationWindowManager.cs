/*
 * Holds the SMTP settings of an e-mail configuration window, shows them in a two-column form, and
 * keeps the window open on OK until they pass a check. Each setting is a property that raises
 * PropertyChanged. The view writes every edit straight into its property and re-reads all fields
 * whenever any property changes, with a _refreshing flag stopping the loop between the two.
 * FinishProcess calls IsEMailConfigurationValid only after CreateView has run and when the result
 * is OK. A refused check requests an error message box and returns its reason as an
 * EMailConfigurationValidityEnum.
 */
using System;
using System.ComponentModel;
using System.Net.Mail;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// Result of IsEMailConfigurationValid. The check in this class returns only Valid,
    /// InvalidInput, MailAddressFormatInvalid and PortNumberInvalid.
    /// </summary>
    public enum EMailConfigurationValidityEnum
    {
        Valid,
        InvalidInput,
        MailAddressFormatInvalid,
        PortNumberInvalid,
        SMTPServerCommunicationFailed,
        SMTPServerEncryptionNotSupported,
        ShipperAddressValidationFailed
    }

    /// <summary>
    /// Base of the e-mail configuration window: shipper address, SMTP server and port, login,
    /// password, SSL and feedback address. OK closes only when IsEMailConfigurationValid says Valid.
    /// </summary>
    public class EMailConfigurationWindowManager : SecondaryWindowManager
    {
        private string _shipperAddress = string.Empty;
        private string _smtpServerAddress = string.Empty;
        /// <summary>
        /// Starts at 25, the standard SMTP port, which passes the range check.
        /// </summary>
        private int _smtpPortNumber = 25;
        private string _login = string.Empty;
        private string _password = string.Empty;
        private bool _useSSLEncryption;
        private string _feedbackEMailAddress = string.Empty;
        // False while the window shows another control (the settings-level list): nothing to check then.
        private bool _viewCreated;

        public EMailConfigurationWindowManager()
        {
            Size = PresentationLayerHelper.cSecondaryWindowBigSize;
        }

        public string ShipperAddress
        {
            get { return _shipperAddress; }
            set { _shipperAddress = value ?? string.Empty; OnPropertyChanged(new PropertyChangedEventArgs("ShipperAddress")); }
        }

        public string SMTPServerAddress
        {
            get { return _smtpServerAddress; }
            set { _smtpServerAddress = value ?? string.Empty; OnPropertyChanged(new PropertyChangedEventArgs("SMTPServerAddress")); }
        }

        public int SMTPPortNumber
        {
            get { return _smtpPortNumber; }
            // Any int is stored. The range is checked only by IsEMailConfigurationValid, and the
            // view clamps only what it displays.
            set { _smtpPortNumber = value; OnPropertyChanged(new PropertyChangedEventArgs("SMTPPortNumber")); }
        }

        public string Login
        {
            get { return _login; }
            set { _login = value ?? string.Empty; OnPropertyChanged(new PropertyChangedEventArgs("Login")); }
        }

        public string Password
        {
            get { return _password; }
            set { _password = value ?? string.Empty; OnPropertyChanged(new PropertyChangedEventArgs("Password")); }
        }

        public bool UseSSLEncryption
        {
            get { return _useSSLEncryption; }
            set { _useSSLEncryption = value; OnPropertyChanged(new PropertyChangedEventArgs("UseSSLEncryption")); }
        }

        public string FeedbackEMailAddress
        {
            get { return _feedbackEMailAddress; }
            set { _feedbackEMailAddress = value ?? string.Empty; OnPropertyChanged(new PropertyChangedEventArgs("FeedbackEMailAddress")); }
        }

        /// <summary>
        /// Checks the entries: a server, a port from 1 to 65535 and well-formed addresses; a refused entry says why.
        /// </summary>
        public virtual EMailConfigurationValidityEnum IsEMailConfigurationValid()
        {
            // Whitespace alone counts as missing. Trim never meets null here because the setter
            // maps null to empty.
            if (string.IsNullOrEmpty(_smtpServerAddress.Trim()))
            {
                return Refused(EMailConfigurationValidityEnum.InvalidInput, Properties.Resources.SMTPServerAddressMissing);
            }
            // Checks run in this order and stop at the first failure, so each attempt shows one
            // message box. For example, an empty server together with port 0 reports only the
            // missing server.
            if (_smtpPortNumber < 1 || _smtpPortNumber > 65535)
            {
                return Refused(EMailConfigurationValidityEnum.PortNumberInvalid, Properties.Resources.SMTPPortNumberInvalid);
            }
            // The shipper address is required, while the feedback address may be left empty.
            if (!IsMailAddress(_shipperAddress, false))
            {
                return Refused(EMailConfigurationValidityEnum.MailAddressFormatInvalid, Properties.Resources.ShipperAddressInvalid);
            }
            if (!IsMailAddress(_feedbackEMailAddress, true))
            {
                return Refused(EMailConfigurationValidityEnum.MailAddressFormatInvalid, Properties.Resources.FeedbackEMailAddressInvalid);
            }
            return EMailConfigurationValidityEnum.Valid;
        }

        /// <summary>
        /// Requests the error message box, titled with the window title, before handing the reason
        /// back to the caller.
        /// </summary>
        private EMailConfigurationValidityEnum Refused(EMailConfigurationValidityEnum validity, string reason)
        {
            OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(reason, TitleText, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Error));
            return validity;
        }

        private static bool IsMailAddress(string address, bool emptyAllowed)
        {
            // Null or empty passes only when emptyAllowed is true. Whitespace alone is not empty
            // here, so it goes to the parser.
            if (string.IsNullOrEmpty(address))
            {
                return emptyAllowed;
            }
            try
            {
                // MailAddress also parses a display name followed by an address in angle brackets,
                // giving just the inner address. Comparing that with the trimmed input refuses
                // such forms, so only a bare address passes.
                return new MailAddress(address).Address == address.Trim();
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// OK keeps the window open until the configuration is valid.
        /// </summary>
        public override bool FinishProcess()
        {
            // Any result other than OK closes at once without checks, and so does a window whose
            // view was never created.
            if (!_viewCreated || DialogResult != DialogResult.OK)
            {
                return true;
            }
            // Returning false keeps the window open with the user's entries after Refused has
            // shown the reason.
            if (IsEMailConfigurationValid() == EMailConfigurationValidityEnum.Valid)
            {
                DialogResult = DialogResult.OK;
                return true;
            }
            return false;
        }

        public override Control CreateView()
        {
            // Set before the view is built, so from now on an OK runs the checks.
            _viewCreated = true;
            return new EMailConfigurationView(this);
        }

        /// <summary>
        /// A two-column form with a label per setting on the left and its editor filling the right.
        /// </summary>
        private class EMailConfigurationView : UserControl
        {
            private readonly EMailConfigurationWindowManager _manager;
            private readonly TextBox _shipper = new TextBox();
            private readonly TextBox _server = new TextBox();
            private readonly NumericUpDown _port = new NumericUpDown();
            private readonly TextBox _login = new TextBox();
            private readonly TextBox _password = new TextBox();
            private readonly CheckBox _ssl = new CheckBox();
            private readonly TextBox _feedback = new TextBox();
            /// <summary>
            /// True while RefreshFromManager copies properties into the editors, so the editors'
            /// change events do not write the same values back.
            /// </summary>
            private bool _refreshing;

            public EMailConfigurationView(EMailConfigurationWindowManager manager)
            {
                _manager = manager;
                TableLayoutPanel table = new TableLayoutPanel();
                table.Dock = DockStyle.Fill;
                table.ColumnCount = 2;
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f));
                // The minimum is 0, not 1, so a port of 0 can be entered and is then refused by
                // the check on OK.
                _port.Minimum = 0;
                _port.Maximum = 65535;
                _password.UseSystemPasswordChar = true;
                _ssl.AutoSize = true;
                AddRow(table, Properties.Resources.ShipperAddress, _shipper);
                AddRow(table, Properties.Resources.SMTPServerAddress, _server);
                AddRow(table, Properties.Resources.SMTPPortNumber, _port);
                AddRow(table, Properties.Resources.Login, _login);
                AddRow(table, Properties.Resources.Password, _password);
                AddRow(table, Properties.Resources.UseSSLEncryption, _ssl);
                AddRow(table, Properties.Resources.FeedbackEMailAddress, _feedback);
                // The space left over goes to an empty last row, so that each label stays beside its box.
                table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                // Counts the filler row whose style is added just above.
                table.RowCount++;
                Controls.Add(table);
                // Fields are filled before the change handlers are attached, and every later fill
                // is guarded by _refreshing.
                RefreshFromManager();
                _shipper.TextChanged += delegate { if (!_refreshing) _manager.ShipperAddress = _shipper.Text; };
                _server.TextChanged += delegate { if (!_refreshing) _manager.SMTPServerAddress = _server.Text; };
                // NumericUpDown.Value is a decimal. With no decimal places set it holds whole
                // numbers, so the cast loses nothing.
                _port.ValueChanged += delegate { if (!_refreshing) _manager.SMTPPortNumber = (int)_port.Value; };
                _login.TextChanged += delegate { if (!_refreshing) _manager.Login = _login.Text; };
                _password.TextChanged += delegate { if (!_refreshing) _manager.Password = _password.Text; };
                _ssl.CheckedChanged += delegate { if (!_refreshing) _manager.UseSSLEncryption = _ssl.Checked; };
                _feedback.TextChanged += delegate { if (!_refreshing) _manager.FeedbackEMailAddress = _feedback.Text; };
                _manager.PropertyChanged += ManagerPropertyChanged;
            }

            private static void AddRow(TableLayoutPanel table, string text, Control control)
            {
                Label label = new Label();
                label.Text = text;
                label.AutoSize = true;
                label.Anchor = AnchorStyles.Left;
                control.Dock = DockStyle.Fill;
                // RowCount grows first so the label and editor go into the row just added. For the
                // first setting RowCount becomes 1 and both go to row 0.
                table.RowCount++;
                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                table.Controls.Add(label, 0, table.RowCount - 1);
                table.Controls.Add(control, 1, table.RowCount - 1);
            }

            private void ManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                // Any property change refreshes every editor, including changes the user just
                // typed, which return here through the manager. During that pass _refreshing keeps
                // the editors from writing to the manager again.
                if (!IsDisposed && !_refreshing)
                {
                    RefreshFromManager();
                }
            }

            private void RefreshFromManager()
            {
                _refreshing = true;
                try
                {
                    _shipper.Text = _manager.ShipperAddress;
                    _server.Text = _manager.SMTPServerAddress;
                    // Clamped because NumericUpDown throws on a value outside Minimum to Maximum.
                    // For example, a stored port of 70000 shows as 65535 while the manager keeps
                    // 70000 and the check refuses it.
                    _port.Value = Math.Max(0, Math.Min(65535, _manager.SMTPPortNumber));
                    _login.Text = _manager.Login;
                    _password.Text = _manager.Password;
                    _ssl.Checked = _manager.UseSSLEncryption;
                    _feedback.Text = _manager.FeedbackEMailAddress;
                }
                finally
                {
                    _refreshing = false;
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Removes the manager's only link to this view, so a disposed view is no
                    // longer refreshed.
                    _manager.PropertyChanged -= ManagerPropertyChanged;
                }
                base.Dispose(disposing);
            }
        }
    }
}
