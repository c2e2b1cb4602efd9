/*
 * Builds a filter form from the attribute types the shift service returns, keeping one value per
 * type id. The constructor reads Login and Shift from the context by reflection, asks for the
 * first types and merges them. Each editor change goes through SetValue, which stores the value,
 * sends it to the service and merges the types it answers. Merge replaces or appends types by id,
 * resets their values to defaults and raises AttributeTypes, on which the nested view rebuilds its
 * editors. Attributes then builds one AttributeView per known type from the stored values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using LoginView = Torvozo.CashDeskServices.LoginView;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// A shift-history filter shown from its attribute types (ShiftServiceManager.GetShiftFilterAttributeTypes):
    /// one editor per type (list, yes/no, number, date, text). Each change is sent with SetShiftFilterAttribute
    /// and the types it answers replace the former ones; Attributes holds the values chosen.
    /// The context is the program's call context (its Login and Shift are read).
    /// </summary>
    public class AttributeFilterWindowManager : SecondaryWindowManager
    {
        private readonly LoginView _login;
        private readonly ShiftView _shift;
        private readonly FilterView _filter;
        private readonly List<AttributeTypeView> _attributeTypes = new List<AttributeTypeView>();
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public AttributeFilterWindowManager(object context, FilterView filter)
        {
            // A context lacking the property, or holding another type there, gives null, which is
            // passed on to the service as it is.
            _login = ContextValue(context, "Login") as LoginView;
            _shift = ContextValue(context, "Shift") as ShiftView;
            _filter = filter;
            // A null filter or an empty StringRepresentation gives the fixed title.
            TitleText = filter != null && !string.IsNullOrEmpty(filter.StringRepresentation) ? filter.StringRepresentation : "Filter";
            Size = new System.Drawing.Size(460, 300);
            ValidationView touchRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            UseTouchScreenExtension = touchRight == null || touchRight.Value;
            Merge(ShiftServiceManager.MyInstance.GetShiftFilterAttributeTypes(_login, _shift, _filter));
            DialogResult = DialogResult.Cancel;
        }

        internal static object ContextValue(object context, string name)
        {
            // GetProperty with a name alone finds only public properties; a null context or an
            // unknown name gives null.
            PropertyInfo property = context == null ? null : context.GetType().GetProperty(name);
            return property == null ? null : property.GetValue(context, null);
        }

        /// <summary>The attribute types of the filter as the service last gave them.</summary>
        internal AttributeTypeView[] AttributeTypes
        {
            // A copy is returned, so a caller looping over it is not affected by a Merge during
            // the loop.
            get { return _attributeTypes.ToArray(); }
        }

        /// <summary>The values chosen, one per attribute type.</summary>
        public AttributeView[] Attributes
        {
            get
            {
                List<AttributeView> attributes = new List<AttributeView>();
                foreach (AttributeTypeView type in _attributeTypes)
                {
                    AttributeView attribute = new AttributeView();
                    attribute.AttributeTypeId = type.Id;
                    // A type with no stored value yields null.
                    attribute.Value = GetValue(type.Id);
                    attributes.Add(attribute);
                }
                return attributes.ToArray();
            }
        }

        internal object GetValue(string attributeTypeId)
        {
            object value;
            // A null id returns null before reaching the dictionary, whose lookup would throw on a
            // null key.
            return attributeTypeId != null && _values.TryGetValue(attributeTypeId, out value) ? value : null;
        }

        /// <summary>Takes the value of one attribute type and sends it to the service.</summary>
        internal void SetValue(string attributeTypeId, object value)
        {
            // object.Equals compares boxed values, so setting the same decimal, date or text again
            // sends nothing to the service.
            if (attributeTypeId == null || object.Equals(GetValue(attributeTypeId), value))
            {
                return;
            }
            // The value is stored before the service call, so GetValue reports it even when the
            // service answers no types.
            _values[attributeTypeId] = value;
            AttributeView attribute = new AttributeView();
            attribute.AttributeTypeId = attributeTypeId;
            attribute.Value = value;
            // Merge resets the value of every type in the answer to its default, including this
            // type if the service returns it.
            Merge(ShiftServiceManager.MyInstance.SetShiftFilterAttribute(_login, _shift, _filter, attribute));
        }

        private void Merge(AttributeTypeView[] types)
        {
            // A null or empty answer changes nothing and raises no event, so the view is not
            // rebuilt.
            if (types == null || types.Length == 0)
            {
                return;
            }
            foreach (AttributeTypeView type in types)
            {
                if (type == null)
                {
                    continue;
                }
                // A known id is replaced in place, keeping its row position; a new id is appended
                // at the end.
                int index = _attributeTypes.FindIndex(t => t.Id == type.Id);
                if (index >= 0)
                {
                    _attributeTypes[index] = type;
                }
                else
                {
                    _attributeTypes.Add(type);
                }
                _values[type.Id] = DefaultOf(type);
            }
            // A single event is raised for the whole batch, after all types are merged.
            OnPropertyChanged(new PropertyChangedEventArgs("AttributeTypes"));
        }

        private static object DefaultOf(AttributeTypeView type)
        {
            ListAttributeTypeView list = type as ListAttributeTypeView;
            if (list != null)
            {
                if (list.List != null && type.DefaultValue != null)
                {
                    // A list default may be a view object, matched by its Id, or any other value,
                    // matched by its text; for example a default of 7 matches the item whose Id is
                    // "7".
                    string id = type.DefaultValue is BaseView ? ((BaseView)type.DefaultValue).Id : type.DefaultValue.ToString();
                    foreach (ListItemView item in list.List)
                    {
                        if (item != null && item.Id == id)
                        {
                            return item;
                        }
                    }
                }
                // No list, no default or no matching item leaves nothing selected.
                return null;
            }
            if (type is BooleanAttributeTypeView)
            {
                return type.DefaultValue is bool ? type.DefaultValue : false;
            }
            if (type is NumericAttributeTypeView)
            {
                // Example: no default and MinValue 5 gives 5; no default and MinValue -3 gives 0.
                return type.DefaultValue != null ? Convert.ToDecimal(type.DefaultValue) : ((NumericAttributeTypeView)type).MinValue > 0 ? ((NumericAttributeTypeView)type).MinValue : 0m;
            }
            if (type is DateAttributeTypeView)
            {
                return type.DefaultValue is DateTime ? type.DefaultValue : DateTime.Today;
            }
            // Text and other types keep their default as it is, null included.
            return type.DefaultValue;
        }

        public override Control CreateView()
        {
            return new AttributeFilterView(this);
        }

        /// <summary>One editor per attribute type, rebuilt when the types change.</summary>
        private sealed class AttributeFilterView : UserControl
        {
            private readonly AttributeFilterWindowManager _manager;
            private readonly TableLayoutPanel _table = new TableLayoutPanel();
            /// <summary>
            /// While _building is true, Set ignores editor events, so filling the table sends
            /// nothing to the service.
            /// </summary>
            private bool _building;

            public AttributeFilterView(AttributeFilterWindowManager manager)
            {
                _manager = manager;
                _table.Dock = DockStyle.Fill;
                _table.ColumnCount = 2;
                _table.AutoScroll = true;
                _table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                _table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
                Controls.Add(_table);
                Build();
                // The handler is subscribed after the first build; Dispose removes it again.
                _manager.PropertyChanged += Manager_PropertyChanged;
            }

            private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
            {
                if (e.PropertyName == "AttributeTypes" && !IsDisposed)
                {
                    // Later: the editor whose change brought the new types is still in its event.
                    if (IsHandleCreated)
                    {
                        BeginInvoke(new MethodInvoker(Build));
                    }
                    else
                    {
                        // Without a window handle BeginInvoke cannot be used, so the table is
                        // rebuilt at once.
                        Build();
                    }
                }
            }

            private void Build()
            {
                _building = true;
                _table.SuspendLayout();
                // The table is emptied and refilled from the current types; each editor reads its
                // value from the manager, so a rebuild also shows values reset by Merge.
                _table.Controls.Clear();
                _table.RowStyles.Clear();
                _table.RowCount = 0;
                foreach (AttributeTypeView type in _manager.AttributeTypes)
                {
                    Control editor = Editor(type);
                    editor.Dock = DockStyle.Fill;
                    // A type flagged ReadOnly shows its value in a disabled editor.
                    editor.Enabled = (type.AttributeValueRestrictions & AttributeValueRestrictionsEnum.ReadOnly) == 0;
                    Label label = new Label();
                    label.Text = type.StringRepresentation;
                    label.AutoSize = true;
                    label.Anchor = AnchorStyles.Left;
                    // RowCount grows by one per type; the label goes in column 0 and the editor in
                    // column 1.
                    int row = _table.RowCount++;
                    _table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    _table.Controls.Add(label, 0, row);
                    _table.Controls.Add(editor, 1, row);
                }
                _table.ResumeLayout();
                _building = false;
            }

            private void Set(string id, object value)
            {
                if (!_building)
                {
                    _manager.SetValue(id, value);
                }
            }

            private Control Editor(AttributeTypeView type)
            {
                object value = _manager.GetValue(type.Id);
                ListAttributeTypeView list = type as ListAttributeTypeView;
                if (list != null)
                {
                    ComboBox combo = new ComboBox();
                    combo.DropDownStyle = ComboBoxStyle.DropDownList;
                    combo.DisplayMember = "StringRepresentation";
                    if (list.List != null)
                    {
                        combo.Items.AddRange(list.List);
                    }
                    // The stored item is one of list.List's own objects (see DefaultOf), so it is
                    // found among the combo's items; null leaves nothing selected.
                    combo.SelectedItem = value;
                    combo.SelectedIndexChanged += delegate { Set(type.Id, combo.SelectedItem); };
                    return combo;
                }
                if (type is BooleanAttributeTypeView)
                {
                    CheckBox box = new CheckBox();
                    // Only a stored true ticks the box; any other value leaves it clear.
                    box.Checked = value is bool && (bool)value;
                    box.CheckedChanged += delegate { Set(type.Id, box.Checked); };
                    return box;
                }
                NumericAttributeTypeView numeric = type as NumericAttributeTypeView;
                if (numeric != null)
                {
                    NumericUpDown number = new NumericUpDown();
                    // Limits apply only when MaxValue exceeds MinValue; for example both at 0
                    // gives a box from 0 to 1000000000.
                    bool bounded = numeric.MaxValue > numeric.MinValue;
                    number.Minimum = bounded ? numeric.MinValue : 0m;
                    number.Maximum = bounded ? numeric.MaxValue : 1000000000m;
                    // Integer types show whole numbers; every other numeric type shows two
                    // decimals.
                    number.DecimalPlaces = numeric.NumericType == NumericAttributeTypeEnum.Integer ? 0 : 2;
                    decimal current = value != null ? Convert.ToDecimal(value) : 0m;
                    // The stored value is clamped because NumericUpDown.Value throws outside its
                    // range.
                    number.Value = Math.Max(number.Minimum, Math.Min(number.Maximum, current));
                    number.ValueChanged += delegate { Set(type.Id, number.Value); };
                    return number;
                }
                DateAttributeTypeView date = type as DateAttributeTypeView;
                if (date != null)
                {
                    DateTimePicker picker = new DateTimePicker();
                    DateBoxCalendar.ShowDays(picker);
                    // the limits are kept here, not as MinDate/MaxDate: Mono's picker throws where a key or its calendar's arrow leaves them
                    bool limited = date.MinValue > DateTimePicker.MinimumDateTime && date.MinValue < date.MaxValue;
                    DateTime low = limited ? date.MinValue : DateTimePicker.MinimumDateTime;
                    DateTime high = limited && date.MaxValue < DateTimePicker.MaximumDateTime ? date.MaxValue : DateTimePicker.MaximumDateTime;
                    DateTime current = value is DateTime ? (DateTime)value : DateTime.Today;
                    picker.Value = current < low ? low : (current > high ? high : current);
                    picker.ValueChanged += delegate
                    {
                        // Example: with limits from the 1st to the 31st of a month, picking the
                        // 3rd of the next month sends the 31st.
                        DateTime chosen = picker.Value < low ? low : (picker.Value > high ? high : picker.Value);
                        Set(type.Id, chosen);
                        // Writing the value back raises ValueChanged again; the second pass finds
                        // the same value, and SetValue returns without calling the service.
                        picker.Value = chosen;
                    };
                    return picker;
                }
                TextBox text = new TextBox();
                StringAttributeTypeView stringType = type as StringAttributeTypeView;
                if (stringType != null && stringType.MaxLength > 0)
                {
                    text.MaxLength = stringType.MaxLength;
                }
                text.Text = value == null ? string.Empty : value.ToString();
                // Text is sent only when the box loses focus, not on each keystroke.
                text.Leave += delegate { Set(type.Id, text.Text); };
                return text;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Unhooking here keeps the manager from rebuilding a disposed view and from
                    // holding a reference to it.
                    _manager.PropertyChanged -= Manager_PropertyChanged;
                }
                base.Dispose(disposing);
            }
        }
    }
}
