/*
 * Holds the criteria for filtering sales: a sale number and an amount, each with an "any" flag
 * that disables its value row when set. EnabledControls is a flag set that says which of the four
 * rows may be edited at all. IsEnabled computes each row's enabled state from that set and the
 * matching flag. AmountLabel is shown as read-only text under the rows.
 */
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The sale filter of the shift history: a sale number (or any number) and an amount (or any amount).
    /// Each change is raised under the property's name.
    /// </summary>
    public class TransactionFilterWindowManager : SecondaryWindowManager
    {
        private int _number;
        private bool _indifferentNumber;
        private bool _indifferentAmount;
        private decimal _amount;
        private string _amountLabel = string.Empty;
        /// <summary>
        /// Bit combination of Controls4TransactionFilterWindowEnum members; zero leaves every row
        /// disabled.
        /// </summary>
        private Controls4TransactionFilterWindowEnum _enabledControls;

        public TransactionFilterWindowManager()
        {
            TitleText = "Sale filter";
            Size = new System.Drawing.Size(420, 280);
        }

        public int Number
        {
            get { return _number; }
            set
            {
                if (_number != value)
                {
                    _number = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("Number"));
                }
            }
        }

        public bool IndifferentNumber
        {
            get { return _indifferentNumber; }
            set
            {
                if (_indifferentNumber != value)
                {
                    _indifferentNumber = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IndifferentNumber"));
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
            // Null is stored as empty. Unlike the other setters, this one raises the change on
            // every set, even when the text is the same.
            set { _amountLabel = value ?? string.Empty; OnPropertyChanged(new PropertyChangedEventArgs("AmountLabel")); }
        }

        public Controls4TransactionFilterWindowEnum EnabledControls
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

        /// <summary>
        /// A row is editable only if its bit is in _enabledControls and its "any" flag is off.
        /// Example: with EnabledControls holding Number and IndifferentNumber true, the Number row
        /// gets false; clearing IndifferentNumber makes it true.
        /// </summary>
        private bool IsEnabled(Controls4TransactionFilterWindowEnum control, bool indifferent)
        {
            return (_enabledControls & control) != 0 && !indifferent;
        }

        public override Control CreateView()
        {
            PropertyRowsView view = new PropertyRowsView(this);
            // The "any" rows pass false as the flag, so only the enabled set decides them.
            view.Add("Any number", "IndifferentNumber", null, delegate { return IsEnabled(Controls4TransactionFilterWindowEnum.IndifferentNumber, false); });
            // The value row reads IndifferentNumber each time it is asked, so ticking "Any number"
            // disables it.
            view.Add("Sale number", "Number", null, delegate { return IsEnabled(Controls4TransactionFilterWindowEnum.Number, IndifferentNumber); });
            view.Add("Any amount", "IndifferentAmount", null, delegate { return IsEnabled(Controls4TransactionFilterWindowEnum.IndifferentAmount, false); });
            // Same rule for the amount: its row follows IndifferentAmount.
            view.Add("Amount", "Amount", null, delegate { return IsEnabled(Controls4TransactionFilterWindowEnum.Amount, IndifferentAmount); });
            // Empty caption; the text is read from AmountLabel through the delegate.
            view.AddText(string.Empty, delegate { return AmountLabel; });
            return view;
        }
    }
}
