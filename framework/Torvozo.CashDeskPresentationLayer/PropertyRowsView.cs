/*
 * Builds a two-column table of editors for an object's properties, choosing each editor by
 * reflection from the property's name and type. Each row keeps its editor, an optional label, a
 * delegate that copies the current value into the editor, and optional enabled and visible tests.
 * AddRow places each row above a filler row and refreshes it at once. User edits go through Write,
 * which sets the property only when the value differs and is ignored while _refreshing is set, so
 * copying values into controls never writes them back; any PropertyChanged from the source
 * refreshes every row on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The plain view of a window manager's properties: one labelled row per property, its editor
    /// chosen by the property's type (check box, text box, number, date, choice list from a
    /// OneToOneRelationStruct[] property, enum list), written back on each change and refreshed from the
    /// manager's PropertyChanged. Min/Max properties named after a property (MinStartDate, MaxStartDate) bound it.
    /// </summary>
    internal class PropertyRowsView : UserControl
    {
        /// <summary>
        /// Enabled and Visible may be null, which leaves that state of the editor as it is; Refresh
        /// must never be null, because RefreshRow calls it unconditionally.
        /// </summary>
        private sealed class Row
        {
            public Control Editor;
            public Control Label;
            public Action Refresh;
            public Func<bool> Enabled;
            public Func<bool> Visible;
        }

        /// <summary>
        /// Lets the Min and Max bound properties be non-public.
        /// </summary>
        private const BindingFlags _cAny = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        private readonly object _source;
        private readonly TableLayoutPanel _table = new TableLayoutPanel();
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Set while rows are refreshing; Write checks it to drop the change events that the
        /// refresh itself causes.
        /// </summary>
        private bool _refreshing;

        public PropertyRowsView(object source)
        {
            _source = source;
            _table.Dock = DockStyle.Fill;
            _table.ColumnCount = 2;
            _table.AutoScroll = true;
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The space left over goes to an empty last row, so that each label stays beside its box.
            _table.RowCount = 1;
            _table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(_table);
            INotifyPropertyChanged notifier = source as INotifyPropertyChanged;
            if (notifier != null)
            {
                // The subscription is undone in Dispose.
                notifier.PropertyChanged += Source_PropertyChanged;
            }
        }

        /// <summary>True while the view writes the manager's values into its controls.</summary>
        public bool Refreshing
        {
            get { return _refreshing; }
        }

        /// <summary>Adds the editor of property (choices: the property holding the list of a choice).</summary>
        public Control Add(string label, string property, string choices = null, Func<bool> enabled = null, Func<bool> visible = null)
        {
            return AddFor(label, _source, property, choices, enabled, visible);
        }

        /// <summary>Adds the editor of a property of another object (refreshed with the manager).</summary>
        public Control AddFor(string label, object source, string property, string choices = null, Func<bool> enabled = null, Func<bool> visible = null)
        {
            // Only public properties are found; an unknown name throws ArgumentException instead
            // of silently showing nothing.
            PropertyInfo info = source.GetType().GetProperty(property);
            if (info == null)
            {
                throw new ArgumentException("No property " + property, "property");
            }
            Type type = info.PropertyType;
            // A property with a private setter counts as read-only, because CanWrite alone would
            // also be true for it.
            bool writable = info.CanWrite && info.GetSetMethod() != null;
            Row row = new Row();
            row.Enabled = enabled;
            row.Visible = visible;
            if (type == typeof(bool))
            {
                CheckBox box = new CheckBox();
                box.Text = label;
                box.AutoSize = true;
                row.Refresh = delegate { box.Checked = (bool)info.GetValue(source, null); };
                box.CheckedChanged += delegate { Write(source, info, box.Checked, row); };
                row.Editor = box;
                // The check box shows the label itself, so the row gets no label cell and spans
                // both columns.
                label = null;
            }
            else if (type == typeof(OneToOneRelationStruct))
            {
                ComboBox combo = new ComboBox();
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                // Without a choices name the combo stays empty; with one, the list is read again
                // on each refresh, so a newly assigned array shows up.
                PropertyInfo list = choices == null ? null : source.GetType().GetProperty(choices);
                row.Refresh = delegate
                {
                    OneToOneRelationStruct[] items = list == null ? null : list.GetValue(source, null) as OneToOneRelationStruct[];
                    object selected = info.GetValue(source, null);
                    combo.BeginUpdate();
                    combo.Items.Clear();
                    if (items != null)
                    {
                        foreach (OneToOneRelationStruct item in items)
                        {
                            combo.Items.Add(item);
                        }
                    }
                    // IndexOf gives -1 when nothing matches, which clears the selection.
                    combo.SelectedIndex = IndexOf(combo, selected);
                    combo.EndUpdate();
                };
                combo.SelectedIndexChanged += delegate
                {
                    // Clearing the items leaves no selection, and that null state is never written
                    // to the property.
                    if (combo.SelectedItem != null)
                    {
                        Write(source, info, combo.SelectedItem, row);
                    }
                };
                row.Editor = combo;
            }
            else if (type.IsEnum)
            {
                ComboBox combo = new ComboBox();
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                // The enum items are fixed at creation; refresh selects the boxed current value,
                // which matches its item by equality.
                foreach (object value in Enum.GetValues(type))
                {
                    combo.Items.Add(value);
                }
                row.Refresh = delegate { combo.SelectedItem = info.GetValue(source, null); };
                combo.SelectedIndexChanged += delegate
                {
                    if (combo.SelectedItem != null)
                    {
                        Write(source, info, combo.SelectedItem, row);
                    }
                };
                row.Editor = combo;
            }
            else if (type == typeof(int) || type == typeof(decimal) || type == typeof(short) || type == typeof(long) || type == typeof(double))
            {
                NumericUpDown number = new NumericUpDown();
                // Decimal and double get two decimal places; int keeps its full range, and the
                // other numeric types get plus or minus one billion.
                number.DecimalPlaces = type == typeof(decimal) || type == typeof(double) ? 2 : 0;
                number.Minimum = type == typeof(int) ? int.MinValue : -1000000000m;
                number.Maximum = type == typeof(int) ? int.MaxValue : 1000000000m;
                number.ThousandsSeparator = true;
                PropertyInfo min = source.GetType().GetProperty("Min" + property, _cAny);
                PropertyInfo max = source.GetType().GetProperty("Max" + property, _cAny);
                row.Refresh = delegate
                {
                    // Both bounds must exist and be in order to apply; with MinAmount 5 and
                    // MaxAmount 1, the previous limits stay.
                    if (min != null && max != null)
                    {
                        decimal low = Convert.ToDecimal(min.GetValue(source, null));
                        decimal high = Convert.ToDecimal(max.GetValue(source, null));
                        if (low <= high)
                        {
                            number.Minimum = low;
                            number.Maximum = high;
                        }
                    }
                    decimal value = Convert.ToDecimal(info.GetValue(source, null));
                    // The shown value is clamped but the property isn't written here: a stored 150
                    // with a maximum of 100 shows 100, while the property keeps 150 until the user
                    // edits it.
                    number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum, value));
                };
                // The control's decimal is converted back to the property's own type, for example
                // int, before it is written.
                number.ValueChanged += delegate { Write(source, info, Convert.ChangeType(number.Value, type), row); };
                row.Editor = number;
            }
            else if (type == typeof(DateTime))
            {
                DateTimePicker picker = new DateTimePicker();
                picker.Format = DateTimePickerFormat.Custom;
                picker.CustomFormat = DateTimeFormatInfo.CurrentInfo.ShortDatePattern + " " + DateTimeFormatInfo.CurrentInfo.ShortTimePattern;
                DateBoxCalendar.ShowDays(picker);
                PropertyInfo min = source.GetType().GetProperty("Min" + property, _cAny);
                PropertyInfo max = source.GetType().GetProperty("Max" + property, _cAny);
                // Mono's picker throws where a key or its calendar's arrow leaves its MinDate..MaxDate, so the limits
                // are kept here: a date outside them becomes the nearest limit.
                Func<DateTime, DateTime> inside = delegate(DateTime value)
                {
                    // A missing bound falls back to the picker's own limit, and an upper bound
                    // below the lower one is replaced by the picker's maximum, so only the lower
                    // limit applies.
                    DateTime low = min != null ? (DateTime)min.GetValue(source, null) : DateTimePicker.MinimumDateTime;
                    DateTime high = max != null ? (DateTime)max.GetValue(source, null) : DateTimePicker.MaximumDateTime;
                    low = low < DateTimePicker.MinimumDateTime ? DateTimePicker.MinimumDateTime : low;
                    high = high > DateTimePicker.MaximumDateTime || high < low ? DateTimePicker.MaximumDateTime : high;
                    return value < low ? low : (value > high ? high : value);
                };
                row.Refresh = delegate { picker.Value = inside((DateTime)info.GetValue(source, null)); };
                picker.ValueChanged += delegate
                {
                    // After the clamped date is written, the row is refreshed so that the picker
                    // itself shows the clamped value; the check skips this during a refresh.
                    Write(source, info, inside(picker.Value), row);
                    if (!_refreshing)
                    {
                        RefreshRow(row);
                    }
                };
                row.Editor = picker;
            }
            else if (type == typeof(string) && writable)
            {
                TextBox text = new TextBox();
                row.Refresh = delegate
                {
                    string value = (string)info.GetValue(source, null) ?? string.Empty;
                    // Assigning only when the text differs keeps the caret where the user is
                    // typing when the property's own change event refreshes this row.
                    if (text.Text != value)
                    {
                        text.Text = value;
                    }
                };
                text.TextChanged += delegate { Write(source, info, text.Text, row); };
                row.Editor = text;
            }
            else
            {
                // Read-only strings and all other types are shown as their ToString text, with
                // null shown as empty.
                Label text = new Label();
                text.AutoSize = true;
                row.Refresh = delegate
                {
                    object value = info.GetValue(source, null);
                    text.Text = value == null ? string.Empty : value.ToString();
                };
                row.Editor = text;
            }
            if (!writable)
            {
                // Enabled is replaced by a test that is always false, overriding any given one, so
                // later refreshes keep the editor disabled.
                row.Editor.Enabled = false;
                Func<bool> never = delegate { return false; };
                row.Enabled = never;
            }
            AddRow(label, row);
            return row.Editor;
        }

        /// <summary>Adds a read-only text that text computes.</summary>
        public Label AddText(string label, Func<string> text, Func<bool> visible = null)
        {
            Label value = new Label();
            value.AutoSize = true;
            Row row = new Row();
            row.Editor = value;
            row.Visible = visible;
            // A null result is shown as empty; the row has no enabled test, so it stays enabled.
            row.Refresh = delegate { value.Text = text() ?? string.Empty; };
            AddRow(label, row);
            return value;
        }

        /// <summary>Adds a button running click, enabled while enabled says so.</summary>
        public Button AddButton(string text, Action click, Func<bool> enabled = null)
        {
            Button button = new Button();
            button.Text = text;
            button.AutoSize = true;
            // All rows are refreshed after the click, since click may change state without raising
            // PropertyChanged.
            button.Click += delegate { click(); RefreshAll(); };
            Row row = new Row();
            row.Editor = button;
            row.Enabled = enabled;
            // An empty refresh, because RefreshRow calls Refresh on every row.
            row.Refresh = delegate { };
            AddRow(null, row);
            return button;
        }

        /// <summary>Adds a control of the caller's (refresh: how it shows the manager's state).</summary>
        public T AddControl<T>(string label, T control, Action refresh = null, bool fill = false) where T : Control
        {
            Row row = new Row();
            row.Editor = control;
            row.Refresh = refresh ?? delegate { };
            AddRow(label, row);
            if (fill)
            {
                // The filling row takes the height left by the others, so the table doesn't scroll.
                control.Dock = DockStyle.Fill;
                _table.AutoScroll = false;
                // After AddRow the new row is second to last and the filler is last, so the new
                // row takes the remaining height and the filler shrinks to its content.
                _table.RowStyles[_table.RowStyles.Count - 2] = new RowStyle(SizeType.Percent, 100f);
                _table.RowStyles[_table.RowStyles.Count - 1] = new RowStyle(SizeType.AutoSize);
            }
            return control;
        }

        private void AddRow(string label, Row row)
        {
            // The new row takes the filler's position and the filler moves down: in a fresh table
            // RowCount is 1, so the first row gets index 0 and RowCount becomes 2.
            int index = _table.RowCount++ - 1;
            _table.RowStyles.Insert(index, new RowStyle(SizeType.AutoSize));
            // Buttons and check boxes keep their natural size; other editors fill their cell.
            row.Editor.Dock = row.Editor is Button || row.Editor is CheckBox ? DockStyle.None : DockStyle.Fill;
            row.Editor.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            if (label != null)
            {
                Label text = new Label();
                text.Text = label;
                text.AutoSize = true;
                text.Anchor = AnchorStyles.Left;
                row.Label = text;
                _table.Controls.Add(text, 0, index);
                _table.Controls.Add(row.Editor, 1, index);
            }
            else
            {
                _table.Controls.Add(row.Editor, 0, index);
                _table.SetColumnSpan(row.Editor, 2);
            }
            _rows.Add(row);
            // Refreshing at once makes the new editor show the current value and apply its enabled
            // and visible tests.
            RefreshRow(row);
        }

        private static int IndexOf(ComboBox combo, object selected)
        {
            if (!(selected is OneToOneRelationStruct))
            {
                return -1;
            }
            OneToOneRelationStruct wanted = (OneToOneRelationStruct)selected;
            // A selection without a related object matches nothing, so the combo shows no
            // selection.
            if (wanted.RelatedObject == null)
            {
                return -1;
            }
            for (int i = 0; i < combo.Items.Count; i++)
            {
                OneToOneRelationStruct item = (OneToOneRelationStruct)combo.Items[i];
                // Matching on RelatedObject as well lets a struct rebuilt with the same related
                // object find its item.
                if (item.Equals(wanted) || object.Equals(item.RelatedObject, wanted.RelatedObject))
                {
                    return i;
                }
            }
            return -1;
        }

        private void Write(object source, PropertyInfo info, object value, Row row)
        {
            if (_refreshing)
            {
                return;
            }
            try
            {
                // An unchanged value is not set again, which avoids a PropertyChanged that would
                // refresh every row.
                if (!object.Equals(info.GetValue(source, null), value))
                {
                    info.SetValue(source, value, null);
                }
            }
            catch (TargetInvocationException exception)
            {
                // Reflection wraps a setter's exception; its inner message is shown, and the row
                // is refreshed to show the value the property kept. Other exception types are not
                // caught.
                MessageBox.Show(this, exception.InnerException != null ? exception.InnerException.Message : exception.Message);
                RefreshRow(row);
            }
        }

        private void RefreshRow(Row row)
        {
            // The previous flag is restored rather than cleared, so a refresh nested inside
            // another, such as the date picker's, leaves the outer one still marked.
            bool refreshing = _refreshing;
            _refreshing = true;
            try
            {
                row.Refresh();
                if (row.Enabled != null)
                {
                    row.Editor.Enabled = row.Enabled();
                }
                if (row.Visible != null)
                {
                    bool visible = row.Visible();
                    row.Editor.Visible = visible;
                    if (row.Label != null)
                    {
                        row.Label.Visible = visible;
                    }
                }
            }
            finally
            {
                _refreshing = refreshing;
            }
        }

        /// <summary>Shows the manager's current state in every row.</summary>
        public void RefreshAll()
        {
            // Refreshes that arrive after disposal are ignored.
            if (IsDisposed)
            {
                return;
            }
            foreach (Row row in _rows)
            {
                RefreshRow(row);
            }
        }

        private void Source_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }
            // Any property name refreshes every row, since enabled and visible tests may depend on
            // other properties; events raised off the UI thread are queued to it with BeginInvoke.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(RefreshAll));
            }
            else
            {
                RefreshAll();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Unsubscribing keeps the source from calling into this disposed view.
                INotifyPropertyChanged notifier = _source as INotifyPropertyChanged;
                if (notifier != null)
                {
                    notifier.PropertyChanged -= Source_PropertyChanged;
                }
            }
            base.Dispose(disposing);
        }
    }
}
