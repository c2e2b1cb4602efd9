/*
 * Declares the private state of a cash desk window manager built on the presentation-layer base
 * class. The state covers operating modes, the selected company, customer and catalog views,
 * display texts and prices for the current operation, progress while closing orders, refresh and
 * wait flags, and results gathered while recycling data carriers. Reference fields start as null,
 * flags as false and counters as zero until assigned. Four imported user32 functions together let
 * a top-level window be found, restored from a minimized state and brought to the foreground.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using DevExpress.XtraEditors;
using Microsoft.Win32;

using Torvozo.Application;
using Torvozo.CashDeskApplication.Menus;
using Torvozo.CashDeskServices;
using LoginView = Torvozo.CashDeskServices.LoginView;
using Torvozo.CashDeskServices.Payments;
using Torvozo.CashDeskServices.RefreshTransactions;
using Torvozo.CashDeskServices.ReplenishmentLimitsProvider;
using Torvozo.CashDeskServices.TechnicalCustomers;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CRMApplication;
using Torvozo.Services;
using Torvozo.Services.ServiceLayerInterfaces;
using Torvozo.PresentationLayer;
using Torvozo.CashDeskApplication.Receipts;
using Torvozo.Services.DataTransferObject;
using Torvozo.Helpers;
using Torvozo.CashDeskApplication.ExtendedCommands.Service;
using TorvoZo.Windows.Forms.CrystalReportControls;
using CrystalDecisions.CrystalReports.Engine;
using Torvozo.Internationalization;
using Torvozo.ConfiguratorApplication;
using Torvozo.Services.CompanyCommands.CurrencyToDataCarrierCurrencyMappingManager;
using TorvoZo.Windows.Forms;
using System.Runtime.InteropServices;



namespace Torvozo.CashDeskApplication
{
    partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
    {
        #region private constants

        private const int _cLocalizationDomain = 0;

        // represents the WIN32 constant for restoring a window to its previous size and position   
        private const int SW_RESTORE = 9;

        #endregion

        #region private variables


        // general components
        private DateMode _dateMode;
        private TimeMode _timeMode;
        private DepositMode _depositMode;
        
        /// <summary>
        /// Until assigned this holds 0, which is Keycard.
        /// </summary>
        private TicketMediumTypeMode _ticketMediumTypeMode;

        private FrontalFeedingMode _frontalFeedingMode;



        /// <summary>
        /// Each of these view fields is null until assigned, so any code that reads them has to
        /// allow for the unassigned state.
        /// </summary>
        private CompanyView _company;
        private SaleProfileView _saleProfile;
        private B2CCustomerView _b2cCustomer;
        private B2BCustomerView _b2bCustomer;
        private CatalogView _catalog;
        private PriceCategoryView _priceCategory;
        private ProductCategoryView _productCategory;
        private ConsumerCategoryView _consumerCategory;
        private ValidityCategoryView _validityCategory;
        private ProductView _product;

        private Context _currentContext;
        private CurrentProductOperationPriceCalculator _currentProductOperationPriceCalculator;
        /// <summary>
        /// These display strings start as null rather than empty. C# concatenation treats null as
        /// empty text, but calling a method on one of them before assignment would throw.
        /// </summary>
        private string _currentOperationData2ndLineAdditionalInfo;
        private string _currentOperationData3rdLineText;
        private string _currentOperationUnitPriceText;
        private string _currentOperationPriceText;
        /// <summary>
        /// Starts at 0. As a decimal it keeps base-10 amounts such as 12.10 exact, where binary
        /// floating point would only approximate them.
        /// </summary>
        private decimal _transactionAmountInMainCurrency;


        /// <summary>
        /// Control that imitate ActionPad StartPanel
        /// </summary>
        private System.Windows.Forms.Control _actionPadStartPanel;
        /// <summary>
        /// Control that imitate ActionPad FavoriteCustomLayoutPanel
        /// </summary>
        private System.Windows.Forms.Control _actionPadFavoriteCustomPanel;
        /// <summary>
        /// Dictionary
        /// </summary>
        private Dictionary<string, Torvozo.CashDeskPresentationLayer.Operation> _operations;
        /// <summary>
        /// A BindingList raises ListChanged when items are added or removed, so controls bound to
        /// it update without being refreshed by hand.
        /// </summary>
        private BindingList<Torvozo.CashDeskPresentationLayer.Operation> _operationsToDisplay;
        private bool _haveToEmptyOperationsToShow;

        private TransactionView _lastTransaction;
        private InvoiceReportView[] _invoiceReports;
        private bool _invoiceOnDemand;
        /// <summary>
        /// Font implements IDisposable and holds a GDI handle, so whoever creates this font also
        /// has to dispose of it.
        /// </summary>
        private System.Drawing.Font _cashDeskPadBoldFont;
        private LoginView _cashierLogin;

        private List<Information> _lastGetServersStatus;

        private OrderView _capturingOrder;

        private bool _closingOrders;
        /// <summary>
        /// Both lists are null until created, so they must be allocated before items are added.
        /// </summary>
        private List<OrderView> _ordersToClose;
        private List<OrderPaymentView> _orderPaymentsToClose;
        private bool _callValidateCloseOrderPayments;
        private string _endOrderTransactionLabel;
        private int _ordersIndex;
        private int _ordersQuantity;
        private OrderView _currentIssuingOrder;
        private List<string> _closedOrderIdsToProduceLettersAndLabels;

        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread through the message loop, so its
        /// handler can touch controls directly but stalls the UI while it runs.
        /// </summary>
        private System.Windows.Forms.Timer tmrFollowUp;

        /// <summary>
        /// All these flags start as false until set.
        /// </summary>
        private bool _waitClearIssuingDone;
        private bool _waitIssuingDoneNewTransaction;
        private bool _waitRefreshFromConstructor;
        private bool _waitEnabledActionsRefreshFromUserAction;
        private bool _refreshEnabledActionsNeeded;
        private bool _waitActionPadRefreshFromActionButtonClick;
        private bool _refreshActionPadNeeded;
        private bool _actionPadAllowEmptyListOfData;
        private bool _isCurrentOperationValid;

        private CustomText _connection1stLine;
        private CustomText _connection2ndLine;
        private bool _showTransactionEnd;
        private CustomText _endTransactionLabel;
        private CustomText _b2BCustomerInfo;

        private CustomText _transactionAmountValue;
        private CustomText _currentOperationQuantity;
        private CustomText _currentOperationData1stLine;
        private CustomText _currentOperationData2ndLine;
        private CustomText _currentOperationData3rdLine;
        private CustomText _currentOperationData4thLine;
        private CustomText _currentOperationUnitPrice;
        private CustomText _currentOperationPrice;

        private EventHandler b;



        #endregion



        #region  GUI control operations

        
        /// <summary>
        /// Returns the stored control as is, which is null until the field is assigned.
        /// </summary>
        private System.Windows.Forms.Control GetActionPadStartPanel()
        {
            return _actionPadStartPanel;
        }

        private System.Windows.Forms.Control GetActionPadFavoriteCustomPanel()
        {
            return _actionPadFavoriteCustomPanel;
        }

        #endregion


        #region Attributes

        bool _withQuantityConcat;
        #endregion
        /// <summary>
        /// The explicit initializer gives the same value a bool field would have by default.
        /// </summary>
        private bool ChangePriceCategoryForFlexible = false;

        /// <summary>
        /// RecyclingMedium
        /// </summary>
        private AttributeView _recyclingMedium;
        /// <summary>
        /// ToRecycleDataCarrier
        /// </summary>
        private DataCarrierView _toRecycleDataCarrier;
        /// <summary>
        /// ValidateRecycleDataCarrierResult
        /// </summary>
        private RecycleDataCarrierValidationView _validateRecycleDataCarrierResult;
        /// <summary>
        /// ValidateRecycleDataCarrierAnswer
        /// </summary>
        private StandardMessageBoxButtons _validateRecycleDataCarrierAnswer;
        /// <summary>
        /// RecycleDataCarrierResult
        /// </summary>
        private ValidationView _recycleDataCarrierResult;
        /// <summary>
        /// ToRecycleDataCarrierEjectionNeeded
        /// </summary>
        private bool _toRecycleDataCarrierEjectionNeeded;
        /// <summary>
        /// EjectRecycledDataCarrierResult
        /// </summary>
        private ValidationView _ejectRecycledDataCarrierResult;
        /// <summary>
        /// RecycledDataCarriersNumber
        /// </summary>
        private int _recycledDataCarriersNumber;
        /// <summary>
        /// TotalDataCarriersNumber
        /// </summary>
        private int _totalDataCarriersNumber;

        /// <summary>
        /// Returns IntPtr.Zero when no top-level window matches. SetLastError lets
        /// Marshal.GetLastWin32Error read the failure code afterwards.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr FindWindow(string className, string windowName);
            
        
        /// <summary>
        /// Returns false when Windows refuses to move the window to the foreground, which it can do
        /// for a process that is not itself in the foreground.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        
        /// <summary>
        /// Posts the show request without waiting for the window's own thread to process it. Given
        /// SW_RESTORE (9), it returns a minimized or maximized window to its previous size and
        /// position.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);
        
        /// <summary>
        /// Returns true when the window is minimized, which is the state where SW_RESTORE is needed
        /// before bringing the window forward.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
    }
}
