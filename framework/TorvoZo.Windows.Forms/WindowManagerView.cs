/*
 * Shows a window manager's definition image, definition text and control header in a 64-pixel
 * strip. The strip is reloaded from the manager whenever it raises PropertyChanged. Each change
 * reloads all three parts, whatever property it names. The subscription made in the constructor is
 * released in Dispose.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// The generic view of a window manager: definition image, definition text and control header,
    /// kept up to date from PropertyChanged. Secondary windows use it as their header strip.
    /// </summary>
    public class WindowManagerView : UserControl
    {
        private readonly WindowManager _manager;
        private readonly PictureBox _definitionImage = new PictureBox();
        private readonly Label _definitionText = new Label();
        private readonly Label _controlHeader = new Label();

        public WindowManagerView(WindowManager manager)
        {
            _manager = manager;
            Height = 64;
            _definitionImage.SizeMode = PictureBoxSizeMode.Zoom;
            _definitionImage.Dock = DockStyle.Left;
            _definitionImage.Width = 48;
            _definitionText.Dock = DockStyle.Fill;
            _definitionText.TextAlign = ContentAlignment.MiddleLeft;
            _controlHeader.Dock = DockStyle.Bottom;
            _controlHeader.Height = 20;
            _controlHeader.Font = new Font(Font, FontStyle.Bold);
            // The Fill label is added first so the docked edges are laid out before it, and it
            // takes the space they leave.
            Controls.Add(_definitionText);
            Controls.Add(_definitionImage);
            Controls.Add(_controlHeader);
            // Fills the parts before subscribing, so the view is correct even if the manager never
            // raises a change.
            RefreshFromManager();
            _manager.PropertyChanged += Manager_PropertyChanged;
        }

        private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change that arrives after disposal, such as a queued notification, is dropped.
            if (IsDisposed)
            {
                return;
            }
            if (InvokeRequired)
            {
                // Notifications raised on another thread are marshalled to the UI thread without
                // blocking the caller.
                BeginInvoke(new MethodInvoker(RefreshFromManager));
            }
            else
            {
                RefreshFromManager();
            }
        }

        private void RefreshFromManager()
        {
            _definitionImage.Image = _manager.DefinitionImage;
            // Hides the 48-pixel image column when there is no image, so the text takes the full
            // width.
            _definitionImage.Visible = _manager.DefinitionImage != null;
            _definitionText.Text = _manager.DefinitionText ?? string.Empty;
            _controlHeader.Text = _manager.ControlHeader ?? string.Empty;
            // An empty header collapses its 20-pixel row.
            _controlHeader.Visible = !string.IsNullOrEmpty(_controlHeader.Text);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing stops the manager from holding this view and calling it after
                // disposal.
                _manager.PropertyChanged -= Manager_PropertyChanged;
            }
            base.Dispose(disposing);
        }
    }
}
