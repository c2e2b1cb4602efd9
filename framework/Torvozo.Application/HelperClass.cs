/*
 * Builds and shows the message boxes that the window managers use, checks an e-mail configuration,
 * creates data-control managers for list and multiline-string attribute types, and turns a
 * services login into a cash-desk login. Boxes with standard buttons are described as
 * StandardMessageBoxEventArgs and handed to PresentationLayerHelper.ShowStandardMessageBox
 * together with the window manager. Boxes whose buttons are one-to-one relations go through the
 * private ChoiceMessageBox form instead, which is shown modally through WindowHost.ShowDialog.
 * Every shown box gets its caption from Caption. HelperClass keeps no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.Mail;
using System.Windows.Forms;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using Resources = Torvozo.Application.Properties.Resources;

namespace Torvozo.Application
{
    /// <summary>
    /// Message boxes, validation messages and the data-control managers of attribute types, for
    /// every window manager of the applications.
    /// </summary>
    public static class HelperClass
    {
        #region Message boxes

        public static StandardMessageBoxEventArgs GetStandardMessageBoxEventArgs(string text, string caption)
        {
            // Only builds the arguments and shows nothing; the caption is taken as given, with no
            // fallback to a window title.
            return new StandardMessageBoxEventArgs(text, caption, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Information);
        }

        /// <summary>
        /// Shows the message of a validation, if it has one: an error when the validation failed,
        /// an information otherwise.
        /// </summary>
        public static void ShowValidationViewMessage(IWindowManager windowManager, ValidationView validationView)
        {
            // A null header gives the same box with no header line.
            ShowValidationViewMessage(windowManager, validationView, null);
        }

        /// <summary>
        /// As above, with a header line above the message (e.g. what the validation was about).
        /// </summary>
        public static void ShowValidationViewMessage(IWindowManager windowManager, ValidationView validationView, string headerMessage)
        {
            // A null view or an empty message shows nothing, even when the validation failed.
            if (validationView == null || string.IsNullOrEmpty(validationView.Message))
            {
                return;
            }
            // The caption always comes from the manager's title or the product name, because null
            // is passed as the caption; Value true gives the information icon and false gives the
            // error icon.
            StandardMessageBoxEventArgs e = new StandardMessageBoxEventArgs(validationView.Message, Caption(windowManager, null),
                StandardMessageBoxButtons.Ok, validationView.Value ? StandardMessageBoxIcon.Information : StandardMessageBoxIcon.Error, headerMessage);
            PresentationLayerHelper.ShowStandardMessageBox(windowManager, e);
        }

        /// <summary>
        /// An empty or null caption falls back through Caption, as in the other boxes.
        /// </summary>
        public static void ShowWarningMessageBox(IWindowManager windowManager, string text, string caption)
        {
            PresentationLayerHelper.ShowStandardMessageBox(windowManager,
                new StandardMessageBoxEventArgs(text, Caption(windowManager, caption), StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Warning));
        }

        public static void ShowInformationMessageBox(IWindowManager windowManager, string text, string caption)
        {
            PresentationLayerHelper.ShowStandardMessageBox(windowManager,
                new StandardMessageBoxEventArgs(text, Caption(windowManager, caption), StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Information));
        }

        /// <summary>
        /// An information with the given buttons; returns the button pressed (the default one when
        /// the box is closed otherwise).
        /// </summary>
        public static OneToOneRelationStruct ShowInformationMessageBox(IWindowManager windowManager, string text, string caption,
            List<OneToOneRelationStruct> buttons, OneToOneRelationStruct defaultButton)
        {
            // The window manager only supplies the caption here; the box is shown by
            // ChoiceMessageBox and not by PresentationLayerHelper.
            return ChoiceMessageBox.Show(text, Caption(windowManager, caption), SystemIcons.Information, buttons, defaultButton);
        }

        /// <summary>
        /// A yes/no question; returns Yes or No.
        /// </summary>
        public static StandardMessageBoxButtons ShowQuestionMessageBox(IWindowManager windowManager, string text, string caption)
        {
            StandardMessageBoxEventArgs e = new StandardMessageBoxEventArgs(text, Caption(windowManager, caption), StandardMessageBoxButtons.YesNo, StandardMessageBoxIcon.Question);
            PresentationLayerHelper.ShowStandardMessageBox(windowManager, e);
            // The answer is read back from e.Result after the show call returns, so this value
            // depends on that call having filled it in.
            return e.Result;
        }

        /// <summary>
        /// A question with the given buttons; returns the button pressed (the default one when the
        /// box is closed otherwise).
        /// </summary>
        public static OneToOneRelationStruct ShowQuestionMessageBox(IWindowManager windowManager, string text, string caption,
            List<OneToOneRelationStruct> buttons, OneToOneRelationStruct defaultButton)
        {
            return ChoiceMessageBox.Show(text, Caption(windowManager, caption), SystemIcons.Question, buttons, defaultButton);
        }

        /// <summary>
        /// Picks a caption in order: the given one, then the manager's title, then the product
        /// name.
        /// </summary>
        private static string Caption(IWindowManager windowManager, string caption)
        {
            if (!string.IsNullOrEmpty(caption))
            {
                return caption;
            }
            // For example, caption "" with TitleText "Sales" gives "Sales"; when both are empty or
            // the manager is null, it gives Application.ProductName.
            return windowManager != null && !string.IsNullOrEmpty(windowManager.TitleText) ? windowManager.TitleText : System.Windows.Forms.Application.ProductName;
        }

        #endregion

        #region Data controls of attribute types

        public static IListDataControlManager GetListAttributeTypeViewControlManager(ListAttributeTypeView listAttributeTypeView)
        {
            // A new manager is created on each call, and the view is passed on unchecked.
            return new ListAttributeTypeViewControlManager(listAttributeTypeView);
        }

        public static IMultilineStringDataControlManager GetMultilineStringAttributeTypeViewControlManager(MultilineStringAttributeTypeView multilineStringAttributeTypeView)
        {
            return new MultilineStringAttributeTypeViewControlManager(multilineStringAttributeTypeView);
        }

        #endregion

        #region E-mail configuration

        /// <summary>
        /// Checks that an e-mail can be sent with the configuration: a server, a port in range and
        /// well-formed shipper and feedback addresses.
        /// </summary>
        public static ValidationView ValidateEMailConfiguration(EMailConfigurationView eMailConfigurationView)
        {
            // The checks run in order and the first failure is returned, so a form with several
            // errors reports only the earliest one.
            if (eMailConfigurationView == null)
            {
                return new ValidationView(false, Resources.EMailConfigurationMissing);
            }
            // A server name made only of spaces counts as missing.
            if (string.IsNullOrEmpty(eMailConfigurationView.SMTPServerAddress) || eMailConfigurationView.SMTPServerAddress.Trim().Length == 0)
            {
                return new ValidationView(false, Resources.EMailServerMissing);
            }
            // Ports 0 to 65535 pass; 70000 or -1 returns EMailPortInvalid.
            if (eMailConfigurationView.SMTPPortNumber < 0 || eMailConfigurationView.SMTPPortNumber > 65535)
            {
                return new ValidationView(false, Resources.EMailPortInvalid);
            }
            // The shipper address is required. The feedback address may be empty, but if it is
            // given it must be well formed too.
            if (!IsMailAddress(eMailConfigurationView.ShipperAddress) || (!string.IsNullOrEmpty(eMailConfigurationView.FeedbackEMailAddress) && !IsMailAddress(eMailConfigurationView.FeedbackEMailAddress)))
            {
                return new ValidationView(false, Resources.EMailAddressInvalid);
            }
            return new ValidationView(true);
        }

        private static bool IsMailAddress(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return false;
            }
            try
            {
                return new MailAddress(address).Address == address.Trim();
            }
            catch (FormatException)
            {
                // Text that MailAddress cannot parse counts as not an address.
                return false;
            }
        }

        #endregion

        /// <summary>
        /// The cash desk's login of the services' login (the cash-desk services take that one).
        /// </summary>
        internal static Torvozo.CashDeskServices.LoginView ToCashDeskLogin(LoginView login)
        {
            if (login == null)
            {
                return null;
            }
            // Copies the id, display text and the ids one by one onto a new cash-desk login.
            Torvozo.CashDeskServices.LoginView cashDeskLogin = new Torvozo.CashDeskServices.LoginView(login.Id, login.StringRepresentation);
            cashDeskLogin.CompanyId = login.CompanyId;
            cashDeskLogin.CultureId = login.CultureId;
            cashDeskLogin.SaleProfileId = login.SaleProfileId;
            cashDeskLogin.UserId = login.UserId;
            // Enum.IsDefined with a string matches exact member names only, so a different case or
            // a numeric string leaves LoginMode at the value the new LoginView starts with.
            if (!string.IsNullOrEmpty(login.Mode) && Enum.IsDefined(typeof(Torvozo.CashDeskServices.LoginModeEnum), login.Mode))
            {
                cashDeskLogin.LoginMode = (Torvozo.CashDeskServices.LoginModeEnum)Enum.Parse(typeof(Torvozo.CashDeskServices.LoginModeEnum), login.Mode);
            }
            return cashDeskLogin;
        }

        /// <summary>
        /// A message box whose buttons are given as one-to-one relations (their text is shown, the
        /// relation of the pressed one is returned).
        /// </summary>
        private sealed class ChoiceMessageBox : Form
        {
            private OneToOneRelationStruct _result;

            private ChoiceMessageBox(string text, string caption, Icon icon, List<OneToOneRelationStruct> buttons, OneToOneRelationStruct defaultButton)
            {
                // Starting with the default button means that closing the box any other way
                // returns that button's relation.
                _result = defaultButton;
                Text = caption ?? string.Empty;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = false;
                MaximizeBox = false;
                ShowInTaskbar = false;
                // The box is centred on its parent when a form is active, and on the screen
                // otherwise.
                StartPosition = Form.ActiveForm != null ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;
                AutoSize = true;
                AutoSizeMode = AutoSizeMode.GrowAndShrink;
                Padding = new Padding(12);

                TableLayoutPanel layout = new TableLayoutPanel();
                layout.AutoSize = true;
                layout.ColumnCount = 2;
                PictureBox picture = new PictureBox();
                picture.Size = new Size(32, 32);
                picture.Image = icon != null ? icon.ToBitmap() : null;
                Label label = new Label();
                label.Text = text ?? string.Empty;
                label.AutoSize = true;
                // The text wraps at 480 pixels wide; a height of 0 puts no limit on height.
                label.MaximumSize = new Size(480, 0);
                layout.Controls.Add(picture, 0, 0);
                layout.Controls.Add(label, 1, 0);

                FlowLayoutPanel buttonPanel = new FlowLayoutPanel();
                buttonPanel.AutoSize = true;
                buttonPanel.FlowDirection = FlowDirection.RightToLeft;
                buttonPanel.Dock = DockStyle.Fill;
                if (buttons != null)
                {
                    // Buttons are added last to first into a right-to-left flow, so they appear
                    // left to right in list order.
                    for (int i = buttons.Count - 1; i >= 0; i--)
                    {
                        // Each click handler captures its own copy of the relation, so a click
                        // returns that button's relation.
                        OneToOneRelationStruct relation = buttons[i];
                        Button button = new Button();
                        button.AutoSize = true;
                        button.MinimumSize = new Size(88, 28);
                        button.Text = relation.ToString();
                        button.Click += delegate
                        {
                            _result = relation;
                            // Setting DialogResult ends the modal ShowDialog loop.
                            DialogResult = DialogResult.OK;
                        };
                        buttonPanel.Controls.Add(button);
                        // The default is matched on RelatedObject with object.Equals. Because the
                        // loop runs backwards, when several buttons match, the one earliest in the
                        // list becomes AcceptButton.
                        if (Equals(relation.RelatedObject, defaultButton.RelatedObject))
                        {
                            AcceptButton = button;
                        }
                    }
                }
                // The buttons sit in a second row that spans both the icon and the text columns.
                layout.Controls.Add(buttonPanel, 0, 1);
                layout.SetColumnSpan(buttonPanel, 2);
                Controls.Add(layout);
            }

            public static OneToOneRelationStruct Show(string text, string caption, Icon icon, List<OneToOneRelationStruct> buttons, OneToOneRelationStruct defaultButton)
            {
                // The default cursor is shown while the box is open, and the previous cursor is
                // put back in finally, even if the box throws.
                Cursor previous = Cursor.Current;
                Cursor.Current = Cursors.Default;
                try
                {
                    using (ChoiceMessageBox box = new ChoiceMessageBox(text, caption, icon, buttons, defaultButton))
                    {
                        // The owner may be null when no form is active. The DialogResult is not
                        // used here, because the choice lives in _result, which is read before the
                        // using block disposes the box.
                        WindowHost.ShowDialog(box, Form.ActiveForm);
                        return box._result;
                    }
                }
                finally
                {
                    Cursor.Current = previous;
                }
            }
        }
    }
}
