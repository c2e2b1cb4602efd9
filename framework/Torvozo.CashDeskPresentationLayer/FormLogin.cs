/*
 * Builds the login dialog around the manager's view and closes it through the WindowHost, so the
 * manager decides whether the dialog may close.
 */
using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The login window of the start: the login view with OK and Cancel. OK closes only on a valid
    /// login (the manager's FinishProcess); the manager's DialogResult tells the caller the answer.
    /// </summary>
    public class FormLogin : Form
    {
        public FormLogin(LoginWindowManager manager)
        {
            Manager = manager;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            ClientSize = new Size(460, 340);

            // The cast throws InvalidCastException if the manager's view is not a LoginWindowView,
            // which the Commit call below needs.
            LoginWindowView view = (LoginWindowView)manager.CreateView();
            WindowManagerView header = new WindowManagerView(manager);
            header.Dock = DockStyle.Top;
            // Right-to-left flow puts the first button added, Cancel, at the right edge, with OK
            // to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft };
            Button cancel = new Button { Text = "Cancel", Size = new Size(88, 28) };
            Button ok = new Button { Text = "OK", Size = new Size(88, 28) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            // The view goes in first, ahead of the header and buttons in the z-order, so the
            // docked bars take their edges before the view is laid out.
            Controls.Add(view);
            Controls.Add(header);
            Controls.Add(buttons);
            // Enter triggers OK and Escape triggers Cancel.
            AcceptButton = ok;
            CancelButton = cancel;

            WindowHost host = WindowHost.Attach(this, manager);
            if (manager.UseTouchScreenExtension)
            {
                TouchScreenExtension.Add(this);
            }
            ok.Click += delegate
            {
                // Committing first hands the typed values to the manager before the close request
                // checks them.
                view.Commit();
                host.Close(DialogResult.OK);
            };
            cancel.Click += delegate { host.Close(DialogResult.Cancel); };
        }

        public LoginWindowManager Manager { get; private set; }
    }
}
