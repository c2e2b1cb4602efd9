using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// Controls found by name in an action pad.
    /// </summary>
    public class ControlList : List<Control>
    {
    }

    /// <summary>
    /// A pad of action buttons made of panels, one shown at a time. Panels come from layout XML
    /// (LoadPanel), in this form ("MyXaml"):
    /// <code>
    /// &lt;MyXaml xmlns="TorvoZo.Windows.Forms" xmlns:def="Definition"&gt;
    ///   &lt;ActionPadContents StartPanel="Main"&gt;&lt;Panels&gt;&lt;String&gt;Main&lt;/String&gt;&lt;/Panels&gt;&lt;/ActionPadContents&gt;
    ///   &lt;ActionPadPanel def:Name="Main" Columns="4" Rows="3"&gt;
    ///     &lt;ActionButton def:Name="Sale" Column="0" Row="0" ColumnSpan="1" RowSpan="1" TabIndex="0" ActionId="Sale" Text="Sale"&gt;
    ///       &lt;UserTagTable&gt;&lt;Tag Key="actionid;none;" Value="" /&gt;&lt;Tag Key="localizedtext;en" Value="Sale" /&gt;&lt;/UserTagTable&gt;
    ///     &lt;/ActionButton&gt;
    ///   &lt;/ActionPadPanel&gt;
    /// &lt;/MyXaml&gt;
    /// </code>
    /// Every other attribute of ActionPadPanel / ActionButton sets the property of that name
    /// (Text, TabIndex, Enabled, UseBlocked, ToolTipText, BackColor, ...). Buttons sit on a grid of
    /// Columns x Rows cells (default CutVertical x CutHorizontal) with Margin pixels between them;
    /// Column/Row may be left out (the buttons then follow each other in TabIndex order).
    /// </summary>
    public class ActionPad : UserControl
    {
        public const string XmlNamespace = "TorvoZo.Windows.Forms";
        public const string DefinitionNamespace = "Definition";

        private readonly ToolTip _toolTip = new ToolTip();
        private Control _currentPanel;
        private string _fileName = string.Empty;
        private int _margin = 4;

        public ActionPad()
        {
            CutHorizontal = 3;
            CutVertical = 4;
        }

        /// <summary>Raised with the clicked ActionButton as sender.</summary>
        public event EventHandler ButtonClicked;

        /// <summary>Default number of button rows of a panel.</summary>
        public int CutHorizontal { get; set; }

        /// <summary>Default number of button columns of a panel.</summary>
        public int CutVertical { get; set; }

        /// <summary>Space between buttons, in pixels.</summary>
        public new int Margin
        {
            get { return _margin; }
            set { _margin = Math.Max(0, value); }
        }

        /// <summary>A layout file whose panels are loaded when it is set.</summary>
        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value ?? string.Empty;
                if (_fileName.Length > 0)
                {
                    LoadPanel(_fileName);
                }
            }
        }

        public Control CurrentPanel
        {
            get { return _currentPanel; }
        }

        internal ToolTip ToolTip
        {
            get { return _toolTip; }
        }

        public void LoadPanel(string fileName)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            document.Load(fileName);
            LoadPanel(document);
        }

        /// <summary>Adds the panels of a layout; the first time, its start panel is shown.</summary>
        public void LoadPanel(XmlDocument document)
        {
            if (document == null || document.DocumentElement == null)
            {
                return;
            }
            string startPanel = null;
            List<ActionPadPanel> panels = new List<ActionPadPanel>();
            foreach (XmlNode node in document.DocumentElement.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null)
                {
                    continue;
                }
                if (element.LocalName == "ActionPadContents")
                {
                    startPanel = element.GetAttribute("StartPanel");
                }
                else if (element.LocalName == "ActionPadPanel")
                {
                    panels.Add(ReadPanel(element));
                }
            }
            SuspendLayout();
            foreach (ActionPadPanel panel in panels)
            {
                panel.Visible = false;
                panel.Dock = DockStyle.Fill;
                Controls.Add(panel);
            }
            ResumeLayout();
            if (_currentPanel == null && panels.Count > 0)
            {
                Control start = string.IsNullOrEmpty(startPanel) ? null : Controls[startPanel];
                SwitchPanel(start ?? panels[0]);
            }
        }

        public void SwitchPanel(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            ControlList found = FindControlsByName(name);
            foreach (Control control in found)
            {
                if (control is ActionPadPanel)
                {
                    SwitchPanel(control);
                    return;
                }
            }
        }

        /// <summary>Shows panel (one of the pad's panels) and hides the others.</summary>
        public void SwitchPanel(Control panel)
        {
            if (panel == null || !Controls.Contains(panel))
            {
                return;
            }
            foreach (Control control in Controls)
            {
                if (control != panel)
                {
                    control.Visible = false;
                }
            }
            panel.Visible = true;
            panel.BringToFront();
            _currentPanel = panel;
        }

        /// <summary>Removes every panel (the caller disposes them).</summary>
        public void ClearAllPanels()
        {
            Control[] controls = new Control[Controls.Count];
            Controls.CopyTo(controls, 0);
            foreach (Control control in controls)
            {
                Controls.Remove(control);
            }
            _currentPanel = null;
        }

        /// <summary>The panels and buttons of the pad with that name.</summary>
        public ControlList FindControlsByName(string name)
        {
            ControlList list = new ControlList();
            if (!string.IsNullOrEmpty(name))
            {
                list.AddRange(Controls.Find(name, true));
            }
            return list;
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            if (e.Control == _currentPanel)
            {
                _currentPanel = null;
            }
            base.OnControlRemoved(e);
        }

        internal void OnButtonClicked(ActionButton button)
        {
            EventHandler handler = ButtonClicked;
            if (handler != null && Enabled)
            {
                handler(button, EventArgs.Empty);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _toolTip.Dispose();
            }
            base.Dispose(disposing);
        }

        private ActionPadPanel ReadPanel(XmlElement element)
        {
            ActionPadPanel panel = new ActionPadPanel();
            ApplyAttributes(panel, element);
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child != null && child.LocalName == "ActionButton")
                {
                    panel.Controls.Add(ReadButton(child));
                }
            }
            return panel;
        }

        private static ActionButton ReadButton(XmlElement element)
        {
            ActionButton button = new ActionButton();
            ApplyAttributes(button, element);
            foreach (XmlNode node in element.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null || child.LocalName != "UserTagTable")
                {
                    continue;
                }
                foreach (XmlNode tagNode in child.ChildNodes)
                {
                    XmlElement tag = tagNode as XmlElement;
                    if (tag != null && tag.LocalName == "Tag")
                    {
                        button.UserTagTable[tag.GetAttribute("Key")] = tag.GetAttribute("Value");
                    }
                }
            }
            return button;
        }

        private static void ApplyAttributes(Control control, XmlElement element)
        {
            PropertyDescriptorCollection properties = TypeDescriptor.GetProperties(control);
            foreach (XmlAttribute attribute in element.Attributes)
            {
                if (attribute.Prefix == "xmlns" || attribute.Name == "xmlns")
                {
                    continue;
                }
                PropertyDescriptor property = properties.Find(attribute.LocalName, false);
                if (property == null || property.IsReadOnly)
                {
                    continue;
                }
                try
                {
                    object value = property.PropertyType == typeof(string)
                        ? attribute.Value
                        : property.Converter.ConvertFromString(null, CultureInfo.InvariantCulture, attribute.Value);
                    property.SetValue(control, value);
                }
                catch (Exception exception)
                {
                    if (exception is NotSupportedException || exception is FormatException || exception is ArgumentException)
                    {
                        // An attribute the control cannot take is left out of the layout.
                        continue;
                    }
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// One page of an action pad: its buttons laid on a grid of Columns x Rows cells (0 = the pad's
    /// CutVertical x CutHorizontal). A button without Column/Row takes the next free cell in
    /// TabIndex order; rows are added when the buttons need more.
    /// </summary>
    public class ActionPadPanel : Panel
    {
        private int _columns;
        private int _rows;

        public int Columns
        {
            get { return _columns; }
            set { _columns = Math.Max(0, value); PerformLayout(); }
        }

        public int Rows
        {
            get { return _rows; }
            set { _rows = Math.Max(0, value); PerformLayout(); }
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            ActionPad pad = Parent as ActionPad;
            int margin = pad != null ? pad.Margin : 4;
            int columns = _columns > 0 ? _columns : (pad != null && pad.CutVertical > 0 ? pad.CutVertical : 4);
            int rows = _rows > 0 ? _rows : (pad != null && pad.CutHorizontal > 0 ? pad.CutHorizontal : 3);

            List<ActionButton> buttons = new List<ActionButton>();
            foreach (Control control in Controls)
            {
                if (control is ActionButton)
                {
                    buttons.Add((ActionButton)control);
                }
            }
            buttons.Sort(delegate(ActionButton a, ActionButton b)
            {
                int order = a.TabIndex.CompareTo(b.TabIndex);
                return order != 0 ? order : string.CompareOrdinal(a.Name, b.Name);
            });
            HashSet<int> taken = new HashSet<int>();
            Dictionary<ActionButton, int> cells = new Dictionary<ActionButton, int>();
            foreach (ActionButton button in buttons)
            {
                if (button.Column >= 0 && button.Row >= 0)
                {
                    int cell = button.Row * columns + Math.Min(button.Column, columns - 1);
                    cells[button] = cell;
                    for (int row = 0; row < button.RowSpan; row++)
                    {
                        for (int column = 0; column < button.ColumnSpan; column++)
                        {
                            taken.Add(cell + row * columns + column);
                        }
                    }
                }
            }
            int next = 0;
            foreach (ActionButton button in buttons)
            {
                if (!cells.ContainsKey(button))
                {
                    while (taken.Contains(next))
                    {
                        next++;
                    }
                    cells[button] = next;
                    taken.Add(next);
                }
            }
            foreach (KeyValuePair<ActionButton, int> pair in cells)
            {
                rows = Math.Max(rows, pair.Value / columns + Math.Max(1, pair.Key.RowSpan));
            }

            float cellWidth = (float)(ClientSize.Width - margin) / columns;
            float cellHeight = (float)(ClientSize.Height - margin) / rows;
            foreach (KeyValuePair<ActionButton, int> pair in cells)
            {
                int left = margin + (int)((pair.Value % columns) * cellWidth);
                int top = margin + (int)((pair.Value / columns) * cellHeight);
                int width = (int)(Math.Max(1, pair.Key.ColumnSpan) * cellWidth) - margin;
                int height = (int)(Math.Max(1, pair.Key.RowSpan) * cellHeight) - margin;
                pair.Key.SetBounds(left, top, Math.Max(1, width), Math.Max(1, height));
            }
        }
    }

    /// <summary>
    /// A button of an action pad: the action it stands for (ActionId and the tags of UserTagTable,
    /// which the action pad service reads) and its state (pressed, blocked).
    /// </summary>
    public class ActionButton : Button
    {
        private readonly Dictionary<string, string> _userTagTable = new Dictionary<string, string>();
        private bool _pressed;
        private bool _blocked;
        private string _toolTipText = string.Empty;
        private Color _normalBackColor = Color.Empty;

        public ActionButton()
        {
            Column = -1;
            Row = -1;
            ColumnSpan = 1;
            RowSpan = 1;
            UseVisualStyleBackColor = true;
        }

        public string ActionId { get; set; }

        /// <summary>Tags of the button: "actionid;&lt;action&gt;;&lt;n&gt;;&lt;id&gt;" -> reference, "localizedtext;&lt;culture&gt;" -> text, ...</summary>
        [Browsable(false)]
        public Dictionary<string, string> UserTagTable
        {
            get { return _userTagTable; }
        }

        /// <summary>Grid cell of the button; -1 (default) places it in the next free cell.</summary>
        public int Column { get; set; }
        public int Row { get; set; }
        public int ColumnSpan { get; set; }
        public int RowSpan { get; set; }

        /// <summary>Whether the button's action takes the blocked state into account.</summary>
        public bool UseBlocked { get; set; }

        public bool Pressed
        {
            get { return _pressed; }
            set { _pressed = value; ShowState(); }
        }

        public bool Blocked
        {
            get { return _blocked; }
            set { _blocked = value; ShowState(); }
        }

        public string ToolTipText
        {
            get { return _toolTipText; }
            set
            {
                _toolTipText = value ?? string.Empty;
                ActionPad pad = FindPad();
                if (pad != null)
                {
                    pad.ToolTip.SetToolTip(this, _toolTipText);
                }
            }
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            if (_toolTipText.Length > 0)
            {
                ToolTipText = _toolTipText;
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            ActionPad pad = FindPad();
            if (pad != null)
            {
                pad.OnButtonClicked(this);
            }
        }

        private ActionPad FindPad()
        {
            Control parent = Parent;
            while (parent != null && !(parent is ActionPad))
            {
                parent = parent.Parent;
            }
            return (ActionPad)parent;
        }

        private void ShowState()
        {
            if (_normalBackColor == Color.Empty)
            {
                _normalBackColor = BackColor;
            }
            if (_blocked)
            {
                BackColor = SystemColors.ControlDark;
                FlatStyle = FlatStyle.Flat;
            }
            else if (_pressed)
            {
                BackColor = SystemColors.Highlight;
                FlatStyle = FlatStyle.Flat;
            }
            else
            {
                BackColor = _normalBackColor;
                FlatStyle = FlatStyle.Standard;
                UseVisualStyleBackColor = true;
            }
        }
    }
}
