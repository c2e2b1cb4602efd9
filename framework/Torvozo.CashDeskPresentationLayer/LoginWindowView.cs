/*
 * Edits a LoginWindowManager through a two-column table of labelled fields and keeps both sides in
 * step. The combo boxes and the details box send the cashier's changes to the manager at once. The
 * text boxes send theirs through Commit when they lose focus. Every PropertyChanged from the
 * manager runs RefreshFromManager, which rebuilds the lists, rewrites the texts and sets each
 * row's visibility and enabled state from the manager's flags. The _refreshing flag joins the two
 * directions: while the view is being rewritten, the handlers write nothing back and a nested
 * refresh is skipped.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.PresentationLayer;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The plain login view: login mode, sale profile (list or text), its password, user, password,
    /// the required message and the details. A field is written to the manager when it is left or
    /// chosen; the manager's changes are shown back.
    /// </summary>
    public class LoginWindowView : UserControl
    {
        private readonly LoginWindowManager _manager;
        private readonly TableLayoutPanel _table = new TableLayoutPanel();
        private readonly ComboBox _loginMode = new ComboBox();
        private readonly ComboBox _saleProfileList = new ComboBox();
        private readonly TextBox _saleProfileText = new TextBox();
        private readonly TextBox _saleProfilePassword = new TextBox();
        private readonly TextBox _user = new TextBox();
        private readonly TextBox _userPassword = new TextBox();
        private readonly Label _requiredMessage = new Label();
        private readonly CheckBox _details = new CheckBox();
        private readonly Label _detailsText = new Label();
        /// <summary>
        /// True only inside RefreshFromManager; it stops the control events raised by the view's
        /// own writes from being sent back to the manager.
        /// </summary>
        private bool _refreshing;

        public LoginWindowView(LoginWindowManager manager)
        {
            _manager = manager;
            Dock = DockStyle.Fill;
            Size = new Size(420, 260);

            _table.Dock = DockStyle.Fill;
            _table.ColumnCount = 2;
            // The labels take a fixed 140 pixels and the fields take the rest of the width.
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _loginMode.DropDownStyle = ComboBoxStyle.DropDownList;
            _saleProfileList.DropDownStyle = ComboBoxStyle.DropDownList;
            _saleProfilePassword.UseSystemPasswordChar = true;
            _userPassword.UseSystemPasswordChar = true;
            _requiredMessage.AutoSize = true;
            _requiredMessage.ForeColor = Color.DarkRed;
            _requiredMessage.MaximumSize = new Size(400, 0);
            _details.Text = "Details";
            _details.AutoSize = true;
            _detailsText.AutoSize = true;

            AddRow("Login mode", _loginMode);
            // One cell holds both sale profile controls. RefreshFromManager shows the list when
            // the manager offers profiles and the text box otherwise.
            Panel saleProfile = new Panel { Height = 24, Dock = DockStyle.Fill, Margin = Padding.Empty };
            _saleProfileList.Dock = DockStyle.Fill;
            _saleProfileText.Dock = DockStyle.Fill;
            saleProfile.Controls.Add(_saleProfileList);
            saleProfile.Controls.Add(_saleProfileText);
            // The label goes into the panel's Tag, so calling Show on the panel hides the label
            // together with both controls.
            AddRow("Sale profile", saleProfile);
            AddRow("Sale profile password", _saleProfilePassword);
            AddRow("User", _user);
            AddRow("Password", _userPassword);
            // The message spans both columns on its own row, below the fields.
            _table.Controls.Add(_requiredMessage, 0, _table.RowCount);
            _table.SetColumnSpan(_requiredMessage, 2);
            _table.RowCount++;
            _table.Controls.Add(_details, 0, _table.RowCount);
            _table.Controls.Add(_detailsText, 1, _table.RowCount);
            _table.RowCount++;
            Controls.Add(_table);

            // The combo boxes and the details box write at once; the typed fields wait for Commit.
            _loginMode.SelectedIndexChanged += delegate
            {
                if (!_refreshing && _loginMode.SelectedItem is OneToOneRelationStruct)
                {
                    _manager.LoginMode = (OneToOneRelationStruct)_loginMode.SelectedItem;
                }
            };
            _saleProfileList.SelectedIndexChanged += delegate
            {
                // The list holds ListItem objects, and the selected entry's Id is what the manager
                // receives.
                ListItem item = _saleProfileList.SelectedItem as ListItem;
                if (!_refreshing && item != null)
                {
                    _manager.SaleProfileId = item.Id;
                }
            };
            // Leaving any of the four text boxes commits all of them, not only the one that was
            // left.
            _saleProfileText.Leave += delegate { Commit(); };
            _saleProfilePassword.Leave += delegate { Commit(); };
            _user.Leave += delegate { Commit(); };
            _userPassword.Leave += delegate { Commit(); };
            _details.CheckedChanged += delegate
            {
                if (!_refreshing)
                {
                    _manager.ShowDetails = _details.Checked;
                }
            };

            // Subscribed here and removed in Dispose. The first refresh runs at once so the fields
            // start with the manager's values.
            _manager.PropertyChanged += Manager_PropertyChanged;
            RefreshFromManager();
        }

        /// <summary>
        /// Writes the typed fields to the manager (done when a field is left and before closing).
        /// </summary>
        public void Commit()
        {
            if (_refreshing)
            {
                return;
            }
            // All texts are read first: each write may make the manager refresh the other fields.
            bool saleProfileTyped = _saleProfileText.Visible && _saleProfileText.Enabled;
            string saleProfile = _saleProfileText.Text;
            string saleProfilePassword = _saleProfilePassword.Text;
            string user = _user.Text;
            string userPassword = _userPassword.Text;
            bool saleProfilePasswordEnabled = _saleProfilePassword.Enabled;
            bool userEnabled = _user.Enabled;
            bool userPasswordEnabled = _userPassword.Enabled;
            // Disabled fields are not written, so the manager keeps its own values for fields it
            // has disabled.
            if (saleProfileTyped)
            {
                _manager.SaleProfileId = saleProfile;
            }
            if (saleProfilePasswordEnabled)
            {
                _manager.SaleProfilePassword = saleProfilePassword;
            }
            if (userEnabled)
            {
                _manager.User = user;
            }
            if (userPasswordEnabled)
            {
                _manager.UserPassword = userPassword;
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            Control focused;
            // Example: with FocusedControl set to SaleProfileId, the list gets focus when profiles
            // are offered and the text box when they are not. User and any unlisted value go to
            // the user box.
            switch (_manager.FocusedControl)
            {
                case Controls4LoginWindowEnum.LoginMode:
                    focused = _loginMode;
                    break;
                case Controls4LoginWindowEnum.SaleProfileId:
                    focused = _saleProfileList.Visible ? (Control)_saleProfileList : _saleProfileText;
                    break;
                case Controls4LoginWindowEnum.SaleProfilePassword:
                    focused = _saleProfilePassword;
                    break;
                case Controls4LoginWindowEnum.UserPassword:
                    focused = _userPassword;
                    break;
                default:
                    focused = _user;
                    break;
            }
            // A hidden or disabled target falls back to the user box when that box is empty, and
            // otherwise to the password box.
            if (!focused.Visible || !focused.Enabled)
            {
                focused = string.IsNullOrEmpty(_user.Text) ? (Control)_user : _userPassword;
            }
            // Posted with BeginInvoke so the selection runs after the load handling has finished.
            BeginInvoke(new MethodInvoker(delegate { focused.Select(); }));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing stops the manager from calling into a disposed view.
                _manager.PropertyChanged -= Manager_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        private void AddRow(string text, Control control)
        {
            control.Dock = DockStyle.Fill;
            Label label = new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
            _table.Controls.Add(label, 0, _table.RowCount);
            _table.Controls.Add(control, 1, _table.RowCount);
            _table.RowCount++;
            control.Tag = label;
        }

        private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Events that arrive after disposal are ignored.
            if (IsDisposed)
            {
                return;
            }
            // A change raised on another thread is posted to the control's thread, because Windows
            // Forms controls may only be touched there.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(RefreshFromManager));
            }
            else
            {
                RefreshFromManager();
            }
        }

        private void RefreshFromManager()
        {
            // A nested refresh, caused by the writes below, is skipped; the outer refresh finishes
            // the work.
            if (_refreshing)
            {
                return;
            }
            _refreshing = true;
            try
            {
                // The list is rebuilt from scratch and the entry equal to the manager's LoginMode
                // is selected; with no match, nothing is selected.
                _loginMode.Items.Clear();
                if (_manager.AvailableLoginModes != null)
                {
                    foreach (OneToOneRelationStruct mode in _manager.AvailableLoginModes)
                    {
                        _loginMode.Items.Add(mode);
                        if (Equals(mode, _manager.LoginMode))
                        {
                            _loginMode.SelectedItem = mode;
                        }
                    }
                }

                ListItem[] profiles = _manager.AvailableSaleProfiles;
                // A null AvailableSaleProfiles switches to free text; an empty array still shows
                // the list, only with no entries.
                _saleProfileList.Visible = profiles != null;
                _saleProfileText.Visible = profiles == null;
                _saleProfileList.Items.Clear();
                if (profiles != null)
                {
                    foreach (ListItem item in profiles)
                    {
                        _saleProfileList.Items.Add(item);
                        if (item.Id == _manager.SaleProfileId)
                        {
                            _saleProfileList.SelectedItem = item;
                        }
                    }
                }
                // The text box is filled even while hidden, so it already holds the current id
                // when it is shown.
                SetText(_saleProfileText, _manager.SaleProfileId);
                SetText(_saleProfilePassword, _manager.SaleProfilePassword);
                SetText(_user, _manager.User);
                SetText(_userPassword, _manager.UserPassword);
                // Zero or a negative value gives 32767, the TextBox default limit on characters.
                _user.MaxLength = _manager.UserMaxLength > 0 ? _manager.UserMaxLength : 32767;
                _user.CharacterCasing = _manager.UserCharacterCasing;

                Show(_loginMode, Controls4LoginWindowEnum.LoginMode);
                // The Parent is the shared panel built in the constructor; its enabled state is
                // copied to both children below.
                Show(_saleProfileList.Parent, Controls4LoginWindowEnum.SaleProfileId);
                _saleProfileList.Enabled = _saleProfileList.Parent.Enabled;
                _saleProfileText.Enabled = _saleProfileList.Parent.Enabled;
                Show(_saleProfilePassword, Controls4LoginWindowEnum.SaleProfilePassword);
                Show(_user, Controls4LoginWindowEnum.User);
                Show(_userPassword, Controls4LoginWindowEnum.UserPassword);

                // The message row shows only when there is text; null counts as empty.
                _requiredMessage.Text = _manager.RequiredMessage ?? string.Empty;
                _requiredMessage.Visible = !string.IsNullOrEmpty(_requiredMessage.Text);
                _details.Visible = _manager.AllowDetails;
                _details.Checked = _manager.ShowDetails;
                _detailsText.Text = _manager.ControlHeader ?? string.Empty;
                _detailsText.Visible = _manager.ShowDetails;
            }
            finally
            {
                _refreshing = false;
            }
        }

        private void Show(Control control, Controls4LoginWindowEnum field)
        {
            // Hidden and enabled are separate bit tests. A field's bit in HiddenControls hides
            // both the control and the label kept in its Tag. A bit in EnabledControls enables the
            // control, so a field missing from EnabledControls is disabled.
            bool visible = (_manager.HiddenControls & field) == 0;
            control.Visible = visible;
            ((Control)control.Tag).Visible = visible;
            control.Enabled = (_manager.EnabledControls & field) != 0;
        }

        private static void SetText(TextBox textBox, string text)
        {
            // Null shows as empty. Writing only when the text differs leaves the caret and
            // selection alone and raises no TextChanged when nothing changed.
            text = text ?? string.Empty;
            if (textBox.Text != text)
            {
                textBox.Text = text;
            }
        }
    }
}
