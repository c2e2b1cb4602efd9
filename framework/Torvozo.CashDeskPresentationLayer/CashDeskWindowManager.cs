using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Torvozo.PresentationLayer;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Base of the main sales window's manager: the current line, the sale list, totals, titles,
    /// connection lines, lights, information areas, the action pad and the enabled actions that
    /// <see cref="CashDeskWindowView"/> shows. The application's manager overrides what it fills.
    /// </summary>
    public class CashDeskWindowManager : WindowManager
    {
        private static readonly Font _cNormalFont = new Font(FontFamily.GenericSansSerif, 10f);
        private static readonly Font _cBigFont = new Font(FontFamily.GenericSansSerif, 14f, FontStyle.Bold);

        private readonly CustomText _connection1stLine = new CustomText(_cNormalFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _connection2ndLine = new CustomText(_cNormalFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _endTransactionLabel = new CustomText(_cBigFont, string.Empty, Color.DarkGreen);
        private readonly CustomText _b2BCustomerInfo = new CustomText(_cNormalFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _transactionAmountValue = new CustomText(_cBigFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _currentOperationQuantity = new CustomText(_cBigFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _currentOperationData1stLine = new CustomText(_cBigFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _currentOperationData2ndLine = new CustomText(_cNormalFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _currentOperationData3rdLine = new CustomText(_cNormalFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _currentOperationData4thLine = new CustomText(_cNormalFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _currentOperationUnitPrice = new CustomText(_cNormalFont, string.Empty, SystemColors.ControlText);
        private readonly CustomText _currentOperationPrice = new CustomText(_cBigFont, string.Empty, SystemColors.ControlText);
        private readonly BindingList<Operation> _operations = new BindingList<Operation>();

        private Operation _selectedOperation;
        private bool _currentOperationTypeIsSale = true;
        private EnabledActions4CashDeskWindowEnum _enabledActions;
        private bool _isLocked;

        /// <summary>
        /// Raised when the data-carrier view must be shown for this window; the form shows it modally.
        /// </summary>
        public event EventHandler<DataCarrierViewWindowEventArgs> DataCarrierViewWindowRequired;

        /// <summary>
        /// Raised when a long work must run behind a waiting window with an abort button.
        /// </summary>
        public event EventHandler<WaitingFormEventArgs> WaitingFormRequired;

        #region Texts and images

        public virtual string InformationDataMiddleLeft
        {
            get { return string.Empty; }
        }

        public virtual string InformationDataBottom
        {
            get { return string.Empty; }
        }

        public virtual string InformationDataMiddleRight
        {
            get { return string.Empty; }
        }

        public virtual string InformationDataTopRight
        {
            get { return string.Empty; }
        }

        public virtual LightsModeEnum LightsMode
        {
            get { return LightsModeEnum.Normal; }
        }

        public virtual Image ApplicationLogo
        {
            get { return null; }
        }

        public virtual Image TransactionImage
        {
            get { return null; }
        }

        public virtual CustomText Connection1stLine
        {
            get { return _connection1stLine; }
        }

        public virtual CustomText Connection2ndLine
        {
            get { return _connection2ndLine; }
        }

        public virtual CustomText EndTransactionLabel
        {
            get { return _endTransactionLabel; }
        }

        public virtual CustomText B2BCustomerInfo
        {
            get { return _b2BCustomerInfo; }
        }

        public virtual CustomText TransactionAmountValue
        {
            get { return _transactionAmountValue; }
        }

        public virtual CustomText CurrentOperationQuantity
        {
            get { return _currentOperationQuantity; }
        }

        public virtual CustomText CurrentOperationData1stLine
        {
            get { return _currentOperationData1stLine; }
        }

        public virtual CustomText CurrentOperationData2ndLine
        {
            get { return _currentOperationData2ndLine; }
        }

        public virtual CustomText CurrentOperationData3rdLine
        {
            get { return _currentOperationData3rdLine; }
        }

        public virtual CustomText CurrentOperationData4thLine
        {
            get { return _currentOperationData4thLine; }
        }

        public virtual CustomText CurrentOperationUnitPrice
        {
            get { return _currentOperationUnitPrice; }
        }

        public virtual CustomText CurrentOperationPrice
        {
            get { return _currentOperationPrice; }
        }

        /// <summary>
        /// True while the end of the sale (its total) is shown instead of the current line.
        /// </summary>
        public virtual bool ShowTransactionEnd
        {
            get { return false; }
        }

        #endregion

        #region Sale list and current line

        public virtual BindingList<Operation> Operations
        {
            get { return _operations; }
        }

        public virtual Operation SelectedOperation
        {
            get
            {
                return _selectedOperation;
            }
            set
            {
                if (_selectedOperation != value)
                {
                    _selectedOperation = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedOperation"));
                }
            }
        }

        /// <summary>
        /// True when the current line is a sale, false when it is a return.
        /// </summary>
        public virtual bool CurrentOperationTypeIsSale
        {
            get
            {
                return _currentOperationTypeIsSale;
            }
            set
            {
                if (_currentOperationTypeIsSale != value)
                {
                    _currentOperationTypeIsSale = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("CurrentOperationTypeIsSale"));
                }
            }
        }

        public EnabledActions4CashDeskWindowEnum EnabledActions
        {
            get
            {
                return _enabledActions;
            }
            set
            {
                if (_enabledActions != value)
                {
                    _enabledActions = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("EnabledActions"));
                }
            }
        }

        /// <summary>
        /// True while the station is locked; the view takes no input then.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                return _isLocked;
            }
            set
            {
                if (_isLocked != value)
                {
                    _isLocked = value;
                    OnPropertyChanged(new PropertyChangedEventArgs("IsLocked"));
                }
            }
        }

        /// <summary>
        /// Adds the current line to the sale.
        /// </summary>
        public virtual void AddCurrentOperation()
        {
        }

        /// <summary>
        /// Takes the line back into the current line to change it.
        /// </summary>
        public virtual void EditOperation(string operationId)
        {
        }

        public virtual void DeleteOperation(string operationId)
        {
        }

        public virtual void ShowOperationDetails(string operationId)
        {
        }

        public virtual void ShowTransactionDetails(string transactionId)
        {
        }

        #endregion

        #region Action pad, timers, servers

        /// <summary>
        /// The action pad the view shows; its buttons are handled by the manager.
        /// </summary>
        public virtual ActionPad CashDeskPad
        {
            get { return null; }
        }

        /// <summary>
        /// Time of day at which the view calls <see cref="DoDayChange"/> (midnight by default).
        /// </summary>
        public virtual TimeSpan DayChangeTimeSpan
        {
            get { return TimeSpan.Zero; }
        }

        /// <summary>
        /// Interval at which the view refreshes the servers' status (0 = never).
        /// </summary>
        public virtual int ChannelPadRefreshingIntervalInSeconds
        {
            get { return 60; }
        }

        public virtual List<Information> ServersStatus
        {
            get { return null; }
        }

        public virtual List<Information> GetServersStatus()
        {
            return ServersStatus;
        }

        public virtual List<Information> GetAdditionalInformations()
        {
            return null;
        }

        public virtual void ShowWholeInformationDataMiddleLeft()
        {
        }

        public virtual void ShowWholeInformationDataBottom()
        {
        }

        public virtual void ShowWholeInformationDataMiddleRight()
        {
        }

        public virtual void ShowWholeInformationDataTopRight()
        {
        }

        public virtual void ShowWholeInformationDataStatusImageA()
        {
        }

        public virtual void ShowWholeInformationDataStatusImageB()
        {
        }

        public virtual void ShowWholeInformationDataStatusImageC()
        {
        }

        public virtual void ShowWholeInformationDataStatusImageD()
        {
        }

        /// <summary>
        /// Called by the view once the window is shown.
        /// </summary>
        public virtual void OnShown()
        {
        }

        /// <summary>
        /// Called by the view when the day changes (at <see cref="DayChangeTimeSpan"/>).
        /// </summary>
        public virtual void DoDayChange()
        {
        }

        /// <summary>
        /// Opens the global search (see <see cref="GlobalSearchWindowManager.Factory"/>).
        /// </summary>
        public virtual void ShowGlobalSearch()
        {
            using (GlobalSearchWindowManager manager = GlobalSearchWindowManager.Create())
            {
                manager.UseTouchScreenExtension = UseTouchScreenExtension;
                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
            }
        }

        #endregion

        #region Window

        public override Control CreateView()
        {
            return new CashDeskWindowView(this);
        }

        protected virtual void OnDataCarrierViewWindowRequired(DataCarrierViewWindowEventArgs e)
        {
            EventHandler<DataCarrierViewWindowEventArgs> handler = DataCarrierViewWindowRequired;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        protected virtual void OnWaitingFormRequired(WaitingFormEventArgs e)
        {
            EventHandler<WaitingFormEventArgs> handler = WaitingFormRequired;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Nested localization numbers of the window (the application's manager declares its own).
        /// </summary>
        public enum LocalizationEnum
        {
        }

        #endregion
    }
}
