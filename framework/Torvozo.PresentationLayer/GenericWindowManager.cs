/*
 * Describes a configurable dialog of up to three text boxes, three choice lists and two date
 * periods, each slot picked by bit flags. The manager keeps every slot's label and value in arrays
 * indexed 0 to 2. Each slot is exposed through First, Second and Third properties that forward to
 * shared index-based setters. The raised PropertyChanged names join an ordinal with the slot kind.
 * The private view builds every row once, shows and enables rows from VisibleControls and
 * EnabledControls, and writes user edits back through the same setters. It redraws all rows on any
 * manager change, with a _refreshing flag breaking the loop.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// The controls of a generic window (flags): up to three text boxes, three choice lists and two
    /// periods. The *Control and *Objects names are other spellings the callers use.
    /// </summary>
    [Flags]
    public enum Controls4GenericWindowEnum
    {
        None = 0,
        /// <summary>
        /// Within each slot kind the bits are consecutive, because the view finds slot i by
        /// shifting that kind's first flag left by i.
        /// </summary>
        FirstTextBox = 1,
        SecondTextBox = 2,
        ThirdTextBox = 4,
        FirstOneToOne = 8,
        SecondOneToOne = 16,
        ThirdOneToOne = 32,
        FirstPeriod = 64,
        SecondPeriod = 128,
        /// <summary>
        /// An alias has the same bit as the flag named on its right, so combining an alias with
        /// that flag changes nothing.
        /// </summary>
        FirstTextBoxControl = FirstTextBox,
        FirstOneToOneControl = FirstOneToOne,
        SecondOneToOneControl = SecondOneToOne,
        FirstOneToOneObjects = FirstOneToOne
    }

    /// <summary>
    /// A window of simple fields: text boxes, choice lists (one-to-one relations) and periods,
    /// each with its label, shown and enabled by VisibleControls / EnabledControls.
    /// </summary>
    public class GenericWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// Slot counts. The flag shifts and the three entries of _cOrdinals depend on these staying
        /// at their values.
        /// </summary>
        private const int _cTextBoxes = 3;
        private const int _cOneToOnes = 3;
        private const int _cPeriods = 2;
        /// <summary>
        /// Builds PropertyChanged names from a slot index. Index 1 with "TextBoxValue" gives
        /// "SecondTextBoxValue".
        /// </summary>
        private static readonly string[] _cOrdinals = { "First", "Second", "Third" };

        private readonly string[] _textBoxLabels = new string[_cTextBoxes];
        private readonly string[] _textBoxValues = { string.Empty, string.Empty, string.Empty };
        /// <summary>
        /// Every slot starts at 32767, the WinForms TextBox default limit, and SetTextBoxMaxLength
        /// restores it when given zero or a negative number.
        /// </summary>
        private readonly int[] _textBoxMaxLengths = { 32767, 32767, 32767 };
        private readonly string[] _oneToOneLabels = new string[_cOneToOnes];
        /// <summary>
        /// Each entry starts null, which is shown as an empty list. The view detects a new list by
        /// reference, so a change appears only when a different array is assigned.
        /// </summary>
        private readonly OneToOneRelationStruct[][] _oneToOneObjects = new OneToOneRelationStruct[_cOneToOnes][];
        /// <summary>
        /// Default structs until something is chosen. A null RelatedObject is treated as no
        /// selection by both manager and view.
        /// </summary>
        private readonly OneToOneRelationStruct[] _oneToOneSelectedObjects = new OneToOneRelationStruct[_cOneToOnes];
        private readonly Period[] _periods = { new Period(), new Period() };
        /// <summary>
        /// Both start as None, so nothing is shown or enabled until a caller sets them.
        /// </summary>
        private Controls4GenericWindowEnum _visibleControls;
        private Controls4GenericWindowEnum _enabledControls;

        /// <summary>
        /// Values of one period. The min and max dates bound only what the view displays, not what
        /// is stored.
        /// </summary>
        private class Period
        {
            public string Label;
            public DateTime StartMinDate = DateTimePicker.MinimumDateTime;
            public DateTime StartMaxDate = DateTimePicker.MaximumDateTime;
            public DateTime StartValue = DateTime.Today;
            public DateTime EndMinDate = DateTimePicker.MinimumDateTime;
            public DateTime EndMaxDate = DateTimePicker.MaximumDateTime;
            public DateTime EndValue = DateTime.Today;
            /// <summary>
            /// When false, the view disables both date pickers but keeps their values.
            /// </summary>
            public bool IsSpecified;
        }

        public GenericWindowManager()
        {
            Size = PresentationLayerHelper.cSecondaryWindowSmallSize;
        }

        #region Controls shown and enabled

        /// <summary>
        /// A clear bit hides the slot together with its label.
        /// </summary>
        public Controls4GenericWindowEnum VisibleControls
        {
            get { return _visibleControls; }
            set { _visibleControls = value; OnPropertyChanged(new PropertyChangedEventArgs("VisibleControls")); }
        }

        /// <summary>
        /// A clear bit disables a text box, a combo box or a whole period row, while the label
        /// stays enabled.
        /// </summary>
        public Controls4GenericWindowEnum EnabledControls
        {
            get { return _enabledControls; }
            set { _enabledControls = value; OnPropertyChanged(new PropertyChangedEventArgs("EnabledControls")); }
        }

        #endregion

        #region Text boxes

        /// <summary>
        /// Labels are stored as given, null included, and the view shows null as empty text.
        /// </summary>
        public string FirstTextBoxLabel { get { return _textBoxLabels[0]; } set { SetTextBoxLabel(0, value); } }
        public string SecondTextBoxLabel { get { return _textBoxLabels[1]; } set { SetTextBoxLabel(1, value); } }
        public string ThirdTextBoxLabel { get { return _textBoxLabels[2]; } set { SetTextBoxLabel(2, value); } }

        public string FirstTextBoxValue { get { return _textBoxValues[0]; } set { SetTextBoxValue(0, value); } }
        public string SecondTextBoxValue { get { return _textBoxValues[1]; } set { SetTextBoxValue(1, value); } }
        public string ThirdTextBoxValue { get { return _textBoxValues[2]; } set { SetTextBoxValue(2, value); } }

        public int FirstTextBoxMaxLength { get { return _textBoxMaxLengths[0]; } set { SetTextBoxMaxLength(0, value); } }
        public int SecondTextBoxMaxLength { get { return _textBoxMaxLengths[1]; } set { SetTextBoxMaxLength(1, value); } }
        public int ThirdTextBoxMaxLength { get { return _textBoxMaxLengths[2]; } set { SetTextBoxMaxLength(2, value); } }

        private void SetTextBoxLabel(int index, string value)
        {
            _textBoxLabels[index] = value;
            OnPropertyChanged(new PropertyChangedEventArgs(_cOrdinals[index] + "TextBoxLabel"));
        }

        private void SetTextBoxValue(int index, string value)
        {
            value = value ?? string.Empty;
            // Longer text is cut to the limit. For example, with a limit of 5, "abcdefg" is stored
            // as "abcde".
            if (value.Length > _textBoxMaxLengths[index])
            {
                value = value.Substring(0, _textBoxMaxLengths[index]);
            }
            // Setting the same text again raises nothing. This keeps the re-apply in
            // SetTextBoxMaxLength silent unless it actually truncates.
            if (_textBoxValues[index] != value)
            {
                _textBoxValues[index] = value;
                OnPropertyChanged(new PropertyChangedEventArgs(_cOrdinals[index] + "TextBoxValue"));
            }
        }

        private void SetTextBoxMaxLength(int index, int value)
        {
            _textBoxMaxLengths[index] = value > 0 ? value : 32767;
            OnPropertyChanged(new PropertyChangedEventArgs(_cOrdinals[index] + "TextBoxMaxLength"));
            // Re-applies the current text so a lowered limit truncates the stored value at once.
            // For example, lowering the limit from 10 to 3 turns "abcdef" into "abc" and raises a
            // value notice.
            SetTextBoxValue(index, _textBoxValues[index]);
        }

        #endregion

        #region Choice lists

        public string FirstOneToOneLabel { get { return _oneToOneLabels[0]; } set { SetOneToOneLabel(0, value); } }
        public string SecondOneToOneLabel { get { return _oneToOneLabels[1]; } set { SetOneToOneLabel(1, value); } }
        public string ThirdOneToOneLabel { get { return _oneToOneLabels[2]; } set { SetOneToOneLabel(2, value); } }

        public OneToOneRelationStruct[] FirstOneToOneObjects { get { return _oneToOneObjects[0]; } set { SetOneToOneObjects(0, value); } }
        public OneToOneRelationStruct[] SecondOneToOneObjects { get { return _oneToOneObjects[1]; } set { SetOneToOneObjects(1, value); } }
        public OneToOneRelationStruct[] ThirdOneToOneObjects { get { return _oneToOneObjects[2]; } set { SetOneToOneObjects(2, value); } }

        public OneToOneRelationStruct FirstOneToOneSelectedObject { get { return _oneToOneSelectedObjects[0]; } set { SetOneToOneSelectedObject(0, value); } }
        public OneToOneRelationStruct SecondOneToOneSelectedObject { get { return _oneToOneSelectedObjects[1]; } set { SetOneToOneSelectedObject(1, value); } }
        public OneToOneRelationStruct ThirdOneToOneSelectedObject { get { return _oneToOneSelectedObjects[2]; } set { SetOneToOneSelectedObject(2, value); } }

        private void SetOneToOneLabel(int index, string value)
        {
            _oneToOneLabels[index] = value;
            OnPropertyChanged(new PropertyChangedEventArgs(_cOrdinals[index] + "OneToOneLabel"));
        }

        private void SetOneToOneObjects(int index, OneToOneRelationStruct[] value)
        {
            _oneToOneObjects[index] = value;
            OnPropertyChanged(new PropertyChangedEventArgs(_cOrdinals[index] + "OneToOneObjects"));
            // A selection that is not in the new list is cleared.
            if (_oneToOneSelectedObjects[index].RelatedObject != null && IndexOf(value, _oneToOneSelectedObjects[index]) < 0)
            {
                // A default struct, whose RelatedObject is null, means no selection to both the
                // manager and the view.
                SetOneToOneSelectedObject(index, new OneToOneRelationStruct());
            }
        }

        private void SetOneToOneSelectedObject(int index, OneToOneRelationStruct value)
        {
            // A change is either a different RelatedObject or the same object with different
            // ToString text, which is the text the combo boxes display. Equal pairs raise nothing.
            if (!Equals(_oneToOneSelectedObjects[index].RelatedObject, value.RelatedObject) || !Equals(_oneToOneSelectedObjects[index].ToString(), value.ToString()))
            {
                _oneToOneSelectedObjects[index] = value;
                OnPropertyChanged(new PropertyChangedEventArgs(_cOrdinals[index] + "OneToOneSelectedObject"));
            }
        }

        /// <summary>
        /// Linear search comparing RelatedObject with object.Equals. Returns the first match, or -1
        /// for a null array or no match, and the view uses -1 to clear the combo box.
        /// </summary>
        private static int IndexOf(OneToOneRelationStruct[] objects, OneToOneRelationStruct item)
        {
            for (int i = 0; objects != null && i < objects.Length; i++)
            {
                if (Equals(objects[i].RelatedObject, item.RelatedObject))
                {
                    return i;
                }
            }
            return -1;
        }

        #endregion

        #region Periods

        /// <summary>
        /// Period labels raise a notice under their own property name.
        /// </summary>
        public string FirstPeriodLabel { get { return _periods[0].Label; } set { _periods[0].Label = value; OnPropertyChanged(new PropertyChangedEventArgs("FirstPeriodLabel")); } }
        public string SecondPeriodLabel { get { return _periods[1].Label; } set { _periods[1].Label = value; OnPropertyChanged(new PropertyChangedEventArgs("SecondPeriodLabel")); } }

        /// <summary>
        /// The other period properties each store the value unchecked and raise one combined
        /// notice, "FirstPeriod" or "SecondPeriod", rather than a notice named after the property.
        /// </summary>
        public DateTime FirstPeriodStartDatePickerMinDate { get { return _periods[0].StartMinDate; } set { _periods[0].StartMinDate = value; OnPeriodChanged(0); } }
        public DateTime FirstPeriodStartDatePickerMaxDate { get { return _periods[0].StartMaxDate; } set { _periods[0].StartMaxDate = value; OnPeriodChanged(0); } }
        public DateTime FirstPeriodStartDatePickerValue { get { return _periods[0].StartValue; } set { _periods[0].StartValue = value; OnPeriodChanged(0); } }
        public DateTime FirstPeriodEndDatePickerMinDate { get { return _periods[0].EndMinDate; } set { _periods[0].EndMinDate = value; OnPeriodChanged(0); } }
        public DateTime FirstPeriodEndDatePickerMaxDate { get { return _periods[0].EndMaxDate; } set { _periods[0].EndMaxDate = value; OnPeriodChanged(0); } }
        public DateTime FirstPeriodEndDatePickerValue { get { return _periods[0].EndValue; } set { _periods[0].EndValue = value; OnPeriodChanged(0); } }
        public bool FirstPeriodIsSpecified { get { return _periods[0].IsSpecified; } set { _periods[0].IsSpecified = value; OnPeriodChanged(0); } }

        public DateTime SecondPeriodStartDatePickerMinDate { get { return _periods[1].StartMinDate; } set { _periods[1].StartMinDate = value; OnPeriodChanged(1); } }
        public DateTime SecondPeriodStartDatePickerMaxDate { get { return _periods[1].StartMaxDate; } set { _periods[1].StartMaxDate = value; OnPeriodChanged(1); } }
        public DateTime SecondPeriodStartDatePickerValue { get { return _periods[1].StartValue; } set { _periods[1].StartValue = value; OnPeriodChanged(1); } }
        public DateTime SecondPeriodEndDatePickerMinDate { get { return _periods[1].EndMinDate; } set { _periods[1].EndMinDate = value; OnPeriodChanged(1); } }
        public DateTime SecondPeriodEndDatePickerMaxDate { get { return _periods[1].EndMaxDate; } set { _periods[1].EndMaxDate = value; OnPeriodChanged(1); } }
        public DateTime SecondPeriodEndDatePickerValue { get { return _periods[1].EndValue; } set { _periods[1].EndValue = value; OnPeriodChanged(1); } }
        public bool SecondPeriodIsSpecified { get { return _periods[1].IsSpecified; } set { _periods[1].IsSpecified = value; OnPeriodChanged(1); } }

        private void OnPeriodChanged(int index)
        {
            OnPropertyChanged(new PropertyChangedEventArgs(_cOrdinals[index] + "Period"));
        }

        #endregion

        public override Control CreateView()
        {
            return new GenericView(this);
        }

        /// <summary>
        /// A row per control: label and text box, combo box, or a period (specified, start, end).
        /// </summary>
        private class GenericView : UserControl
        {
            private readonly GenericWindowManager _manager;
            private readonly TableLayoutPanel _table = new TableLayoutPanel();
            private readonly Label[] _textLabels = new Label[_cTextBoxes];
            private readonly TextBox[] _textBoxes = new TextBox[_cTextBoxes];
            private readonly Label[] _oneLabels = new Label[_cOneToOnes];
            private readonly ComboBox[] _comboBoxes = new ComboBox[_cOneToOnes];
            /// <summary>
            /// The arrays last loaded into each combo box, compared by reference to decide when the
            /// items must be rebuilt.
            /// </summary>
            private readonly OneToOneRelationStruct[][] _shownObjects = new OneToOneRelationStruct[_cOneToOnes][];
            private readonly Label[] _periodLabels = new Label[_cPeriods];
            private readonly CheckBox[] _periodSpecified = new CheckBox[_cPeriods];
            private readonly DateTimePicker[] _periodStarts = new DateTimePicker[_cPeriods];
            private readonly DateTimePicker[] _periodEnds = new DateTimePicker[_cPeriods];
            /// <summary>
            /// True while RefreshFromManager fills the controls, so their change events do not
            /// write the same values back to the manager.
            /// </summary>
            private bool _refreshing;

            public GenericView(GenericWindowManager manager)
            {
                _manager = manager;
                _table.Dock = DockStyle.Fill;
                _table.ColumnCount = 2;
                // Lets every row be reached when the visible rows are taller than the window.
                _table.AutoScroll = true;
                _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35f));
                _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65f));
                for (int i = 0; i < _cTextBoxes; i++)
                {
                    // Copies the loop variable so each handler keeps its own slot. Capturing i
                    // would give every handler the final value, 3, and index past the arrays.
                    int index = i;
                    _textLabels[i] = NewLabel();
                    _textBoxes[i] = new TextBox();
                    _textBoxes[i].Dock = DockStyle.Fill;
                    _textBoxes[i].TextChanged += delegate
                    {
                        if (!_refreshing)
                        {
                            // Goes through the manager's setter, so truncation and the value
                            // notice apply to typed text as well.
                            _manager.SetTextBoxValue(index, _textBoxes[index].Text);
                        }
                    };
                    AddRow(_textLabels[i], _textBoxes[i]);
                }
                for (int i = 0; i < _cOneToOnes; i++)
                {
                    int index = i;
                    _oneLabels[i] = NewLabel();
                    _comboBoxes[i] = new ComboBox();
                    _comboBoxes[i].DropDownStyle = ComboBoxStyle.DropDownList;
                    _comboBoxes[i].Dock = DockStyle.Fill;
                    _comboBoxes[i].SelectedIndexChanged += delegate
                    {
                        if (!_refreshing)
                        {
                            // The combo's items were built from this same array in order, so the
                            // index maps straight back to its struct. An index of -1 or one out of
                            // range sets no selection.
                            OneToOneRelationStruct[] objects = _manager._oneToOneObjects[index];
                            int selected = _comboBoxes[index].SelectedIndex;
                            _manager.SetOneToOneSelectedObject(index, objects != null && selected >= 0 && selected < objects.Length ? objects[selected] : new OneToOneRelationStruct());
                        }
                    };
                    AddRow(_oneLabels[i], _comboBoxes[i]);
                }
                for (int i = 0; i < _cPeriods; i++)
                {
                    int index = i;
                    _periodLabels[i] = NewLabel();
                    FlowLayoutPanel panel = new FlowLayoutPanel();
                    panel.AutoSize = true;
                    panel.Dock = DockStyle.Fill;
                    _periodSpecified[i] = new CheckBox();
                    _periodSpecified[i].AutoSize = true;
                    _periodStarts[i] = new DateTimePicker();
                    _periodEnds[i] = new DateTimePicker();
                    _periodStarts[i].Format = DateTimePickerFormat.Short;
                    _periodEnds[i].Format = DateTimePickerFormat.Short;
                    DateBoxCalendar.ShowDays(_periodStarts[i]);
                    DateBoxCalendar.ShowDays(_periodEnds[i]);
                    _periodStarts[i].Width = 110;
                    _periodEnds[i].Width = 110;
                    // One handler serves the check box and both pickers. It writes all three
                    // values together and raises a single period notice.
                    EventHandler changed = delegate
                    {
                        if (!_refreshing)
                        {
                            // Writes the Period fields directly rather than through the
                            // properties, so one edit raises one notice instead of three.
                            Period period = _manager._periods[index];
                            period.IsSpecified = _periodSpecified[index].Checked;
                            // The time of day is dropped with .Date. Because all three fields are
                            // written, a date that the view clamped becomes the stored value at
                            // the next edit of this period.
                            period.StartValue = _periodStarts[index].Value.Date;
                            period.EndValue = _periodEnds[index].Value.Date;
                            _manager.OnPeriodChanged(index);
                        }
                    };
                    _periodSpecified[i].CheckedChanged += changed;
                    _periodStarts[i].ValueChanged += changed;
                    _periodEnds[i].ValueChanged += changed;
                    panel.Controls.Add(_periodSpecified[i]);
                    panel.Controls.Add(_periodStarts[i]);
                    panel.Controls.Add(_periodEnds[i]);
                    AddRow(_periodLabels[i], panel);
                }
                Controls.Add(_table);
                // Every row exists from the start, and RefreshFromManager only fills, hides and
                // enables them.
                RefreshFromManager();
                _manager.PropertyChanged += ManagerPropertyChanged;
            }

            private static Label NewLabel()
            {
                Label label = new Label();
                label.AutoSize = true;
                label.Anchor = AnchorStyles.Left;
                return label;
            }

            private void AddRow(Control label, Control control)
            {
                _table.RowCount++;
                _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                _table.Controls.Add(label, 0, _table.RowCount - 1);
                _table.Controls.Add(control, 1, _table.RowCount - 1);
            }

            private void ManagerPropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (!IsDisposed && !_refreshing)
                {
                    RefreshFromManager();
                }
            }

            private static DateTime Clamp(DateTime value, DateTime min, DateTime max)
            {
                // The manager's bounds are narrowed to what DateTimePicker accepts. Crossed
                // bounds, with max before min, fall back to the picker maximum, so a value before
                // min is then raised to min.
                if (min < DateTimePicker.MinimumDateTime) min = DateTimePicker.MinimumDateTime;
                if (max > DateTimePicker.MaximumDateTime || max < min) max = DateTimePicker.MaximumDateTime;
                return value < min ? min : value > max ? max : value;
            }

            private void RefreshFromManager()
            {
                _refreshing = true;
                try
                {
                    Controls4GenericWindowEnum visible = _manager.VisibleControls;
                    Controls4GenericWindowEnum enabled = _manager.EnabledControls;
                    for (int i = 0; i < _cTextBoxes; i++)
                    {
                        // Slot i's bit is the first flag shifted left by i. For i = 2 this is 1 <<
                        // 2 = 4, ThirdTextBox.
                        Controls4GenericWindowEnum flag = (Controls4GenericWindowEnum)((int)Controls4GenericWindowEnum.FirstTextBox << i);
                        _textLabels[i].Text = _manager._textBoxLabels[i] ?? string.Empty;
                        _textBoxes[i].MaxLength = _manager._textBoxMaxLengths[i];
                        // Text is assigned only when it differs, so a refresh that follows typing
                        // leaves the box and its caret untouched.
                        if (_textBoxes[i].Text != _manager._textBoxValues[i])
                        {
                            _textBoxes[i].Text = _manager._textBoxValues[i];
                        }
                        // The label and box are shown or hidden together, while disabling affects
                        // only the box.
                        _textLabels[i].Visible = _textBoxes[i].Visible = (visible & flag) != 0;
                        _textBoxes[i].Enabled = (enabled & flag) != 0;
                    }
                    for (int i = 0; i < _cOneToOnes; i++)
                    {
                        Controls4GenericWindowEnum flag = (Controls4GenericWindowEnum)((int)Controls4GenericWindowEnum.FirstOneToOne << i);
                        _oneLabels[i].Text = _manager._oneToOneLabels[i] ?? string.Empty;
                        OneToOneRelationStruct[] objects = _manager._oneToOneObjects[i];
                        // Items are rebuilt only for a new array. The same array with changed
                        // contents keeps the old items.
                        if (!ReferenceEquals(objects, _shownObjects[i]))
                        {
                            _shownObjects[i] = objects;
                            _comboBoxes[i].Items.Clear();
                            for (int j = 0; objects != null && j < objects.Length; j++)
                            {
                                // Items hold only the display text, and the struct is found again
                                // by index in the manager's array.
                                _comboBoxes[i].Items.Add(objects[j].ToString());
                            }
                        }
                        // Set on every refresh. -1 clears the combo box when the selection is not
                        // in the list.
                        _comboBoxes[i].SelectedIndex = IndexOf(objects, _manager._oneToOneSelectedObjects[i]);
                        _oneLabels[i].Visible = _comboBoxes[i].Visible = (visible & flag) != 0;
                        _comboBoxes[i].Enabled = (enabled & flag) != 0;
                    }
                    for (int i = 0; i < _cPeriods; i++)
                    {
                        Controls4GenericWindowEnum flag = (Controls4GenericWindowEnum)((int)Controls4GenericWindowEnum.FirstPeriod << i);
                        Period period = _manager._periods[i];
                        _periodLabels[i].Text = period.Label ?? string.Empty;
                        _periodSpecified[i].Checked = period.IsSpecified;
                        // The manager's min and max dates act only here. The pickers keep their
                        // wide default ranges, and only the displayed value is clamped, while the
                        // stored value stays as it is.
                        _periodStarts[i].Value = Clamp(period.StartValue, period.StartMinDate, period.StartMaxDate);
                        _periodEnds[i].Value = Clamp(period.EndValue, period.EndMinDate, period.EndMaxDate);
                        // The check box's parent is the row's flow panel, so hiding or disabling
                        // it covers the check box and both pickers at once.
                        _periodLabels[i].Visible = _periodSpecified[i].Parent.Visible = (visible & flag) != 0;
                        _periodSpecified[i].Parent.Enabled = (enabled & flag) != 0;
                        // In an enabled row the pickers follow IsSpecified. In a disabled row all
                        // three controls stay disabled through their panel.
                        _periodStarts[i].Enabled = _periodEnds[i].Enabled = period.IsSpecified;
                    }
                }
                finally
                {
                    _refreshing = false;
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Removes the manager's only link to this view, so a disposed view is no
                    // longer refreshed.
                    _manager.PropertyChanged -= ManagerPropertyChanged;
                }
                base.Dispose(disposing);
            }
        }
    }
}
