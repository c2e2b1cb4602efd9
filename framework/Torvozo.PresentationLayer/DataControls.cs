/*
 * Defines the value-holding contracts for a choice list and a multi-line text, and the simplest
 * WinForms views of them. Each view takes its manager in the constructor, copies the manager's
 * state into one child control, then writes user edits back to Value. The list view also listens
 * to ValueChanged to show changes made elsewhere, using a flag to keep the two directions from
 * echoing. Both views accept a null manager and then show an empty control with no wiring.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// Holds the value a data control edits.
    /// </summary>
    public interface IDataControlManager
    {
        /// <summary>
        /// Read and written by the views. The list view treats anything other than a ListItem or a
        /// ListItem[] as no selection.
        /// </summary>
        object Value { get; set; }

        bool ReadOnly { get; }

        /// <summary>
        /// The list view re-reads Value on this event, except while the view itself is writing
        /// Value.
        /// </summary>
        event EventHandler ValueChanged;
    }

    /// <summary>
    /// A choice list: the value is the chosen ListItem, or a ListItem[] when several may be chosen.
    /// </summary>
    public interface IListDataControlManager : IDataControlManager, IDisposable
    {
        /// <summary>
        /// Read once, when the list view is built, so items assigned later are not shown by an
        /// existing view.
        /// </summary>
        ListItem[] Items { get; }

        /// <summary>
        /// Read at construction to choose the list box selection mode, and again at each selection
        /// change to decide whether Value gets a ListItem or a ListItem[].
        /// </summary>
        bool MultiSelection { get; }
    }

    /// <summary>
    /// A text of several lines: the value is the string.
    /// </summary>
    public interface IMultilineStringDataControlManager : IDataControlManager, IDisposable
    {
        /// <summary>
        /// Zero or less leaves the text box at its own default limit.
        /// </summary>
        int MaxLength { get; }
    }

    /// <summary>
    /// The plainest view of a choice list: a list box (with several selections when allowed).
    /// </summary>
    public class ControlListData : UserControl
    {
        private readonly IListDataControlManager _manager;
        private readonly ListBox _listBox = new ListBox();
        /// <summary>
        /// True while the view writes in either direction. It stops the selection handler and the
        /// ValueChanged handler from sending each other's change back.
        /// </summary>
        private bool _updating;

        public ControlListData(IListDataControlManager manager)
        {
            _manager = manager;
            _listBox.Dock = DockStyle.Fill;
            _listBox.IntegralHeight = false;
            // MultiExtended lets the user select ranges with Shift and Ctrl.
            _listBox.SelectionMode = manager != null && manager.MultiSelection ? SelectionMode.MultiExtended : SelectionMode.One;
            Controls.Add(_listBox);
            Size = new Size(300, 200);
            if (manager != null)
            {
                // A list box has no read-only mode, so read-only is shown as disabled.
                _listBox.Enabled = !manager.ReadOnly;
                if (manager.Items != null)
                {
                    _listBox.Items.AddRange(manager.Items);
                }
                // The selection is set before the handlers are attached, so the initial selection
                // does not write back to Value.
                ShowValue();
                _listBox.SelectedIndexChanged += ListBoxSelectedIndexChanged;
                manager.ValueChanged += ManagerValueChanged;
            }
        }

        private void ShowValue()
        {
            _updating = true;
            try
            {
                _listBox.ClearSelected();
                List<string> ids = new List<string>();
                // Items are matched by Id with string equality, not by reference, so a value built
                // apart from Items still selects the matching rows.
                if (_manager.Value is ListItem)
                {
                    ids.Add(((ListItem)_manager.Value).Id);
                }
                else if (_manager.Value is ListItem[])
                {
                    foreach (ListItem item in (ListItem[])_manager.Value)
                    {
                        ids.Add(item.Id);
                    }
                }
                // With single selection, only the first row whose Id matches is selected. For
                // example, with two rows of Id "a" and a value with Id "a", only the earlier row
                // is selected.
                for (int i = 0; i < _listBox.Items.Count; i++)
                {
                    if (ids.Contains(((ListItem)_listBox.Items[i]).Id))
                    {
                        _listBox.SetSelected(i, true);
                        if (!_manager.MultiSelection)
                        {
                            break;
                        }
                    }
                }
            }
            finally
            {
                _updating = false;
            }
        }

        private void ListBoxSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updating)
            {
                return;
            }
            _updating = true;
            try
            {
                if (_manager.MultiSelection)
                {
                    List<ListItem> selected = new List<ListItem>();
                    foreach (object item in _listBox.SelectedItems)
                    {
                        selected.Add((ListItem)item);
                    }
                    // An empty array, not null, when nothing is selected.
                    _manager.Value = selected.ToArray();
                }
                else
                {
                    // Null when nothing is selected.
                    _manager.Value = _listBox.SelectedItem as ListItem;
                }
            }
            finally
            {
                _updating = false;
            }
        }

        private void ManagerValueChanged(object sender, EventArgs e)
        {
            if (!_updating)
            {
                ShowValue();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _manager != null)
            {
                // Only the manager's event needs removing, because the list box's handler goes
                // away with the list box.
                _manager.ValueChanged -= ManagerValueChanged;
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// The plainest view of a text of several lines: a multi-line text box.
    /// </summary>
    public class ControlMultilineStringData : UserControl
    {
        private readonly IMultilineStringDataControlManager _manager;
        private readonly TextBox _textBox = new TextBox();

        public ControlMultilineStringData(IMultilineStringDataControlManager manager)
        {
            _manager = manager;
            _textBox.Multiline = true;
            _textBox.AcceptsReturn = true;
            _textBox.ScrollBars = ScrollBars.Vertical;
            _textBox.Dock = DockStyle.Fill;
            Controls.Add(_textBox);
            Size = new Size(300, 200);
            if (manager != null)
            {
                if (manager.MaxLength > 0)
                {
                    _textBox.MaxLength = manager.MaxLength;
                }
                _textBox.ReadOnly = manager.ReadOnly;
                // A value that is not a string shows as empty text.
                _textBox.Text = manager.Value as string ?? string.Empty;
                // Writing is one way: each change writes the whole text to Value, and this view
                // does not subscribe to ValueChanged.
                _textBox.TextChanged += delegate { _manager.Value = _textBox.Text; };
            }
        }
    }
}
