using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// Base of a property sheet: a header (the type's icon and text, the object shown, and previous /
    /// next when navigation is allowed) above panelUserControl, where the subclass puts its
    /// controls. Bind hands the objects in and calls BindProperties, where the subclass picks its
    /// WorkingObject.
    /// </summary>
    public class PropertySheetControl : UserControl
    {
        private const int _cHeaderHeight = 34;

        /// <summary>
        /// The objects handed to Bind, in order.
        /// </summary>
        protected List<object> boundObjects = new List<object>();

        /// <summary>
        /// The area of the subclass's controls, below the header.
        /// </summary>
        protected Panel panelUserControl;

        private readonly Panel _header = new Panel();
        private readonly PictureBox _typeIcon = new PictureBox();
        private readonly Label _headerText = new Label();
        private readonly Button _previous = new Button();
        private readonly Button _next = new Button();
        private IStorableObject _workingObject;
        private TypeDisplay _typeDisplay;
        private bool _allowItemNavigation;
        private bool _nextEnabled;
        private bool _previousEnabled;

        /// <summary>
        /// Raised by previous (false) or next (true) to ask the host for the neighbour object.
        /// </summary>
        public event EventHandler<NavigationEventArgs> NavigationRequested;

        public PropertySheetControl()
        {
            panelUserControl = new Panel();
            panelUserControl.Dock = DockStyle.Fill;
            _header.Dock = DockStyle.Top;
            _header.Height = _cHeaderHeight;
            _typeIcon.Size = new Size(32, 32);
            _typeIcon.SizeMode = PictureBoxSizeMode.Zoom;
            _typeIcon.Dock = DockStyle.Left;
            _headerText.Dock = DockStyle.Fill;
            _headerText.TextAlign = ContentAlignment.MiddleLeft;
            _previous.Text = Properties.Resources.Previous;
            _next.Text = Properties.Resources.NextItem;
            _previous.Dock = DockStyle.Right;
            _next.Dock = DockStyle.Right;
            _previous.Width = _next.Width = 90;
            _previous.Click += delegate { OnNavigationRequested(false); };
            _next.Click += delegate { OnNavigationRequested(true); };
            _header.Controls.Add(_headerText);
            _header.Controls.Add(_typeIcon);
            _header.Controls.Add(_previous);
            _header.Controls.Add(_next);
            Controls.Add(panelUserControl);
            Controls.Add(_header);
            RefreshHeader();
        }

        public IStorableObject WorkingObject
        {
            get { return _workingObject; }
            set { _workingObject = value; RefreshHeader(); }
        }

        public TypeDisplay TypeDisplay
        {
            get { return _typeDisplay; }
            set { _typeDisplay = value; RefreshHeader(); }
        }

        /// <summary>
        /// Whether previous / next are offered to move to the other objects of the host's list.
        /// </summary>
        public bool AllowItemNavigation
        {
            get { return _allowItemNavigation; }
            set { _allowItemNavigation = value; RefreshHeader(); }
        }

        public bool NextEnabled
        {
            get { return _nextEnabled; }
            set { _nextEnabled = value; RefreshHeader(); }
        }

        public bool PreviousEnabled
        {
            get { return _previousEnabled; }
            set { _previousEnabled = value; RefreshHeader(); }
        }

        public virtual bool ShowAsModalDialog
        {
            get { return false; }
        }

        public virtual bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Binds the sheet to the objects and lets the subclass show them.
        /// </summary>
        public void Bind(params object[] objects)
        {
            boundObjects = new List<object>();
            if (objects != null)
            {
                foreach (object item in objects)
                {
                    if (item != null)
                    {
                        boundObjects.Add(item);
                    }
                }
            }
            if (boundObjects.Count > 0)
            {
                BindProperties();
            }
        }

        protected virtual void BindProperties()
        {
            WorkingObject = boundObjects.Count > 0 ? boundObjects[0] as IStorableObject : null;
        }

        private void OnNavigationRequested(bool next)
        {
            EventHandler<NavigationEventArgs> handler = NavigationRequested;
            if (handler != null)
            {
                handler(this, new NavigationEventArgs(next));
            }
        }

        private void RefreshHeader()
        {
            if (_header == null)
            {
                return;
            }
            _typeIcon.Image = _typeDisplay != null ? _typeDisplay.Image : null;
            string text = _typeDisplay != null ? _typeDisplay.SingularText : null;
            string objectText = _workingObject != null ? _workingObject.ToString() : null;
            _headerText.Text = string.IsNullOrEmpty(objectText) ? text ?? string.Empty : string.IsNullOrEmpty(text) ? objectText : text + ": " + objectText;
            _previous.Visible = _next.Visible = _allowItemNavigation;
            _previous.Enabled = _previousEnabled;
            _next.Enabled = _nextEnabled;
        }
    }

    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(bool next)
        {
            Next = next;
        }

        /// <summary>
        /// True for the next object, false for the previous one.
        /// </summary>
        public bool Next { get; private set; }
    }
}
