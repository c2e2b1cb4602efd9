/*
 * Handles one press on an action pad button, as one private method of the cash desk window manager
 * partial class. DoAction first drops actions that are handled elsewhere, then switches on the
 * action value. Some cases open list, selection or object pad windows. Some clear the transaction
 * before choosing a new context object. Some toggle sticky modes (date, time, deposit, ticket
 * medium, frontal feeding) between a plain state and a blocked state, and others start issuing,
 * receipts, reports, money windows or configuration dialogs. The cases share the instance fields
 * for the current context, customers and modes, and most end with an action pad refresh unless
 * their case clears the updateActionPad flag.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using GCashDeskService;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskPresentationLayer.Resources;
using Torvozo.CashDeskServices;
using LoginView = Torvozo.Services.LoginView;
using Torvozo.CRMApplication;
using Torvozo.CRMApplication.Resources;
using Torvozo.Helpers;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using Torvozo.Application;
using Torvozo.ConfiguratorApplication;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Cash desk window manager
    /// </summary>
    internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
    {
        #region DoAction
        /// <summary>
        /// Returns false when actionInfo is null or the action belongs to the group handled outside
        /// this switch; otherwise it runs the matching case and returns true. buttonUsesBlocked
        /// lets the mode toggles lock a mode in its blocked variant when it is pressed a second
        /// time. The method can call itself: FastB2CCustomer builds a B2CCustomerList action and
        /// runs it through DoAction with buttonUsesBlocked set to false.
        /// </summary>
        private bool DoAction(ActionInfoView actionInfo, bool buttonUsesBlocked)
        {
            // check
            if (actionInfo == null)
            {
                // A null action is rejected before the cursor is changed and before any trace is
                // written, so there is nothing to undo on this path.
                return false;
            }
            // save cursor and change to wait
            System.Windows.Forms.Cursor beforeCursor = this.Cursor;
            // The previous cursor is saved so it can be put back after the switch. Cases that open
            // a secondary window switch to the default cursor while that window is shown and set
            // the wait cursor again afterwards.
            this.Cursor = Cursors.WaitCursor;
            // trace
            if (TraceHelper.UseMethodCallTracking)
            {
                // The entry trace records the action and the flag in the form
                // "{action};usesBlocked={flag}", for example "GoSetDeposit;usesBlocked=True",
                // because a bool formats as True or False.
                TraceHelper.TraceMethodEntered(System.Reflection.MethodInfo.GetCurrentMethod(), string.Format("{0};usesBlocked={1}", actionInfo.Action, buttonUsesBlocked));
            }
            // The finally block below pairs this entry trace with an exit trace. That exit trace
            // also runs on the early false return for pad-only actions and when a case throws.
            try
            {
                // handle keycard numbers support
                if (actionInfo.Action != ActionPadActionEnum.NumberPad)
                {
                    // Any action other than NumberPad resets the quantity concatenation flag. The
                    // flag can therefore stay set only across consecutive NumberPad presses; the
                    // first press of any other button ends it.
                    _withQuantityConcat = false;
                }
                // update action pad
                if (//// some actions do not update action pad:
                    //// --> switch data pane
                    //// --> quantity support
                    //// --> number pad
                    //// --> "State" button
                    (actionInfo.Action == ActionPadActionEnum.GoSwitchData)
                    || (actionInfo.Action == ActionPadActionEnum.GoQuantity)
                    || (actionInfo.Action == ActionPadActionEnum.UserAction)
                    || (actionInfo.Action == ActionPadActionEnum.NumberPad)
                    || (actionInfo.Action == ActionPadActionEnum.ReservedAction)
                    //// --> panel switches, done by the pad's generic handling
                    || (actionInfo.Action == ActionPadActionEnum.SwitchActionPad)
                    || (actionInfo.Action == ActionPadActionEnum.BackToMainActionPad)
                    )
                {
                    // These actions return false before any case runs, so the transaction is not
                    // cleared and UpdateActionPad is not called from here for them.
                    return false;
                }
                // get services login
                LoginView loginView = (_currentContext != null) && (_currentContext.Login != null) ? _currentContext.Login.GetServicesLogin() : null;
                // init
                ValidationView validationView = null;
                // Cases that must not trigger the UpdateActionPad call after the switch set this
                // flag to false; if a case leaves it alone, the pad is refreshed.
                bool updateActionPad = true;
                // Every case below reads _currentContext directly, apart from the loginView line
                // above, so they expect a context with login, shift, transaction and product
                // operation to be present.
                switch (actionInfo.Action)
                {
                    #region category #1 <-> #5

                    // this group of actions shows a list of the selected fixed object type:
                    // --> cash desks
                    // --> printers
                    // --> ticket vendors
                    // --> terminals
                    // --> users
                    case ActionPadActionEnum.CashDeskList:
                    case ActionPadActionEnum.PrinterList:
                    case ActionPadActionEnum.TicketVendorList:
                    case ActionPadActionEnum.TerminalList:
                    case ActionPadActionEnum.UserList:
                    case ActionPadActionEnum.ZoneList:
                    case ActionPadActionEnum.FareClassList:
                    case ActionPadActionEnum.BackdatingReasonList:
                    case ActionPadActionEnum.ReprintReasonList:
                    case ActionPadActionEnum.IndividualPriceReasonList:
                    case ActionPadActionEnum.ReducedJourneyReasonList:
                        // ShowList receives the whole ActionInfoView, so the action value inside
                        // it decides which list appears. updateActionPad stays true, so the pad is
                        // refreshed afterwards.
                        ShowList(actionInfo);
                        break;

                    // this group of actions clears the transaction and requests the selection of the object
                    // of the selected type (ie. "who uses this cash desk?"):
                    // --> selects a cash desk
                    // --> selects a printer
                    // --> selects a ticket vendor
                    // --> selects a terminal
                    // this has to be done before even allowing to select a cash desk preference
                    case ActionPadActionEnum.CashDesk:
                    case ActionPadActionEnum.Printer:
                    case ActionPadActionEnum.TicketVendor:
                    case ActionPadActionEnum.Terminal:
                    case ActionPadActionEnum.Zone:
                    case ActionPadActionEnum.FareClass:
                    case ActionPadActionEnum.StaffType:
                    case ActionPadActionEnum.BackdatingReason:
                    case ActionPadActionEnum.ReprintReason:
                    case ActionPadActionEnum.IndividualPriceReason:
                    case ActionPadActionEnum.ReducedJourneyReason:
                        // The transaction is cleared before ShowActionPad, so the pad for the new
                        // fixed-object choice starts from an empty transaction, as the group
                        // comment requires before any cash desk preference is selected.
                        ClearTransaction();
                        ShowActionPad(actionInfo);
                        break;


                    // this group of actions work with B2B customers:
                    // --> seleccion, change or remove the B2B Customer of the cash desk
                    // --> cash desk preference list for the selected B2B customer
                    case ActionPadActionEnum.B2BCustomerList:
                    case ActionPadActionEnum.B2BCustomer:
                    case ActionPadActionEnum.B2BCustomerPreference:
                        {

                            // The B2BCustomer right is asked of the service with the current
                            // login, shift and transaction. Only a non-null result whose Value is
                            // true counts as granted here.
                            validationView = B2BCustomerServiceManager.MyInstance.GetB2BCustomerRight(  _currentContext.Login,
                                                                                                        _currentContext.Shift,
                                                                                                        _currentContext.Transaction,
                                                                                                        B2BCustomerFunctionEnum.B2BCustomer);
                            // The selection path runs when the right is granted, when no B2B
                            // customer is set, or when the action carries reference ids that do
                            // not include the current customer's id. Example without the right:
                            // current customer "A" with ReferenceIds {"B"} goes to the selection
                            // path; {"A"}, an empty array or null ReferenceIds go to the else
                            // branch and remove the customer.
                            if (((validationView != null) && validationView.Value)
                                    ||
                                ((_b2bCustomer == null)
                                            || (
                                                    (_b2bCustomer != null)
                                                    && (actionInfo.ReferenceIds != null)
                                                    && (actionInfo.ReferenceIds.Length > 0)
                                                    && !(new List<string>(actionInfo.ReferenceIds)).Contains(_b2bCustomer.Id)
                                                )
                                 ))
                            {
                                // Each of the three actions opens a different view. B2BCustomer
                                // shows a list, B2BCustomerPreference clears the transaction and
                                // shows an action pad, and B2BCustomerList opens an object pad
                                // window.
                                switch(actionInfo.Action)
                                {
                                    case ActionPadActionEnum.B2BCustomer:
                                        ShowList(actionInfo);
                                        break;
                                    case ActionPadActionEnum.B2BCustomerPreference:
                                        ClearTransaction();
                                        ShowActionPad(actionInfo);
                                        break;
                                    case ActionPadActionEnum.B2BCustomerList:
                                        ShowObjectPadWindow(actionInfo);
                                        break;
                                }
                            }
                            else
                            {
                                // Removing the customer clears the transaction first and then sets
                                // the current B2B customer to null through the three-argument
                                // SetCurrent overload, passing the context and true.
                                ClearTransaction();
                                SetCurrent((B2BCustomerView)null, _currentContext, true);
                            }
                        }
                        break;

                    #endregion

                    #region category #11, #14 <-> #19, #27, #32, #37, #42, #47, #52, #57, #60, #64, #68, #93, #107

                    // this group of actions shows object pad window for:
                    // --> 'letter' function
                    // --> configurator functions (see category #12)
                    case ActionPadActionEnum.Letter:
                    case ActionPadActionEnum.OrderList:
                    case ActionPadActionEnum.ExecuteWindowPopupTransactions:
                    case ActionPadActionEnum.Configurator:
                    case ActionPadActionEnum.CashDeskView:
                    case ActionPadActionEnum.PrinterView:
                    case ActionPadActionEnum.TicketVendorView:
                    case ActionPadActionEnum.TerminalView:
                    case ActionPadActionEnum.UserView:
                    case ActionPadActionEnum.ZoneView:
                    case ActionPadActionEnum.FareClassView:
                    case ActionPadActionEnum.MailingList:
                    case ActionPadActionEnum.SearchB2CCustomer:
                    case ActionPadActionEnum.SearchB2BCustomer:
                    case ActionPadActionEnum.BackdatingReasonView:
                    case ActionPadActionEnum.ReprintReasonView:
                    case ActionPadActionEnum.IndividualPriceReasonView:
                    case ActionPadActionEnum.ReducedJourneyReasonView:
                        // These cases skip the refresh after the switch. ShowObjectPadWindow gets
                        // the full action and chooses the window from its action value.
                        updateActionPad = false;
                        ShowObjectPadWindow(actionInfo);
                        break;


                    // this group of actions shows object pad window for:
                    // --> 'manual letter' function
                    case ActionPadActionEnum.ManualLetter:
                        updateActionPad = false;
                        // validate manual letter configuration
                        validationView = CRMApplicationHelper.ValidateManualLetterConfiguration();
                        // The validation result of the manual letter configuration is only
                        // displayed. The object pad window below opens whether the validation
                        // passed or not.
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                        ShowObjectPadWindow(actionInfo);
                        break;


                    // this group of actions shows object pad window for:
                    // --> B2C Customer view
                    case ActionPadActionEnum.B2CCustomer:
                        // B2CCustomer works as a toggle. With no current B2C customer it opens the
                        // object pad to pick one; with one set, it clears the transaction and
                        // removes the customer.
                        updateActionPad = false;
                        // => in this case the B2C customer is put into the transaction or removed from there
                        if (_b2cCustomer == null)
                        {
                            ShowObjectPadWindow(actionInfo);
                        }
                        else
                        {
                            ClearTransaction();
                            SetCurrent((B2CCustomerView)null);
                        }
                        break;


                    // this group of actions show the B2C customer list
                    case ActionPadActionEnum.B2CCustomerList:
                        updateActionPad = false;
                        // The transaction is cleared before SelectObject runs. FastB2CCustomer
                        // relies on this case, passing the chosen customer's id as the single
                        // reference id.
                        ClearTransaction();
                        SelectObject(actionInfo);
                        break;


                    // this group of actions select a B2C customer with its preferred family
                    case ActionPadActionEnum.FastB2CCustomer:
                        updateActionPad = false;

                        // A new id ties this block to its release call, RestoreUserInteraction
                        // with the same id at the end of the case. Both calls must use the same
                        // value.
                        Guid userInteractionId = Guid.NewGuid();
                        BlockUserInteraction(userInteractionId);

                        // Any current B2C customer is removed before the dialog opens. A cancelled
                        // dialog or a failed lookup therefore leaves no B2C customer selected.
                        SetCurrent((B2CCustomerView)null);
                        // The dialog manager gets the services login, or null when there is no
                        // context or login, plus this window manager. The using block disposes it
                        // when the block ends.
                        using (FastB2CCustomersAdditionalDataWindowManager dataManager = new FastB2CCustomersAdditionalDataWindowManager((_currentContext != null) && (_currentContext.Login != null) ? _currentContext.Login.GetServicesLogin() : null, this))
                        {
                            // show dialog
                            if (dataManager.ShowTheWindow())
                            {
                                // request secondary window
                                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(dataManager));

                                // check result
                                if ((dataManager.DialogResult == DialogResult.OK) && !string.IsNullOrEmpty(dataManager.SelectedFamilyId) && !string.IsNullOrEmpty(dataManager.SelectedB2CCustomerId))
                                {
                                    // get B2C Customer
                                    B2CCustomerView selectedB2CCustomer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, dataManager.SelectedB2CCustomerId);

                                    // The lookup above runs only for an OK result with non-empty
                                    // family and customer ids. When it finds no customer, the case
                                    // goes straight to the release call.
                                    if (selectedB2CCustomer != null)
                                    {
                                        // set famiy preference
                                        validationView = B2CCustomerServiceManager.MyInstance.SetPreferredFamily(_currentContext.Login, selectedB2CCustomer, dataManager.SelectedFamilyId);
                                        // show valiadtion
                                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

                                        // The customer is read again after the preferred family
                                        // has been written. Its Id is used for the replayed
                                        // selection below.
                                        selectedB2CCustomer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(_currentContext.Login, selectedB2CCustomer.Id);

                                        // only continue if preference has been set
                                        if ((validationView == null) || validationView.Value)
                                        {
                                            // create action to select b2c customer
                                            ActionInfoView myActionInfo = new ActionInfoView();
                                            // The selection is replayed through this same method
                                            // as a B2CCustomerList action whose only reference id
                                            // is the customer, with buttonUsesBlocked false. That
                                            // case clears the transaction and calls SelectObject,
                                            // and the cash desk pad is then updated with the
                                            // preferred data.
                                            myActionInfo.Action = ActionPadActionEnum.B2CCustomerList;
                                            myActionInfo.ReferenceIds = new string[] { selectedB2CCustomer.Id };

                                            // execute action
                                            DoAction(myActionInfo, false);

                                            // update pads
                                            UpdateContextWithPreferredData(PreferredDataEnum.CashDeskPad);
                                        }
                                    }
                                }
                            }
                        }

                        // User interaction is released on every path through the case that does
                        // not throw: dialog not shown, cancelled, customer not found, or
                        // preference refused.
                        RestoreUserInteraction(userInteractionId);

                        break;


                    // this group of actions select an object from the selection dialog list
                    // --> the sale line's catalog, categories and product (SelectObject)
                    case ActionPadActionEnum.SelectCatalog:
                    case ActionPadActionEnum.SelectPriceCategory:
                    case ActionPadActionEnum.SelectProductCategory:
                    case ActionPadActionEnum.SelectValidityCategory:
                    case ActionPadActionEnum.SelectConsumerCategory:
                    case ActionPadActionEnum.SelectProduct:
                    // --> the desk's fixed objects and the B2B customers (SelectObject)
                    case ActionPadActionEnum.ExecuteB2BCustomer:
                    case ActionPadActionEnum.CashDeskSelection:
                    case ActionPadActionEnum.StaffTypeSelection:
                    case ActionPadActionEnum.ReprintReasonSelection:
                    case ActionPadActionEnum.IndividualPriceReasonSelection:
                    case ActionPadActionEnum.ReducedJourneyReasonSelection:
                    case ActionPadActionEnum.PrinterSelection:
                    case ActionPadActionEnum.TicketVendorSelection:
                    case ActionPadActionEnum.TerminalSelection:
                    case ActionPadActionEnum.UserSelection:
                    case ActionPadActionEnum.ZoneSelection:
                    case ActionPadActionEnum.FareClassSelection:
                    case ActionPadActionEnum.BackdatingReasonSelection:
                        // Selection actions skip the refresh after the switch, clear the
                        // transaction, and leave the choice to SelectObject, which reads the
                        // action from actionInfo.
                        updateActionPad = false;
                        ClearTransaction();
                        SelectObject(actionInfo);
                        break;


                    // 'start using order' functions
                    case ActionPadActionEnum.OrderCapturingStart:
                        // With an order already held in _capturingOrder, that order becomes
                        // current. Without one, the orders and order payments to close are loaded,
                        // checked, and the first one is started.
                        ClearTransaction();
                        // check if an order is selected
                        if (_capturingOrder != null)
                        {
                            // set the current order to use
                            bool isOrderSelected = SetCurrent(_capturingOrder, true);
                            // in case of error unlock the order
                            if (!isOrderSelected)
                            {
                                // StopOrderCapture takes the services login computed at the top,
                                // which is null when the context or its login is missing. The
                                // result is shown to the user.
                                validationView = CRMApplicationHelper.StopOrderCapture(loginView, _capturingOrder.Id);
                                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                            }
                            // _capturingOrder is cleared whether the selection succeeded or not,
                            // so the next OrderCapturingStart goes down the list-loading branch.
                            _capturingOrder = null;
                        }
                        // show list of available orders to sell
                        else
                        {
                            // load orders to close
                            LoadCloseOrders(actionInfo);

                            // validate automatic letter configuration
                            if (((_ordersToClose != null) && (_ordersToClose.Count > 0)) || ((_orderPaymentsToClose != null) && (_orderPaymentsToClose.Count > 0)))
                            {
                                // The automatic letter configuration is checked only when at least
                                // one order or one order payment is waiting to be closed. Its
                                // result is shown but does not stop the flow.
                                validationView = CRMApplicationHelper.ValidateAutomaticLetterConfiguration();
                                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                            }

                            // now that list is populated check constraints
                            if (ValidateCloseOrders())
                            {
                                // go directly to first order to close with the first product to sell
                                StartFirstCloseOrder();
                            }
                        }
                        break;

                    // this group of actions change the date mode passed as a parameter
                    case ActionPadActionEnum.GoSetValidityStartDateTomorrow:
                    case ActionPadActionEnum.GoSetValidityStartDateSpecific:
                        {
                            // clear transaction
                            ClearTransaction();

                            // ask what mode is currently in use
                            DateMode dateModeToRestore = _dateMode;

                            // set default mode
                            _dateMode = DateMode.Today;

                            // tomorrow pressed
                            if (actionInfo.Action == ActionPadActionEnum.GoSetValidityStartDateTomorrow)
                            {
                                // known to be selected and not blocked => blocked mode
                                if ((dateModeToRestore == DateMode.Tomorrow) && (buttonUsesBlocked == true))
                                {
                                    // Tomorrow cycle: from Today or any specific date mode, a
                                    // press gives Tomorrow. A second press with buttonUsesBlocked
                                    // gives TomorrowAndBlocked. A second press without that flag,
                                    // or any press while TomorrowAndBlocked, keeps the Today
                                    // default set above.
                                    _dateMode = DateMode.TomorrowAndBlocked;
                                }
                                    // other cases
                                // => pressed and not blocked
                                else if ((dateModeToRestore != DateMode.Tomorrow) && (dateModeToRestore != DateMode.TomorrowAndBlocked))
                                {
                                    _dateMode = DateMode.Tomorrow;
                                }

                                // when mode is tomorrow, propose tomorrow in dates picker
                                if (_dateMode == DateMode.Tomorrow)
                                {
                                    // Only plain Tomorrow proposes tomorrow's date for the picker.
                                    // TomorrowAndBlocked leaves _lastSelectedValidityStartDate as
                                    // it was.
                                    _lastSelectedValidityStartDate = DateTime.Today.AddDays(1);
                                }
                            }
                                // specific pressed
                            else if (actionInfo.Action == ActionPadActionEnum.GoSetValidityStartDateSpecific)
                            {
                                // known to be selected and not blocked => blocked mode
                                if ((dateModeToRestore == DateMode.SpecificDate) && (buttonUsesBlocked == true))
                                {
                                    // Specific cycle, same shape as Tomorrow: from another mode a
                                    // press gives SpecificDate; from SpecificDate with
                                    // buttonUsesBlocked it gives SpecificDateAndBlocked; otherwise
                                    // it returns to Today. Blocking does not reopen the date
                                    // picker.
                                    _dateMode = DateMode.SpecificDateAndBlocked;
                                }
                                    // other cases
                                // => pressed and not blocked
                                else if ((dateModeToRestore != DateMode.SpecificDate) && (dateModeToRestore != DateMode.SpecificDateAndBlocked))
                                {
                                    // When the result is SpecificDate, the pad is first updated
                                    // with the mode set to Today (pressed, blocked, text and
                                    // font). It is then updated again with SpecificDate restored
                                    // (pressed and blocked only), and only after that does the
                                    // date window open. Cancelling the window restores the mode
                                    // held before the press.
                                    _dateMode = DateMode.SpecificDate;
                                }

                                // when mode is specific, show date picker
                                if (_dateMode == DateMode.SpecificDate)
                                {
                                    // set default mode
                                    _dateMode = DateMode.Today;

                                    // update action pad
                                    HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, CashDeskPad, HelperClass.UpdateActionPadButtonsEnum.Pressed | HelperClass.UpdateActionPadButtonsEnum.Blocked | HelperClass.UpdateActionPadButtonsEnum.Text | HelperClass.UpdateActionPadButtonsEnum.Font);

                                    // restore variable
                                    _dateMode = DateMode.SpecificDate;

                                    // update action pad
                                    HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, CashDeskPad, HelperClass.UpdateActionPadButtonsEnum.Pressed | HelperClass.UpdateActionPadButtonsEnum.Blocked);

                                    // use date configurator window
                                    using (ValidityStartDateWindowManager dateConfigurator = new ValidityStartDateWindowManager(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, false))
                                    {
                                        // request secondary window
                                        OnSecondaryWindowRequired(new SecondaryWindowEventArgs(dateConfigurator));

                                        // check result
                                        if (dateConfigurator.DialogResult == DialogResult.OK)
                                        {
                                            // On OK, only the date part of the chosen value is
                                            // kept. A chosen date of today turns the mode back
                                            // into Today, and today plus one day turns it into
                                            // Tomorrow; any other day keeps SpecificDate.
                                            _lastSelectedValidityStartDate = dateConfigurator.SelectedDateTime.Date;

                                            // check dates
                                            if (_lastSelectedValidityStartDate == DateTime.Today)
                                            {
                                                _dateMode = DateMode.Today;
                                            }
                                            else if (_lastSelectedValidityStartDate == DateTime.Today.AddDays(1))
                                            {
                                                _dateMode = DateMode.Tomorrow;
                                            }
                                        }
                                        else
                                        {
                                            // restore previous mode
                                            _dateMode = dateModeToRestore;
                                        }
                                    }
                                }
                            }

                            // update action pad
                            UpdateCurrentOperation();
                            
                        }
                        break;


                    // Same three-way cycle as the date modes, applied to _timeMode: Now becomes
                    // SpecificTime; SpecificTime with buttonUsesBlocked becomes
                    // SpecificTimeAndBlocked; otherwise the mode goes back to Now. Only a plain
                    // SpecificTime result opens the picker, after one pad update for the pressed
                    // state.
                    case ActionPadActionEnum.GoSetValidityStartTimeSpecific:
                        {
                            // clear transaction
                            ClearTransaction();

                            // ask what mode is currently in use
                            TimeMode timeModeToRestore = _timeMode;

                            // set default mode => now
                            _timeMode = TimeMode.Now;

                            // specific pressed
                            // known to be selected and not blocked => blocked mode
                            if ((timeModeToRestore == TimeMode.SpecificTime) && (buttonUsesBlocked == true))
                            {
                                _timeMode = TimeMode.SpecificTimeAndBlocked;
                            }
                            // other cases
                            // => pressed and not blocked
                            else if ((timeModeToRestore != TimeMode.SpecificTime) && (timeModeToRestore != TimeMode.SpecificTimeAndBlocked))
                            {
                                _timeMode = TimeMode.SpecificTime;
                            }

                            // when mode is specific, show date picker
                            if (_timeMode == TimeMode.SpecificTime)
                            {
                                // update action pad
                                HelperClass.UpdateActionPadButtonsGeneric(_currentContext.Login, this, CashDeskPad, HelperClass.UpdateActionPadButtonsEnum.Pressed);

                                // use date configurator window
                                using (ValidityStartDateWindowManager dateConfigurator = new ValidityStartDateWindowManager(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, true))
                                {
                                    // The picker is built with true and switched to time-only
                                    // entry before it is shown as a secondary window.
                                    dateConfigurator.DateTimeType = DateTimeTypeEnum.Time;
                                    // request secondary window
                                    OnSecondaryWindowRequired(new SecondaryWindowEventArgs(dateConfigurator));

                                    // check result
                                    if (dateConfigurator.DialogResult == DialogResult.OK)
                                    {
                                        // Only the time of day is stored; the date part of the
                                        // picked value is dropped.
                                        _lastSelectedValidityStartTime = dateConfigurator.SelectedDateTime.TimeOfDay;
                                            
                                        // when times go in the past and mode is alredy tomorrow, switch back to now
                                        if (((_dateMode == DateMode.Tomorrow) || (_dateMode == DateMode.TomorrowAndBlocked)) && (_lastSelectedValidityStartTime == TimeSpan.Zero))
                                        {
                                            // For example, with date mode Tomorrow or
                                            // TomorrowAndBlocked, a picked 00:00:00 gives Now. Any
                                            // other time is then checked against the clock.
                                            _timeMode = TimeMode.Now;
                                        }
                                        else if (Math.Abs((DateTime.Now.TimeOfDay - _lastSelectedValidityStartTime).TotalMinutes) < 1)
                                        {
                                            // A picked time within one minute of the current time,
                                            // earlier or later, counts as Now. For example,
                                            // 10:30:20 picked at 10:30:50 differs by 0.5 minutes
                                            // and gives Now, while 10:28 would stay SpecificTime.
                                            _timeMode = TimeMode.Now;
                                        }
                                    }
                                    else
                                    {
                                        // restore previous mode
                                        _timeMode = timeModeToRestore;
                                    }
                                }
                            }

                            // update action pad
                            UpdateCurrentOperation();
                        }
                        break;


                    // this group of actions select the mode flag specified:
                    // --> deposit on off
                    case ActionPadActionEnum.GoSetDeposit:
                        {
                            // clear transaction
                            ClearTransaction();

                            // ask what mode is currently in use
                            DepositMode depositModeToRestore = _depositMode;

                            // set default mode => none
                            _depositMode = DepositMode.None;

                            // 'deposit' pressed
                            if ((depositModeToRestore == DepositMode.Deposit) && (buttonUsesBlocked == true))
                            {
                                // Deposit cycle: None becomes Deposit; Deposit with
                                // buttonUsesBlocked becomes DepositAndBlocked; Deposit without
                                // that flag, or DepositAndBlocked, falls back to the None default.
                                _depositMode = DepositMode.DepositAndBlocked;
                            }
                            else if (depositModeToRestore == DepositMode.None)
                            {
                                _depositMode = DepositMode.Deposit;
                            }

                            // check to show ticket button is pressed
                            if (depositModeToRestore == _depositMode)
                            {
                                // If the mode is unchanged, the product operation is left alone
                                // and the refresh is skipped. A changed mode writes Deposit as
                                // true for both deposit modes and false for None, then refreshes
                                // the current operation.
                                updateActionPad = false;
                            }
                            else
                            {
                                // deposit
                                _currentContext.ProductOperation.Deposit = (_depositMode == DepositMode.Deposit) || (_depositMode == DepositMode.DepositAndBlocked);

                                // refresh action pad
                                UpdateCurrentOperation();
                            }
                        }
                        break;


                    // this group of actions select the mode flag specified:
                    // --> issuing media type(keycard, barcode, swatch pass)
                    case ActionPadActionEnum.GoSetMediaTypeKeycard:
                    case ActionPadActionEnum.GoSetMediaTypeBarcode:
                    case ActionPadActionEnum.GoSetMediaTypeSwatchPass:
                        {
                            // issuing media
                            IssuingMediaTypeEnum issuingMediaType = IssuingMediaTypeEnum.Undefined;
                            // The three media actions map to one issuing media type each. That
                            // type drives the mode switch below and is also passed to the service
                            // validation.
                            switch (actionInfo.Action)
                            {
                                case ActionPadActionEnum.GoSetMediaTypeKeycard:
                                    issuingMediaType = IssuingMediaTypeEnum.KeycardTicket;
                                    break;
                                case ActionPadActionEnum.GoSetMediaTypeBarcode:
                                    issuingMediaType = IssuingMediaTypeEnum.BarcodeVoucher;
                                    break;
                                case ActionPadActionEnum.GoSetMediaTypeSwatchPass:
                                    issuingMediaType = IssuingMediaTypeEnum.SwatchPass;
                                    break;
                            }

                            // ask what mode is currently in use
                            TicketMediumTypeMode ticketMediumTypeModeToRestore = _ticketMediumTypeMode;

                            // set default mode
                            _ticketMediumTypeMode = TicketMediumTypeMode.Keycard;

                            // For each media: the first press selects the plain mode. A press on
                            // the media already in its plain mode, with buttonUsesBlocked, selects
                            // its blocked variant. A press while the blocked variant is set
                            // selects the plain mode again. For example, Barcode then Barcode with
                            // blocking gives BarcodeAndBlocked, and BarcodeAndBlocked then Barcode
                            // gives Barcode.
                            switch (issuingMediaType)
                            {
                                // keycard
                                case IssuingMediaTypeEnum.KeycardTicket:
                                    _ticketMediumTypeMode = TicketMediumTypeMode.Keycard;
                                    if (ticketMediumTypeModeToRestore == TicketMediumTypeMode.Keycard)
                                    {
                                        if (buttonUsesBlocked)
                                        {
                                            _ticketMediumTypeMode = TicketMediumTypeMode.KeycardAndBlocked;
                                        }
                                    }
                                    break;

                                // barcode
                                case IssuingMediaTypeEnum.BarcodeVoucher:
                                    _ticketMediumTypeMode = TicketMediumTypeMode.Barcode;
                                    if (ticketMediumTypeModeToRestore == TicketMediumTypeMode.Barcode)
                                    {
                                        if (buttonUsesBlocked)
                                        {
                                            _ticketMediumTypeMode = TicketMediumTypeMode.BarcodeAndBlocked;
                                        }
                                    }
                                    break;

                                // swatch pass
                                case IssuingMediaTypeEnum.SwatchPass:
                                    _ticketMediumTypeMode = TicketMediumTypeMode.Swatch;
                                    if (ticketMediumTypeModeToRestore == TicketMediumTypeMode.Swatch)
                                    {
                                        if (buttonUsesBlocked)
                                        {
                                            _ticketMediumTypeMode = TicketMediumTypeMode.SwatchAndBlocked;
                                        }
                                    }
                                    break;
                            }

                            // check to show ticket button is pressed
                            if (ticketMediumTypeModeToRestore == _ticketMediumTypeMode)
                            {
                                // Pressing the plain selected media again without blocking leaves
                                // the mode equal to the saved one. In that case no validation runs
                                // and the pad is not refreshed.
                                updateActionPad = false;
                            }
                            else
                            {
                                // validate preferred issuing media
                                validationView = ProductOperationServiceManager.MyInstance.ValidatePreferredIssuingMediaType(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, issuingMediaType);
                                // The new media is kept only when the validation returns a
                                // non-null result whose Value is true; a null result counts as
                                // refusal here. On refusal, the mode goes back to the one held
                                // before the press and the pad is not refreshed.
                                if ((validationView != null) && validationView.Value)
                                {
                                    // preferred issuing media
                                    _currentContext.ProductOperation.PreferredIssuingMediaType = issuingMediaType;
                                }
                                else
                                {
                                    // restore previous value
                                    _ticketMediumTypeMode = ticketMediumTypeModeToRestore;
                                    // With the mode restored, PreferredIssuingMediaType keeps its
                                    // earlier value, so the product operation and the mode stay
                                    // matched.
                                    updateActionPad = false;
                                }
                            }
                        }
                        break;


                    // this group of actions select the mode flag specified:
                    // --> frontal feeding on off
                    case ActionPadActionEnum.GoSetFrontalFeeding:
                        {
                            // ask what mode is currently in use
                            FrontalFeedingMode frontalFeedingModeToRestore = _frontalFeedingMode;

                            // set default mode => none
                            _frontalFeedingMode = FrontalFeedingMode.None;

                            // 'frontal feeding' pressed
                            if ((frontalFeedingModeToRestore == FrontalFeedingMode.FrontalFeeding) && (buttonUsesBlocked == true))
                            {
                                // Same cycle as deposit. Unlike deposit, this toggle does not
                                // clear the transaction and does not call UpdateCurrentOperation
                                // after a change. The pad is still refreshed after the switch,
                                // because updateActionPad stays true when the mode changes.
                                _frontalFeedingMode = FrontalFeedingMode.FrontalFeedingAndBlocked;
                            }
                            else if (frontalFeedingModeToRestore == FrontalFeedingMode.None)
                            {
                                _frontalFeedingMode = FrontalFeedingMode.FrontalFeeding;
                            }

                            // check to show ticket button is pressed
                            if (frontalFeedingModeToRestore == _frontalFeedingMode)
                            {
                                // An unchanged mode leaves ForceManualFeed as it is and skips the
                                // refresh. A change sets ForceManualFeed to true for both frontal
                                // feeding modes and false for None.
                                updateActionPad = false;
                            }
                            else
                            {
                                // frontal feeding
                                _currentContext.ProductOperation.ForceManualFeed = (_frontalFeedingMode == FrontalFeedingMode.FrontalFeeding) || (_frontalFeedingMode == FrontalFeedingMode.FrontalFeedingAndBlocked);
                                // don't refresh action pad
                            }
                        }
                        break;


                    // this group of actions add the current operation
                    case ActionPadActionEnum.OperationAdd:
                        {
                            // add operation
                            AddCurrentOperation();
                        }
                        break;

                    #endregion

                    #region category #_ <-> #_

                    // this group of actions work with issuing:
                    // --> start issuing, update action pad and list view
                    // --> change price
                    // --> create issuing configurations
                    case ActionPadActionEnum.OperationIssuingStart:
                    case ActionPadActionEnum.ReprintOfTicket:
                    case ActionPadActionEnum.RecreateOfTicket:
                    case ActionPadActionEnum.OperationIssuingStop:
                        // Issuing follow-up is switched off before the order test and switched
                        // back on at the end of the case; both branches run between these two
                        // calls.
                        IssuingManager.EnableIssuingFollowUp(false, this);
                        // no order
                        if (string.IsNullOrEmpty(_currentContext.Transaction.OrderId))
                        {
                            // continueAction stays false only on the order voucher path where the
                            // last displayed operation is a voucher, because that path completes
                            // the issuing itself. The other voucher path asks for the OrderVoucher
                            // right, and every remaining path goes straight to the payment
                            // process.
                            bool continueAction = false;

                            // validate order voucher
                            if ((_b2bCustomer != null) && _b2bCustomer.MustUseOrderVoucher && !_b2bEnabled)
                            {
                                // order voucher
                                if (
                                       (_operationsToDisplay != null)
                                    && (_operationsToDisplay.Count > 0)
                                    && (_operationsToDisplay[_operationsToDisplay.Count - 1].Tag is ProductOperationView)
                                    && ((ProductOperationView)_operationsToDisplay[_operationsToDisplay.Count - 1].Tag).OrderVoucher
                                    )
                                {
                                    // do the issuing and shift update in one transaction
                                    validationView = TransactionServiceManager.MyInstance.BeginPersistence(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                                    // Each step's validation is shown as it happens. A null
                                    // validation counts as success, and result turns false at the
                                    // first refusal. EndPersistence gets the combined result, and
                                    // the pad is refreshed only when that result and the end step
                                    // both succeed.
                                    bool result = (validationView == null) || validationView.Value;

                                    // do the issuing
                                    if (result)
                                    {
                                        // The shift is updated from the voucher only when
                                        // persistence began without a refusal. Its outcome joins
                                        // the result passed to EndPersistence.
                                        validationView = TransactionServiceManager.MyInstance.UpdateShiftFromOrderVoucher(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                                        result = (result && ((validationView == null) || validationView.Value));
                                    }

                                    // end transaction
                                    validationView = TransactionServiceManager.MyInstance.EndPersistence(result);
                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

                                    // result
                                    updateActionPad = (result && ((validationView == null) || validationView.Value));

                                    // to update price
                                    UpdateOperationsToShowWithTransactionData();
                                }
                                else
                                {
                                    // get authorization
                                    validationView = TransactionServiceManager.MyInstance.GetTransactionRight(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, TransactionFunctionEnum.OrderVoucher);
                                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                                    // A null authorization result allows the action, as in the
                                    // other checks in this method that use the same pattern.
                                    continueAction = (validationView == null) || validationView.Value;
                                }
                            }
                            else
                            {
                                continueAction = true;
                            }

                            if (continueAction)
                            {
                                // StartPaymentProcess receives the original action, so issuing
                                // start, reprint, recreate and issuing stop all go through the
                                // same payment entry.
                                StartPaymentProcess(actionInfo);
                            }
                        }
                        // with order
                        else
                        {
                            // save order id
                            string orderId = _currentContext.Transaction.OrderId;
                            // unselect order
                            bool result = SetCurrent((OrderView)null, false);

                            // result
                            if (result)
                            {
                                // release order
                                validationView = CRMApplicationHelper.StopOrderCapture(loginView, orderId);
                                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

                                // The order list opens again only when unselecting the order and
                                // stopping its capture both succeed. It is opened with a new
                                // OrderList action passed straight to ShowObjectPadWindow, not
                                // through DoAction.
                                if ((validationView == null) || validationView.Value)
                                {
                                    //  to go the selection of the order to work on
                                    ActionInfoView myActionInfo = new ActionInfoView();
                                    myActionInfo.Action = ActionPadActionEnum.OrderList;
                                    ShowObjectPadWindow(myActionInfo);
                                }
                            }
                        }
                        IssuingManager.EnableIssuingFollowUp(true, this);
                        break;

    
                    // this group of actions work with the shift:
                    // --> shift history
                    case ActionPadActionEnum.ShiftHistory:
                        // The history window manager is built from the whole context and disposed
                        // when the using block ends.
                        using (ShiftHistoryWindowManager manager = new ShiftHistoryWindowManager(_currentContext))
	                    {
                            // The back reference to this window manager is set only while the
                            // history window is shown and is cleared again before disposal.
                            manager.CashDeskWindowManager = this;
                            // The default cursor is used while the secondary window is up, and the
                            // wait cursor comes back afterwards. The reports and preferences cases
                            // follow the same pattern.
                            this.Cursor = Cursors.Default;
            	            OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
                            this.Cursor = Cursors.WaitCursor;
                            manager.CashDeskWindowManager = null;
                        }
                        // This repeats the true default, so the pad is refreshed after the history
                        // window closes.
                        updateActionPad = true;
                        break;

        
                    // this group of actions work with reports
                    case ActionPadActionEnum.Reports:
                        updateActionPad = false;
                        ReportTypeEnum reportTypeEnum = ReportTypeEnum.Default;
                        // this code is for parameter
                        if ((actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0) && !string.IsNullOrEmpty(actionInfo.ReferenceIds[0]))
                        {
                            // The first reference id is compared with the enum member names using
                            // exact, case-sensitive string equality. For example,
                            // "SpecificB2BCustomer" selects that report type, while
                            // "specificb2bcustomer", any other text, a missing array or an empty
                            // first entry keep Default.
                            if (actionInfo.ReferenceIds[0] == ReportTypeEnum.SpecificB2BCustomer.ToString())
                            {
                                reportTypeEnum = ReportTypeEnum.SpecificB2BCustomer;
                            }
                            else if (actionInfo.ReferenceIds[0] == ReportTypeEnum.SpecificInvoicingAndDistribution.ToString())
                            {
                                reportTypeEnum = ReportTypeEnum.SpecificInvoicingAndDistribution;
                            }
                        }

                        using (ReportsWindowManager manager = new ReportsWindowManager(this._currentContext, reportTypeEnum))
                        {
                            this.Cursor = Cursors.Default;
                            OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
                            this.Cursor = Cursors.WaitCursor;
                        }
                        break;


                    // this group of actions work with issuer:
                    // --> recycle transaction
                    // --> start stop issuing
                    case ActionPadActionEnum.PrintTransaction:
                        // Ticket issuing for the whole transaction starts with false as its second
                        // argument. The displayed operations are then refreshed from the
                        // transaction data.
                        IssuingManager.StartTransactionTicketsIssuing(_currentContext, false);
                        UpdateOperationsToShowWithTransactionData();
                        break;

                    case ActionPadActionEnum.StopIssuing:
                        BeginStopIssuing();
                        break;


                    case ActionPadActionEnum.ConfiguratorPreferences:
                        // The preference sheet gets only the login. UpdatePreferences runs after
                        // the sheet closes, whatever happened in it, and the pad refresh after the
                        // switch is skipped.
                        updateActionPad = false;
                        ClearTransaction();
                        using (PreferencePropertySheetWindowManager manager = new PreferencePropertySheetWindowManager(_currentContext.Login))
                        {
                            this.Cursor = Cursors.Default;
                            OnSecondaryWindowRequired(new SecondaryWindowEventArgs(manager));
                            this.Cursor = Cursors.WaitCursor;
                        }
                        // make sure to apply changes
                        UpdatePreferences();
                        break;


                    // this group of actions create indicators by converting selected products in
                    // their corresponding product categories:
                    // --> cash
                    // --> keycard
                    // --> barcode
                    case ActionPadActionEnum.StorefrontSelectCash:
                    case ActionPadActionEnum.StorefrontSelectKeycard:
                    case ActionPadActionEnum.StorefrontSelectBarcode:
                        {
                            // KeycardWithoutStock is the starting value and is the one used by
                            // StorefrontSelectKeycard; the two checks below replace it for the
                            // cash and barcode actions.
                            DataCarrierLoadingMediumEnum dataCarrierLoadingMedium = DataCarrierLoadingMediumEnum.KeycardWithoutStock;
                            if (actionInfo.Action == ActionPadActionEnum.StorefrontSelectCash)
                            {
                                dataCarrierLoadingMedium = DataCarrierLoadingMediumEnum.Cash;
                            }
                            if (actionInfo.Action == ActionPadActionEnum.StorefrontSelectBarcode)
                            {
                                dataCarrierLoadingMedium = DataCarrierLoadingMediumEnum.BarcodePrinter;
                            }
                            ShowDataCarrierView(dataCarrierLoadingMedium);
                        }
                        break;


                    // this group of actions create indicators by converting selected products in
                    // their corresponding product categories:
                    // --> data carrier read
                    // --> data carrier read and select
                    case ActionPadActionEnum.DataCarrierRead:
                        // With no data carrier id on the product operation, a read-and-select
                        // runs, passing false here and true in the recoding-in-series case below.
                        // With a carrier already set, the context is updated with the preferred
                        // B2C and B2B customer, price category and carrier mode data, and the
                        // product is recomputed from the categories.
                        if (string.IsNullOrEmpty(_currentContext.ProductOperation.DataCarrierId))
                        {
                            ReadAndSelectDataCarrier(false);
                        }
                        else
                        {
                            UpdateContextWithPreferredData(PreferredDataEnum.B2CCustomer | PreferredDataEnum.B2BCustomer | PreferredDataEnum.PriceCategory | PreferredDataEnum.DataCarrierMode);
                            // also needed into UpdateList()
                            UpdateProductFromCategories();
                        }
                        break;

                    case ActionPadActionEnum.RercodingInSeriesReadAndSelect:
                        // Same flow as DataCarrierRead; only the read-and-select call differs,
                        // because it passes true.
                        if (string.IsNullOrEmpty(_currentContext.ProductOperation.DataCarrierId))
                        {
                            ReadAndSelectDataCarrier(true);
                        }
                        else
                        {
                            UpdateContextWithPreferredData(PreferredDataEnum.B2CCustomer | PreferredDataEnum.B2BCustomer | PreferredDataEnum.PriceCategory | PreferredDataEnum.DataCarrierMode);
                            // also needed into UpdateList()
                            UpdateProductFromCategories();
                        }
                        break;


                    // this group of actions work with recycle of data carriers
                    case ActionPadActionEnum.RercodingInSeriesRecycle:
                        // reset
                        ClearTransaction();
                        // recycle if not cancel button
                        DoRecycleInSeries();
                        break;


                    // in all cases: clear transaction
                    // this group of actions work with recycle of data carriers
                    case ActionPadActionEnum.DataCarrierRecycle:
                        // reset
                        ClearTransaction();
                        // recycle if not cancel button
                        DoRecycleDataCarriers();
                        // Both recycle actions clear the transaction before recycling. The pad is
                        // then refreshed, because updateActionPad stays true.
                        break;


                    // when selected operation is a product operation:
                    // --> duplicate the corresponding product operation
                    case ActionPadActionEnum.ProductOperationDuplicate:
                        // not in latest edition mode
                        if ((_currentContext.Login.LoginMode != LoginModeEnum.LastEditionMode)
                            && (SelectedOperation != null))
                        {
                            // issuing mode
                            if ((SelectedOperation.Type == OperationTypeEnum.IssuingStart)
                                || (SelectedOperation.Type == OperationTypeEnum.ProductOperationRefund)
                                )
                            {
                                // get product operation
                                ProductOperationView productOperationView = (ProductOperationView)SelectedOperation.Tag;
                                // Duplication runs only outside LastEditionMode, with a selected
                                // operation of type IssuingStart or ProductOperationRefund whose
                                // Tag is a ProductOperationView; a null Tag does nothing.
                                if (productOperationView != null)
                                {
                                    IssuingManager.DoDuplicateOfOperation(_currentContext, productOperationView);
                                }
                            }
                        }
                        break;


                    // this group of actions work with receipt:
                    // --> reprint receipt
                    // --> free of charge receipt
                    case ActionPadActionEnum.ReprintReceipt:
                        // Both receipt actions need a previous transaction and do nothing without
                        // one. ReprintReceipt loads the reduced-format reports into
                        // _invoiceReports before DoInvoiceOfTransaction runs with false.
                        if (_lastTransaction != null)
                        {
                            // load reports on demand
                            _invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsOnDemandWithReducedFormat(_currentContext.Login, _currentContext.Shift, _lastTransaction);

                            // reprint
                            DoInvoiceOfTransaction(_lastTransaction, false);

                            // no report available
                            if ((_invoiceReports == null) || (_invoiceReports.Length == 0))
                            {
                                // The no-report message appears after the invoice attempt, when
                                // the loaded array is null or empty.
                                Torvozo.Application.HelperClass.ShowInformationMessageBox(this, FindMessage(LocalizationEnum.NoAvailableReport), string.Empty);
                            }
                            // _invoiceOnDemand is set to true after the attempt, even when no
                            // report was available.
                            _invoiceOnDemand = true;
                        }
                        break;

                    // FreeOfChargeReceipt differs from ReprintReceipt only in loading the
                    // standard-format reports.
                    case ActionPadActionEnum.FreeOfChargeReceipt:
                        if (_lastTransaction != null)
                        {
                            // load reports on demand
                            _invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsOnDemandWithStandardFormat(_currentContext.Login, _currentContext.Shift, _lastTransaction);

                            // fcoc
                            DoInvoiceOfTransaction(_lastTransaction, false);

                            // no report available
                            if ((_invoiceReports == null) || (_invoiceReports.Length == 0))
                            {
                                Torvozo.Application.HelperClass.ShowInformationMessageBox(this, FindMessage(LocalizationEnum.NoAvailableReport), string.Empty);
                            }
                            _invoiceOnDemand = true;

                        }
                        break;


                    // this group of actions work with supervisors:
                    // --> latest edition mode
                    case ActionPadActionEnum.LatestEditionModeSupervisorOn:
                        // A toggle on the login mode: in LastEditionModeSupervisor it disconnects
                        // the supervisor, and in any other mode it connects as supervisor.
                        if (_currentContext.Login.LoginMode == LoginModeEnum.LastEditionModeSupervisor)
                        {
                            DisconnectSupervisor();
                        }
                        else
                        {
                            ConnectAsSupervisor();
                        }
                        break;


                    // this group of actions launch an external application
                    case ActionPadActionEnum.StartApplicationWithPath:
                        updateActionPad = false;
                        if ((actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0))
                        {
                            // Only the first reference id is used, as the path to launch; with no
                            // reference ids, nothing is launched.
                            LaunchApplicationWithPath(actionInfo.ReferenceIds[0]);
                        }
                        break;


                    // this group of actions work with cash drawer:
                    // --> open cash drawer
                    case ActionPadActionEnum.CashDrawerOpening:
                        updateActionPad = false;

                        // The cash drawer result is only shown, and the pad is not refreshed.
                        validationView = CashDrawerServiceManager.MyInstance.OpenCashDrawer(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                        break;


                    // this group of actions work with automatic logon/logoff
                    case ActionPadActionEnum.AutoLogonConfiguration:
                        // From here to the money output case, each action calls one helper, sets
                        // updateActionPad to false, and does not clear the transaction.
                        updateActionPad = false;
                        ShowAutoLogonConfiguration();
                        break;

                    // this group of actions work with issuing
                    case ActionPadActionEnum.IssuingConfiguration:
                        updateActionPad = false;
                        ShowIssuingConfiguration();
                        break;

                    // this group of actions work with letter
                    case ActionPadActionEnum.LetterConfiguration:
                        updateActionPad = false;
                        ShowLetterConfiguration();
                        break;

                    // this group of actions work with traces
                    case ActionPadActionEnum.TraceConfiguration:
                        updateActionPad = false;
                        ShowTraceConfiguration();
                        break;


                    // this group of actions work with ticket layout
                    case ActionPadActionEnum.TicketLayoutConfiguration:
                        updateActionPad = false;
                        ShowReceiptConfiguration();
                        break;


                    // this group of actions work with email
                    case ActionPadActionEnum.EMailConfiguration:
                        updateActionPad = false;
                        ShowEMailConfiguration();
                        break;


                    // this group of actions work with coder
                    case ActionPadActionEnum.CoderMaintenance:
                        updateActionPad = false;
                        ShowCoderMaintenance();
                        break;


                    // this group of actions work with setup file
                    case ActionPadActionEnum.UpdateSoftware :
                        updateActionPad = false;
                        UpdateSoftware();
                        break;


                    // this group of actions show the about box
                    case ActionPadActionEnum.AboutBox:
                        updateActionPad = false;
                        ShowAboutBox();
                        break;


                    // this group of actions show the help
                    case ActionPadActionEnum.Help:
                        updateActionPad = false;
                        ShowHelp();
                        break;


                    // this group of actions lauch trace/mail
                    case ActionPadActionEnum.Trace:
                        updateActionPad = false;
                        ShowTraceWindow();
                        break;
                    case ActionPadActionEnum.EMail:
                        updateActionPad = false;
                        MailTo();
                        break;
                    case ActionPadActionEnum.PrintVariableTextOnTicket:
                        updateActionPad = false;
                        PrintVariableTextOnTicket();
                        break;

                    // this group of actions work with fiscal device
                    case ActionPadActionEnum.FiscalDeviceConfiguration:
                        updateActionPad = false;
                        ShowFiscalDeviceConfiguration();
                        break;


                    // this group of actions work with customer display
                    case ActionPadActionEnum.CustomerDisplayConfiguration:
                        updateActionPad = false;
                        ShowCustomerDisplayConfiguration();
                        break;


                    // this group of actions work with preferences
                    case ActionPadActionEnum.CashDeskPreferences:
                        updateActionPad = false;
                        ShowCashDeskPreferences();
                        break;


                    // this group of actions work with terminals
                    case ActionPadActionEnum.PaymentTerminalConfiguration:
                        updateActionPad = false;
                        ShowPaymentTerminalConfiguration();
                        break;

                    // this group of actions work with the off-line server
                    case ActionPadActionEnum.ResetOffLineServer:
                        updateActionPad = false;
                        // The reconnect result is shown, then GetServersStatus is called with
                        // true.
                        ValidationView reconnectValidation = OnLineServiceManager.MyInstance.ReconnectServerOffLine(_currentContext.Login);
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, reconnectValidation);
                        GetServersStatus(true);
                        break;

                    // this group of actions work with money
                    case ActionPadActionEnum.OpenMoneyInputWindow:
                        updateActionPad = false;
                        MoneyActionEnum openInputWindowMoneyAction = MoneyActionEnum.Input;
                        // this code is for parameter
                        if ((actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0) && !string.IsNullOrEmpty(actionInfo.ReferenceIds[0]))
                        {
                            // The optional first reference id, compared exactly with the enum
                            // member names, turns the plain Input into FloatInput or StockInput.
                            // For example, "StockInput" selects StockInput, while "stockinput" or
                            // any other text keeps Input.
                            if (actionInfo.ReferenceIds[0] == MoneyActionEnum.FloatInput.ToString())
                            {
                                openInputWindowMoneyAction = MoneyActionEnum.FloatInput;
                            }
                            else if (actionInfo.ReferenceIds[0] == MoneyActionEnum.StockInput.ToString())
                            {
                                openInputWindowMoneyAction = MoneyActionEnum.StockInput;
                            }
                        }
                        ShowMoneyWindow(openInputWindowMoneyAction);
                        break;

                    // this group of actions work with money
                    case ActionPadActionEnum.OpenMoneyOutputWindow:
                        updateActionPad = false;
                        MoneyActionEnum openOutputWindowMoneyAction = MoneyActionEnum.Output;
                        // this code is for parameter
                        if ((actionInfo.ReferenceIds != null) && (actionInfo.ReferenceIds.Length > 0) && !string.IsNullOrEmpty(actionInfo.ReferenceIds[0]))
                        {
                            // Same parameter rule as the input window: "FloatOutput" or
                            // "StockOutput" replaces the plain Output, and any other value keeps
                            // it.
                            if (actionInfo.ReferenceIds[0] == MoneyActionEnum.FloatOutput.ToString())
                            {
                                openOutputWindowMoneyAction = MoneyActionEnum.FloatOutput;
                            }
                            else if (actionInfo.ReferenceIds[0] == MoneyActionEnum.StockOutput.ToString())
                            {
                                openOutputWindowMoneyAction = MoneyActionEnum.StockOutput;
                            }
                        }
                        ShowMoneyWindow(openOutputWindowMoneyAction);
                        break;

                    #endregion

                    default:
                        // Actions without a case skip the refresh but still return true, unlike
                        // the pad-only actions filtered at the top.
                        updateActionPad = false;
                        break;
                }

                // update action pad              
                if (updateActionPad)
                {
                    // The refresh runs after the case, so it sees the modes and context values the
                    // case has just set.
                    UpdateActionPad();
                }
                // restore cursor value
                this.Cursor = beforeCursor;

                // true means the action reached the switch, whatever its case did, including a
                // refusal that was only shown to the user.
                return true;
            }
            finally
            {
                // trace
                if (TraceHelper.UseMethodCallTracking)
                {
                    // The exit trace records only the action name. Because actionInfo is null only
                    // on the return before the try, its Action can always be read here.
                    TraceHelper.TraceMethodLeft(System.Reflection.MethodInfo.GetCurrentMethod(), actionInfo.Action.ToString());
                }
            }
        }
        #endregion
    }
}
