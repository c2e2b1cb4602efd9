/*
 * Builds a form around an object pad window manager. The manager's view fills the middle, its
 * header sits on top, and a strip with OK and Cancel sits at the bottom. Both buttons, and Enter
 * and Escape through them, close through the WindowHost attached to the manager, and every key
 * typed in the form is handed to the manager.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.Application;
using TorvoZo.Windows.Forms;

namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// A main window that shows an object pad (e.g. the shifts to choose from at start-up): the
    /// pad's view with OK and Cancel, closing through the manager.
    /// </summary>
    public class ObjectPadForm : Form
    {
        private readonly ObjectPadWindowManager _manager;
        private readonly WindowHost _host;

        public ObjectPadForm(ObjectPadWindowManager manager)
        {
            if (manager == null)
            {
                throw new ArgumentNullException("manager");
            }
            _manager = manager;
            Size size = manager.Size;
            // A size with a zero or negative side falls back to the standard window size.
            ClientSize = size.Width > 0 && size.Height > 0 ? size : PresentationLayerHelper.cStandardWindowSize;
            // KeyPreview lets the form see key presses before the focused control, so the KeyPress
            // handler below receives them all.
            KeyPreview = true;

            Control view = manager.CreateView();
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            // Added after the Fill view so that WinForms docks the header (and later the buttons)
            // first and the view takes only the space left.
            WindowManagerView header = new WindowManagerView(manager);
            header.Dock = DockStyle.Top;
            Controls.Add(header);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.Height = 40;
            Button cancel = new Button();
            cancel.Text = Properties.Resources.Cancel;
            cancel.Size = new Size(88, 28);
            // _host is assigned further down, but the handler reads the field at click time, after
            // the constructor has set it.
            cancel.Click += delegate { _host.Close(DialogResult.Cancel); };
            Button ok = new Button();
            ok.Text = "OK";
            ok.Size = new Size(88, 28);
            ok.Click += delegate { _host.Close(DialogResult.OK); };
            // With right-to-left flow, Cancel goes to the far right and OK to its left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(buttons);
            AcceptButton = ok;
            CancelButton = cancel;

            KeyPress += delegate(object sender, KeyPressEventArgs e) { _manager.ProcessKeyPress(e); };
            _host = WindowHost.Attach(this, manager);
            if (manager.UseTouchScreenExtension)
            {
                TouchScreenExtension.Add(this);
            }
        }

        public ObjectPadWindowManager Manager
        {
            get { return _manager; }
        }
    }
}
