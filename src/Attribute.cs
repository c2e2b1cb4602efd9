/*
 * Holds one answer of the additional data window together with what it answers for: an attribute
 * type plus a product operation with its quantity indexes, a payment operation or a B2B customer.
 * CreateControl builds the input that suits the type. From then on, user edits reach the value
 * through SetFromControl and values set in code reach the input through ShowValue, with a flag
 * keeping the second from echoing into the first. ValueIsValid checks the value against the type's
 * limits. FinishProcess, also called by Dispose, releases the input but keeps the value, so a
 * later CreateControl can build it again.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using Torvozo.CashDeskServices;
using Torvozo.Services;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// One answer that the additional data window asks for: the attribute type, the operation it
    /// belongs to, the value entered and the control that enters it.
    /// </summary>
    internal class Attribute : IDisposable
    {
        #region Fields

        private readonly Context _context;
        private readonly AdditionalDataWindowManager _windowManager;
        private object _value;
        private Control _control;
        /// <summary>
        /// Wraps _control when the type has a name to show; it stays null for check boxes and
        /// nameless types.
        /// </summary>
        private LabelledInput _labelled;

        #endregion

        #region c'tor

        public Attribute(Context context, AdditionalDataWindowManager windowManager, AttributeTypeView attributeTypeView)
        {
            _context = context;
            _windowManager = windowManager;
            AttributeTypeView = attributeTypeView;
            FirstPresentation = true;
            // The value starts as the type's default, or null without a type; no control exists
            // yet, so nothing is shown.
            _value = attributeTypeView != null ? attributeTypeView.DefaultValue : null;
        }

        public Attribute(Context context, AdditionalDataWindowManager windowManager, ProductOperationView productOperationView, AttributeTypeView attributeTypeView,
            int quantity, int indexQuantity, int additionalProductQuantity, int indexAdditionalProductQuantity)
            : this(context, windowManager, attributeTypeView)
        {
            ProductOperationView = productOperationView;
            Quantity = quantity;
            IndexQuantity = indexQuantity;
            AdditionalProductQuantity = additionalProductQuantity;
            IndexAdditionalProductQuantity = indexAdditionalProductQuantity;
        }

        public Attribute(Context context, AdditionalDataWindowManager windowManager, PaymentOperationView paymentOperationView, AttributeTypeView attributeTypeView)
            : this(context, windowManager, attributeTypeView)
        {
            PaymentOperationView = paymentOperationView;
        }

        public Attribute(Context context, AdditionalDataWindowManager windowManager, B2BCustomerView b2bCustomerView, AttributeTypeView attributeTypeView)
            : this(context, windowManager, attributeTypeView)
        {
            B2BCustomerView = b2bCustomerView;
        }

        #endregion

        #region Properties

        public AttributeTypeView AttributeTypeView { get; private set; }
        public ProductOperationView ProductOperationView { get; private set; }
        public PaymentOperationView PaymentOperationView { get; private set; }
        public B2BCustomerView B2BCustomerView { get; private set; }
        public int Quantity { get; private set; }
        public int IndexQuantity { get; private set; }
        public int AdditionalProductQuantity { get; private set; }
        public int IndexAdditionalProductQuantity { get; private set; }

        public bool ControlMustBeShow { get; set; }
        public bool ApplyToAll { get; set; }
        public bool ValueSkipped { get; set; }
        public bool Modified { get; set; }
        public bool FirstPresentation { get; set; }

        public Control Control
        {
            // The labelled wrapper when there is one, otherwise the bare input; null before
            // CreateControl and after FinishProcess.
            get { return (Control)_labelled ?? _control; }
        }

        public bool ExistDefaultValue
        {
            get { return AttributeTypeView != null && AttributeTypeView.DefaultValue != null; }
        }

        /// <summary>
        /// The value entered; setting it shows it in the control.
        /// </summary>
        public object Value
        {
            get { return _value; }
            set
            {
                _value = value;
                ShowValue();
            }
        }

        public string FormatedValue
        {
            get
            {
                // Null gives empty, a list item its StringRepresentation, a date its short date,
                // anything else the current culture's text, e.g. decimal 3.5 gives "3,5" under a
                // culture with a decimal comma.
                if (_value == null)
                {
                    return String.Empty;
                }
                if (_value is ListItemView)
                {
                    return ((ListItemView)_value).StringRepresentation;
                }
                if (_value is DateTime)
                {
                    return ((DateTime)_value).ToShortDateString();
                }
                return Convert.ToString(_value, CultureInfo.CurrentCulture);
            }
            set
            {
                // The text is stored as it is, without parsing, so a numeric attribute may then
                // hold a string; ValueIsValid parses it again.
                _value = value;
                ShowValue();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Creates the control that matches the attribute type, showing the current value.
        /// </summary>
        public void CreateControl()
        {
            // Repeated calls keep the existing input and its handlers.
            if (_control != null)
            {
                return;
            }
            AttributeTypeView type = AttributeTypeView;
            if (type is ListAttributeTypeView)
            {
                ListAttributeTypeView listType = (ListAttributeTypeView)type;
                ListBox listBox = new ListBox();
                // List items are shown by their StringRepresentation property.
                listBox.DisplayMember = "StringRepresentation";
                if (listType.List != null)
                {
                    listBox.Items.AddRange(listType.List);
                }
                listBox.SelectedIndexChanged += delegate { SetFromControl(listBox.SelectedItem); };
                _control = listBox;
            }
            else if (type is BooleanAttributeTypeView)
            {
                CheckBox checkBox = new CheckBox();
                checkBox.Text = type.StringRepresentation;
                checkBox.CheckedChanged += delegate { SetFromControl(checkBox.Checked); };
                _control = checkBox;
            }
            else if (type is DateAttributeTypeView)
            {
                DateTimePicker picker = new DateTimePicker();
                // A blank custom format, in effect while Format is Custom, keeps the box empty
                // until a date is known.
                picker.CustomFormat = " ";
                picker.Value = DateTime.Today;
                // Once a date is picked, the long format replaces the blank one.
                picker.ValueChanged += delegate { SetFromControl(picker.Value); picker.Format = DateTimePickerFormat.Long; };
                // The calendar of an empty box opens on the day the picker holds: opening it takes that day.
                picker.DropDown += delegate
                {
                    if (!(_value is DateTime))
                    {
                        SetFromControl(picker.Value);
                        picker.Format = DateTimePickerFormat.Long;
                    }
                };
                _control = picker;
            }
            else
            {
                TextBox textBox = new TextBox();
                textBox.Multiline = type is MultilineStringAttributeTypeView;
                // Each edit is parsed at once, so for numeric types Value becomes a decimal
                // whenever the text reads as one.
                textBox.TextChanged += delegate { SetFromControl(ParseText(textBox.Text)); };
                _control = textBox;
            }
            _control.Dock = DockStyle.Fill;
            _control.Font = new Font(FontFamily.GenericSansSerif, 12f);
            // A check box already shows the type's name as its own text, so it gets no label;
            // neither does an input whose type has no name.
            if (!(_control is CheckBox) && !string.IsNullOrEmpty(type.StringRepresentation))
            {
                _labelled = new LabelledInput(type.StringRepresentation, _control);
            }
            // Puts the current value, often the default, into the new input; the guard in
            // ShowValue keeps this from marking the attribute as modified.
            ShowValue();
        }

        /// <summary>
        /// Tells whether the value fits the rules of the attribute type.
        /// </summary>
        public bool ValueIsValid()
        {
            AttributeTypeView type = AttributeTypeView;
            // A missing type, a null value or a skipped value counts as valid; this method checks
            // form, not presence.
            if (type == null || _value == null || ValueSkipped)
            {
                return true;
            }
            if (type is NumericAttributeTypeView)
            {
                NumericAttributeTypeView numericType = (NumericAttributeTypeView)type;
                decimal number;
                // The value is read back through its text so that a decimal and a typed string are
                // checked alike, e.g. with MinValue 1 and MaxValue 10, "12" parses to 12 and
                // fails, and "abc" fails to parse.
                if (!decimal.TryParse(Convert.ToString(_value, CultureInfo.CurrentCulture), NumberStyles.Number, CultureInfo.CurrentCulture, out number))
                {
                    return false;
                }
                return (numericType.MinValue == null || number >= Convert.ToDecimal(numericType.MinValue))
                    && (numericType.MaxValue == null || number <= Convert.ToDecimal(numericType.MaxValue));
            }
            if (type is ListAttributeTypeView)
            {
                ListAttributeTypeView listType = (ListAttributeTypeView)type;
                // A choice from the list always passes; any other value passes only when the type
                // allows values outside the list.
                return _value is ListItemView || listType.ValueOutsideListAuthorized;
            }
            // Tested before the plain string case: if a type is both, this order makes sure its
            // expression is applied too.
            if (type is RegularStringAttributeTypeView)
            {
                RegularStringAttributeTypeView regularType = (RegularStringAttributeTypeView)type;
                // Regex.IsMatch accepts a match anywhere in the text unless the expression itself
                // anchors to start and end.
                return IsLengthValid(regularType.MinLength, regularType.MaxLength)
                    && (String.IsNullOrEmpty(regularType.Expression) || Regex.IsMatch(FormatedValue, regularType.Expression));
            }
            if (type is StringAttributeTypeView)
            {
                StringAttributeTypeView stringType = (StringAttributeTypeView)type;
                return IsLengthValid(stringType.MinLength, stringType.MaxLength);
            }
            return true;
        }

        /// <summary>
        /// Ends the capture: the control is released; the value stays.
        /// </summary>
        public void FinishProcess()
        {
            if (_labelled != null)
            {
                _labelled.Dispose();
                _labelled = null;
            }
            // Both references are cleared, so Control reads null and a later CreateControl builds
            // a fresh input.
            if (_control != null)
            {
                _control.Dispose();
                _control = null;
            }
        }

        public void Dispose()
        {
            // Dispose does what FinishProcess does; the value and flags stay readable afterwards.
            FinishProcess();
        }

        private bool IsLengthValid(int minLength, int maxLength)
        {
            int length = FormatedValue.Length;
            // A MaxLength of zero or less means no upper limit, e.g. MinLength 2 with MaxLength 0
            // accepts "abc" and rejects "a".
            return length >= minLength && (maxLength <= 0 || length <= maxLength);
        }

        private object ParseText(string text)
        {
            if (AttributeTypeView is NumericAttributeTypeView)
            {
                decimal number;
                // Text that does not read as a number is kept as a string, so ValueIsValid rejects
                // it later, e.g. "12a" stays text.
                return decimal.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out number) ? (object)number : text;
            }
            return text;
        }

        private bool _showingValue;

        private void SetFromControl(object value)
        {
            // Changes the input raises while ShowValue writes to it are not user edits and are
            // ignored.
            if (_showingValue)
            {
                return;
            }
            _value = value;
            // A user edit undoes an earlier skip and marks the attribute as modified.
            ValueSkipped = false;
            Modified = true;
        }

        private void ShowValue()
        {
            // Before CreateControl or after FinishProcess only the stored value changes.
            if (_control == null)
            {
                return;
            }
            _showingValue = true;
            try
            {
                if (_control is ListBox)
                {
                    ListBox listBox = (ListBox)_control;
                    // The value may be a list item or just an item's id; either way the item with
                    // the same Id is selected, and no match clears the selection.
                    string id = _value is ListItemView ? ((ListItemView)_value).Id : Convert.ToString(_value);
                    listBox.SelectedItem = listBox.Items.Cast<ListItemView>().FirstOrDefault(item => item.Id == id);
                }
                else if (_control is CheckBox)
                {
                    ((CheckBox)_control).Checked = _value is bool && (bool)_value;
                }
                else if (_control is DateTimePicker)
                {
                    // A date not given yet shows an empty box (its custom format is a blank).
                    ((DateTimePicker)_control).Format = _value is DateTime ? DateTimePickerFormat.Long : DateTimePickerFormat.Custom;
                    // Only a real date is copied into the picker; otherwise it keeps its last date
                    // hidden behind the blank format.
                    if (_value is DateTime)
                    {
                        ((DateTimePicker)_control).Value = (DateTime)_value;
                    }
                }
                else
                {
                    // Text boxes show FormatedValue; the TextChanged this raises is ignored
                    // because of the guard.
                    _control.Text = FormatedValue;
                }
            }
            finally
            {
                _showingValue = false;
            }
        }

        #endregion

        /// <summary>
        /// The input with the attribute's name above it; typing and clicks in the input count as its own.
        /// </summary>
        private sealed class LabelledInput : UserControl
        {
            private readonly Control _input;

            /// <summary>
            /// The input is added before the label so that WinForms docks the label first at the
            /// top and the input fills the space below it.
            /// </summary>
            public LabelledInput(string name, Control input)
            {
                _input = input;
                Label label = new Label();
                label.Text = name;
                label.Dock = DockStyle.Top;
                label.Height = 24;
                Controls.Add(input);
                Controls.Add(label);
                // A key counts once the input has taken it (a text box takes the typed character after its KeyPress).
                KeyPressEventArgs typed = null;
                // Only the latest KeyPress is kept; it is raised once on KeyUp and then cleared,
                // so a key with no KeyPress raises nothing.
                input.KeyPress += delegate(object sender, KeyPressEventArgs e) { typed = e; };
                input.KeyUp += delegate
                {
                    if (typed != null)
                    {
                        OnKeyPress(typed);
                        typed = null;
                    }
                };
                // Clicks in the input are raised as clicks of the wrapper, so handlers attached to
                // Control see them.
                input.Click += delegate { OnClick(EventArgs.Empty); };
                // A choice in a list counts as a click once it is the answer (Mono clicks before it selects).
                if (input is ListBox)
                {
                    ((ListBox)input).SelectedIndexChanged += delegate { OnClick(EventArgs.Empty); };
                }
            }

            protected override void OnGotFocus(EventArgs e)
            {
                base.OnGotFocus(e);
                // Focus given to the wrapper moves on to the input, so typing goes straight into
                // it.
                _input.Focus();
            }
        }
    }
}
