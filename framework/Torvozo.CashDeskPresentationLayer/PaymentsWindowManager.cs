/*
 * Holds the state of a sale's payments dialog and draws it with a nested view. Subclasses supply
 * the behaviour: they fill Payments and the five texts, set EnabledActions, supply a pad control,
 * and implement the four payment actions that the buttons call with the selected payment's
 * identifier. The view rebuilds its list and labels from the manager on each update. When the form
 * closes with OK while the AcceptAction flag is missing, the view cancels the close and resets
 * DialogResult.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.PresentationLayer;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Base of the payments window of a sale: the payments made, the amount still to pay, the payment being
    /// entered (type and amount) and the money to give back, the payment types pad, and adding, editing,
    /// deleting and showing a payment as EnabledActions allows. The window can be accepted only when
    /// AcceptAction is enabled (nothing left to pay); cancelling is decided by FinishProcess.
    /// </summary>
    public abstract class PaymentsWindowManager : WindowManager
    {
        /// <summary>
        /// A read-only reference: subclasses change the list's contents but not the list itself,
        /// unless they override Payments.
        /// </summary>
        private readonly BindingList<Payment> _payments = new BindingList<Payment>();
        /// <summary>
        /// Each text starts empty, in the default system font and the control-text colour.
        /// </summary>
        private readonly CustomText _remainingAmountValue = NewText();
        private readonly CustomText _currentPaymentType = NewText();
        private readonly CustomText _currentPaymentValue = NewText();
        private readonly CustomText _currentPaymentValueCaptured = NewText();
        private readonly CustomText _moneyBackAmount = NewText();
        private Payment _selectedPayment;
        private EnabledActions4PaymentsWindowEnum _enabledActions;

        private static CustomText NewText()
        {
            return new CustomText(SystemFonts.DefaultFont, string.Empty, SystemColors.ControlText);
        }

        public virtual BindingList<Payment> Payments
        {
            get { return _payments; }
        }

        public virtual Payment SelectedPayment
        {
            get { return _selectedPayment; }
            set
            {
                // Raises the event even when the same payment is assigned again.
                _selectedPayment = value;
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedPayment"));
            }
        }

        public EnabledActions4PaymentsWindowEnum EnabledActions
        {
            get { return _enabledActions; }
            set
            {
                _enabledActions = value;
                OnPropertyChanged(new PropertyChangedEventArgs("EnabledActions"));
            }
        }

        public virtual CustomText RemainingAmountValue
        {
            get { return _remainingAmountValue; }
        }

        public virtual CustomText CurrentPaymentType
        {
            get { return _currentPaymentType; }
        }

        /// <summary>The amount proposed for the payment being entered.</summary>
        public virtual CustomText CurrentPaymentValue
        {
            get { return _currentPaymentValue; }
        }

        /// <summary>The amount typed so far for the payment being entered.</summary>
        public virtual CustomText CurrentPaymentValueCaptured
        {
            get { return _currentPaymentValueCaptured; }
        }

        public virtual CustomText MoneyBackAmount
        {
            get { return _moneyBackAmount; }
        }

        public virtual ActionPad PaymentsPad
        {
            // Null by default, which leaves the pad area empty; a subclass returns its own pad
            // here.
            get { return null; }
        }

        public abstract void AddCurrentPayment();

        public abstract void EditPayment(string paymentId);

        public abstract void DeletePayment(string paymentId);

        public abstract void ShowPaymentDetails(string paymentId);

        public override Control CreateView()
        {
            return new PaymentsView(this);
        }

        private bool IsEnabled(EnabledActions4PaymentsWindowEnum action)
        {
            // All bits of the given action must be set, so passing a combined value asks for every
            // action in it.
            return (_enabledActions & action) == action;
        }

        /// <summary>
        /// Lays out the four value rows, the action buttons, the payment list and a 200-pixel pad
        /// area through the base view's AddRow, and fills them from the manager in
        /// UpdateFromManager.
        /// </summary>
        private sealed class PaymentsView : SaleViewBase
        {
            private readonly PaymentsWindowManager _manager;
            private readonly ListBox _list = new ListBox();
            private readonly Label _remaining = new Label();
            private readonly Label _type = new Label();
            private readonly Label _value = new Label();
            private readonly Label _moneyBack = new Label();
            private readonly Button _add;
            private readonly Button _edit;
            private readonly Button _delete;
            private readonly Button _details;
            private readonly Panel _padPanel = new Panel();
            /// <summary>
            /// The pad currently placed in _padPanel; it is compared by reference to detect when
            /// the manager supplies a different one.
            /// </summary>
            private Control _pad;
            /// <summary>
            /// The form the view was last attached to, kept so that its FormClosing handler can be
            /// detached.
            /// </summary>
            private Form _form;

            public PaymentsView(PaymentsWindowManager manager)
                : base(manager)
            {
                _manager = manager;
                _add = NewButton("Add payment", delegate { _manager.AddCurrentPayment(); });
                _edit = NewButton("Edit", delegate { WithSelected(_manager.EditPayment); });
                _delete = NewButton("Delete", delegate { WithSelected(_manager.DeletePayment); });
                _details = NewButton("Details", delegate { WithSelected(_manager.ShowPaymentDetails); });
                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.AutoSize = true;
                buttons.Controls.AddRange(new Control[] { _add, _edit, _delete, _details });
                AddRow("To pay", _remaining);
                AddRow("Payment type", _type);
                AddRow("Amount", _value);
                AddRow("Money back", _moneyBack);
                AddRow(null, buttons);
                AddRow(null, _list);
                _padPanel.Height = 200;
                AddRow(null, _padPanel);
                FillLastRow();
                // Skipped while the base view is refreshing, so rebuilding the list in
                // UpdateFromManager doesn't write a selection back into the manager.
                _list.SelectedIndexChanged += delegate { if (!Refreshing) { _manager.SelectedPayment = _list.SelectedItem as Payment; } };
                // The first refresh runs only after every control exists, because
                // UpdateFromManager touches all of them.
                RefreshView(null);
            }

            private void WithSelected(System.Action<string> action)
            {
                // Does nothing when no payment is selected, so Edit, Delete and Details are silent
                // without a selection.
                Payment payment = _list.SelectedItem as Payment;
                if (payment != null)
                {
                    action(payment.Identifier);
                }
            }

            protected override void UpdateFromManager(string propertyName)
            {
                _list.BeginUpdate();
                // The list is rebuilt on every update, whatever property changed. The selection is
                // restored by Identifier rather than by reference, so a payment object replaced by
                // one with the same id stays selected; with no match, nothing is selected.
                _list.Items.Clear();
                foreach (Payment payment in _manager.Payments)
                {
                    _list.Items.Add(payment);
                    if (_manager.SelectedPayment != null && payment.Identifier == _manager.SelectedPayment.Identifier)
                    {
                        _list.SelectedItem = payment;
                    }
                }
                _list.EndUpdate();
                Show(_remaining, _manager.RemainingAmountValue);
                Show(_type, _manager.CurrentPaymentType);
                string captured = _manager.CurrentPaymentValueCaptured != null ? _manager.CurrentPaymentValueCaptured.Text : null;
                // The typed amount wins once it is non-empty: with nothing typed and a proposal of
                // 12.50 the label shows 12.50, and after typing 20 it shows 20.
                Show(_value, string.IsNullOrEmpty(captured) ? _manager.CurrentPaymentValue : _manager.CurrentPaymentValueCaptured);
                Show(_moneyBack, _manager.MoneyBackAmount);
                _add.Enabled = _manager.IsEnabled(EnabledActions4PaymentsWindowEnum.AddPayment);
                _edit.Enabled = _manager.IsEnabled(EnabledActions4PaymentsWindowEnum.EditPayment);
                _delete.Enabled = _manager.IsEnabled(EnabledActions4PaymentsWindowEnum.DeletePayment);
                _details.Enabled = _manager.IsEnabled(EnabledActions4PaymentsWindowEnum.ShowPaymentDetails);
                Control pad = _manager.PaymentsPad;
                // Only a different pad reference rebuilds the panel; the old pad is detached but
                // not disposed, since the manager owns it.
                if (pad != _pad)
                {
                    _padPanel.Controls.Clear();
                    _pad = pad;
                    if (pad != null)
                    {
                        pad.Dock = DockStyle.Fill;
                        _padPanel.Controls.Add(pad);
                    }
                }
            }

            private static void Show(Label label, CustomText text)
            {
                // A null text empties the label but keeps its previous colour and font.
                label.Text = text != null ? text.Text : string.Empty;
                if (text != null)
                {
                    label.ForeColor = text.Color;
                    label.Font = text.Font;
                }
            }

            protected override void OnHandleCreated(System.EventArgs e)
            {
                base.OnHandleCreated(e);
                // The handle can be created more than once in the view's life, so the handler is
                // taken off the previously found form before the current form gets it, which
                // avoids a second subscription.
                if (_form != null)
                {
                    _form.FormClosing -= Form_FormClosing;
                }
                _form = FindForm();
                if (_form != null)
                {
                    _form.FormClosing += Form_FormClosing;
                }
            }

            // Accepting (OK) keeps the window open while something is left to pay.
            private void Form_FormClosing(object sender, FormClosingEventArgs e)
            {
                // Only user or unspecified closes that aren't already cancelled are checked;
                // DialogResult goes back to None so that the next close attempt isn't taken as OK
                // again.
                if ((e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.None) && !e.Cancel
                    && _manager.DialogResult == DialogResult.OK && !_manager.IsEnabled(EnabledActions4PaymentsWindowEnum.AcceptAction))
                {
                    e.Cancel = true;
                    _manager.DialogResult = DialogResult.None;
                }
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    // Detaching from the form keeps it from calling this disposed view when it
                    // closes.
                    if (_form != null)
                    {
                        _form.FormClosing -= Form_FormClosing;
                    }
                    // The pad belongs to the manager, which disposes it.
                    _padPanel.Controls.Clear();
                }
                base.Dispose(disposing);
            }
        }
    }
}
