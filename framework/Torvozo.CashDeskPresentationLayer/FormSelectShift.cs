/*
 * The shift choice uses the same dialog frame as the login window: the manager's view sits between
 * a header and an OK/Cancel bar, sized by the manager.
 */
using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The shift choice window of the start, with OK and Cancel.
    /// </summary>
    public class FormSelectShift : Form
    {
        public FormSelectShift(SelectShiftWindowManager manager)
        {
            Manager = manager;
            StartPosition = FormStartPosition.CenterScreen;
            // The client area takes the manager's size, so the manager decides how big the dialog
            // opens.
            ClientSize = manager.Size;
            Control view = manager.CreateView();
            WindowManagerView header = new WindowManagerView(manager);
            header.Dock = DockStyle.Top;
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft };
            Button cancel = new Button { Text = "Cancel", Size = new Size(88, 28) };
            Button ok = new Button { Text = "OK", Size = new Size(88, 28) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(view);
            Controls.Add(header);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;

            WindowHost host = WindowHost.Attach(this, manager);
            if (manager.UseTouchScreenExtension)
            {
                TouchScreenExtension.Add(this);
            }
            // Both buttons close through the host with their answer, so any check the manager
            // makes on closing applies to either one.
            ok.Click += delegate { host.Close(DialogResult.OK); };
            cancel.Click += delegate { host.Close(DialogResult.Cancel); };
        }

        public SelectShiftWindowManager Manager { get; private set; }
    }
}
