/*
 * Declares the message-box enums and result constants, the parameter and event types that carry a
 * request, and the dialog that shows it. A request's flag set picks the buttons, which are always
 * laid out in one fixed order. The constructor also works out the default button and the answer a
 * box gives when it is closed without a click. Show builds the dialog, shows it modally and
 * returns the pressed button or that close answer. The other Show overloads only turn their
 * arguments into a StandardMessageBoxParameter, and the event-args overload also writes the answer
 * into Result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// The callers name the message-box enums both unqualified and as System.Windows.Forms.StandardMessageBoxIcon /
// .StandardMessageBoxButtons (files that import only System.Windows.Forms), so the toolkit declares them there.
namespace System.Windows.Forms
{
    /// <summary>
    /// Buttons of a standard message box (flags: a set of buttons) and also the button that
    /// answered it. The files use several spellings of one button (Ok/OK/OkButton, Yes/YesButton).
    /// </summary>
    [Flags]
    public enum StandardMessageBoxButtons
    {
        /// <summary>
        /// Single buttons are distinct powers of two, so a set is a bitwise OR; each alias shares
        /// the value of its button.
        /// </summary>
        None = 0,
        Ok = 1,
        OK = Ok,
        OkButton = Ok,
        Cancel = 2,
        Yes = 4,
        YesButton = Yes,
        No = 8,
        Retry = 16,
        SupportCardCollectErrorRetry = 32,
        SupportCardCollectErrorContinue = 64,
        /// <summary>
        /// Not a button but a flag that leaves the box without a default button.
        /// </summary>
        NoDefaultButton = 128,
        /// <summary>
        /// Composite sets, e.g. OkCancel is 1 | 2 = 3.
        /// </summary>
        OkCancel = Ok | Cancel,
        YesNo = Yes | No,
        YesNoCancel = Yes | No | Cancel,
        RetryCancel = Retry | Cancel
    }

    /// <summary>
    /// Warning and Exclamation show the same system icon, and so do Error and Hand.
    /// </summary>
    public enum StandardMessageBoxIcon
    {
        None,
        Information,
        Question,
        Warning,
        Exclamation,
        Error,
        Hand
    }

    /// <summary>
    /// The answer of a message box, as StandardMessageBoxEventArgs.Result holds it.
    /// </summary>
    public static class StandardMessageBoxResult
    {
        /// <summary>
        /// These hold the same values as the buttons, so Result compares directly against them.
        /// </summary>
        public const StandardMessageBoxButtons Ok = StandardMessageBoxButtons.Ok;
        public const StandardMessageBoxButtons Yes = StandardMessageBoxButtons.Yes;
        public const StandardMessageBoxButtons No = StandardMessageBoxButtons.No;
    }
}

namespace TorvoZo.Windows.Forms
{
    public delegate void StandardMessageBoxEventHandler(object sender, StandardMessageBoxEventArgs e);

    public class StandardMessageBoxParameter
    {
        /// <summary>
        /// The defaults give an OK-only box with no icon, text or header.
        /// </summary>
        public StandardMessageBoxParameter()
        {
            Text = string.Empty;
            Caption = string.Empty;
            HeaderMessage = string.Empty;
            StandardMessageBoxButtons = StandardMessageBoxButtons.Ok;
            StandardMessageBoxIcon = StandardMessageBoxIcon.None;
            StandardDefaultButton = StandardMessageBoxButtons.None;
        }

        public string Text { get; set; }
        public string Caption { get; set; }
        /// <summary>A line shown above the text (where the message comes from).</summary>
        public string HeaderMessage { get; set; }
        public StandardMessageBoxButtons StandardMessageBoxButtons { get; set; }
        public StandardMessageBoxIcon StandardMessageBoxIcon { get; set; }
        /// <summary>The button that Enter presses; None means the first one.</summary>
        public StandardMessageBoxButtons StandardDefaultButton { get; set; }
    }

    /// <summary>
    /// A message box a window manager asks its host to show; the host writes the answer to Result.
    /// </summary>
    public class StandardMessageBoxEventArgs : EventArgs
    {
        public StandardMessageBoxEventArgs()
            : this(new StandardMessageBoxParameter())
        {
        }

        public StandardMessageBoxEventArgs(StandardMessageBoxParameter parameters)
        {
            // A null parameter set is replaced by the defaults, so Parameters is never null.
            Parameters = parameters ?? new StandardMessageBoxParameter();
            Result = StandardMessageBoxButtons.None;
        }

        /// <summary>
        /// Text and caption alone give an OK button and the information icon.
        /// </summary>
        public StandardMessageBoxEventArgs(string text, string caption)
            : this(text, caption, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Information, string.Empty)
        {
        }

        public StandardMessageBoxEventArgs(string text, string caption, StandardMessageBoxButtons buttons, StandardMessageBoxIcon icon)
            : this(text, caption, buttons, icon, string.Empty)
        {
        }

        public StandardMessageBoxEventArgs(string text, string caption, StandardMessageBoxButtons buttons, StandardMessageBoxIcon icon, string headerMessage)
            : this(new StandardMessageBoxParameter())
        {
            // Null strings become empty.
            Parameters.Text = text ?? string.Empty;
            Parameters.Caption = caption ?? string.Empty;
            Parameters.StandardMessageBoxButtons = buttons;
            Parameters.StandardMessageBoxIcon = icon;
            Parameters.HeaderMessage = headerMessage ?? string.Empty;
        }

        public StandardMessageBoxParameter Parameters { get; private set; }

        /// <summary>The button that answered (None until shown; Cancel when closed otherwise).</summary>
        public StandardMessageBoxButtons Result { get; set; }
    }

    /// <summary>
    /// The toolkit's message box: text, optional header line, icon and the buttons of the flag set.
    /// Show returns the button pressed (Cancel, or the only button, when the box is closed).
    /// </summary>
    public class StandardMessageBox : Form
    {
        /// <summary>
        /// The buttons appear from left to right in this order, whatever order the flags were
        /// combined in.
        /// </summary>
        private static readonly StandardMessageBoxButtons[] _cButtonOrder =
        {
            StandardMessageBoxButtons.Yes, StandardMessageBoxButtons.No, StandardMessageBoxButtons.Ok,
            StandardMessageBoxButtons.Retry, StandardMessageBoxButtons.SupportCardCollectErrorRetry,
            StandardMessageBoxButtons.SupportCardCollectErrorContinue, StandardMessageBoxButtons.Cancel
        };

        /// <summary>
        /// None until a button is clicked; it stays None when the box is closed any other way.
        /// </summary>
        private StandardMessageBoxButtons _result = StandardMessageBoxButtons.None;
        private readonly StandardMessageBoxButtons _closeResult;
        private Button _defaultButton;

        private StandardMessageBox(StandardMessageBoxParameter parameters)
        {
            Text = parameters.Caption ?? string.Empty;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 170);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Height = 40;

            List<StandardMessageBoxButtons> shown = new List<StandardMessageBoxButtons>();
            foreach (StandardMessageBoxButtons button in _cButtonOrder)
            {
                // A button shows when its bit is set: YesNoCancel, 4 | 8 | 2 = 14, shows Yes, No
                // and Cancel.
                if ((parameters.StandardMessageBoxButtons & button) == button)
                {
                    shown.Add(button);
                }
            }
            // A set with no button bit, e.g. only NoDefaultButton, still gets an OK button.
            if (shown.Count == 0)
            {
                shown.Add(StandardMessageBoxButtons.Ok);
            }
            // Closing answers Cancel when Cancel is shown or several buttons are; a lone button
            // answers itself. So YesNo closed answers Cancel, and OK alone answers Ok.
            _closeResult = shown.Contains(StandardMessageBoxButtons.Cancel) ? StandardMessageBoxButtons.Cancel
                : (shown.Count == 1 ? shown[0] : StandardMessageBoxButtons.Cancel);

            StandardMessageBoxButtons defaultButton = parameters.StandardDefaultButton;
            // None, or a button that is not shown, falls back to the leftmost shown button: YesNo
            // defaults to Yes.
            if (!shown.Contains(defaultButton))
            {
                defaultButton = shown[0];
            }
            bool noDefault = (parameters.StandardMessageBoxButtons & StandardMessageBoxButtons.NoDefaultButton) == StandardMessageBoxButtons.NoDefaultButton;
            // Added in reverse into a right-to-left flow, so the last button sits rightmost and
            // the row reads in _cButtonOrder order.
            for (int index = shown.Count - 1; index >= 0; index--)
            {
                StandardMessageBoxButtons value = shown[index];
                Button button = new Button();
                button.Text = ButtonText(value);
                button.Name = value.ToString();
                button.AutoSize = true;
                button.MinimumSize = new Size(80, 28);
                // Ended through its result, as WindowHost ends a modal window (Mono's Close leaves it open while
                // another modal window counts as the active one).
                button.Click += delegate { _result = value; DialogResult = DialogResult.OK; };
                buttons.Controls.Add(button);
                // With NoDefaultButton set, Enter presses no button and no button gets focus when
                // shown.
                if (!noDefault && value == defaultButton)
                {
                    AcceptButton = button;
                    _defaultButton = button;
                }
            }

            PictureBox icon = new PictureBox();
            icon.Dock = DockStyle.Left;
            icon.Width = 56;
            icon.SizeMode = PictureBoxSizeMode.CenterImage;
            // None gives no icon, and the icon column is hidden so the text takes the whole width.
            Icon systemIcon = SystemIconOf(parameters.StandardMessageBoxIcon);
            if (systemIcon != null)
            {
                icon.Image = systemIcon.ToBitmap();
            }
            else
            {
                icon.Visible = false;
            }

            Label text = new Label();
            text.Dock = DockStyle.Fill;
            text.Padding = new Padding(6);
            text.TextAlign = ContentAlignment.MiddleLeft;
            text.Text = parameters.Text ?? string.Empty;
            text.Name = "MessageText";

            Label header = new Label();
            header.Dock = DockStyle.Top;
            header.Height = 22;
            // A bold version of the form's font.
            header.Font = new Font(Font, FontStyle.Bold);
            header.Text = parameters.HeaderMessage ?? string.Empty;
            // Hidden when empty, so the text starts at the top.
            header.Visible = !string.IsNullOrEmpty(header.Text);

            // The fill-docked text is added first, so it is laid out last and takes the space left
            // by the header, the icon and the button row.
            Controls.Add(text);
            Controls.Add(icon);
            Controls.Add(header);
            Controls.Add(buttons);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (_defaultButton != null)
            {
                // Focus goes to the default button when the box appears, so Enter or Space answers
                // it.
                _defaultButton.Focus();
            }
        }

        private static string ButtonText(StandardMessageBoxButtons button)
        {
            switch (button)
            {
                // The & marks the next letter as the access key, so Alt+Y presses Yes; Cancel and
                // OK get none.
                case StandardMessageBoxButtons.Yes: return "&Yes";
                case StandardMessageBoxButtons.No: return "&No";
                case StandardMessageBoxButtons.Cancel: return "Cancel";
                case StandardMessageBoxButtons.Retry: return "&Retry";
                // Both Retry values share one caption; their different values still tell them
                // apart in the result.
                case StandardMessageBoxButtons.SupportCardCollectErrorRetry: return "&Retry";
                case StandardMessageBoxButtons.SupportCardCollectErrorContinue: return "C&ontinue";
                // Ok and any other value.
                default: return "OK";
            }
        }

        private static Icon SystemIconOf(StandardMessageBoxIcon icon)
        {
            switch (icon)
            {
                case StandardMessageBoxIcon.Information: return SystemIcons.Information;
                case StandardMessageBoxIcon.Question: return SystemIcons.Question;
                case StandardMessageBoxIcon.Warning:
                case StandardMessageBoxIcon.Exclamation: return SystemIcons.Warning;
                case StandardMessageBoxIcon.Error:
                case StandardMessageBoxIcon.Hand: return SystemIcons.Error;
                default: return null;
            }
        }

        /// <summary>Shows the box modally and returns the button pressed.</summary>
        public static StandardMessageBoxButtons Show(IWin32Window owner, StandardMessageBoxParameter parameters)
        {
            using (StandardMessageBox box = new StandardMessageBox(parameters ?? new StandardMessageBoxParameter()))
            {
                // Without an owner the box centres on the screen and stays on top, so it is not
                // hidden behind other windows.
                if (owner == null)
                {
                    box.StartPosition = FormStartPosition.CenterScreen;
                    box.TopMost = true;
                }
                WindowHost.ShowDialog(box, owner);
                // No button was clicked, so the box was closed: the close answer worked out in the
                // constructor is returned.
                return box._result == StandardMessageBoxButtons.None ? box._closeResult : box._result;
            }
        }

        /// <summary>Shows the box of the event args and writes the answer into Result.</summary>
        public static StandardMessageBoxButtons Show(IWin32Window owner, StandardMessageBoxEventArgs e)
        {
            // Writes the answer into the event args as well as returning it.
            e.Result = Show(owner, e.Parameters);
            return e.Result;
        }

        public static StandardMessageBoxButtons Show(string text, string caption)
        {
            return Show(text, caption, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Information);
        }

        public static StandardMessageBoxButtons Show(string text, string caption, StandardMessageBoxButtons buttons, StandardMessageBoxIcon icon)
        {
            // Shown without an owner, so the box appears centred and on top.
            return Show(null, new StandardMessageBoxEventArgs(text, caption, buttons, icon).Parameters);
        }

        public static StandardMessageBoxButtons Show(string text, string caption, MessageBoxButtons buttons)
        {
            StandardMessageBoxButtons standardButtons;
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: standardButtons = StandardMessageBoxButtons.OkCancel; break;
                case MessageBoxButtons.YesNo: standardButtons = StandardMessageBoxButtons.YesNo; break;
                case MessageBoxButtons.YesNoCancel: standardButtons = StandardMessageBoxButtons.YesNoCancel; break;
                case MessageBoxButtons.RetryCancel: standardButtons = StandardMessageBoxButtons.RetryCancel; break;
                // AbortRetryIgnore has no matching set here and becomes Retry and Cancel.
                case MessageBoxButtons.AbortRetryIgnore: standardButtons = StandardMessageBoxButtons.RetryCancel; break;
                // OK and any other value give an OK-only box.
                default: standardButtons = StandardMessageBoxButtons.Ok; break;
            }
            // An OK-only box gets the information icon, and any choice gets the question icon.
            StandardMessageBoxIcon icon = standardButtons == StandardMessageBoxButtons.Ok ? StandardMessageBoxIcon.Information : StandardMessageBoxIcon.Question;
            return Show(text, caption, standardButtons, icon);
        }
    }
}
