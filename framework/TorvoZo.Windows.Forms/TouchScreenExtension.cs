/*
 * Makes a window usable by finger. Registering a control walks its whole tree once: buttons and
 * combo boxes are raised to 40 pixels, and editable text boxes get a 14-point font. ControlAdded
 * stays hooked so that later additions get the same treatment. A static registry shared by all
 * windows keeps repeat registrations out, and the control's Disposed event unhooks it. The pad
 * overload also docks a column of key buttons beside the control.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// Touch-screen extension of a window: while added, every button and text box of the control
    /// (and those added later) gets at least a finger-sized height.
    /// </summary>
    public static class TouchScreenExtension
    {
        /// <summary>
        /// Height in pixels for every ButtonBase (buttons, check boxes, radio buttons) and combo
        /// box; the pad buttons use it too.
        /// </summary>
        private const int _cMinimumHeight = 40;
        /// <summary>
        /// Used as a set, with the value always true. Because it is static, it spans every window
        /// and keeps each registered control until Remove or its disposal.
        /// </summary>
        private static readonly Dictionary<Control, bool> _extended = new Dictionary<Control, bool>();

        public static void Add(Control control)
        {
            // A second Add for the same control returns here, so its handlers are never attached
            // twice.
            if (control == null || _extended.ContainsKey(control))
            {
                return;
            }
            _extended[control] = true;
            Extend(control);
            control.ControlAdded += Control_ControlAdded;
            control.Disposed += Control_Disposed;
        }

        /// <summary>
        /// Adds the extension and, beside the control, a pad of finger-sized buttons that send the
        /// given navigation keys to it.
        /// </summary>
        public static void Add(Control control, Keys[] pad)
        {
            // The extension is applied even when no pad is built. The pad needs a parent because
            // it docks at the right edge of the parent, not inside the control. Every call builds
            // a new pad.
            Add(control);
            if (control == null || control.Parent == null || pad == null)
            {
                return;
            }
            FlowLayoutPanel padPanel = new FlowLayoutPanel();
            padPanel.Dock = DockStyle.Right;
            padPanel.FlowDirection = FlowDirection.TopDown;
            padPanel.Width = 90;
            foreach (Keys key in pad)
            {
                // SendKeys codes: PageUp and PageDown need the short forms, and other keys use
                // their upper-cased name. For example, Keys.Down gives DOWN and is sent as {DOWN}.
                string code = key == Keys.PageUp ? "PGUP" : key == Keys.PageDown ? "PGDN" : key.ToString().ToUpperInvariant();
                Button button = new Button();
                button.Text = key.ToString();
                button.Size = new Size(80, _cMinimumHeight);
                button.Click += delegate
                {
                    // Clicking the pad button takes the focus, so the control is focused first for
                    // the sent key to reach it.
                    control.Focus();
                    SendKeys.Send("{" + code + "}");
                };
                padPanel.Controls.Add(button);
            }
            control.Parent.Controls.Add(padPanel);
        }

        /// <summary>
        /// Only unhooks the events; heights and fonts already changed stay as they are. Null or
        /// unregistered controls are ignored.
        /// </summary>
        public static void Remove(Control control)
        {
            if (control == null || !_extended.ContainsKey(control))
            {
                return;
            }
            _extended.Remove(control);
            control.ControlAdded -= Control_ControlAdded;
            control.Disposed -= Control_Disposed;
        }

        private static void Extend(Control control)
        {
            // Only raises, never lowers: a 50-pixel button keeps 50. Text boxes get a larger font
            // instead of a height, and read-only ones are left as they are.
            if ((control is ButtonBase || control is ComboBox) && control.Height < _cMinimumHeight)
            {
                control.Height = _cMinimumHeight;
            }
            else if (control is TextBox && !((TextBox)control).ReadOnly && control.Font.Size < 14)
            {
                control.Font = new Font(control.Font.FontFamily, 14f);
            }
            // Recurses into every child, so panels and other containers pass the rule down to
            // nested controls.
            foreach (Control child in control.Controls)
            {
                Extend(child);
            }
        }

        /// <summary>
        /// Fires only for direct children of a registered control; Extend then covers the new
        /// control's own subtree.
        /// </summary>
        private static void Control_ControlAdded(object sender, ControlEventArgs e)
        {
            Extend(e.Control);
        }

        /// <summary>
        /// Unregisters on disposal so the static registry drops its reference.
        /// </summary>
        private static void Control_Disposed(object sender, EventArgs e)
        {
            Remove((Control)sender);
        }
    }
}
