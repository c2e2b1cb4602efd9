/*
 * Builds the state behind the cash desk window from a login and a shift, then serves it to the
 * base window as overridden display properties and handlers. The constructor fills one shared
 * Context (login, shift, transaction, product operation) in a fixed order: it loads company,
 * profile and user, creates the transaction, restores its B2B customer and order, then may end the
 * transaction at once. While it runs, refreshes of enabled actions and of the action pad are held
 * back by flags and replayed once at the end; AddCurrentOperation and pad clicks use the same
 * flags. Text properties reuse one CustomText each and rebuild its text on every read.
 * BlockUserInteraction and RestoreUserInteraction share a list of Guid tokens that keeps the pad
 * disabled while any token remains.
 */
namespace Torvozo.CashDeskApplication
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Windows.Forms;

    using Torvozo.CashDeskPresentationLayer;
    using Torvozo.CashDeskServices;
    using LoginView = Torvozo.CashDeskServices.LoginView;
    using Torvozo.Helpers;
    using Torvozo.Internationalization;
    using Torvozo.PresentationLayer;
    using Torvozo.Services;
    using TorvoZo.Windows.Forms;

    internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
    {
        /// <summary>
        /// Both validity start values are read from the local clock once, when the instance is
        /// created, not when a selection is first made.
        /// </summary>
        private DateTime _lastSelectedValidityStartDate = DateTime.Today;

        private TimeSpan _lastSelectedValidityStartTime = DateTime.Now.TimeOfDay;

        /// <summary>
        /// Stays empty when the constructor finds no user; Connection2ndLine appends it only when
        /// it is non-empty.
        /// </summary>
        private string _userName = string.Empty;

        /// <summary>
        /// Applied to the third operation line each time CurrentOperationData3rdLine is read, so
        /// changing this field changes the colour on the next read.
        /// </summary>
        private Color _currentOperationData3rdLineColor = Control.DefaultForeColor;

        private bool _b2bEnabled = true;

        private Dictionary<string, string> _lastSelectedValuesInList = new Dictionary<string, string>(); // to save selected values in lists between two windows

        /// <summary>
        /// Starts true but the constructor overwrites it from the shift preference, so after
        /// construction it is false unless a preference exists and asks for the turnover.
        /// </summary>
        private bool _displayShiftTurnover = true;
               
        private string _capturedCardId = string.Empty;

        /// <summary>
        /// The logo and icon are fetched once per instance by the field initializers, before the
        /// constructor body runs; ApplicationLogo and TitleIcon return these same objects.
        /// </summary>
        private Image _applicationLogo = ApplicationServiceManager.MyInstance.GetApplicationLogoSmall();

        private Icon _titleIcon = ApplicationServiceManager.MyInstance.GetApplicationIcon();

        private List<ServerNotificationView> _informationNotifications = new List<ServerNotificationView>();

        private List<TransactionView> _transactionBatch = new List<TransactionView>();        

        /// <summary>
        /// The constructor sets this worker to report no progress, support no cancellation, and
        /// attaches its DoWork handler; nothing in this file starts it.
        /// </summary>
        private BackgroundWorker _workerLoadApplicationAfterCashDeskOnShown = new BackgroundWorker();

        /// <summary>
        /// The three information texts start empty and their getters return the fields as they are;
        /// this file does not assign them.
        /// </summary>
        private string _informationDataMiddleLeft = string.Empty;

        private string _informationDataBottom = string.Empty;

        private string _informationDataMiddleRight = string.Empty;

        /// <summary>
        /// Created with the instance so the constructor can attach ButtonClicked before any window
        /// exists.
        /// </summary>
        private ActionPad _cashDeskPad = new ActionPad();

        /// <summary>
        /// Null login or shift are replaced with empty views so every later service call gets a
        /// non-null context. Steps depend on earlier ones: the transaction must exist before its
        /// B2B customer, order, invoice reports and logout check are read.
        /// </summary>
        public CashDeskWindowManager(LoginView login, ShiftView shift)
        {
            // Entry and exit tracing are paired; the exit trace sits in finally so it is written
            // even when construction throws.
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(System.Reflection.MethodInfo.GetCurrentMethod());
            }
            try
            {
                this.ApplicationMustRestart = false;
                // The worker is set up before anything else so its handler is attached however the
                // rest of construction goes.
                this._workerLoadApplicationAfterCashDeskOnShown.WorkerReportsProgress = false;
                this._workerLoadApplicationAfterCashDeskOnShown.WorkerSupportsCancellation = false;
                this._workerLoadApplicationAfterCashDeskOnShown.DoWork += new DoWorkEventHandler(this._workerLoadApplicationAfterCashDeskOnShown_DoWork);
                // Raised for the whole constructor body and lowered near the end, where any
                // refresh requested in between is replayed once.
                this._waitRefreshFromConstructor = true;
                // All refresh flags start cleared, so only requests raised during this constructor
                // cause the replay near its end.
                this._waitEnabledActionsRefreshFromUserAction = false;
                this._refreshEnabledActionsNeeded = false;
                this._waitActionPadRefreshFromActionButtonClick = false;
                this._refreshActionPadNeeded = false;

                var touchscreenRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
                // A missing right counts as permission: null or true turns the touchscreen
                // extension on, and only an explicit false turns it off.
                this.UseTouchScreenExtension = (touchscreenRight == null) || touchscreenRight.Value;

                ValidationView right = ApplicationServiceManager.MyInstance.GetApplicationRight(ApplicationFunctionEnum.ActionPadAllowEmptyListOfData);
                // The opposite default from the touchscreen right: a missing right means empty
                // data lists are not allowed on the pad.
                this._actionPadAllowEmptyListOfData = (right != null) && right.Value;

                this._currentContext = new Context(
                    (login != null) ? login : new LoginView(),
                    (shift != null) ? shift : new ShiftView(),
                    new TransactionView(),
                    new ProductOperationView());

                // Company and sale profile are fetched with the login's own ids and may be null;
                // Connection1stLine checks the company for null before using it.
                this._company = LoginServiceManager.MyInstance.GetCompany(this._currentContext.Login, this._currentContext.Login.CompanyId);
                this._saleProfile = LoginServiceManager.MyInstance.GetSaleProfile(this._currentContext.Login, this._currentContext.Login.SaleProfileId);

                UserView user = LoginServiceManager.MyInstance.GetUser(this._currentContext.Login, this._currentContext.Login.UserId);
                // With no user found, _userName keeps its empty value and the second connection
                // line shows only the base text.
                if (user != null)
                {
                    this._userName = user.StringRepresentation;
                }

                // Information data is updated before any transaction exists, with only the flag
                // argument set.
                this.UpdateInformationData(true, null, null);

                // Subscribed before the transaction and operations are loaded, so any click that
                // arrives later is routed to CashDeskPad_ButtonClicked.
                this.CashDeskPad.ButtonClicked += new EventHandler(this.CashDeskPad_ButtonClicked);

                this._currentContext.Transaction = TransactionServiceManager.MyInstance.CreateTransaction(
                    this._currentContext.Login,
                    this._currentContext.Shift);

                // When the service returns no transaction, a blank one is used so properties such
                // as LightsMode and EndTransactionLabel can read Transaction without null checks;
                // no B2B customer is looked up for it.
                if (this._currentContext.Transaction == null)
                {
                    this._currentContext.Transaction = new TransactionView();
                }
                else
                {
                    // The customer id comes from the newly created transaction, and the lookup
                    // result is passed to SetCurrent as it is returned.
                    B2BCustomerView b2bCustomer = B2BCustomerServiceManager.MyInstance.GetB2BCustomer(this._currentContext.Login, this._currentContext.Transaction.B2BCustomerId);
                    this.SetCurrent(b2bCustomer, this._currentContext, false);
                }

                // An order is restored only when the transaction carries an order id and the
                // service finds that order.
                if (!string.IsNullOrEmpty(this._currentContext.Transaction.OrderId))
                {
                    OrderView order = OrderServiceManager.MyInstance.GetOrder(this._currentContext.Login,
                                                                                this._currentContext.Transaction.OrderId);
                    if (order != null)
                    {
                        this.SetCurrent(order,
                                        true);
                    }
                }

                ShiftPreferenceView shiftPreference = ShiftServiceManager.MyInstance.GetShiftPreference(this._currentContext.Login, this._currentContext.Shift);
                // Turnover display needs both a stored preference and its flag; no preference
                // means no turnover.
                this._displayShiftTurnover = (shiftPreference != null) && shiftPreference.DisplayTurnover;

                // Raised after _displayShiftTurnover is set so a bound view reads
                // InformationDataTopRight again and picks up the preference.
                this.OnPropertyChanged(new PropertyChangedEventArgs("InformationDataTopRight"));

                // These four calls run once the context holds the transaction, its customer and
                // order, filling the current operation and the displayed list.
                this.UpdateContextWithPreferredData(PreferredDataEnum.All);

                this.UpdateCurrentOperation();

                this.UpdateOperationsToShowWithTransactionData();

                this.InitIssuing();

                // Invoice reports are fetched for the transaction before the end check below,
                // which may end that transaction.
                this._invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsForEndTransaction(
                        this._currentContext.Login,
                        this._currentContext.Shift,
                        this._currentContext.Transaction);

                // A transaction that already lists operations is offered for ending at once; an
                // empty or missing list skips the logout check entirely.
                if ((this._operationsToDisplay != null) && (this._operationsToDisplay.Count > 0))
                {
                    ValidationView validation = LogoutServiceManager.MyInstance.ValidateLogout(this._currentContext.Login, this._currentContext.Shift,
                                                                    this._currentContext.Transaction);
                    // A null validation is treated as approval, so only an explicit false keeps
                    // the transaction open.
                    if (validation == null || validation.Value)
                    {
                        this.EndTransaction();

                        // After ending, the pad is refreshed only while the end view is shown and
                        // issuing is not yet done.
                        if (this._showTransactionEnd && !IssuingManager.IsIssuingDone())
                        {
                            this.UpdateActionPad();
                        }
                    }
                }

                // Deferral ends here; each held-back refresh then runs at most once, whatever
                // number of times it was requested during construction.
                this._waitRefreshFromConstructor = false;
                if (this._refreshEnabledActionsNeeded)
                {
                    this.UpdateEnabledActions(false);
                }

                if (this._refreshActionPadNeeded)
                {
                    this.UpdateActionPad();
                }            
            }
            finally
            {
                if (TraceHelper.UseMethodCallTracking)
                {
                    TraceHelper.TraceMethodLeft(System.Reflection.MethodInfo.GetCurrentMethod());
                }
            }
        }

        /// <summary>
        /// Set false at the start of construction; the private setter means only this class can ask
        /// for a restart.
        /// </summary>
        public bool ApplicationMustRestart { get; private set; }

        public override string InformationDataMiddleLeft
        {
            get { return this._informationDataMiddleLeft; }
        }

        public override string InformationDataBottom
        {
            get { return this._informationDataBottom; }
        }

        public override string InformationDataMiddleRight
        {
            get { return this._informationDataMiddleRight; }
        }

        /// <summary>
        /// Computed on every read with a service call, so the value tracks the current turnover; it
        /// is the localized label, the localized colon, a space and the amount formatted in the
        /// main currency, or empty when the preference hides it.
        /// </summary>
        public override string InformationDataTopRight
        {
            get
            {
                if (this._displayShiftTurnover)
                {
                    decimal turnover = ShiftServiceManager.MyInstance.GetShiftTurnoverInMainCurrency(
                        this._currentContext.Login, this._currentContext.Shift);
                    return FindMessage(LocalizationEnum.ShiftTurnover) + LocalizedText.Colon + @" " +
                           CurrencyServiceManager.MyInstance.Format(turnover,
                                                                    CurrencyServiceManager.MyInstance.GetMainCurrency(
                                                                        this._currentContext.Login));
                }
                else
                {
                    return String.Empty;
                }
            }
        }

        /// <summary>
        /// Precedence: an order voucher on the current product operation always gives Order;
        /// otherwise a Live or BackOffice login, or a transaction tied to an order, gives Live;
        /// anything else gives Normal. For example, a back-office login with an order voucher still
        /// shows Order.
        /// </summary>
        public override LightsModeEnum LightsMode
        {
            get
            {
                if (this._currentContext.ProductOperation.OrderVoucher)
                {
                    return LightsModeEnum.Order;
                }
                else
                {
                    if ((this._currentContext.Login.LoginMode == LoginModeEnum.Live) ||
                        (this._currentContext.Login.LoginMode == LoginModeEnum.BackOffice) ||
                        (!string.IsNullOrEmpty(this._currentContext.Transaction.OrderId)))
                    {
                        return LightsModeEnum.Live;
                    }
                    else
                    {
                        return LightsModeEnum.Normal;
                    }
                }
            }
        }

        public override string TitleText
        {
            get
            {
                // Read from the service on every access rather than cached like the logo and icon.
                return ApplicationServiceManager.MyInstance.GetApplicationTitle();
            }
        }

        public override Image ApplicationLogo
        {
            get { return this._applicationLogo; }
        }

        public override Icon TitleIcon
        {
            get { return this._titleIcon; }
        }

        /// <summary>
        /// The CustomText is created once, copying the base font, text and colour, and only its
        /// Text is rebuilt on each read. With season name S and company C the text is "S  -  C"; an
        /// empty season gives "C"; a null company or empty company text leaves "S".
        /// </summary>
        public override CustomText Connection1stLine
        {
            get
            {
                if (this._connection1stLine == null)
                {
                    this._connection1stLine = new CustomText(base.Connection1stLine.Font, base.Connection1stLine.Text,
                                                             base.Connection1stLine.Color);
                }

                this._connection1stLine.Text = LoginServiceManager.MyInstance.GetSeasonName(this._currentContext.Login);

                if (this._company != null && (!String.IsNullOrEmpty(this._company.StringRepresentation)))
                {
                    if (!String.IsNullOrEmpty(this._connection1stLine.Text))
                    {
                        this._connection1stLine.Text += "  -  ";
                    }
                    this._connection1stLine.Text += this._company.StringRepresentation;
                }

                return this._connection1stLine;
            }
        }

        /// <summary>
        /// The base text and user name are joined with the localized hyphen format; with an empty
        /// base text only the user name is shown, and with no user name only the base text.
        /// </summary>
        public override CustomText Connection2ndLine
        {
            get
            {
                if (this._connection2ndLine == null)
                {
                    this._connection2ndLine = new CustomText(base.Connection2ndLine.Font, base.Connection2ndLine.Text,
                                                             base.Connection2ndLine.Color);
                }

                this._connection2ndLine.Text = base.Connection2ndLine.Text;

                if (!String.IsNullOrEmpty(this._userName))
                {
                    if (!String.IsNullOrEmpty(base.Connection2ndLine.Text))
                    {
                        this._connection2ndLine.Text = string.Format(LocalizedText.StringConcatenationHyphen,
                            base.Connection2ndLine.Text, this._userName);
                    }
                    else
                    {
                        this._connection2ndLine.Text = this._userName;
                    }
                }

                return this._connection2ndLine;
            }
        }

        public override BindingList<Operation> Operations
        {
            get { return this._operationsToDisplay; }
        }

        public override Operation SelectedOperation
        {
            get
            {
                return base.SelectedOperation;
            }
            set
            {
                // The old identifier is captured before the base setter replaces the selection.
                string oldId = (this.SelectedOperation != null) ? this.SelectedOperation.Identifier : null;
                string newId = (value != null) ? value.Identifier : null;
                base.SelectedOperation = value;
                // Identifiers are compared, not objects, so selecting a different object with the
                // same identifier, or null again after null, refreshes nothing.
                if (oldId != newId)
                {
                    this.UpdateEnabledActions(true);
                    // The pad's jobs on the selected line (reprint, duplicate) follow the selection.
                    this.UpdateActionPad();
                }
            }
        }

        public override bool ShowTransactionEnd
        {
            get { return this._showTransactionEnd; }
        }

        /// <summary>
        /// The label is built from scratch on each read while the end view is shown; otherwise the
        /// base label is returned unchanged.
        /// </summary>
        public override CustomText EndTransactionLabel
        {
            get
            {
                if (this._endTransactionLabel == null)
                {
                    this._endTransactionLabel = new CustomText(base.EndTransactionLabel.Font, base.EndTransactionLabel.Text, base.EndTransactionLabel.Color);
                }

                if (ShowTransactionEnd)
                {
                    this._endTransactionLabel.Text = "-- ";

                    // While orders are being closed, the position is inserted; for example index 2
                    // of 5 gives "--  2/5 - " followed by the message.
                    if (_closingOrders)
                    {
                        this._endTransactionLabel.Text += string.Format(" {0}/{1} - ",
                            _ordersIndex, _ordersQuantity);
                    }

                    if (this._currentContext.Login.LoginMode == LoginModeEnum.BackOffice)
                    {
                        this._endTransactionLabel.Text += FindMessage(LocalizationEnum.EndTransactionLabelAdjustment);
                    }
                    else
                    {
                        this._endTransactionLabel.Text += FindMessage(LocalizationEnum.EndTransactionLabel);
                    }

                    // The amount is formatted in the product operation's currency, not the main
                    // currency used by TransactionAmountValue.
                    CurrencyView currency = CurrencyServiceManager.MyInstance.GetCurrency(this._currentContext.Login, this._currentContext.ProductOperation.CurrencyId);

                    // The transaction is fetched again by id so the label shows the amount the
                    // service holds now; if it is not found, the label holds only the markers and
                    // the message.
                    var transaction = TransactionServiceManager.MyInstance.GetTransaction(this._currentContext.Login, _currentContext.Transaction.Id);

                    if (transaction != null)
                    {
                        if (!string.IsNullOrEmpty(transaction.StringRepresentation))
                        {
                            this._endTransactionLabel.Text += @" " + transaction.StringRepresentation;
                        }

                        this._endTransactionLabel.Text += LocalizedText.Colon + @" ";

                        string amount = CurrencyServiceManager.MyInstance.Format(transaction.Amount, currency);
                        if (amount != null)
                        {
                            this._endTransactionLabel.Text += amount; ;
                        }

                        // Reading B2BCustomerInfo here runs its two attribute service calls on
                        // every read of this label.
                        if (this.B2BCustomerInfo.Text != null && this.B2BCustomerInfo.Text != String.Empty)
                        {
                            this._endTransactionLabel.Text += @" - " + this.B2BCustomerInfo.Text ;
                        }

                        // The stored order suffix is appended only while closing orders; on any
                        // other read with a found transaction it is cleared, so a later order
                        // close starts without it.
                        if (_closingOrders && !string.IsNullOrEmpty(_endOrderTransactionLabel))
                        {
                            this._endTransactionLabel.Text += _endOrderTransactionLabel;
                        }
                        else
                        {
                            _endOrderTransactionLabel = null;
                        }
                    }

                    this._endTransactionLabel.Text += " --";
                    return this._endTransactionLabel;
                }
                else
                {
                    return base.EndTransactionLabel;
                }
            }
        }

        /// <summary>
        /// Non-empty attribute values of the customer, then of the transaction, are joined with
        /// spaces, separated by " - ", trimmed and wrapped in parentheses. Customer values A and B
        /// with transaction value T give "(A B  - T)", and the text becomes the customer's
        /// representation, a space and that group.
        /// </summary>
        public override CustomText B2BCustomerInfo
        {
            get
            {
                if (this._b2BCustomerInfo == null)
                {
                    this._b2BCustomerInfo = new CustomText(base.B2BCustomerInfo.Font, base.B2BCustomerInfo.Text,
                                                           base.B2BCustomerInfo.Color);
                }

                // The current B2B customer is passed along with the context, so the attributes
                // follow whichever customer was last set.
                AttributeView[] b2bCustomerAdditionalData = B2BCustomerAdditionalDataServiceManager.MyInstance.GetB2BCustomerAttributes(this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, this._currentContext.ProductOperation, this._b2bCustomer);
                string b2bCustomerAdditionalDataString = string.Empty;
                if (b2bCustomerAdditionalData != null && b2bCustomerAdditionalData.Length > 0)
                {
                    foreach (AttributeView b2bCustomerAdditionalDatum in b2bCustomerAdditionalData)
                    {
                        if (b2bCustomerAdditionalDatum != null && b2bCustomerAdditionalDatum.Value != null &&
                            b2bCustomerAdditionalDatum.Value.ToString() != string.Empty)
                        {
                            b2bCustomerAdditionalDataString += b2bCustomerAdditionalDatum.Value.ToString() + " ";
                        }
                    }
                }

                AttributeView[] transactionAdditionalData = TransactionAdditionalDataServiceManager.MyInstance.GetTransactionAttributes(this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction);
                if (transactionAdditionalData != null && transactionAdditionalData.Length > 0)
                {
                    // The separator is added only when customer values were already collected, so
                    // transaction values alone get no leading " - ".
                    if (b2bCustomerAdditionalDataString != string.Empty)
                    {
                        b2bCustomerAdditionalDataString += " - ";
                    }
                    foreach (AttributeView transactionAdditionalDatum in transactionAdditionalData)
                    {
                        if (transactionAdditionalDatum != null && transactionAdditionalDatum.Value != null &&
                            transactionAdditionalDatum.Value.ToString() != string.Empty)
                        {
                            b2bCustomerAdditionalDataString += transactionAdditionalDatum.Value.ToString() + " ";
                        }
                    }
                }

                if (b2bCustomerAdditionalDataString != string.Empty)
                {
                    b2bCustomerAdditionalDataString = "(" + b2bCustomerAdditionalDataString.Trim() + ")";
                }

                // Without a customer or its representation the text is empty, even when
                // transaction attributes exist.
                this._b2BCustomerInfo.Text = this._b2bCustomer != null && this._b2bCustomer.StringRepresentation != null
                                                   ? this._b2bCustomer.StringRepresentation + " " + b2bCustomerAdditionalDataString
                                                   : String.Empty;

                return this._b2BCustomerInfo;
            }
        }

        public override CustomText TransactionAmountValue
        {
            get
            {
                if (this._transactionAmountValue == null)
                {
                    this._transactionAmountValue = new CustomText(base.TransactionAmountValue.Font, base.TransactionAmountValue.Text, base.TransactionAmountValue.Color);
                }

                // Shows the stored main-currency total; a null result from Format gives an empty
                // text rather than null.
                string amount = CurrencyServiceManager.MyInstance.Format(this._transactionAmountInMainCurrency, CurrencyServiceManager.MyInstance.GetMainCurrency(this._currentContext.Login));
                this._transactionAmountValue.Text = amount != null ? amount : String.Empty;
                
                return this._transactionAmountValue;
            }
        }

        public override Image TransactionImage
        {
            // Fetched from the service on every read; no image is cached here.
            get { return TransactionServiceManager.MyInstance.GetTransactionLogo(this._currentContext.Login, _currentContext.Shift, _currentContext.Transaction); }
        }

        public override CustomText CurrentOperationQuantity
        {
            get
            {
                if (this._currentOperationQuantity == null)
                {
                    this._currentOperationQuantity = new CustomText(base.CurrentOperationQuantity.Font,
                                                                    base.CurrentOperationQuantity.Text,
                                                                    base.CurrentOperationQuantity.Color);
                }

                // Int32.MinValue marks a quantity that is not set, and it shows as empty text
                // rather than that number.
                this._currentOperationQuantity.Text = (this._currentContext.ProductOperation != null && this._currentContext.ProductOperation.Quantity != Int32.MinValue)
                                                                                    ? this._currentContext.ProductOperation.Quantity.ToString()
                                                                                    : String.Empty;

                return this._currentOperationQuantity;
            }
        }

        public override CustomText CurrentOperationData1stLine
        {
            get
            {
                if (this._currentOperationData1stLine == null)
                {
                    this._currentOperationData1stLine = new CustomText(base.CurrentOperationData1stLine.Font,
                                                                       base.CurrentOperationData1stLine.Text,
                                                                       base.CurrentOperationData1stLine.Color);
                }

                // An absent context or product operation gives empty text instead of an exception.
                if (this._currentContext != null && this._currentContext.ProductOperation != null)
                {
                    this._currentOperationData1stLine.Text = this._currentContext.ProductOperation.SecondaryShortStringRepresentation;
                }
                else
                {
                    this._currentOperationData1stLine.Text = String.Empty;
                }

                return this._currentOperationData1stLine;
            }
        }

        public override CustomText CurrentOperationData2ndLine
        {
            get
            {
                if (this._currentOperationData2ndLine == null)
                {
                    this._currentOperationData2ndLine = new CustomText(base.CurrentOperationData2ndLine.Font,
                                                                       base.CurrentOperationData2ndLine.Text,
                                                                       base.CurrentOperationData2ndLine.Color);
                }

                // Extra information is added in parentheses after the primary text, for example "P
                // (x)"; without it only the primary text is shown.
                if (!String.IsNullOrEmpty(this._currentOperationData2ndLineAdditionalInfo))
                {
                    this._currentOperationData2ndLine.Text = this._currentContext.ProductOperation.PrimaryShortStringRepresentation + " (" + this._currentOperationData2ndLineAdditionalInfo + ")"; ;

                }
                else
                {
                    this._currentOperationData2ndLine.Text = this._currentContext.ProductOperation.PrimaryShortStringRepresentation;
                }

                return this._currentOperationData2ndLine;
            }
        }

        public override CustomText CurrentOperationData3rdLine
        {
            get
            {
                if (this._currentOperationData3rdLine == null)
                {
                    this._currentOperationData3rdLine = new CustomText(base.CurrentOperationData3rdLine.Font,
                                                                       base.CurrentOperationData3rdLine.Text,
                                                                       base.CurrentOperationData3rdLine.Color);
                }

                // Text and colour come from fields set elsewhere; the getter only copies them, so
                // a change shows on the next read.
                this._currentOperationData3rdLine.Text = this._currentOperationData3rdLineText;
                this._currentOperationData3rdLine.Color = this._currentOperationData3rdLineColor;

                return this._currentOperationData3rdLine;
            }
        }

        public override CustomText CurrentOperationData4thLine
        {
            get
            {
                if (this._currentOperationData4thLine == null)
                {
                    this._currentOperationData4thLine = new CustomText(base.CurrentOperationData4thLine.Font,
                                                                       base.CurrentOperationData4thLine.Text,
                                                                       base.CurrentOperationData4thLine.Color);
                }

                // Shows the current B2C customer's representation, or empty text when none is set.
                if (this._b2cCustomer != null)
                {
                    this._currentOperationData4thLine.Text = this._b2cCustomer.StringRepresentation;
                }
                else
                {
                    this._currentOperationData4thLine.Text = String.Empty;
                }

                return this._currentOperationData4thLine;
            }
        }

        public override CustomText CurrentOperationUnitPrice
        {
            get
            {
                if (this._currentOperationUnitPrice == null)
                {
                    this._currentOperationUnitPrice = new CustomText(base.CurrentOperationUnitPrice.Font,
                                                                     base.CurrentOperationUnitPrice.Text,
                                                                     base.CurrentOperationUnitPrice.Color);
                }

                // The unit price and price texts are copied from precomputed fields; no price is
                // calculated in the getters.
                this._currentOperationUnitPrice.Text = this._currentOperationUnitPriceText; 

                return this._currentOperationUnitPrice;
            }
        }

        public override CustomText CurrentOperationPrice
        {
            get
            {
                if (this._currentOperationPrice == null)
                {
                    this._currentOperationPrice = new CustomText(base.CurrentOperationPrice.Font,
                                                                 base.CurrentOperationPrice.Text,
                                                                 base.CurrentOperationPrice.Color);
                }

                this._currentOperationPrice.Text = this._currentOperationPriceText;

                return this._currentOperationPrice;
            }
        }

        public override bool CurrentOperationTypeIsSale
        {
            get
            {
                return base.CurrentOperationTypeIsSale;
            }
            set
            {
                // Work is done only on an actual change; the base value is set first, then the
                // operation type is mapped (true to Sale, false to Return) before prices are
                // recomputed for the new type.
                if (this.CurrentOperationTypeIsSale != value)
                {
                    base.CurrentOperationTypeIsSale = value;
                    this._currentContext.ProductOperation.Type = value ? ProductOperationTypeEnum.Sale : ProductOperationTypeEnum.Return;
                    this.UpdateCurrentOperationPrices();
                }
            }
        }

        public override ActionPad CashDeskPad
        {
            get { return this._cashDeskPad; }
        }

        public override TimeSpan DayChangeTimeSpan
        {
            get
            {
                // Looked up on every read for the current context; the preference's hour, minute
                // and second become the span and its date part is dropped, so 04:30:00 gives four
                // hours thirty minutes.
                ValidityStartDatePreferenceView validityStartDatePreference = ProductOperationServiceManager.MyInstance.GetValidityStartDatePreference(this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, this._currentContext.ProductOperation);
                if (validityStartDatePreference != null)
                {
                    return new TimeSpan(validityStartDatePreference.TomorrowHour.Hour, validityStartDatePreference.TomorrowHour.Minute, validityStartDatePreference.TomorrowHour.Second);
                }
                else
                {
                    return base.DayChangeTimeSpan;
                }
            }
        }

        public override int ChannelPadRefreshingIntervalInSeconds
        {
            get
            {
                PreferencesView preferences = PreferencesServiceManager.MyInstance.GetPreferences();
                if (preferences != null)
                {
                    // The preference is kept in minutes and converted here, so 5 minutes gives 300
                    // seconds; without preferences the base interval is used.
                    return preferences.CheckOnLineStatusInMinutes * 60;
                }
                else
                {
                    return base.ChannelPadRefreshingIntervalInSeconds;
                }
            }
        }

        public override List<Information> ServersStatus
        {
            // Returns the last fetched list without calling any service.
            get { return this._lastGetServersStatus; }
        }

        internal event EventHandler TransactionWasClosed;

        /// <summary>
        /// Sends this manager as sender with empty arguments; with no subscribers the event is
        /// skipped.
        /// </summary>
        private void OnTransactionWasClosed()
        {
            if (this.TransactionWasClosed != null)
            {
                this.TransactionWasClosed(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// The enum value is cast to its number, which is the key looked up in this class's
        /// localization domain.
        /// </summary>
        private static string FindMessage(LocalizationEnum localizationNumber)
        {
            return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
        }

        public override List<Information> GetServersStatus()
        {
            // The parameterless override passes false to the overload.
            return this.GetServersStatus(false);
        }

        public override List<Information> GetAdditionalInformations()
        {
            // A null service result is passed on as null rather than an empty list; each counter
            // becomes one Information with its id, image, text and availability string.
            OnLineServiceShortView[] onLineServices = OnLineServiceManager.MyInstance.GetCounters(this._currentContext.Login);

            if (onLineServices == null)
            {
                return null;
            }

            List<Information> informations = new List<Information>();
            foreach (OnLineServiceShortView onLineService in onLineServices)
            {
                informations.Add(new Information(onLineService.Id, onLineService.AvailabilityImage, onLineService.StringRepresentation, onLineService.AvailabilityString));
            }

            return informations;
        }

        public override void ShowWholeInformationDataMiddleLeft()
        {
            // Each Show method runs the base behaviour first, then opens a window with the full
            // text of its area.
            base.ShowWholeInformationDataMiddleLeft();
            this.ShowTextInInformationDataWindow(this.InformationDataMiddleLeft);
        }

        public override void ShowWholeInformationDataBottom()
        {
            base.ShowWholeInformationDataBottom();
            this.ShowTextInInformationDataWindow(this.InformationDataBottom);
        }

        public override void ShowWholeInformationDataMiddleRight()
        {
            base.ShowWholeInformationDataMiddleRight();
            // Uses the field directly, which is what the property returns anyway.
            this.ShowTextInInformationDataWindow(this._informationDataMiddleRight);
        }

        public override void ShowWholeInformationDataTopRight()
        {
            base.ShowWholeInformationDataTopRight();
            this.ShowTextInInformationDataWindow(this.InformationDataTopRight);
        }

        public override void ShowWholeInformationDataStatusImageA()
        {
            base.ShowWholeInformationDataStatusImageA();
            // Status images A to D map to list positions 0 to 3 of a fresh fetch with true; a
            // shorter list shows no window, so with two servers only A and B respond.
            List<Information> serversStatus = this.GetServersStatus(true);
            if (serversStatus.Count > 0)
            {
                this.ShowTextInInformationDataWindow(serversStatus[0].ToString());
            }
        }

        public override void ShowWholeInformationDataStatusImageB()
        {
            base.ShowWholeInformationDataStatusImageB();
            List<Information> serversStatus = this.GetServersStatus(true);
            if (serversStatus.Count > 1)
            {
                this.ShowTextInInformationDataWindow(serversStatus[1].ToString());
            }
        }

        public override void ShowWholeInformationDataStatusImageC()
        {
            base.ShowWholeInformationDataStatusImageC();
            List<Information> serversStatus = this.GetServersStatus(true);
            if (serversStatus.Count > 2)
            {
                this.ShowTextInInformationDataWindow(serversStatus[2].ToString());
            }
        }

        public override void ShowWholeInformationDataStatusImageD()
        {
            base.ShowWholeInformationDataStatusImageD();
            List<Information> serversStatus = this.GetServersStatus(true);
            if (serversStatus.Count > 3)
            {
                this.ShowTextInInformationDataWindow(serversStatus[3].ToString());
            }
        }

        private void ShowTextInInformationDataWindow(string text)
        {
            // The window manager is disposed as soon as the event call returns, so any use of it
            // must finish inside the handlers.
            using (InformationDataWindowManager informationDataWindowManager = new InformationDataWindowManager())
            {
                informationDataWindowManager.UseTouchScreenExtension = this.UseTouchScreenExtension;
                informationDataWindowManager.InformationText = text;
                this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(informationDataWindowManager, null));
            }
        }

        /// <summary>
        /// Each blocking operation holds one Guid; the pad stays disabled while this list has
        /// entries. If A and B both block and A restores, the pad stays off until B restores too.
        /// </summary>
        private List<Guid> _blockers = new List<Guid>();
        private void BlockUserInteraction(Guid guid)
        {
            // A repeated Guid is not added twice, so one restore always undoes it.
            if (!this._blockers.Contains(guid))
            {
                this._blockers.Add(guid);
            }
            // Only the first blocker changes the pad and cursor; later blockers only add their
            // Guid.
            if (this.CashDeskPad.Enabled)
            {
                this.Cursor = Cursors.WaitCursor;
                this.CashDeskPad.Enabled = false;
                this.UpdateEnabledActions(false);
            }
        }

        private void RestoreUserInteraction(Guid guid)
        {
            // Restoring an unknown Guid changes nothing in the list.
            if (this._blockers.Contains(guid))
            {
                this._blockers.Remove(guid);
            }
            // The pad is re-enabled only when the last token is gone and it is still disabled; it
            // is refreshed before actions and cursor so the user sees current buttons.
            if (this._blockers.Count == 0)
            {
                if (!this.CashDeskPad.Enabled)
                {
                    this.CashDeskPad.Enabled = true;
                    this.UpdateActionPad();
                    this.UpdateEnabledActions(false);
                    this.Cursor = Cursors.Default;
                }
            }
        }

        public override void AddCurrentOperation()
        {
            // A fresh Guid ties this call's block and restore together, so other blockers stay in
            // force.
            Guid guid = Guid.NewGuid();
            this.BlockUserInteraction(guid);

            this._withQuantityConcat = false;
            int quantityThreshold = ProductOperationServiceManager.MyInstance.GetQuantityThreshold(this._currentContext.Login, this._currentContext.Shift, this._currentContext.Transaction, this._currentContext.ProductOperation);
            // A negative threshold turns the check off; the absolute quantity is compared, so
            // returns ask as well. With threshold 10, a quantity of -12 asks; with threshold 0
            // every quantity asks.
            if ((quantityThreshold >= 0) && (Math.Abs(this._currentContext.ProductOperation.Quantity) >= quantityThreshold))
            {
                StandardMessageBoxEventArgs e = new StandardMessageBoxEventArgs(
                    FindMessage(LocalizationEnum.QuantityThreshold),
                    ApplicationServiceManager.MyInstance.GetApplicationTitle(),
                    StandardMessageBoxButtons.YesNo,
                    StandardMessageBoxIcon.Question,
                    FindMessage(LocalizationEnum.Quantity) + LocalizedText.Colon + @" " + this._currentContext.ProductOperation.Quantity.ToString());
                // The cursor is reset while the question is shown and set back to waiting if the
                // user goes on.
                this.Cursor = Cursors.Default;
                this.OnStandardMessageBoxRequired(e);
                if (e.Result == StandardMessageBoxResult.No)
                {
                    // Answering No unblocks and leaves the current operation untouched, so it can
                    // be changed.
                    this.RestoreUserInteraction(guid);
                    return;
                }
                this.Cursor = Cursors.WaitCursor;
            }

            // Only the outermost user action owns the deferral; a nested call sees the flag
            // already set and leaves the final refresh to its caller.
            bool manageEnableActionsRefresh = !this._waitEnabledActionsRefreshFromUserAction;
            if (manageEnableActionsRefresh)
            {
                this._refreshEnabledActionsNeeded = false;
                this._waitEnabledActionsRefreshFromUserAction = true;
            }

            // A new current operation is created only after a successful add; on failure the
            // current one stays for correction.
            if (this.AddProductOperation(this._currentContext.ProductOperation, false, false))
            {
                this.CreateNewCurrentProductOperation();
            }

            // Enabled actions are refreshed once here if anything asked for it during the add.
            if (manageEnableActionsRefresh)
            {
                this._waitEnabledActionsRefreshFromUserAction = false;
                if (this._refreshEnabledActionsNeeded)
                {
                    this.UpdateEnabledActions(false);
                }
            }
            this.RestoreUserInteraction(guid);
        }

        private void CashDeskPad_ButtonClicked(object sender, EventArgs e)
        {
            // Clicks from senders that are not an ActionButton are ignored.
            if (sender is ActionButton)
            {
                bool manageEnableActionsRefresh = !this._waitEnabledActionsRefreshFromUserAction;
                if (manageEnableActionsRefresh)
                {
                    this._refreshEnabledActionsNeeded = false;
                    this._waitEnabledActionsRefreshFromUserAction = true;
                }
                // Pad refreshes requested during the action are held back; the pad is refreshed
                // once after the action whether or not one was requested.
                this._refreshActionPadNeeded = false;
                this._waitActionPadRefreshFromActionButtonClick = true;
                ActionButton actionButton = (ActionButton) sender;
                HelperClass.DoActionGeneric(this._currentContext.Login, this, this.CashDeskPad, actionButton);
                this._waitActionPadRefreshFromActionButtonClick = false;
                this.UpdateActionPad();
                // Only the outermost handler replays the enabled-actions refresh and clears the
                // request afterwards.
                if (manageEnableActionsRefresh)
                {
                    this._waitEnabledActionsRefreshFromUserAction = false;
                    if (this._refreshEnabledActionsNeeded)
                    {
                        this.UpdateEnabledActions(false);
                        this._refreshEnabledActionsNeeded = false;
                    }
                }
            }
        }
    }
}
