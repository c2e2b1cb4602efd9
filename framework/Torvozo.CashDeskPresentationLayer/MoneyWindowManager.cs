/*
 * Keeps the payment type, amount, movement type, comment and enabled actions of a cash drawer
 * movement, and creates a view to edit them. Each setter raises PropertyChanged with its own name.
 * MoneyView's UpdateFromManager redraws from the manager for a given property name, or for
 * everything on null. Its control handlers write back to the manager unless a refresh is under
 * way. The enabled-action flags decide which parts of the view can be used, and FinishProcess
 * blocks an OK while IsMoneyValid reports anything but OK.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Base of the money window: money put into or taken out of the cash drawer, and overage or shortage
    /// corrections. The cashier picks the payment type, types the amount (ArbitraryPaymentAmount, corrections)
    /// or picks a predefined one (PredefinedPaymentAmounts), chooses overage or shortage when both are offered,
    /// and may add a comment. OK is accepted only when IsMoneyValid() says OK.
    /// </summary>
    public class MoneyWindowManager : WindowManager
    {
        /// <summary>
        /// The amounts offered as quick buttons, one button per value in this order.
        /// </summary>
        private static readonly decimal[] _predefinedAmounts = { 10m, 20m, 50m, 100m, 200m, 500m };

        /// <summary>
        /// Starts empty and the setter never stores null, so the view can always walk this array.
        /// </summary>
        private OneToOneRelationStruct[] _availablePaymentTypes = new OneToOneRelationStruct[0];
        private OneToOneRelationStruct _paymentType;
        private decimal _amount;
        private string _comment = string.Empty;
        private MoneyMovementTypeEnum _moneyMovementType = MoneyMovementTypeEnum.Payment;
        /// <summary>
        /// By default only typing an amount is allowed; corrections and predefined amounts are off.
        /// </summary>
        private EnabledActions4MoneyWindowEnum _enabledActions = EnabledActions4MoneyWindowEnum.ArbitraryPaymentAmount;

        public OneToOneRelationStruct[] AvailablePaymentTypes
        {
            get { return _availablePaymentTypes; }
            set
            {
                _availablePaymentTypes = value ?? new OneToOneRelationStruct[0];
                OnPropertyChanged(new PropertyChangedEventArgs("AvailablePaymentTypes"));
                // If the current payment type is not in the new list, the first entry becomes the
                // payment type, or a default value when the list is empty. The list's change is
                // raised before the type's change.
                if (Array.IndexOf(_availablePaymentTypes, _paymentType) < 0)
                {
                    PaymentType = _availablePaymentTypes.Length > 0 ? _availablePaymentTypes[0] : new OneToOneRelationStruct();
                }
            }
        }

        public OneToOneRelationStruct PaymentType
        {
            get { return _paymentType; }
            set
            {
                _paymentType = value;
                OnPropertyChanged(new PropertyChangedEventArgs("PaymentType"));
            }
        }

        public decimal Amount
        {
            get { return _amount; }
            set
            {
                _amount = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Amount"));
            }
        }

        public string Comment
        {
            get { return _comment; }
            set
            {
                _comment = value ?? string.Empty;
                OnPropertyChanged(new PropertyChangedEventArgs("Comment"));
            }
        }

        /// <summary>Payment (in), Disbursment (out), Correction (overage) or Correction | Payment (shortage).</summary>
        public MoneyMovementTypeEnum MoneyMovementType
        {
            get { return _moneyMovementType; }
            set
            {
                _moneyMovementType = value;
                OnPropertyChanged(new PropertyChangedEventArgs("MoneyMovementType"));
            }
        }

        public EnabledActions4MoneyWindowEnum EnabledActions
        {
            get { return _enabledActions; }
            set
            {
                _enabledActions = value;
                OnPropertyChanged(new PropertyChangedEventArgs("EnabledActions"));
            }
        }

        public virtual MoneyValidityEnum IsMoneyValid()
        {
            // Only zero is rejected here; any other amount, negative ones too, counts as OK.
            return _amount == 0m ? MoneyValidityEnum.AmountIsZero : MoneyValidityEnum.OK;
        }

        /// <summary>Whether the number of documents (cheques, vouchers) is asked for the chosen payment type.</summary>
        public virtual bool IsDocumentCountVisible()
        {
            // The base never asks for a document count.
            return false;
        }

        public override bool FinishProcess()
        {
            // Only an OK result is checked. The zero-amount message is shown for every non-OK
            // answer, and closing is refused.
            if (DialogResult == DialogResult.OK && IsMoneyValid() != MoneyValidityEnum.OK)
            {
                OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs("Please enter an amount other than zero.", TitleText));
                return false;
            }
            return true;
        }

        public override Control CreateView()
        {
            return new MoneyView(this);
        }

        private bool IsEnabled(EnabledActions4MoneyWindowEnum action)
        {
            // True when any bit of the given action is set in EnabledActions.
            return (_enabledActions & action) != 0;
        }

        private sealed class MoneyView : SaleViewBase
        {
            private readonly MoneyWindowManager _manager;
            private readonly ComboBox _paymentTypes = new ComboBox();
            private readonly RadioButton _overage = new RadioButton();
            private readonly RadioButton _shortage = new RadioButton();
            private readonly TextBox _amount = new TextBox();
            private readonly FlowLayoutPanel _predefined = new FlowLayoutPanel();
            private readonly TextBox _comment = new TextBox();

            public MoneyView(MoneyWindowManager manager)
                : base(manager)
            {
                _manager = manager;
                _paymentTypes.DropDownStyle = ComboBoxStyle.DropDownList;
                _overage.Text = "Overage correction";
                _shortage.Text = "Shortage correction";
                FlowLayoutPanel corrections = new FlowLayoutPanel();
                corrections.AutoSize = true;
                corrections.Controls.Add(_overage);
                corrections.Controls.Add(_shortage);
                _predefined.AutoSize = true;
                foreach (decimal amount in _predefinedAmounts)
                {
                    // Each button's delegate captures its own copy, so the 50 button always sets
                    // 50.
                    decimal value = amount;
                    // N0 shows the amount without decimals, using the current culture's digit
                    // grouping.
                    Button button = NewButton(value.ToString("N0", CultureInfo.CurrentCulture), delegate { _manager.Amount = value; });
                    // narrow: the amounts take one row, and the comment below shows without scrolling
                    button.Width = 50;
                    _predefined.Controls.Add(button);
                }
                _comment.Multiline = true;
                _comment.Height = 60;
                AddRow("Payment type", _paymentTypes);
                AddRow(null, corrections);
                AddRow("Amount", _amount);
                AddRow(null, _predefined);
                AddRow("Comment", _comment);
                _paymentTypes.SelectedIndexChanged += delegate
                {
                    if (!Refreshing && _paymentTypes.SelectedIndex >= 0)
                    {
                        // The combo box holds only texts, so its index is mapped back into
                        // AvailablePaymentTypes. This relies on the items having been filled in
                        // the same order.
                        _manager.PaymentType = _manager.AvailablePaymentTypes[_paymentTypes.SelectedIndex];
                    }
                };
                // A radio button fires both when it is unchecked and when it is checked; only the
                // one becoming checked sets the movement type, Correction for overage and
                // Correction | Payment for shortage.
                _overage.CheckedChanged += delegate { if (!Refreshing && _overage.Checked) { _manager.MoneyMovementType = MoneyMovementTypeEnum.Correction; } };
                _shortage.CheckedChanged += delegate { if (!Refreshing && _shortage.Checked) { _manager.MoneyMovementType = MoneyMovementTypeEnum.Correction | MoneyMovementTypeEnum.Payment; } };
                _amount.TextChanged += delegate
                {
                    decimal amount;
                    if (!Refreshing)
                    {
                        // Text that does not parse, empty text included, sets the amount to zero.
                        // For example, in a culture with a comma decimal separator, "12,50" gives
                        // 12.50.
                        _manager.Amount = decimal.TryParse(_amount.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount) ? amount : 0m;
                    }
                };
                _comment.TextChanged += delegate { if (!Refreshing) { _manager.Comment = _comment.Text; } };
                // Null asks for every part of the view, the payment type list included.
                RefreshView(null);
            }

            protected override void UpdateFromManager(string propertyName)
            {
                // The list is refilled only for a full refresh or when the list itself has
                // changed.
                if (propertyName == null || propertyName == "AvailablePaymentTypes")
                {
                    _paymentTypes.Items.Clear();
                    foreach (OneToOneRelationStruct paymentType in _manager.AvailablePaymentTypes)
                    {
                        _paymentTypes.Items.Add(paymentType.Text);
                    }
                }
                // A payment type not in the list gives -1, which clears the selection.
                int index = Array.IndexOf(_manager.AvailablePaymentTypes, _manager.PaymentType);
                if (_paymentTypes.SelectedIndex != index)
                {
                    _paymentTypes.SelectedIndex = index;
                }
                // While the user is typing in the box, an Amount change does not rewrite it, so
                // the typed text is not reformatted. At any other time the box shows N2, e.g.
                // 1234.5 as 1,234.50 in an English culture, and zero as an empty box.
                if (propertyName != "Amount" || !_amount.Focused)
                {
                    _amount.Text = _manager.Amount == 0m ? string.Empty : _manager.Amount.ToString("N2", CultureInfo.CurrentCulture);
                }
                if (_comment.Text != _manager.Comment)
                {
                    _comment.Text = _manager.Comment;
                }
                bool overage = _manager.IsEnabled(EnabledActions4MoneyWindowEnum.OverageCorrection);
                bool shortage = _manager.IsEnabled(EnabledActions4MoneyWindowEnum.ShortageCorrection);
                // The radio buttons' panel is hidden when neither correction is enabled.
                _overage.Parent.Visible = overage || shortage;
                _overage.Enabled = overage;
                _shortage.Enabled = shortage;
                // A radio button is checked only when its correction is enabled and the movement
                // type matches exactly, so Payment or Disbursment leaves both unchecked.
                _overage.Checked = overage && _manager.MoneyMovementType == MoneyMovementTypeEnum.Correction;
                _shortage.Checked = shortage && _manager.MoneyMovementType == (MoneyMovementTypeEnum.Correction | MoneyMovementTypeEnum.Payment);
                // The amount can be typed when arbitrary amounts or either correction is enabled;
                // the quick buttons show only with PredefinedPaymentAmounts.
                _amount.ReadOnly = !(_manager.IsEnabled(EnabledActions4MoneyWindowEnum.ArbitraryPaymentAmount) || overage || shortage);
                _predefined.Visible = _manager.IsEnabled(EnabledActions4MoneyWindowEnum.PredefinedPaymentAmounts);
            }
        }
    }
}
