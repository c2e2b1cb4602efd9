/*
 * Runs the cash-desk payments window. It works out the amount due from the current transaction's
 * product operations and lists the transaction's payment operations. The operator can then choose
 * a payment type, key in an amount, and add, edit or delete payments until the remaining amount is
 * zero. InitializePaymentManagerFromContext must run first, because it sets the context, the due
 * total and the current payment operation that almost every other method reads. After each change
 * to the transaction, UpdatePaymentsToShowWithTransactionData rebuilds the list and the remaining
 * amount from the services and proposes that remainder as the next amount, and SetCurrentAmount
 * then recomputes which actions are enabled. Keypad characters reach ProcessKeyPress, which edits
 * a text buffer and pushes each parsed amount into the current payment operation, while action-pad
 * clicks are handed to a shared helper.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ComponentModel;
using System.Text;
using TorvoZo.Windows.Forms;
using TorvoZo.Windows.Forms.TouchControls;
using Torvozo.Internationalization;
using Torvozo.Application;
using Torvozo.CashDeskServices;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using Torvozo.ConfiguratorApplication;
using Torvozo.Helpers;
using TorvoZo.Resources;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Cash-desk implementation of the presentation-layer payments window manager. It keeps the
    /// shown payments keyed by payment operation id and hands out its own cached copies of the base
    /// class's display texts.
    /// </summary>
    internal class PaymentsWindowManager : Torvozo.CashDeskPresentationLayer.PaymentsWindowManager
    {

        #region Constants/Enums

        /// <summary>
        /// Domain number that FindMessage passes, together with a LocalizationEnum value, to look
        /// up every localized text of this window.
        /// </summary>
        private const Int32 _cLocalizationDomain = 15;

        /// <summary>
        /// Each member is cast to int and used as the message number within the domain, so the
        /// order must match the message table; inserting a member shifts the numbers of all later
        /// members.
        /// </summary>
        private enum LocalizationEnum
        { 
            WindowTitlePayments,
            ControlsHeader,
            DefinitionText,
            ReportTitle,
            CloseWindowNotAllowed,
            WindowTitlePaymentsBalance,
            DefinitionTextPaymentsBalance
        }

        #endregion Constants/Enums

        #region Fields

        /// <summary>
        /// Controls loaded from the configured main action pad, keyed by that pad's id. They are
        /// disposed and the map is cleared on every re-initialisation and in Dispose.
        /// </summary>
        private Dictionary<String, Control> _loadedActionPads = new Dictionary<String, Control>();
        /// <summary>
        /// Payments shown in the window, keyed by payment operation id.
        /// UpdatePaymentsToShowWithTransactionData clears and refills this map from the
        /// transaction, so the transaction, not this map, is the source of truth.
        /// </summary>
        private Dictionary<String, Torvozo.CashDeskPresentationLayer.Payment> _payments = new Dictionary<String, Torvozo.CashDeskPresentationLayer.Payment>();

        /// <summary>
        /// Payment being prepared. SetCurrent writes its type id, SetCurrentAmount writes its
        /// amount, and AddCurrentPayment submits it. After a validated add,
        /// CreateNewCurrentPaymentOperation replaces it with a fresh one that keeps the B2C
        /// customer id.
        /// </summary>
        private PaymentOperationView _currentPaymentOperation;
        /// <summary>
        /// Payment type used for the next payment; null when neither the requested type nor the
        /// preferred type could be accepted.
        /// </summary>
        private PaymentTypeView _currentPaymentTypeView;
        private Context _currentContext;

        /// <summary>
        /// Net total due: the sum of all product operation amounts, with credits counted negative
        /// and order vouchers skipped.
        /// </summary>
        private Decimal _initialAmountInMainCurrency;
        /// <summary>
        /// Due total minus the main-currency amount plus difference of every listed payment. Zero
        /// enables Accept, and a negative value after an add starts the automatic refund path.
        /// </summary>
        private Decimal _remainingAmountInMainCurrency;
        /// <summary>
        /// True while the operator is typing an amount, so each key extends _priceString instead of
        /// starting over. Refreshes, edits, deletes and adds reset it to false.
        /// </summary>
        private Boolean _withPriceConcat;

        /// <summary>
        /// Localized header text with a colon appended; the payment count is added after it
        /// whenever the list is refreshed.
        /// </summary>
        private String _controlHeader = String.Empty;

        private Icon _defaultIcon = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Payment");
        private Image _defaultImage = ResourceAccessorNew.MyInstance.GetBitmap("TorvoZo.Resources.Objects.Payment", 32, 32);

        private ActionPad _paymentsPad = new ActionPad();
        /// <summary>
        /// Raw text built from keypad input. It is shown as the captured value only while
        /// _withPriceConcat is true.
        /// </summary>
        private String _priceString = String.Empty;

        /// <summary>
        /// Panel shown first on the payments pad, taken from the loaded main action pad or from the
        /// computed pad during initialisation.
        /// </summary>
        private Control _actionPadStartPanel;

        /// <summary>
        /// Bold variant of the pad font, created on first request in GetActionInfoFontValue and
        /// disposed in Dispose.
        /// </summary>
        private Font _currentSelectedPaymentTypeFont;

        /// <summary>
        /// Set when the transaction has no product operations. The window then works as a payment
        /// balance, with its own title and text, and never shows a money-back amount.
        /// </summary>
        private Boolean _isPaymentBalance;

        /// <summary>
        /// Lazily created copies of the base class's display texts; see the matching properties
        /// below.
        /// </summary>
        private CustomText _remainingAmountValue;
        private CustomText _currentPaymentType;
        private CustomText _currentPaymentValue;
        private CustomText _currentPaymentValueCaptured;
        private CustomText _moneyBackAmount;

        /// <summary>
        /// Result of initialisation that tells the caller whether the window needs to be displayed
        /// at all; see InitializePaymentManagerFromContext.
        /// </summary>
        private bool _showTheWindow;
        private CashDeskWindowManager _cashDeskWindowManager;

        #endregion Fields

        #region Constructors
        /// <summary>
        /// Sets size, icon and localized texts. A localized text is only applied when its message
        /// is not empty, so the base value stays otherwise.
        /// </summary>
        public PaymentsWindowManager()
        {
            ValidationView touchScreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            // A missing touch-screen right (null) counts as allowed; only an explicit false turns
            // the touch-screen extension off.
            UseTouchScreenExtension = touchScreenRight == null || touchScreenRight.Value;
            Size = PresentationLayerHelper.cSecondaryWindowBigSize;
            TitleIcon = _defaultIcon;

            String title = FindMessage(LocalizationEnum.WindowTitlePayments);
            if (!String.IsNullOrEmpty(title))
            {
                TitleText = title;
            }

            // The colon is appended before the emptiness test, so the header is set unless both
            // the message and the colon are empty. The count shown here is 0, because the map was
            // just created.
            _controlHeader = FindMessage(LocalizationEnum.ControlsHeader) + LocalizedText.Colon;
            if (!String.IsNullOrEmpty(_controlHeader))
            {
                ControlHeader = _controlHeader + " " + (_payments != null ? _payments.Count.ToString() : "0");
            }

            String definitionText = FindMessage(LocalizationEnum.DefinitionText);
            if (!String.IsNullOrEmpty(definitionText))
            {
                DefinitionText = definitionText;
            }
            DefinitionImage = _defaultImage;

            // The same handler is removed in Dispose with an equal delegate, which .NET delegate
            // equality treats as the same subscription.
            PaymentsPad.ButtonClicked += new EventHandler(PaymentsPad_ButtonClicked);
        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// Each read builds a new BindingList over a snapshot array, so changes to the returned
        /// list never touch _payments. Items follow the dictionary's enumeration order.
        /// </summary>
        public override BindingList<Payment> Payments
        {
            get
            {
                Payment[] payments = new Payment[_payments.Values.Count];
                _payments.Values.CopyTo(payments, 0);
                return new BindingList<Payment>(payments);
            }
        }
        public override Payment SelectedPayment
        {
            get
            {
                return base.SelectedPayment;
            }
            // Delete, Edit and ShowPaymentDetails depend on the selected payment not being
            // mandatory, so the enabled actions and the pad buttons are refreshed on every change.
            // Requires a set context, because _currentContext.Login is read.
            set
            {
                base.SelectedPayment = value;
                UpdateEnabledActions();
                HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, PaymentsPad);
            }
        }
        public override CustomText RemainingAmountValue
        {
            get
            {
                // Created on first read by copying the base object's font, text and color. Later
                // reads return this same instance, so text written through it stays with this
                // manager.
                if (_remainingAmountValue == null)
                {
                    _remainingAmountValue = new CustomText(base.RemainingAmountValue.Font, base.RemainingAmountValue.Text, base.RemainingAmountValue.Color);
                }
                return _remainingAmountValue;
            }
        }
        public override CustomText CurrentPaymentType
        {
            get
            {
                // Same lazy copy as RemainingAmountValue; SetCurrent writes the type's text here.
                if (_currentPaymentType == null)
                {
                    _currentPaymentType = new CustomText(base.CurrentPaymentType.Font, base.CurrentPaymentType.Text, base.CurrentPaymentType.Color);
                }
                return _currentPaymentType;
            }
        }
        public override CustomText CurrentPaymentValue
        {
            get
            {
                // Same lazy copy; SetCurrentAmount writes the formatted amount of the current
                // payment here.
                if (_currentPaymentValue == null)
                {
                    _currentPaymentValue = new CustomText(base.CurrentPaymentValue.Font, base.CurrentPaymentValue.Text, base.CurrentPaymentValue.Color);
                }
                return _currentPaymentValue;
            }
        }
        public override CustomText CurrentPaymentValueCaptured
        {
            get
            {
                // Same lazy copy; UpdateCapturedValue writes the raw typed text here.
                if (_currentPaymentValueCaptured == null)
                {
                    _currentPaymentValueCaptured = new CustomText(base.CurrentPaymentValueCaptured.Font, base.CurrentPaymentValueCaptured.Text, base.CurrentPaymentValueCaptured.Color);
                }
                return _currentPaymentValueCaptured;
            }
        }
        public override CustomText MoneyBackAmount
        {
            get
            {
                // Same lazy copy; UpdatePaymentsToShowWithTransactionData writes the refunded
                // amount here once the remaining amount is zero.
                if (_moneyBackAmount == null)
                {
                    _moneyBackAmount = new CustomText(base.MoneyBackAmount.Font, base.MoneyBackAmount.Text, base.MoneyBackAmount.Color);
                }
                return _moneyBackAmount;
            }
        }
        public override ActionPad PaymentsPad
        {
            get
            {
                return _paymentsPad;
            }
        }
        #endregion Properties

        #region Methods

        #region Public
        /// <summary>
        /// Only meaningful after InitializePaymentManagerFromContext, which computes the flag.
        /// </summary>
        public bool ShowTheWindow()
        {
            return _showTheWindow;
        }

        /// <summary>
        /// On disposing, unhooks and disposes the payments pad, disposes every loaded action pad
        /// control, the bold font, and the default icon and image, then lets the base class
        /// dispose.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (disposing)
            {
                if (_paymentsPad != null)
                {
                    _paymentsPad.ButtonClicked -= new EventHandler(PaymentsPad_ButtonClicked);
                    _paymentsPad.Dispose();
                    _paymentsPad = null;
                }

                if (_loadedActionPads != null && _loadedActionPads.Values.Count > 0)
                {
                    foreach (Control control in _loadedActionPads.Values)
                    {
                        control.Dispose();
                    }
                    _loadedActionPads.Clear();
                }

                if (_currentSelectedPaymentTypeFont != null)
                {
                    _currentSelectedPaymentTypeFont.Dispose();
                }

                _defaultIcon.Dispose();
                _defaultImage.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Prepares the window for a transaction. It resets state, computes the due total, adds any
        /// mandatory B2B payments, and then either builds the pad with a preferred type or uses
        /// directPaymentType to add a payment at once. Finally it refreshes the list and decides
        /// whether the window must be shown.
        /// </summary>
        public void InitializePaymentManagerFromContext(Context context, PaymentTypeView directPaymentType)
        {
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod());
            }

            try
            {
                // The totals, the payment list and the current type are reset first, because this
                // manager can be initialised again for a new context.
                _initialAmountInMainCurrency = 0;
                _remainingAmountInMainCurrency = 0;
                _payments.Clear();
                _currentPaymentTypeView = null;

                _currentContext = context;
                _currentPaymentOperation = new PaymentOperationView();
                // The B2C customer comes from the context's product operation, or is null when
                // either is missing. The later service calls read _currentContext.Login without a
                // check, so a null context is not supported.
                _currentPaymentOperation.B2CCustomerId = _currentContext != null && _currentContext.ProductOperation != null ? _currentContext.ProductOperation.B2CCustomerId : null;

                // The pad is emptied before the previously loaded controls are disposed, so no
                // disposed control stays on it.
                HelperClass.ClearActionPad(PaymentsPad);
                if (_loadedActionPads != null && _loadedActionPads.Values.Count > 0)
                {
                    foreach (Control control in _loadedActionPads.Values)
                    {
                        control.Dispose();
                    }
                    _loadedActionPads.Clear();
                }

                // Worked example: a debit of 20, a credit of 5 and an order voucher of 10 give 20
                // - 5 = 15 due.
                ProductOperationView[] productOperations = TransactionServiceManager.MyInstance.GetProductOperations(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                if (productOperations != null)
                {
                    foreach (ProductOperationView productOperation in productOperations)
                    {
                        if (!productOperation.OrderVoucher)
                        {
                            _initialAmountInMainCurrency += productOperation.Type == ProductOperationTypeEnum.Credit ? -1 * productOperation.Amount : 1 * productOperation.Amount;
                        }
                    }
                }

                // For a B2B transaction, each mandatory operation in turn becomes the current
                // operation and goes through the full AddCurrentPayment flow. When the array is
                // non-null, even if empty, directPaymentType is cleared, so the pad path below
                // runs afterwards.
                if (_currentContext.Transaction != null && !String.IsNullOrEmpty(_currentContext.Transaction.B2BCustomerId) )
                {
                    PaymentOperationView[] mandatoryPaymentOperations = PaymentOperationServiceManager.MyInstance.GetMandatoryPaymentOperations(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);

                    if (mandatoryPaymentOperations != null)
                    {
                        directPaymentType = null;
                        foreach (PaymentOperationView paymentOperation in mandatoryPaymentOperations)
                        {
                            PaymentOperationView theMandatoryPaymentOperationView = paymentOperation;
                            // The service's view is modified in place and then becomes
                            // _currentPaymentOperation.
                            theMandatoryPaymentOperationView.B2CCustomerId = _currentContext != null && _currentContext.ProductOperation != null ? _currentContext.ProductOperation.B2CCustomerId : null;
                            _currentPaymentOperation = theMandatoryPaymentOperationView;
                            AddCurrentPayment();
                        }
                    }
                }

                if (directPaymentType == null)
                {
                    // forceUpdate makes SetCurrent pick the preferred payment type even though no
                    // type is current yet.
                    SetCurrent(null, true);

                    ActionPadView mainActionPadView = ActionPadServiceManager.MyInstance.GetMainActionPad(_currentContext != null && _currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null, ActionPadRoleEnum.POS);
                    if (mainActionPadView != null)
                    {
                        // Only the first loaded control is kept, both in _loadedActionPads and as
                        // the start panel.
                        List<Control> loadedControls = HelperClass.LoadActionPadView(mainActionPadView, PaymentsPad);
                        if (loadedControls.Count > 0)
                        {
                            _loadedActionPads[mainActionPadView.Id] = loadedControls[0];
                            _actionPadStartPanel = loadedControls[0];
                        }
                    }
                    else
                    {
                        PaymentTypeView[] paymentTypes = PaymentOperationServiceManager.MyInstance.GetPaymentTypes(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);

                        // The eTickets application right selects the medium-size pad, and its
                        // absence selects the big one. A null right counts as absent here, unlike
                        // the touch-screen right in the constructor.
                        ValidationView applicationRight = ApplicationServiceManager.MyInstance.GetApplicationRight(ApplicationFunctionEnum.eTickets);
                        HelperClass.ComputesActionPad(_currentContext != null && _currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null,
                            applicationRight != null && applicationRight.Value ? HelperClass.ActionPadTypeToComputeEnum.MediumSizeActionPad : HelperClass.ActionPadTypeToComputeEnum.BigSizeActionPad, 
                            paymentTypes, ActionPadActionEnum.SetPaymentType, PaymentsPad, false
                        );

                        _actionPadStartPanel = PaymentsPad.CurrentPanel;
                    }
                }
                else
                {
                    // _currentPaymentTypeView was reset above, so SetCurrent does not return
                    // early. Unless _withPriceConcat is still set, it refreshes and proposes the
                    // remaining amount in the type's currency. A non-zero result is added at once.
                    SetCurrent(directPaymentType, false);
                    if (_currentPaymentOperation.AmountInMainCurrency + _currentPaymentOperation.AmountDifferenceInMainCurrency != 0)
                    {
                        AddCurrentPayment();
                    }
                }

                _isPaymentBalance = productOperations == null || productOperations.Length == 0;

                UpdatePaymentsToShowWithTransactionData();

                // && binds tighter than ||, so the window is shown when there are no product
                // operations, or when an amount remains and no direct type was given. Example: a
                // direct payment leaving 0 or 5 remaining gives false, while the pad path leaving
                // 5 gives true.
                _showTheWindow = (productOperations == null || productOperations.Length == 0) || _remainingAmountInMainCurrency != 0 && directPaymentType == null;

                if (productOperations == null || productOperations.Length == 0)
                {
                    String title = FindMessage(LocalizationEnum.WindowTitlePaymentsBalance);
                    if (!String.IsNullOrEmpty(title))
                    {
                        TitleText = title;
                    }
                    String definitionText = FindMessage(LocalizationEnum.DefinitionTextPaymentsBalance);
                    if (!String.IsNullOrEmpty(definitionText))
                    {
                        DefinitionText = definitionText;
                    }
                }

                // A single "AllProperties" change notice lets listeners refresh every bound value
                // after initialisation.
                OnPropertyChanged(new PropertyChangedEventArgs("AllProperties"));
            }
            finally
            {
                if (TraceHelper.UseMethodCallTracking)
                {
                    TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod());
                }
            }
        }

        /// <summary>
        /// Submits the current payment operation. First the additional-data step runs, either as a
        /// secondary window or headless through FinishProcess(false). Any result other than OK
        /// stops the add, and when the window is not meant to be shown, it also cancels this
        /// window. Otherwise the cash drawer may be opened and the electronic payment handler
        /// decides whether the payment was validated.
        /// </summary>
        public override void AddCurrentPayment()
        {
            Cursor savedCursor = Cursor;
            Cursor = Cursors.WaitCursor;
            _withPriceConcat = false;

            using (AdditionalDataWindowManager additionalDataWindowManager = new AdditionalDataWindowManager(_currentContext, _currentPaymentOperation, false))
            {
                if (additionalDataWindowManager.ShowTheWindow())
                {
                    OnSecondaryWindowRequired(new SecondaryWindowEventArgs(additionalDataWindowManager));
                }
                else
                {
                    // The message-box relay is attached only for the headless run and detached
                    // before the manager is disposed.
                    additionalDataWindowManager.StandardMessageBoxRequired += new StandardMessageBoxEventHandler(AdditionalDataWindowManager_StandardMessageBoxRequired);
                    if (additionalDataWindowManager.FinishProcess(false))
                    {
                        additionalDataWindowManager.DialogResult = DialogResult.OK;
                    }
                    else
                    {
                        additionalDataWindowManager.DialogResult = DialogResult.Cancel;
                    }
                    additionalDataWindowManager.StandardMessageBoxRequired -= new StandardMessageBoxEventHandler(AdditionalDataWindowManager_StandardMessageBoxRequired);
                }

                if (additionalDataWindowManager.DialogResult != DialogResult.OK)
                {
                    if (!_showTheWindow)
                    {
                        this.DialogResult = DialogResult.Cancel;
                    }
                    Cursor = savedCursor;
                    return;
                }
            }

            Cursor = Cursors.WaitCursor;

            // The drawer is opened only for types flagged UseCashDrawer, before the electronic
            // handling. A failure is only reported, and the add continues.
            if (_currentPaymentOperation != null && !String.IsNullOrEmpty(_currentPaymentOperation.PaymentTypeId))
            {
                PaymentTypeView paymentTypeView = PaymentOperationServiceManager.MyInstance.GetPaymentType(_currentContext.Login, _currentPaymentOperation.PaymentTypeId);
                if (paymentTypeView != null && paymentTypeView.UseCashDrawer)
                {
                    ValidationView opened = CashDrawerServiceManager.MyInstance.OpenCashDrawer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, opened);
                }
            }

            // The handler's result chooses between a full refresh with a new current operation,
            // and only recomputing the actions.
            if (ElectronicPaymentManager.HandlePayment(this, _currentContext, _currentPaymentOperation))
            {
                RefreshAddCurrentPayment(true);
            }
            else
            {
                RefreshAddCurrentPayment(false);
            }

            Cursor = savedCursor;
        }




        /// <summary>
        /// Switches to the default cursor while the message box is shown, then restores the wait
        /// cursor that AddCurrentPayment had set.
        /// </summary>
        private void AdditionalDataWindowManager_StandardMessageBoxRequired(object sender, StandardMessageBoxEventArgs e)
        {
            Cursor savedCursor = Cursor;
            Cursor = Cursors.Default;
            OnStandardMessageBoxRequired(e);
            Cursor = savedCursor;
        }


        /// <summary>
        /// On success, reloads the payments, starts a new current operation with the same type and
        /// customer, and on overpayment tries an automatic refund. Example: 15 due and 20 paid in
        /// cash leave -5, so AddRefundPayment runs. That can call AddCurrentPayment again, which
        /// ends once the remaining amount is no longer negative or no automatic refund applies.
        /// </summary>
        private void RefreshAddCurrentPayment(bool paymentValidated)
        {
            if (paymentValidated)
            {
                UpdatePaymentsToShowWithTransactionData();
                CreateNewCurrentPaymentOperation();

                if (_remainingAmountInMainCurrency < 0)
                {
                    AddRefundPayment();
                }
            }
            else
            {
                UpdateEnabledActions();
                // On failure, a window that is not meant to be shown is cancelled when an amount
                // is still outstanding.
                if (!_showTheWindow && _remainingAmountInMainCurrency != 0)
                {
                    this.DialogResult = DialogResult.Cancel;
                }
            }
            HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, PaymentsPad);
        }


        internal CashDeskWindowManager CashDeskWindowManager
        {
            get { return _cashDeskWindowManager; }
            set { _cashDeskWindowManager = value; }
        }


        /// <summary>
        /// Moves an existing payment back into the editor. The amount is read before the payment is
        /// deleted, and it is reapplied after the delete, because DeletePayment's refresh resets
        /// the proposed amount to the remaining amount. An unknown or null id does nothing.
        /// </summary>
        public override void EditPayment(String paymentId)
        {
            _withPriceConcat = false;

            Payment selectedPayment = (_payments != null) && (paymentId != null) && _payments.ContainsKey(paymentId) && _payments[paymentId] != null ? _payments[paymentId] : null;

            if (selectedPayment != null)
            {
                PaymentOperationView paymentOperationView = (PaymentOperationView)selectedPayment.Tag;
                if (paymentOperationView != null)
                {
                    Decimal amount = paymentOperationView.Amount;

                    B2CCustomerView customerView = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, paymentOperationView.B2CCustomerId);
                    // When no customer is found, the id becomes an empty string, not null.
                    _currentPaymentOperation.B2CCustomerId = customerView != null ?customerView.Id : string.Empty;

                    // Passing false skips the refresh when the payment's type is already current.
                    SetCurrent(PaymentOperationServiceManager.MyInstance.GetPaymentType(_currentContext.Login, paymentOperationView.PaymentTypeId), false);

                    DeletePayment(paymentId);
                    SetCurrentAmount(amount);
                }
            }
        }

        /// <summary>
        /// paymentId must be a key of _payments, because the dictionary indexer throws
        /// KeyNotFoundException otherwise. The report is requested only when the payment carries
        /// its operation view in Tag.
        /// </summary>
        public override void ShowPaymentDetails(String paymentId)
        {
            Payment selectedPayment = _payments[paymentId];
            PaymentOperationView paymentOperationView = null;
            if (selectedPayment != null)
            {
                paymentOperationView = (PaymentOperationView)selectedPayment.Tag;
            }

            if (paymentOperationView != null)
            {
                CrystalDecisions.CrystalReports.Engine.ReportDocument paymentReport = PaymentOperationServiceManager.MyInstance.GetPaymentReport(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, paymentOperationView);
                paymentReport.SummaryInfo.ReportTitle = FindMessage(LocalizationEnum.ReportTitle);
                HelperClass.ShowReportWindow(_currentContext, this, ReportTypeEnum.PaymentConfirmation, paymentReport);
            }
        }

        /// <summary>
        /// Removes one payment from the transaction inside a persistence block. A null
        /// ValidationView counts as success at every step. The list is reloaded only when ending
        /// persistence succeeds. The cursor ends as Default, not as it was before.
        /// </summary>
        public override void DeletePayment(String paymentId)
        {
            Cursor = Cursors.WaitCursor;
            _withPriceConcat = false;

            if (paymentId != null &&_payments != null && _payments.ContainsKey(paymentId)
                &&_payments[paymentId] != null && _payments[paymentId].Tag != null && _payments[paymentId].Tag is PaymentOperationView)
            {
                PaymentOperationView paymentOperationView = (PaymentOperationView)_payments[paymentId].Tag;
                ValidationView transactionLockSucceeded = null;
                if (paymentOperationView != null)
                {
                    transactionLockSucceeded = TransactionServiceManager.MyInstance.BeginPersistence(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, transactionLockSucceeded);
                    // The removal is attempted only when the lock was obtained; otherwise the
                    // failed lock result flows into EndPersistence.
                    if (transactionLockSucceeded == null || transactionLockSucceeded.Value)
                    {
                        transactionLockSucceeded = TransactionServiceManager.MyInstance.RemovePaymentOperation(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, paymentOperationView);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, transactionLockSucceeded);
                    }
                    // EndPersistence receives whether the last step succeeded, the removal or the
                    // failed lock, and its own result then decides the refresh.
                    transactionLockSucceeded = TransactionServiceManager.MyInstance.EndPersistence(transactionLockSucceeded == null || transactionLockSucceeded.Value);
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, transactionLockSucceeded);
                }
                if (transactionLockSucceeded == null || transactionLockSucceeded.Value)
                {
                    UpdatePaymentsToShowWithTransactionData();
                }
            }
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Only acts when the dialog result is Cancel. Cancelling is refused with a localized
        /// message when CancelAction is not enabled, and this is the only case that returns false.
        /// Otherwise every listed payment is removed from the transaction inside one persistence
        /// block.
        /// </summary>
        public override Boolean FinishProcess()
        {
            if (this.DialogResult == DialogResult.Cancel)
            {
                if ((EnabledActions & EnabledActions4PaymentsWindowEnum.CancelAction) != EnabledActions4PaymentsWindowEnum.CancelAction)
                {
                    OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.CloseWindowNotAllowed), ApplicationServiceManager.MyInstance.GetApplicationTitle()));
                    return false;
                }

                // With no payments there is nothing to undo, and the cancel goes through directly.
                if (_payments != null && _payments.Count > 0)
                {
                    ValidationView transactionLockSucceeded = TransactionServiceManager.MyInstance.BeginPersistence(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, transactionLockSucceeded);

                    if (transactionLockSucceeded == null || transactionLockSucceeded.Value)
                    {
                        foreach (Payment payment in _payments.Values)
                        {
                            // Each payment is looked up again by its identifier, and only entries
                            // whose Tag is a PaymentOperationView are removed.
                            if (payment.Identifier != null && _payments.ContainsKey(payment.Identifier) &&
                                _payments[payment.Identifier] != null && _payments[payment.Identifier].Tag != null && _payments[payment.Identifier].Tag is PaymentOperationView)
                            {
                                PaymentOperationView paymentOperationView = (PaymentOperationView)_payments[payment.Identifier].Tag;
                                if (paymentOperationView != null)
                                {
                                    // Checked before each removal, so the loop stops at the first
                                    // failed removal and leaves the remaining payments in place.
                                    if (transactionLockSucceeded != null && !transactionLockSucceeded.Value)
                                    {
                                        break;
                                    }
                                    transactionLockSucceeded = TransactionServiceManager.MyInstance.RemovePaymentOperation(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, paymentOperationView);
                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, transactionLockSucceeded);
                                }
                            }
                        }
                    }
                    transactionLockSucceeded = TransactionServiceManager.MyInstance.EndPersistence(transactionLockSucceeded == null || transactionLockSucceeded.Value);
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, transactionLockSucceeded);
                    // The list is reloaded only when ending persistence fails, so the window shows
                    // what actually stayed in the transaction.
                    if (transactionLockSucceeded != null && !transactionLockSucceeded.Value)
                    {
                        UpdatePaymentsToShowWithTransactionData();
                    }
                }
            }

            return true;
        }
        #endregion Public

        #region Private

        #region Transaction

        /// <summary>
        /// Rebuilds _payments and the remaining amount from the transaction's payment operations,
        /// updates the header, remaining and money-back texts, and proposes the remaining amount as
        /// the next payment amount. Example: 15 due, cash 20 and a refund of -5 give 15 - 20 + 5 =
        /// 0 remaining and 5 money back.
        /// </summary>
        private void UpdatePaymentsToShowWithTransactionData()
        {
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod());
            }

            try
            {
                // The remainder restarts from the due total on every call, because the whole
                // payment list is subtracted again below.
                _remainingAmountInMainCurrency = _initialAmountInMainCurrency;
                _payments.Clear();

                CurrencyView mainCurrency = CurrencyServiceManager.MyInstance.GetMainCurrency(_currentContext.Login);

                decimal alreadyRefundedAmountInMainCurrency = 0;

                PaymentOperationView[] paymentOperations = TransactionServiceManager.MyInstance.GetPaymentOperations(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                if (paymentOperations != null)
                {
                    foreach (PaymentOperationView paymentOperation in paymentOperations)
                    {
                        Payment payment = PaymentOperationViewToPayment(paymentOperation);
                        // Operations without a Payment or an identifier are neither listed nor
                        // subtracted from the remaining amount.
                        if (payment != null && payment.Identifier != null)
                        {
                            _payments[payment.Identifier] = payment;
                            _remainingAmountInMainCurrency -= paymentOperation.AmountInMainCurrency + paymentOperation.AmountDifferenceInMainCurrency;

                            // A refund is recognised by a negative main-currency amount, but the
                            // difference is added as well, as it is for the remaining amount.
                            if (paymentOperation.AmountInMainCurrency < 0)
                            {
                                alreadyRefundedAmountInMainCurrency += paymentOperation.AmountInMainCurrency + paymentOperation.AmountDifferenceInMainCurrency;
                            }
                        }
                    }
                }

                ControlHeader = _controlHeader + " " + (_payments != null ? _payments.Count.ToString() : "0");
                OnPropertyChanged(new PropertyChangedEventArgs("Payments"));

                // RemainingAmountValue
                String remainingAmountInMainCurrencyAsString = CurrencyServiceManager.MyInstance.Format(_remainingAmountInMainCurrency, mainCurrency);
                RemainingAmountValue.Text = !String.IsNullOrEmpty(remainingAmountInMainCurrencyAsString) ? remainingAmountInMainCurrencyAsString : String.Empty;
                OnPropertyChanged(new PropertyChangedEventArgs("RemainingAmountValue"));

                // MoneyBackAmount
                String moneyBackAmount = String.Empty;
                // Money back is shown only once the transaction is fully settled, and never in
                // balance mode.
                if (!_isPaymentBalance && _remainingAmountInMainCurrency == 0)
                {
                    moneyBackAmount = CurrencyServiceManager.MyInstance.Format(Math.Abs(alreadyRefundedAmountInMainCurrency), mainCurrency);
                }
                // The change notice is raised only when the text actually changes.
                if (moneyBackAmount != MoneyBackAmount.Text)
                {
                    MoneyBackAmount.Text = moneyBackAmount;
                    OnPropertyChanged(new PropertyChangedEventArgs("MoneyBackAmount"));
                }

                //CurrentPaymentValue about defaulValue
                _withPriceConcat = false;
                CurrencyView currentPaymentCurrency = _currentPaymentTypeView != null ? CurrencyServiceManager.MyInstance.GetCurrency(_currentContext.Login, _currentPaymentTypeView.CurrencyId) : null;

                decimal amount = CurrencyServiceManager.MyInstance.Convert(_remainingAmountInMainCurrency, mainCurrency, currentPaymentCurrency);
                SetCurrentAmount(amount);
                HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, PaymentsPad);
            }
            finally
            {
                if (TraceHelper.UseMethodCallTracking)
                {
                    TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod());
                }
            }
        }

        #endregion Transaction

        #region Update things


        /// <summary>
        /// Rebuilds the enabled-action flags from scratch. AddPayment needs a non-zero
        /// main-currency amount plus difference and a valid type, where a null validation counts as
        /// valid. CancelAction is set when the list is empty or every payment is mandatory. Edit,
        /// Delete and Details need a selected non-mandatory payment. Accept needs a remaining
        /// amount of exactly zero.
        /// </summary>
        private void UpdateEnabledActions()
        {
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod());
            }

            try
            {
                EnabledActions4PaymentsWindowEnum newEnabledActions = 0;

                ValidationView paymentTypeIsValid = PaymentOperationServiceManager.MyInstance.ValidatePaymentType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentPaymentTypeView);
                if (_currentPaymentOperation != null && _currentPaymentOperation.AmountInMainCurrency + _currentPaymentOperation.AmountDifferenceInMainCurrency != 0)
                {
                    if (paymentTypeIsValid == null || paymentTypeIsValid.Value)
                    {
                        newEnabledActions |= EnabledActions4PaymentsWindowEnum.AddPayment;
                    }
                }

                // Because CancelAction is withheld as soon as any non-mandatory payment exists,
                // FinishProcess refuses a cancel in that case.
                if (_payments != null && _payments.Count > 0)
                {
                    Boolean canCancelThePaymentWindow = false;
                    foreach (Payment payment in _payments.Values)
                    {
                        if (!payment.Mandatory)
                        {
                            canCancelThePaymentWindow = true;
                            break;
                        }
                    }

                    if (!canCancelThePaymentWindow)
                    {
                        newEnabledActions |= EnabledActions4PaymentsWindowEnum.CancelAction;
                    }

                    if (SelectedPayment != null && !SelectedPayment.Mandatory)
                    {
                        newEnabledActions |= EnabledActions4PaymentsWindowEnum.DeletePayment;
                        newEnabledActions |= EnabledActions4PaymentsWindowEnum.EditPayment;
                        newEnabledActions |= EnabledActions4PaymentsWindowEnum.ShowPaymentDetails;
                    }
                }
                else
                {
                    newEnabledActions |= EnabledActions4PaymentsWindowEnum.CancelAction;
                }

                if (_remainingAmountInMainCurrency == 0)
                {
                    newEnabledActions |= EnabledActions4PaymentsWindowEnum.AcceptAction;
                }

                EnabledActions = newEnabledActions;
            }
            finally
            {
                if (TraceHelper.UseMethodCallTracking)
                {
                    TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod());
                }
            }
        }

        /// <summary>
        /// Makes a payment type current. Without forceUpdate, it returns early when the type id is
        /// unchanged or both are null. A missing or invalid requested type is replaced by the
        /// transaction's preferred type. The chosen type's id and text are pushed to the current
        /// operation and the display, and then the amount is reapplied or refreshed.
        /// </summary>
        private void SetCurrent(PaymentTypeView paymentType, Boolean forceUpdate)
        {
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod());
            }

            try
            {
                if (!forceUpdate)
                {
                    if ((paymentType == null && _currentPaymentTypeView == null) || (paymentType != null && _currentPaymentTypeView != null && paymentType.Id == _currentPaymentTypeView.Id))
                    {
                        return;
                    }
                }

                ValidationView checkPaymentType = null;
                if (paymentType != null)
                {
                    checkPaymentType = PaymentOperationServiceManager.MyInstance.ValidatePaymentType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, paymentType);
                }

                ValidationView checkPreferredPaymentType = null;
                // Note the precedence: the preferred type is fetched when no type was requested,
                // or when the requested type's validation returned false.
                if (paymentType == null || checkPaymentType != null && !checkPaymentType.Value)
                {
                    paymentType = PaymentOperationServiceManager.MyInstance.GetPreferredPaymentType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, null);
                    checkPreferredPaymentType = PaymentOperationServiceManager.MyInstance.ValidatePaymentType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, paymentType);
                }

                // When no type was requested, checkPaymentType stays null, so any non-null
                // preferred type is accepted regardless of its validation. When a requested type
                // failed, the preferred type is accepted if its validation is null or true.
                if (paymentType != null && (checkPaymentType == null || checkPaymentType.Value || checkPreferredPaymentType == null || checkPreferredPaymentType.Value))
                {
                    _currentPaymentTypeView = paymentType;
                }
                else
                {
                    _currentPaymentTypeView = null;

                    // The requested type's failure message takes precedence over the preferred
                    // type's failure message.
                    if (checkPaymentType != null)
                    {
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, checkPaymentType);
                    }
                    else if (checkPreferredPaymentType != null)
                    {
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, checkPreferredPaymentType);
                    }
                }

                _currentPaymentOperation.PaymentTypeId = _currentPaymentTypeView != null ? _currentPaymentTypeView.Id : null;

                CurrentPaymentType.Text = _currentPaymentTypeView != null ? _currentPaymentTypeView.StringRepresentation : String.Empty;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentPaymentType"));

                // While the operator is typing, the typed amount is reapplied under the new type.
                // Otherwise a full refresh proposes the remaining amount in the new type's
                // currency.
                if (_withPriceConcat)
                {
                    SetCurrentAmount(_currentPaymentOperation.Amount);
                }
                else
                {
                    UpdatePaymentsToShowWithTransactionData();
                }
            }
            finally
            {
                if (TraceHelper.UseMethodCallTracking)
                {
                    TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod());
                }
            }
        }

        /// <summary>
        /// Stores the amount in the current operation and applies the service's rounding rules
        /// against the remaining amount. A failed rule sets the amount to 0. The displayed value is
        /// read back from the operation, so any change the service makes to Amount is what appears.
        /// </summary>
        private void SetCurrentAmount(Decimal amount)
        {
            _currentPaymentOperation.Amount = amount;

            ValidationView checkDepositAmount = PaymentOperationServiceManager.MyInstance.ApplyPaymentOperationRoundingRules(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentPaymentOperation, _remainingAmountInMainCurrency);
            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, checkDepositAmount);
            if (checkDepositAmount != null && !checkDepositAmount.Value)
            {
                _currentPaymentOperation.Amount = 0;
                amount = 0;
            }
            UpdateCapturedValue();

            // A null currency is passed to Format when no type is current.
            CurrencyView currentPaymentTypeCurrency = _currentPaymentTypeView != null ? CurrencyServiceManager.MyInstance.GetCurrency(_currentContext.Login, _currentPaymentTypeView.CurrencyId) : null;

            String amountAsString = CurrencyServiceManager.MyInstance.Format(_currentPaymentOperation.Amount, currentPaymentTypeCurrency);
            CurrentPaymentValue.Text = amountAsString != null ? amountAsString : String.Empty;
            OnPropertyChanged(new PropertyChangedEventArgs("CurrentPaymentValue"));

            // AddPayment is judged on the operation's main-currency amount plus difference, not on
            // the typed amount itself.
            UpdateEnabledActions();
        }

        /// <summary>
        /// Shows the raw typed text only while typing, and empty text otherwise. The change notice
        /// is raised only when the text changes.
        /// </summary>
        private void UpdateCapturedValue()
        {
            String priceStringToShow = String.Empty;
            if (_withPriceConcat)
            {
                priceStringToShow = _priceString;
            }
            if (CurrentPaymentValueCaptured.Text != priceStringToShow)
            {
                CurrentPaymentValueCaptured.Text = priceStringToShow;
                OnPropertyChanged(new PropertyChangedEventArgs("CurrentPaymentValueCaptured"));
            }
        }
        #endregion Update things

        #region KeyPad

        /// <summary>
        /// Only characters accepted by IsOKForNumbers are processed. The buffer is rebuilt by
        /// HandleCharForNumbers and then normalised: the sign is stripped, leading zeros are
        /// dropped, a 0 is put before a leading separator, and the sign is restored. Example with
        /// "." and "-": "-005.5" becomes "-5.5", and ".5" becomes "0.5".
        /// </summary>
        public override void ProcessKeyPress(KeyPressEventArgs e)
        {
            if (HelperClass.IsOKForNumbers(e.KeyChar))
            {
                // The first key after a reset starts a new amount instead of extending the
                // proposed one.
                if (!_withPriceConcat)
                {
                    _priceString = String.Empty;
                }

                String positiveSign = CultureInfo.CurrentCulture.NumberFormat.PositiveSign;
                String negativeSign = CultureInfo.CurrentCulture.NumberFormat.NegativeSign;
                String decimalSeparator = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                String oldPrice = _priceString;

                // The helper always receives at least "0" to work on.
                if (String.IsNullOrEmpty(_priceString))
                {
                    _priceString = "0";
                }

                _priceString = HelperClass.HandleCharForNumbers(e.KeyChar, _priceString, true, _withPriceConcat, 10, 2);
                _withPriceConcat = true;

                String number = _priceString;
                if (number.StartsWith(negativeSign))
                {
                    number = number.Remove(0, negativeSign.Length);
                }
                while (number.StartsWith("0"))
                {
                    number = number.Remove(0, 1);
                }
                if (number.StartsWith(decimalSeparator))
                {
                    number = number.Insert(0, "0");
                }
                // A lone minus, which leaves number empty, becomes "-0".
                if (_priceString.Contains(negativeSign))
                {
                    if (String.IsNullOrEmpty(number))
                    {
                        number = "0";
                    }
                    number = negativeSign + number;
                }

                if (String.IsNullOrEmpty(number))
                {
                    number = "0";
                }

                _priceString = number;

                // Only the '-' key may drop the minus sign; if another key lost it, it is put
                // back. A '-' typed on an empty buffer that yields "0" gives "-0".
                if (oldPrice.StartsWith(negativeSign) && !_priceString.StartsWith(negativeSign) && e.KeyChar != '-')
                {
                    _priceString = negativeSign + _priceString;
                }
                else if (String.IsNullOrEmpty(oldPrice) && _priceString == "0" && e.KeyChar == '-')
                {
                    _priceString = negativeSign + _priceString;
                }

                if (_priceString.StartsWith(positiveSign))
                {
                    _priceString = _priceString.Remove(0, positiveSign.Length);
                }

                // If a delete key removed the separator while it was the second-to-last character
                // of the old text, the separator is put back. With ".", old text "12.5" that comes
                // out as "12" becomes "12.", so the next digit continues the decimals.
                if (oldPrice.Contains(decimalSeparator) && !_priceString.Contains(decimalSeparator))
                {
                    if (e.KeyChar == HelperClass.CharBackSpace || e.KeyChar == HelperClass.CharDelete)
                    {
                        if (oldPrice.IndexOf(decimalSeparator) == oldPrice.Length - 2)
                        {
                            _priceString += decimalSeparator;
                        }
                    }
                }

                Decimal price = 0;
                // Only a parseable buffer marks the key as handled, and the amount is set only
                // when it differs from the current one. This avoids repeated rounding checks and
                // change notices.
                if (Decimal.TryParse(_priceString, out price))
                {
                    e.Handled = true;
                    if (price != _currentPaymentOperation.Amount)
                    {
                        SetCurrentAmount(price);
                    }
                }

                // After the amount has been applied, deleting from a one-character buffer empties
                // it, and deleting from a sign plus one digit leaves just the sign, so the display
                // shows the partial entry while the amount keeps its parsed value.
                if (e.KeyChar == HelperClass.CharBackSpace || e.KeyChar == HelperClass.CharDelete)
                {
                    if (oldPrice.Length == 0 || oldPrice.Length == 1)
                    {
                        _priceString = String.Empty;
                    }
                    else if (oldPrice.Length == 2 && oldPrice.StartsWith(negativeSign))
                    {
                        _priceString = negativeSign;
                    }
                }

                UpdateCapturedValue();
            }
            // Runs for every key, including characters that were ignored.
            UpdateEnabledActions();
        }
        #endregion KeyPad

        #region ActionPad
        /// <summary>
        /// Only ActionButton senders are passed on, together with the login, this manager and the
        /// pad; other senders are ignored.
        /// </summary>
        private void PaymentsPad_ButtonClicked(object sender, EventArgs e)
        {
            if (sender is ActionButton)
            {
                ActionButton actionButton = (ActionButton)sender;
                HelperClass.DoActionGeneric(_currentContext.Login, this, PaymentsPad, actionButton);
            }
        }

        private Control GetActionPadStartPanel()
        {
            return _actionPadStartPanel;
        }

        /// <summary>
        /// Executes a pad action and returns true when it was handled here. Null, Accept,
        /// ProcessKeyPress and Close return false. Accept first sets DialogResult: OK when only
        /// Accept is enabled, Cancel when only Cancel is enabled, and None when both or neither
        /// are. Example: every payment mandatory and 0 remaining enable both, so the result is
        /// None.
        /// </summary>
        private Boolean DoAction(ActionInfoView actionInfo, Boolean buttonUsesBlocked)
        {
            if (actionInfo == null)
            {
                return false;
            }

            if (actionInfo.Action == ActionPadActionEnum.Accept)
            {
                if (((EnabledActions & EnabledActions4PaymentsWindowEnum.AcceptAction) == EnabledActions4PaymentsWindowEnum.AcceptAction)
                    && ((EnabledActions & EnabledActions4PaymentsWindowEnum.CancelAction) != EnabledActions4PaymentsWindowEnum.CancelAction))
                {
                    DialogResult = DialogResult.OK;
                }
                else if (((EnabledActions & EnabledActions4PaymentsWindowEnum.AcceptAction) != EnabledActions4PaymentsWindowEnum.AcceptAction)
                    && ((EnabledActions & EnabledActions4PaymentsWindowEnum.CancelAction) == EnabledActions4PaymentsWindowEnum.CancelAction))
                {
                    DialogResult = DialogResult.Cancel;
                }
                else
                {
                    DialogResult = DialogResult.None;
                }
            }

            if (actionInfo.Action == ActionPadActionEnum.Accept
                || actionInfo.Action == ActionPadActionEnum.ProcessKeyPress
                || actionInfo.Action == ActionPadActionEnum.Close)
            {
                return false;
            }

            Boolean updateActionPad = true;
            switch (actionInfo.Action)
            {
                case ActionPadActionEnum.ShowActionPad: // Generic
                    ShowActionPad(actionInfo);
                    break;
                case ActionPadActionEnum.Object: // Generic
                    // Limits the object pad to the ids of the payment types now available; the ids
                    // are null when none are available.
                    PaymentTypeView[] availablePaymentTypes = PaymentOperationServiceManager.MyInstance.GetPaymentTypes(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                    string[] limitedPaymentTypeIds = null;
                    if (availablePaymentTypes != null && availablePaymentTypes.Length > 0)
                    {
                        List<string> limitedPaymentTyIdList = new List<string>();
                        foreach (PaymentTypeView paymentType in availablePaymentTypes)
                        {
                            limitedPaymentTyIdList.Add(paymentType.Id);
                        }
                        limitedPaymentTypeIds = limitedPaymentTyIdList.ToArray();
                    }
                    using (Torvozo.Application.ObjectPadWindowManager objectPadWindowManager = new LimitedPaymentTypeObjectPadWindowManager(_currentContext.Login.GetServicesLogin(), limitedPaymentTypeIds))
                    {
                        OnSecondaryWindowRequired(new SecondaryWindowEventArgs(objectPadWindowManager));
                        Cursor = Cursors.WaitCursor;

                        // Only a confirmed choice of exactly one payment type is turned into a
                        // SetPaymentType action, which is run through DoAction again.
                        if (objectPadWindowManager.DialogResult == DialogResult.OK && objectPadWindowManager.SelectedIds != null && objectPadWindowManager.SelectedIds.Length == 1)
                        {
                            ActionInfoView selectPaymentTypeActionInfo = new ActionInfoView();
                            selectPaymentTypeActionInfo.Action = ActionPadActionEnum.SetPaymentType;
                            selectPaymentTypeActionInfo.ReferenceIds = new String[] { (String)objectPadWindowManager.SelectedIds[0] };
                            DoAction(selectPaymentTypeActionInfo, buttonUsesBlocked);
                        }
                    }
                    break;
                case ActionPadActionEnum.SetPaymentType: // Specific
                    if (actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0)
                    {
                        // Only the first reference id is used; passing false leaves an already
                        // current type unchanged.
                        SetCurrent(PaymentOperationServiceManager.MyInstance.GetPaymentType(_currentContext.Login, actionInfo.ReferenceIds[0]), false);
                    }
                    break;
                case ActionPadActionEnum.OpenCashDrawer:
                    // Opening the drawer changes nothing that the pad buttons depend on, so their
                    // refresh is skipped.
                    updateActionPad = false;
                    ValidationView opened = CashDrawerServiceManager.MyInstance.OpenCashDrawer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, opened);
                    break;
                case ActionPadActionEnum.AddCurrentPayment:
                    AddCurrentPayment();
                    break;
                // The payment named by the button, else the one selected in the list.
                case ActionPadActionEnum.EditPayment:
                case ActionPadActionEnum.DeletePayment:
                    String paymentId = actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0 ? actionInfo.ReferenceIds[0] : (SelectedPayment != null ? SelectedPayment.Identifier : null);
                    if (actionInfo.Action == ActionPadActionEnum.EditPayment)
                    {
                        EditPayment(paymentId);
                    }
                    else
                    {
                        DeletePayment(paymentId);
                    }
                    break;
            }

            if (updateActionPad)
            {
                HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, PaymentsPad);
            }
            return true;
        }

        /// <summary>
        /// Recomputes the payments pad from the available payment types, using the same eTickets
        /// sizing rule as initialisation.
        /// </summary>
        private void ShowActionPad(ActionInfoView actionInfo)
        {
            PaymentTypeView[] paymentTypes = PaymentOperationServiceManager.MyInstance.GetPaymentTypes(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);

            ValidationView applicationRight = ApplicationServiceManager.MyInstance.GetApplicationRight(ApplicationFunctionEnum.eTickets);
            HelperClass.ComputesActionPad(_currentContext != null && _currentContext.Login != null ? _currentContext.Login.GetServicesLogin() : null,
                applicationRight != null && applicationRight.Value ? HelperClass.ActionPadTypeToComputeEnum.MediumSizeActionPad : HelperClass.ActionPadTypeToComputeEnum.BigSizeActionPad, 
                paymentTypes, ActionPadActionEnum.SetPaymentType, PaymentsPad, true
            );
        }

        /// <summary>
        /// Called after a validated add that left a negative remainder. When the service's refund
        /// preference is automatic, the refund type is made current and the refund is added. The
        /// refresh done by CreateNewCurrentPaymentOperation or SetCurrent has already proposed the
        /// negative remainder as its amount, for example -5 after paying 20 for 15.
        /// </summary>
        private void AddRefundPayment()
        {
            RefundPreferenceView refundPreferenceView = PaymentOperationServiceManager.MyInstance.GetRefundPreference(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentPaymentOperation);

            if (refundPreferenceView != null && refundPreferenceView.AutomaticRefund)
            {
                SetCurrent(refundPreferenceView.RefundPaymentType, false);
                // No refund is added when SetCurrent could not accept any type.
                if (_currentPaymentTypeView != null)
                {
                    AddCurrentPayment();
                }
            }
        }
        #endregion ActionPad

        #region Conversions
        /// <summary>
        /// Builds the list entry for one payment operation, keeping the view itself in Tag, where
        /// other methods cast it back. The entry is created even when the type is missing or
        /// invalid, and its amount text is then empty. Any validation message is shown on each
        /// refresh.
        /// </summary>
        private Payment PaymentOperationViewToPayment(PaymentOperationView paymentOperationView)
        {
            Payment payment = null;
            if (paymentOperationView != null)
            {
                PaymentTypeView paymentType = PaymentOperationServiceManager.MyInstance.GetPaymentType(_currentContext.Login, paymentOperationView.PaymentTypeId);
                ValidationView checkPaymentType = PaymentOperationServiceManager.MyInstance.ValidatePaymentType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, paymentType);
                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, checkPaymentType);

                String paymentMeanAmountAsString = String.Empty;
                if (paymentType != null)
                {
                    if (checkPaymentType == null || checkPaymentType.Value)
                    {
                        CurrencyView currencyView = CurrencyServiceManager.MyInstance.GetCurrency(_currentContext.Login, paymentType.CurrencyId);
                        paymentMeanAmountAsString = CurrencyServiceManager.MyInstance.Format(paymentOperationView.Amount, currencyView);
                    }
                }
                payment = new Payment(paymentOperationView.Id, paymentOperationView.StringRepresentation, paymentMeanAmountAsString, paymentOperationView.MandatoryPayment, paymentOperationView);
            }

            return payment;
        }
        #endregion Conversions

        #region New

        /// <summary>
        /// Starts an empty operation that keeps the previous B2C customer. A forced SetCurrent then
        /// writes the current type id into it and refreshes the proposed amount.
        /// </summary>
        private void CreateNewCurrentPaymentOperation()
        {
            String b2CCustomerId = null;
            if (_currentPaymentOperation != null)
            {
                b2CCustomerId = _currentPaymentOperation.B2CCustomerId;
            }
            _currentPaymentOperation = new PaymentOperationView();
            _currentPaymentOperation.B2CCustomerId = b2CCustomerId;
            SetCurrent(_currentPaymentTypeView, true);
        }



        #endregion New

        #region Not yet

        /// <summary>
        /// Says whether a pad button is enabled, and gives false for every action while the pad is
        /// disabled. ProcessKeyPress needs a number or decimal character. Edit needs a named
        /// payment or the EditPayment flag. SetPaymentType and AddCurrentPayment need a valid type,
        /// and AddCurrentPayment also a non-zero amount. OpenCashDrawer is off in Backoffice mode
        /// and needs the right. The listed generic actions are always enabled, and all other
        /// actions never are.
        /// </summary>
        private Boolean GetActionInfoEnabledValue(ActionInfoView actionInfo)
        {
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
            }

            try
            {
                if (actionInfo == null || !PaymentsPad.Enabled)
                {
                    return false;
                }

                switch (actionInfo.Action)
                {
                    case ActionPadActionEnum.ProcessKeyPress:
                        Char digitChar = '\0';
                        if (actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0)
                        {
                            digitChar = HelperClass.GetCharFromReferenceId(actionInfo.ReferenceIds[0]);
                        }
                        return HelperClass.IsOKForNumbers(digitChar) || digitChar == HelperClass.CharDecimal;
                    case ActionPadActionEnum.EditPayment:
                        return actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0 && !String.IsNullOrEmpty(actionInfo.ReferenceIds[0])
                            || (EnabledActions & EnabledActions4PaymentsWindowEnum.EditPayment) == EnabledActions4PaymentsWindowEnum.EditPayment;
                    case ActionPadActionEnum.SetPaymentType:
                        if (actionInfo.ReferenceIds == null || actionInfo.ReferenceIds.Length == 0 || String.IsNullOrEmpty(actionInfo.ReferenceIds[0]))
                        {
                            return false;
                        }
                        PaymentTypeView selectedPaymentType = PaymentOperationServiceManager.MyInstance.GetPaymentType(_currentContext.Login, actionInfo.ReferenceIds[0]);
                        ValidationView checkPaymentType = PaymentOperationServiceManager.MyInstance.ValidatePaymentType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, selectedPaymentType);
                        return checkPaymentType == null || checkPaymentType.Value;
                    case ActionPadActionEnum.OpenCashDrawer:
                        if (_currentContext.Login.LoginMode == LoginModeEnum.Backoffice)
                        {
                            return false;
                        }
                        ValidationView cashDrawerRight = CashDrawerServiceManager.MyInstance.GetCashDrawerRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction,CashDrawerFunctionEnum.OpenCashDrawer);
                        return cashDrawerRight == null || cashDrawerRight.Value;
                    case ActionPadActionEnum.AddCurrentPayment:
                        ValidationView paymentTypeIsValid = PaymentOperationServiceManager.MyInstance.ValidatePaymentType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentPaymentTypeView);
                        return _currentPaymentOperation != null && _currentPaymentOperation.AmountInMainCurrency + _currentPaymentOperation.AmountDifferenceInMainCurrency != 0 && (paymentTypeIsValid == null || paymentTypeIsValid.Value);
                    case ActionPadActionEnum.Accept:
                    case ActionPadActionEnum.DeletePayment:
                    case ActionPadActionEnum.ShowActionPad:
                    case ActionPadActionEnum.Object:
                    case ActionPadActionEnum.CurrentPaymentType:
                    case ActionPadActionEnum.Close:
                        return true;
                    default:
                        return false;
                }
            }
            finally
            {
                if (TraceHelper.UseMethodCallTracking)
                {
                    TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod(), actionInfo.Action.ToString());
                }
            }
        }

        /// <summary>
        /// Text for the current-payment-type button: the type's ToString, or empty when none is
        /// current. Other actions get null.
        /// </summary>
        private String GetActionInfoTextValue(ActionInfoView actionInfo)
        {
            if (actionInfo == null)
            {
                return null;
            }

            switch (actionInfo.Action)
            {
                case ActionPadActionEnum.CurrentPaymentType:
                    if (_currentPaymentTypeView == null)
                    {
                        return String.Empty;
                    }
                    return _currentPaymentTypeView.ToString();
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Font for the current-payment-type button, a bold variant of the pad font built once and
        /// reused; other actions get null.
        /// </summary>
        private Font GetActionInfoFontValue(ActionInfoView actionInfo)
        {
           if (actionInfo == null)
            {
                return null;
            }

            switch (actionInfo.Action)
            {
                case ActionPadActionEnum.CurrentPaymentType:
                    if (_currentSelectedPaymentTypeFont == null)
                    {
                        _currentSelectedPaymentTypeFont = new Font(PaymentsPad.Font, FontStyle.Bold);
                    }
                    return _currentSelectedPaymentTypeFont;
                default:
                    break;
            }
            return null;
        }
        #endregion Not yet
        #endregion Private
        #endregion Methods

        #region Localization

        /// <summary>
        /// Looks up a localized text by this window's domain and the enum's numeric value. Callers
        /// treat an empty result as absent and keep their default text.
        /// </summary>
        private static String FindMessage(LocalizationEnum localizationNumber)
        {
            return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
        }

        #endregion
    }
}
