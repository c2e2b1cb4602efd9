/*
 * Holds three clamped numbers for one extra and shows them in three spin boxes. The constructor
 * orders each min/max pair, so swapped limits still give a valid range, and stores the defaults as
 * given. Each property setter clamps the value, rounds the price when decimals are off, and raises
 * PropertyChanged. The nested view copies the same limits and enable flags into its boxes, pushes
 * user edits into the setters and redraws all three boxes from the manager on each refresh.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The edit window of one extra: its quantity, its quantity per main product and its unit price, each kept
    /// within its limits and editable only when enabled.
    /// </summary>
    public class AdditionalProductWindowManager : SecondaryWindowManager, IAdditionalProductWindowManager, ISecondaryWindowManager
    {
        private readonly bool _displayQuantity;
        private readonly int _minQuantity;
        private readonly int _maxQuantity;
        private readonly int _minAdditionalProductQuantity;
        private readonly int _maxAdditionalProductQuantity;
        private readonly decimal _minUnitPrice;
        private readonly decimal _maxUnitPrice;
        private readonly bool _unitPriceDecimalAllowed;
        private readonly EnabledActions4AdditionalProductWindowEnum _enabledActions;
        private int _quantity;
        private int _additionalProductQuantity;
        private decimal _unitPrice;

        public AdditionalProductWindowManager(bool displayQuantity, int minQuantity, int maxQuantity, int defaultQuantity,
            int minAdditionalProductQuantity, int maxAdditionalProductQuantity, int defaultAdditionalProductQuantity,
            decimal minUnitPrice, decimal maxUnitPrice, decimal defaultUnitPrice, bool unitPriceDecimalAllowed,
            EnabledActions4AdditionalProductWindowEnum enabledActions)
        {
            _displayQuantity = displayQuantity;
            // Example: limits passed as 10 and 1 become a range of 1 to 10.
            _minQuantity = Math.Min(minQuantity, maxQuantity);
            _maxQuantity = Math.Max(minQuantity, maxQuantity);
            _minAdditionalProductQuantity = Math.Min(minAdditionalProductQuantity, maxAdditionalProductQuantity);
            _maxAdditionalProductQuantity = Math.Max(minAdditionalProductQuantity, maxAdditionalProductQuantity);
            _minUnitPrice = Math.Min(minUnitPrice, maxUnitPrice);
            _maxUnitPrice = Math.Max(minUnitPrice, maxUnitPrice);
            _unitPriceDecimalAllowed = unitPriceDecimalAllowed;
            _enabledActions = enabledActions;
            _quantity = defaultQuantity;
            _additionalProductQuantity = defaultAdditionalProductQuantity;
            _unitPrice = defaultUnitPrice;
        }

        public int Quantity
        {
            get { return _quantity; }
            set
            {
                // Example: with limits 1 to 10, a value of 15 becomes 10 and 0 becomes 1; the
                // event is raised even when the value is unchanged.
                _quantity = Math.Max(_minQuantity, Math.Min(_maxQuantity, value));
                OnPropertyChanged(new PropertyChangedEventArgs("Quantity"));
            }
        }

        public int AdditionalProductQuantity
        {
            get { return _additionalProductQuantity; }
            set
            {
                _additionalProductQuantity = Math.Max(_minAdditionalProductQuantity, Math.Min(_maxAdditionalProductQuantity, value));
                OnPropertyChanged(new PropertyChangedEventArgs("AdditionalProductQuantity"));
            }
        }

        public decimal UnitPrice
        {
            get { return _unitPrice; }
            set
            {
                // Math.Round on a decimal rounds halves to the even neighbour, so 2.5 becomes 2
                // and 3.5 becomes 4; the clamp comes after the rounding.
                decimal price = _unitPriceDecimalAllowed ? value : Math.Round(value);
                _unitPrice = Math.Max(_minUnitPrice, Math.Min(_maxUnitPrice, price));
                OnPropertyChanged(new PropertyChangedEventArgs("UnitPrice"));
            }
        }

        public override Control CreateView()
        {
            return new AdditionalProductView(this);
        }

        private sealed class AdditionalProductView : SaleViewBase
        {
            private readonly AdditionalProductWindowManager _manager;
            private readonly NumericUpDown _quantity = new NumericUpDown();
            private readonly NumericUpDown _additionalProductQuantity = new NumericUpDown();
            private readonly NumericUpDown _unitPrice = new NumericUpDown();

            public AdditionalProductView(AdditionalProductWindowManager manager)
                : base(manager)
            {
                // _manager must be set before Setup runs, since Setup reads the enabled actions
                // through it.
                _manager = manager;
                Setup(_quantity, manager._minQuantity, manager._maxQuantity, 0, EnabledActions4AdditionalProductWindowEnum.FirstQuantity);
                Setup(_additionalProductQuantity, manager._minAdditionalProductQuantity, manager._maxAdditionalProductQuantity, 0, EnabledActions4AdditionalProductWindowEnum.SecondQuantity);
                Setup(_unitPrice, manager._minUnitPrice, manager._maxUnitPrice, manager._unitPriceDecimalAllowed ? 2 : 0, EnabledActions4AdditionalProductWindowEnum.UnitPrice);
                // With _displayQuantity false the quantity box gets no row, though it is still set
                // up and refreshed like the others.
                if (manager._displayQuantity)
                {
                    AddRow("Quantity", _quantity);
                }
                AddRow("Quantity per main product", _additionalProductQuantity);
                AddRow("Unit price", _unitPrice);
                // Edits are passed on only while Refreshing is false, so values written into the
                // boxes from the manager are not sent back to it.
                _quantity.ValueChanged += delegate { if (!Refreshing) { _manager.Quantity = (int)_quantity.Value; } };
                _additionalProductQuantity.ValueChanged += delegate { if (!Refreshing) { _manager.AdditionalProductQuantity = (int)_additionalProductQuantity.Value; } };
                _unitPrice.ValueChanged += delegate { if (!Refreshing) { _manager.UnitPrice = _unitPrice.Value; } };
                RefreshView(null);
            }

            private void Setup(NumericUpDown box, decimal min, decimal max, int decimals, EnabledActions4AdditionalProductWindowEnum action)
            {
                box.Minimum = min;
                box.Maximum = max;
                box.DecimalPlaces = decimals;
                box.Increment = decimals > 0 ? 0.05m : 1m;
                // A box is enabled only when its flag is among the enabled actions; for example
                // UnitPrice alone leaves both quantity boxes disabled.
                box.Enabled = (_manager._enabledActions & action) != 0;
            }

            /// <summary>
            /// propertyName is ignored: every refresh rewrites all three boxes.
            /// </summary>
            protected override void UpdateFromManager(string propertyName)
            {
                Show(_quantity, _manager.Quantity);
                Show(_additionalProductQuantity, _manager.AdditionalProductQuantity);
                Show(_unitPrice, _manager.UnitPrice);
            }

            private static void Show(NumericUpDown box, decimal value)
            {
                // NumericUpDown.Value throws outside Minimum..Maximum, so the value is clamped
                // first; a manager value outside the limits is shown at the nearest limit.
                box.Value = Math.Max(box.Minimum, Math.Min(box.Maximum, value));
            }
        }
    }
}
