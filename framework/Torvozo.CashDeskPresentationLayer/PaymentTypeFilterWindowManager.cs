/*
 * Holds the state of a shift-history payment filter shown as property rows: three choice lists
 * with their selected items, an amount that an any-amount flag can switch off, a read-only amount
 * text, and a flag set saying which rows may be edited. The lists and EnabledControls are set from
 * outside; the view only reads them. Every setter raises PropertyChanged, which makes the view
 * re-read all rows, so changing IndifferentAmount also re-evaluates whether the amount box is
 * enabled.
 */
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The payment filter of the shift history: a payment type, an amount (or any amount) and a payment
    /// attribute with its value. Each change is raised under the property's name.
    /// </summary>
    public class PaymentTypeFilterWindowManager : SecondaryWindowManager
    {
        private OneToOneRelationStruct[] _paymentTypes;
        private OneToOneRelationStruct[] _attributes;
        private OneToOneRelationStruct[] _attributeValues;
        private OneToOneRelationStruct _selectedPaymentType;
        private OneToOneRelationStruct _selectedAttribute;
        private OneToOneRelationStruct _selectedAttributeValue;
        private bool _indifferentAmount;
        private decimal _amount;
        private string _amountLabel = string.Empty;
        /// <summary>
        /// Starts at zero, so every editable row is disabled until at least one flag is set.
        /// </summary>
        private Controls4PaymentTypeFilterWindowEnum _enabledControls;

        public PaymentTypeFilterWindowManager()
        {
            TitleText = "Payment filter";
            Size = new System.Drawing.Size(480, 340);
        }

        public OneToOneRelationStruct[] PaymentTypes
        {
            get { return _paymentTypes; }
            // There is no equality check here: assigning the same array still raises the event, so
            // the view re-reads its items.
            set { _paymentTypes = value; OnPropertyChanged(new PropertyChangedEventArgs("PaymentTypes")); }
        }

        public OneToOneRelationStruct[] Attributes
        {
            get { return _attributes; }
            set { _attributes = value; OnPropertyChanged(new PropertyChangedEventArgs("Attributes")); }
        }

        public OneToOneRelationStruct[] AttributeValues
        {
            get { return _attributeValues; }
            set { _attributeValues = value; OnPropertyChanged(new PropertyChangedEventArgs("AttributeValues")); }
        }

        public OneToOneRelationStruct SelectedPaymentType
        {
            get { return _selectedPaymentType; }
            set
            {
                // Struct equality decides whether the event is raised, so picking an item equal to
                // the current one is silent.
                if (!_selectedPaymentType.Equals(value))
                {
                    _selectedPaymentType = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedPaymentType"));
                }
            }
        }

        public OneToOneRelationStruct SelectedAttribute
        {
            get { return _selectedAttribute; }
            set
            {
                if (!_selectedAttribute.Equals(value))
                {
                    _selectedAttribute = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedAttribute"));
                }
            }
        }

        public OneToOneRelationStruct SelectedAttributeValue
        {
            get { return _selectedAttributeValue; }
            set
            {
                if (!_selectedAttributeValue.Equals(value))
                {
                    _selectedAttributeValue = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedAttributeValue"));
                }
            }
        }

        public bool IndifferentAmount
        {
            get { return _indifferentAmount; }
            set
            {
                if (_indifferentAmount != value)
                {
                    _indifferentAmount = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IndifferentAmount"));
                }
            }
        }

        public decimal Amount
        {
            get { return _amount; }
            set
            {
                if (_amount != value)
                {
                    _amount = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Amount"));
                }
            }
        }

        /// <summary>The amount as the main currency shows it.</summary>
        public string AmountLabel
        {
            get { return _amountLabel; }
            // Null becomes an empty string, and the event is raised on every assignment.
            set { _amountLabel = value ?? string.Empty; OnPropertyChanged(new PropertyChangedEventArgs("AmountLabel")); }
        }

        public Controls4PaymentTypeFilterWindowEnum EnabledControls
        {
            get { return _enabledControls; }
            set
            {
                if (_enabledControls != value)
                {
                    _enabledControls = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("EnabledControls"));
                }
            }
        }

        private bool IsEnabled(Controls4PaymentTypeFilterWindowEnum control)
        {
            // Any shared bit counts, so a combined value enables each row whose flag it contains.
            return (_enabledControls & control) != 0;
        }

        public override Control CreateView()
        {
            PropertyRowsView view = new PropertyRowsView(this);
            view.Add("Payment type", "SelectedPaymentType", "PaymentTypes", delegate { return IsEnabled(Controls4PaymentTypeFilterWindowEnum.FirstOneToOneControl); });
            // A bool property becomes a check box that carries its own text and spans both
            // columns.
            view.Add("Any amount", "IndifferentAmount", null, delegate { return IsEnabled(Controls4PaymentTypeFilterWindowEnum.SecondBooleanControl); });
            // The amount box is editable only when its flag is set and IndifferentAmount is false;
            // ticking Any amount disables it without clearing Amount.
            view.Add("Amount", "Amount", null, delegate { return IsEnabled(Controls4PaymentTypeFilterWindowEnum.SecondNumericUpDownControl) && !IndifferentAmount; });
            // An empty but non-null label keeps a label cell, so the amount text sits in the
            // editor column under the amount box instead of spanning both columns.
            view.AddText(string.Empty, delegate { return AmountLabel; });
            view.Add("Attribute", "SelectedAttribute", "Attributes", delegate { return IsEnabled(Controls4PaymentTypeFilterWindowEnum.SecondOneToOneControl); });
            // The value list is re-read from AttributeValues on every refresh, so assigning a new
            // array there replaces the choices shown.
            view.Add("Value", "SelectedAttributeValue", "AttributeValues", delegate { return IsEnabled(Controls4PaymentTypeFilterWindowEnum.ThirdOneToOneControl); });
            return view;
        }
    }
}
