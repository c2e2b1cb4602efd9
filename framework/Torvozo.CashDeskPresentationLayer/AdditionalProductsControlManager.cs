/*
 * Holds the shared state behind the extras control: one BindingList of extras, the selected extra,
 * the enabled actions, the column flag and three label/value text pairs. Every setter raises
 * PropertyChanged under its own property name without checking whether the value changed. Ticking
 * and editing are left to subclasses, which may also supply a keypad.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.PresentationLayer;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Base of the manager behind ControlAdditionalProducts: the extras of a sale line with their totals, the
    /// selected extra, ticking and editing an extra, and the keypad. ValueChanged tells the owner that the
    /// chosen extras changed. Windows it needs (the edit window) go out through SecondaryWindowRequired.
    /// </summary>
    public abstract class AdditionalProductsControlManager : WindowManager
    {
        /// <summary>
        /// The same list instance is returned for the object's whole lifetime, so a view bound to
        /// it sees additions and removals through its ListChanged.
        /// </summary>
        private readonly BindingList<AdditionalProduct> _additionalProducts = new BindingList<AdditionalProduct>();
        /// <summary>
        /// Each label has a fixed text and each value starts empty; all six use the default system
        /// font and the system text colour.
        /// </summary>
        private readonly CustomText _labelAmountWithout = new CustomText(SystemFonts.DefaultFont, "Amount without extras", SystemColors.ControlText);
        private readonly CustomText _valueAmountWithout = new CustomText(SystemFonts.DefaultFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _labelAdditionalProductsAmount = new CustomText(SystemFonts.DefaultFont, "Extras", SystemColors.ControlText);
        private readonly CustomText _valueAdditionalProductsAmount = new CustomText(SystemFonts.DefaultFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _labelAmountWith = new CustomText(SystemFonts.DefaultFont, "Amount with extras", SystemColors.ControlText);
        private readonly CustomText _valueAmountWith = new CustomText(SystemFonts.DefaultFont, string.Empty, SystemColors.ControlText);
        private AdditionalProduct _selectedAdditionalProduct;
        private EnabledActions4AdditionalProductsControlEnum _enabledActions;
        private bool _displayFirstQuantity;

        public event EventHandler ValueChanged;

        public virtual BindingList<AdditionalProduct> AdditionalProducts
        {
            get { return _additionalProducts; }
        }

        public virtual AdditionalProduct SelectedAdditionalProduct
        {
            get { return _selectedAdditionalProduct; }
            set
            {
                // No change check: setting the same extra again still raises the event.
                _selectedAdditionalProduct = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedAdditionalProduct"));
            }
        }

        public EnabledActions4AdditionalProductsControlEnum EnabledActions
        {
            get { return _enabledActions; }
            set
            {
                _enabledActions = value;
                OnPropertyChanged(new PropertyChangedEventArgs("EnabledActions"));
            }
        }

        /// <summary>Whether the first quantity column (extras per main product line) is shown.</summary>
        public bool DisplayFirstQuantity
        {
            get { return _displayFirstQuantity; }
            set
            {
                _displayFirstQuantity = value;
                OnPropertyChanged(new PropertyChangedEventArgs("DisplayFirstQuantity"));
            }
        }

        public virtual CustomText LabelAmountWithout
        {
            get { return _labelAmountWithout; }
        }

        public virtual CustomText ValueAmountWithout
        {
            get { return _valueAmountWithout; }
        }

        public virtual CustomText LabelAdditionalProductsAmount
        {
            get { return _labelAdditionalProductsAmount; }
        }

        public virtual CustomText ValueAdditionalProductsAmount
        {
            get { return _valueAdditionalProductsAmount; }
        }

        public virtual CustomText LabelAmountWith
        {
            get { return _labelAmountWith; }
        }

        public virtual CustomText ValueAmountWith
        {
            get { return _valueAmountWith; }
        }

        /// <summary>The keypad shown beside the extras, or null.</summary>
        public virtual ActionPad AdditionalProductsPad
        {
            // The base class has no keypad; a subclass overrides this to provide one.
            get { return null; }
        }

        /// <summary>Ticks or unticks the extra.</summary>
        public abstract void CheckAdditionalProduct(string id);

        /// <summary>Opens the edit window of the extra.</summary>
        public abstract void EditAdditionalProduct(string id);

        /// <summary>
        /// Each call builds a new control over this same manager state.
        /// </summary>
        public override Control CreateView()
        {
            return new ControlAdditionalProducts(this);
        }

        protected virtual void OnValueChanged(ValueChangedEventArgs e)
        {
            // The handler is copied first, so a subscriber leaving between the null check and the
            // call cannot cause a call through null.
            EventHandler handler = ValueChanged;
            if (handler != null)
            {
                // The ValueChangedEventArgs travels as plain EventArgs; a handler must cast it to
                // read its data.
                handler(this, e);
            }
        }
    }
}
