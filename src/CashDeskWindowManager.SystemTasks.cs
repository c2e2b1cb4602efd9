/*
 * Implements the cash desk's system-task commands. Each one opens a settings or money dialog
 * through a window manager, copies the confirmed values back into a view, sends that view to a
 * service singleton and shows the returned validation message. The five configuration commands
 * share one flow. They load the local view, ask the application service whether a settings level
 * may be chosen, and if so reload the view for the level the user picks; the cash desk text from
 * that choice feeds the remote header. The private helpers turn an action pad action and its
 * reference ids into arrays of views, either by filtering full lists or by fetching and validating
 * each id through methods found by reflection.
 */
using System;
using System.Reflection;
using System.Drawing.Imaging;
using System.Collections;
using System.Windows.Forms;
using System.Collections.Generic;

using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

using TorvoZo.Resources;
using TorvoZo.Resources.CashDeskServices;
using TorvoZo.Windows.Forms;

using Torvozo.Helpers;
using Torvozo.Internationalization;
using Torvozo.Services;
using Torvozo.Application;
using Torvozo.CRMApplication;
using Torvozo.ConfiguratorApplication;
using Torvozo.CashDeskServices;
using Torvozo.CashDeskPresentationLayer;

namespace Torvozo.CashDeskApplication
{
    partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
    {
        #region System Tasks Command Methods

        /// <summary>
        /// Edits the fiscal device settings. The device is initialized with the edited view first,
        /// and the configuration is saved only when that initialization validates, so a failed
        /// initialization means this method saves nothing. The message shown comes from whichever
        /// of the two calls ran last. The wait cursor set here stays up through the dialog and is
        /// put back only at the end.
        /// </summary>
        private void ShowFiscalDeviceConfiguration()
        {
            // Saved so the end of the method can put back whatever cursor was showing before,
            // rather than forcing the default one.
            Cursor currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            // get configuration data
            FiscalDeviceConfigurationView view = FiscalDeviceConfigurationServiceManager.MyInstance.GetFiscalDeviceConfiguration();
            // try to retrieve configuration from remote server
            SettingsLevelEnum? settingsLevel = null;
            // Stays null unless GetSettingsLevel fills it. It is only read on the remote header
            // path, and that path is reached only after that call has run.
            string cashDeskStringRepresentation = null;
            // The same answer decides both whether the user picks a level here and which header is
            // built further down, so the two stay consistent. A null answer counts as no.
            ValidationView yesNoView = ApplicationServiceManager.MyInstance.IsApplicationConfigurationLevelChoiceAllowed();
            // check if remote configuration can be done
            if (yesNoView != null && yesNoView.Value)
            {
                // the user can select one of the levels
                settingsLevel = GetSettingsLevel(view, out cashDeskStringRepresentation);
                // The chosen level replaces the locally loaded view with the one stored for that
                // level. When no level comes back the view is set to null, so the dialog block
                // below is skipped and the method only restores the cursor.
                if (settingsLevel != null)
                    view = FiscalDeviceConfigurationServiceManager.MyInstance.GetFiscalDeviceConfiguration(settingsLevel.Value);
                else
                    // the user has chosen to go on with the local configuration
                    view = null;
            }

            // Also skips everything when the service returned no configuration at all, whether
            // from the local load or the level-specific load.
            if (view != null)
            {
                // The header reflects whether the level choice was offered. Remote headers need
                // the cashDeskStringRepresentation returned by GetSettingsLevel.
                string configurationHeader = null;
                // remote configuration
                if (yesNoView != null && yesNoView.Value)
                    configurationHeader = HelperClass.FormatRemoteConfigurationHeader(view, cashDeskStringRepresentation);
                // local configuration
                else
                    configurationHeader = HelperClass.FormatLocalConfigurationHeader();

                // show FiscalDeviceConfiguration window
                using (FiscalDeviceConfigurationWindowManager wm = new FiscalDeviceConfigurationWindowManager(view, _currentContext.Login, configurationHeader))
                {
                    // Raising the event hands the window manager to whoever handles secondary
                    // windows. DialogResult is read right after, so any result other than OK drops
                    // the edits without initializing or saving.
                    this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(wm));

                    if (wm.DialogResult == DialogResult.OK)
                    {
                        // Only the channel and device id are copied back explicitly from the
                        // dialog before the view is sent to initialization.
                        view.CommunicationChannel = wm.CommunicationChannel;
                        view.DeviceId = wm.DeviceId;

                        // initialize the device
                        ValidationView validationView = FiscalDeviceConfigurationServiceManager.MyInstance.InitializeFiscalDevice(_currentContext.Login, view);
                        // save the configuration
                        if (validationView.Value)
                            validationView = FiscalDeviceConfigurationServiceManager.MyInstance.SetFiscalDeviceConfiguration(view);

                        // Shows the outcome of the save when initialization succeeded, otherwise
                        // the initialization result.
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                    }
                }
            }

            // Every path, including a cancelled dialog or a null view, ends here and restores the
            // cursor saved on entry.
            this.Cursor = currentCursor;
        }

        /// <summary>
        /// Edits the customer display settings with the same level choice and header logic as the
        /// fiscal device command. Unlike that command, no fields are copied back from the dialog
        /// manager: the view given to the dialog is the one initialized and then saved. Saving
        /// again happens only when initialization validates.
        /// </summary>
        private void ShowCustomerDisplayConfiguration()
        {
            Cursor currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            // get configuration data
            CustomerDisplayConfigurationView view = CustomerDisplayConfigurationServiceManager.MyInstance.GetCustomerDisplayConfiguration();
            // try to retrieve configuration from remote server
            SettingsLevelEnum? settingsLevel = null;
            string cashDeskStringRepresentation = null;
            // Queried once here and reused below to pick the remote or the local header.
            ValidationView yesNoView = ApplicationServiceManager.MyInstance.IsApplicationConfigurationLevelChoiceAllowed();
            // check if remote configuration can be done
            if (yesNoView != null && yesNoView.Value)
            {
                // the user can select one of the levels
                settingsLevel = GetSettingsLevel(view, out cashDeskStringRepresentation);
                // A null level discards the view, so neither the dialog nor the save runs.
                if (settingsLevel != null)
                    view = CustomerDisplayConfigurationServiceManager.MyInstance.GetCustomerDisplayConfiguration(settingsLevel.Value);
                else
                    // the user has chosen to go on with the local configuration
                    view = null;
            }

            if (view != null)
            {
                // The remote form takes the view and the cash desk text set by GetSettingsLevel;
                // the local form takes no arguments.
                string configurationHeader = null;
                // remote configuration
                if (yesNoView != null && yesNoView.Value)
                    configurationHeader = HelperClass.FormatRemoteConfigurationHeader(view, cashDeskStringRepresentation);
                // local configuration
                else
                    configurationHeader = HelperClass.FormatLocalConfigurationHeader();

                // show CustomerDisplayConfiguration window
                using (CustomerDisplayConfigurationWindowManager wm = new CustomerDisplayConfigurationWindowManager(view, configurationHeader))
                {
                    this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(wm));

                    // Only OK proceeds. The display is initialized with the login before the
                    // configuration is stored.
                    if (wm.DialogResult == DialogResult.OK)
                    {
                        // initialize the customer display
                        ValidationView validationView = CustomerDisplayConfigurationServiceManager.MyInstance.InitializeCustomerDisplay(_currentContext.Login, view);
                        // save the configuration
                        if (validationView.Value)
                            validationView = CustomerDisplayConfigurationServiceManager.MyInstance.SetCustomerDisplayConfiguration(view);

                        // Shows the save result if initialization passed, otherwise the
                        // initialization result.
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                    }
                }
            }

            // Restores the cursor captured on entry, whichever branch was taken.
            this.Cursor = currentCursor;
        }

        /// <summary>
        /// Edits the payment terminal settings with the same level choice as the other device
        /// commands, but there is no initialization step. After OK, the channel and device id from
        /// the dialog are written into the view and saved directly, and the save result is the
        /// message shown.
        /// </summary>
        private void ShowPaymentTerminalConfiguration()
        {
            Cursor currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            // get configuration data
            PaymentTerminalConfigurationView view = PaymentTerminalConfigurationServiceManager.MyInstance.GetPaymentTerminalConfiguration();
            // try to retrieve configuration from remote server
            SettingsLevelEnum? settingsLevel = null;
            string cashDeskStringRepresentation = null;
            ValidationView yesNoView = ApplicationServiceManager.MyInstance.IsApplicationConfigurationLevelChoiceAllowed();
            // check if remote configuration can be done
            if (yesNoView != null && yesNoView.Value)
            {
                // the user can select one of the levels
                settingsLevel = GetSettingsLevel(view, out cashDeskStringRepresentation);
                // The level-specific load replaces the local view; a null level leaves nothing to
                // edit.
                if (settingsLevel != null)
                    view = PaymentTerminalConfigurationServiceManager.MyInstance.GetPaymentTerminalConfiguration(settingsLevel.Value);
                else
                    // the user has chosen to go on with the local configuration
                    view = null;
            }

            if (view != null)
            {
                // Chosen by the same yesNoView answer that decided whether a level was offered.
                string configurationHeader = null;
                // remote configuration
                if (yesNoView != null && yesNoView.Value)
                    configurationHeader = HelperClass.FormatRemoteConfigurationHeader(view, cashDeskStringRepresentation);
                // local configuration
                else
                    configurationHeader = HelperClass.FormatLocalConfigurationHeader();

                // show PaymentTerminalConfiguration window
                using (PaymentTerminalConfigurationWindowManager wm = new PaymentTerminalConfigurationWindowManager(view, configurationHeader))
                {
                    // The dialog result is checked right after the event returns; only OK leads to
                    // a save.
                    this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(wm));

                    if (wm.DialogResult == DialogResult.OK)
                    {
                        // Copied from the dialog before saving, since the service receives the
                        // view and not the dialog.
                        view.CommunicationChannel = wm.CommunicationChannel;
                        view.DeviceId = wm.DeviceId;

                        // save the configuration
                        ValidationView validationView = PaymentTerminalConfigurationServiceManager.MyInstance.SetPaymentTerminalConfiguration(view);

                        // The message reflects only the save, as there is no initialization call
                        // to report.
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                    }
                }
            }

            // Puts back the cursor saved at the start.
            this.Cursor = currentCursor;
        }

        /// <summary>
        /// Edits the receipt settings. After OK, the automatic and on-demand receipt configurations
        /// and the comment are taken from the dialog and saved. The end-of-transaction invoice
        /// reports held in _invoiceReports are then fetched again for the current login, shift and
        /// transaction, replacing the cached array. This refresh runs after every OK, whatever the
        /// save returned.
        /// </summary>
        private void ShowReceiptConfiguration()
        {
            Cursor currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            // get configuration data
            ReceiptConfigurationView view = ReceiptConfigurationServiceManager.MyInstance.GetReceiptConfiguration();
            // try to retrieve configuration from remote server
            SettingsLevelEnum? settingsLevel = null;
            string cashDeskStringRepresentation = null;
            ValidationView yesNoView = ApplicationServiceManager.MyInstance.IsApplicationConfigurationLevelChoiceAllowed();
            // check if remote configuration can be done
            if (yesNoView != null && yesNoView.Value)
            {
                // the user can select one of the levels
                settingsLevel = GetSettingsLevel(view, out cashDeskStringRepresentation);
                // Reloads the receipt configuration for the chosen level; without a level the view
                // becomes null and nothing more happens.
                if (settingsLevel != null)
                    view = ReceiptConfigurationServiceManager.MyInstance.GetReceiptConfiguration(settingsLevel.Value);
                else
                    // the user has chosen to go on with the local configuration
                    view = null;
            }

            if (view != null)
            {
                string configurationHeader = null;
                // remote configuration
                if (yesNoView != null && yesNoView.Value)
                    configurationHeader = HelperClass.FormatRemoteConfigurationHeader(view, cashDeskStringRepresentation);
                // local configuration
                else
                    configurationHeader = HelperClass.FormatLocalConfigurationHeader();

                // show ReceiptConfiguration window
                using (ReceiptConfigurationWindowManager wm = new ReceiptConfigurationWindowManager(view, configurationHeader))
                {
                    this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(wm));

                    if (wm.DialogResult == DialogResult.OK)
                    {
                        // The dialog's getter methods build the receipt lists. They are assigned
                        // into the view, replacing its lists rather than merging into them.
                        view.AutomaticReceipts = wm.GetAutomaticConfigurations();
                        view.OnDemandReceipts = wm.GetOnDemandConfigurations();
                        view.Comment = wm.Comment;

                        // save the configuration
                        ValidationView validationView = ReceiptConfigurationServiceManager.MyInstance.SetReceiptConfiguration(view);

                        // The message is shown before the invoice reports are fetched again.
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

                        // refresh the end transaction invoices if edited
                        _invoiceReports = TransactionServiceManager.MyInstance.GetInvoiceReportsForEndTransaction(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
                    }
                }
            }

            // Restores the cursor saved on entry.
            this.Cursor = currentCursor;
        }

        /// <summary>
        /// Edits the e-mail sending settings with the shared level choice flow. After OK, every
        /// field the dialog edits is copied into the view, from the sender and SMTP server details
        /// to the credentials, the SSL flag and the feedback address. The view is then saved as a
        /// whole.
        /// </summary>
        private void ShowEMailConfiguration()
        {
            Cursor currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            // get configuration data
            EMailConfigurationView view = EMailServiceManager.MyInstance.GetEMailConfiguration();
            // try to retrieve configuration from remote server
            SettingsLevelEnum? settingsLevel = null;
            string cashDeskStringRepresentation = null;
            ValidationView yesNoView = ApplicationServiceManager.MyInstance.IsApplicationConfigurationLevelChoiceAllowed();
            // check if remote configuration can be done
            if (yesNoView != null && yesNoView.Value)
            {
                // the user can select one of the levels
                settingsLevel = GetSettingsLevel(view, out cashDeskStringRepresentation);
                // The level-specific load replaces the local view; a null level ends the command
                // without a dialog.
                if (settingsLevel != null)
                    view = EMailServiceManager.MyInstance.GetEMailConfiguration(settingsLevel.Value);
                else
                    // the user has chosen to go on with the local configuration
                    view = null;
            }

            if (view != null)
            {
                string configurationHeader = null;
                // remote configuration
                if (yesNoView != null && yesNoView.Value)
                    configurationHeader = HelperClass.FormatRemoteConfigurationHeader(view, cashDeskStringRepresentation);
                // local configuration
                else
                    configurationHeader = HelperClass.FormatLocalConfigurationHeader();

                // show EMailConfiguration window
                using (EMailConfigurationWindowManager wm = new EMailConfigurationWindowManager(view, configurationHeader))
                {
                    this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(wm));

                    if (wm.DialogResult == DialogResult.OK)
                    {
                        // The copy is field by field. A field the dialog gains must be copied here
                        // too, or the save sends the value that was loaded.
                        view.ShipperAddress = wm.ShipperAddress;
                        view.SMTPServerAddress = wm.SMTPServerAddress;
                        view.SMTPPortNumber = wm.SMTPPortNumber;
                        view.Login = wm.Login;
                        view.Password = wm.Password;
                        view.UseSSLEncryption = wm.UseSSLEncryption;
                        view.FeedbackEMailAddress = wm.FeedbackEMailAddress;

                        // save the configuration
                        ValidationView validationView = EMailServiceManager.MyInstance.SetEMailConfiguration(view);

                        // Shows the result of SetEMailConfiguration.
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                    }
                }
            }

            // Restores the cursor saved on entry.
            this.Cursor = currentCursor;
        }

        /// <summary>
        /// Edits the cash desk preferences. Unlike the configuration commands, there is no settings
        /// level choice and no header: the local preferences are loaded once. After OK, only the
        /// online status check interval, the production deadline and the dynamic pricing flag are
        /// copied back before saving.
        /// </summary>
        private void ShowCashDeskPreferences()
        {
            Cursor currentCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            // A null result skips the dialog and only restores the cursor.
            PreferencesView view = PreferencesServiceManager.MyInstance.GetPreferences();
            if (view != null)
            {
                // show Preferences window
                using (PreferencesWindowManager wm = new PreferencesWindowManager(view))
                {
                    this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(wm));

                    if (wm.DialogResult == DialogResult.OK)
                    {
                        // update cashdesk view fields affected
                        view.CheckOnLineStatusInMinutes = wm.CheckOnLineStatusInMinutes;
                        // Both intervals are in minutes, as their names carry, and are passed
                        // through from the dialog unchanged.
                        view.DeadlineBeforeProductionInMinutes = wm.DeadlineBeforeProductionInMinutes;
                        view.IsDynamicPricing = wm.IsDynamicPricing;

                        // save the configuration
                        ValidationView validationView = PreferencesServiceManager.MyInstance.SetPreferences(view);

                        // Shows the result of SetPreferences.
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                    }
                }
            }

            // Restores the cursor saved at the start.
            this.Cursor = currentCursor;
        }

        /// <summary>
        /// Records a money movement for the current shift. The cash desk of the login is looked up
        /// first, and nothing happens when there is none. The dialog manager gets the whole current
        /// context and the requested action. On OK, its movement type is mapped from the
        /// presentation enum to the service enum member of the same name. A movement is then added
        /// for the login and shift, carrying the cash desk id, the local current time, the entered
        /// amount and the comment.
        /// </summary>
        private void ShowMoneyWindow(MoneyActionEnum moneyAction)
        {
            // The cursor is set to the default arrow while the dialog is up and to the wait cursor
            // on the way out, instead of saving and restoring it as the other commands do.
            this.Cursor = Cursors.Default;

            // get the cashdesk
            ShortView cashdesk = LoginServiceManager.MyInstance.GetCashDesk(_currentContext.Login);
            // A null cash desk skips the dialog, though the cursor is still switched at the end.
            if (cashdesk != null)
            {
                // show MoneyWindow window
                using (MoneyWindowManager wm = new MoneyWindowManager(_currentContext, moneyAction))
                {
                    this.OnSecondaryWindowRequired(new SecondaryWindowEventArgs(wm));

                    if (wm.DialogResult == DialogResult.OK)
                    {
                        // Starts at the service enum's default value, which is what remains if the
                        // dialog reports a type that no case below maps.
                        Torvozo.CashDeskServices.MoneyMovementTypeEnum tmpMoneyMovementType = default(Torvozo.CashDeskServices.MoneyMovementTypeEnum);
                        // The two enums are distinct types with the same member names, so each
                        // case maps by name; for example, a presentation Out becomes the service
                        // Out.
                        switch (wm.MoneyMovementType)
                        {
                            case Torvozo.CashDeskPresentationLayer.MoneyMovementTypeEnum.In:
                                tmpMoneyMovementType = Torvozo.CashDeskServices.MoneyMovementTypeEnum.In;
                                break;
                            case Torvozo.CashDeskPresentationLayer.MoneyMovementTypeEnum.Out:
                                tmpMoneyMovementType = Torvozo.CashDeskServices.MoneyMovementTypeEnum.Out;
                                break;
                            case Torvozo.CashDeskPresentationLayer.MoneyMovementTypeEnum.OpenCashDrawer:
                                tmpMoneyMovementType = Torvozo.CashDeskServices.MoneyMovementTypeEnum.OpenCashDrawer;
                                break;
                            case Torvozo.CashDeskPresentationLayer.MoneyMovementTypeEnum.NoSale:
                                tmpMoneyMovementType = Torvozo.CashDeskServices.MoneyMovementTypeEnum.NoSale;
                                break;

                        }

                        // create the view with casdesk id, movement type, amount
                        MoneyMovementView moneyMovementView = new MoneyMovementView(cashdesk.Id, DateTime.Now, wm.Amount, tmpMoneyMovementType);
                        // The comment is set after construction because the constructor takes only
                        // the id, time, amount and type.
                        moneyMovementView.Comment = wm.Comment;

                        // add money movement
                        ValidationView validationView = MoneyServiceManager.MyInstance.AddMoneyMovement
                            (_currentContext.Login,
                            _currentContext.Shift,
                            moneyMovementView
                            );

                        // Shows the result of AddMoneyMovement to the user.
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                    }
                }
            }

            // Leaves the wait cursor showing on exit, so the cursor after this method is the busy
            // one, not the one present on entry.
            this.Cursor = Cursors.WaitCursor;
        }

        /// <summary>
        /// Relays a secondary window request raised by a payment window manager through this
        /// manager's own event, so it is handled like the dialogs opened here.
        /// </summary>
        private void PaymentWindowManager_SecondaryWindowRequired(object sender, SecondaryWindowEventArgs e)
        {
            this.OnSecondaryWindowRequired(e);
        }
        /// <summary>
        /// Relays a standard message box request from a payment window manager through this
        /// manager's own event.
        /// </summary>
        private void PaymentWindowManager_StandardMessageBoxRequired(object sender, StandardMessageBoxEventArgs e)
        {
            this.OnStandardMessageBoxRequired(e);
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Turns reference ids into views by calling two service methods found by name through
        /// reflection. The getter is invoked with the login and the id, and the validator with the
        /// extra parameters followed by the retrieved object as the last argument. Objects that
        /// come back null, are not a BaseView or fail validation are dropped, while the id "$NONE$"
        /// keeps a null slot instead. For ids {"", "$NONE$", "A"} with A valid, the result is
        /// {null, A}. Null is returned for no ids, a missing method or nothing collected.
        /// </summary>
        private BaseView[] GetObjectsFromIds(string[] ids, object serviceManager, string getMethodName, string validateObjectMethodName, object[] validateObjectMethodAdditionalParameters)
        {
            // Null and empty arrays both yield null, not an empty array, so callers must check for
            // null.
            if (ids == null || ids.Length == 0) return null;

            List<BaseView> objects = new List<BaseView>(ids.Length);
            foreach (string id in ids)
            {
                // Empty entries are skipped entirely and leave no slot in the result, unlike
                // "$NONE$".
                if (string.IsNullOrEmpty(id)) continue;

                // Marker for an explicit empty choice: the null added keeps it in the result, and
                // it is never sent to the service.
                if (id == "$NONE$")
                {
                    objects.Add(null);
                    continue;
                }

                // Type.GetMethod(string) searches public members by name only, and the method is
                // looked up again for every id.
                MethodInfo getMethodInfo = serviceManager.GetType().GetMethod(getMethodName);
                // A missing getter aborts the whole call with null, discarding any views already
                // collected for earlier ids.
                if (getMethodInfo == null) return null;
                // The getter must take exactly the login and the id, in that order. Invoke wraps
                // any exception the getter throws in a TargetInvocationException.
                object retrievedObject = getMethodInfo.Invoke(serviceManager, new object[] { _currentContext.Login, id });
                // A null from the getter skips the id without validation, so unknown ids drop out
                // silently.
                if (retrievedObject != null)
                {
                    MethodInfo validateObjectMethodInfo = serviceManager.GetType().GetMethod(validateObjectMethodName);
                    if (validateObjectMethodInfo == null) return null;
                    // Copying into an ArrayList lets the retrieved object be appended after the
                    // extra parameters without changing the caller's array.
                    ArrayList parametersList = new ArrayList(validateObjectMethodAdditionalParameters);
                    parametersList.Add(retrievedObject);
                    // With the parameters built in GetObjectsArray, this is a call of the form
                    // Validate(login, shift, transaction, productOperation, object).
                    object validationView = validateObjectMethodInfo.Invoke(serviceManager, parametersList.ToArray());
                    // Kept only when the object is a BaseView and the validator returned a
                    // ValidationView whose Value is true; any other return type counts as
                    // rejected.
                    if (retrievedObject is BaseView && validationView is ValidationView && (validationView as ValidationView).Value)
                        objects.Add(retrievedObject as BaseView);
                }
            }

            // An array holding only "$NONE$" slots still counts as a non-empty result, for example
            // {null}.
            if (objects != null && objects.Count > 0)
                return objects.ToArray();

            return null;
        }

        /// <summary>
        /// Builds the set of views an action pad action offers. With reference ids, the action is
        /// restricted to those ids: category actions fetch every category and keep the ones whose
        /// Id is listed, and other actions fetch and validate each id through GetObjectsFromIds.
        /// Without ids, it returns everything of the kind the action names. On that path price
        /// categories are limited to enabled ones, and ticket, pass, programme and resource actions
        /// are filtered by product type. Each Fix variant listed behaves like its plain form.
        /// </summary>
        private BaseView[] GetObjectsArray(ActionInfoView actionInfo)
        {
            // A null or empty ReferenceIds takes the unrestricted path below.
            if (actionInfo.ReferenceIds != null && actionInfo.ReferenceIds.Length > 0)
            {
                object serviceManager = null;
                string serviceMethodName = null;
                string validateObjectMethodName = null;
                // Extra arguments placed ahead of the retrieved object in the validator call;
                // every case sets the same four context values.
                object[] validateObjectMethodAdditionalParameters = null;
                // Fix and non-Fix variants of an action share the same lookup. An action without a
                // case here and of no fixed object kind leaves serviceManager null, and
                // GetObjectsFromIds then fails on the null service manager, unless the ids are null
                // or empty.
                switch (actionInfo.Action)
                {
                    // SelectExistingB2BCustomers shares the B2B getter and validator with
                    // SetB2BCustomer.
                    case ActionPadActionEnum.SetB2BCustomer:
                    case ActionPadActionEnum.SetB2BCustomerFix:
                    case ActionPadActionEnum.SelectExistingB2BCustomers:
                        serviceManager = B2BCustomerServiceManager.MyInstance;
                        serviceMethodName = "GetB2BCustomer";
                        validateObjectMethodName = "ValidateB2BCustomer";
                        validateObjectMethodAdditionalParameters = new object[] { _currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation };
                        break;
                    case ActionPadActionEnum.SetB2CCustomer:
                    case ActionPadActionEnum.SetB2CCustomerFix:
                        serviceManager = B2CCustomerServiceManager.MyInstance;
                        serviceMethodName = "GetB2CCustomer";
                        validateObjectMethodName = "ValidateB2CCustomer";
                        validateObjectMethodAdditionalParameters = new object[] { _currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation };
                        break;
                    case ActionPadActionEnum.SetCatalog:
                    case ActionPadActionEnum.SetCatalogFix:
                        serviceManager = ProductOperationServiceManager.MyInstance;
                        serviceMethodName = "GetCatalog";
                        validateObjectMethodName = "ValidateCatalog";
                        validateObjectMethodAdditionalParameters = new object[] { _currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation };
                        break;
                    case ActionPadActionEnum.SetPriceCategory:
                    case ActionPadActionEnum.SetPriceCategoryFix:
                        {
                            // Category cases fetch the full list once and filter by id instead of
                            // fetching per id. They return directly without going through
                            // GetObjectsFromIds, so there is no validation step and "$NONE$" gets
                            // no null slot.
                            PriceCategoryView[] priceCategories = ProductOperationServiceManager.MyInstance.GetPriceCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            // A null list from the service yields null; an empty one yields an
                            // empty array.
                            if (priceCategories == null) return null;

                            List<PriceCategoryView> priceCategoriesFiltered = new List<PriceCategoryView>();
                            // The outer loop runs over the service list, so results keep the
                            // service's order rather than the order of the ids, and an id listed
                            // twice still yields one entry.
                            foreach (PriceCategoryView priceCategory in priceCategories)
                            {
                                foreach (string referenceId in actionInfo.ReferenceIds)
                                {
                                    // Plain string equality, which is ordinal and case-sensitive.
                                    if (priceCategory.Id == referenceId)
                                    {
                                        // Disabled price categories are kept on this path; only
                                        // the unrestricted path below drops them.
                                        priceCategoriesFiltered.Add(priceCategory);
                                        break;
                                    }
                                }
                            }

                            // Unlike GetObjectsFromIds, no match gives an empty array rather than
                            // null.
                            return priceCategoriesFiltered.ToArray();
                        }
                    case ActionPadActionEnum.SetProductCategory:
                    case ActionPadActionEnum.SetProductCategoryFix:
                        {
                            // Same id filter as for price categories, applied to product
                            // categories.
                            ProductCategoryView[] productCategories = ProductOperationServiceManager.MyInstance.GetProductCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            if (productCategories == null) return null;

                            List<ProductCategoryView> productCategoriesFiltered = new List<ProductCategoryView>();
                            foreach (ProductCategoryView productCategory in productCategories)
                            {
                                foreach (string referenceId in actionInfo.ReferenceIds)
                                {
                                    if (productCategory.Id == referenceId)
                                    {
                                        productCategoriesFiltered.Add(productCategory);
                                        break;
                                    }
                                }
                            }

                            return productCategoriesFiltered.ToArray();
                        }
                    case ActionPadActionEnum.SetConsumerCategory:
                    case ActionPadActionEnum.SetConsumerCategoryFix:
                        {
                            // Same id filter, applied to consumer categories.
                            ConsumerCategoryView[] consumerCategories = ProductOperationServiceManager.MyInstance.GetConsumerCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            if (consumerCategories == null) return null;

                            List<ConsumerCategoryView> consumerCategoriesFiltered = new List<ConsumerCategoryView>();
                            foreach (ConsumerCategoryView consumerCategory in consumerCategories)
                            {
                                foreach (string referenceId in actionInfo.ReferenceIds)
                                {
                                    if (consumerCategory.Id == referenceId)
                                    {
                                        consumerCategoriesFiltered.Add(consumerCategory);
                                        break;
                                    }
                                }
                            }

                            return consumerCategoriesFiltered.ToArray();
                        }
                    case ActionPadActionEnum.SetValidityCategory:
                    case ActionPadActionEnum.SetValidityCategoryFix:
                        {
                            // Same id filter, applied to validity categories.
                            ValidityCategoryView[] validityCategories = ProductOperationServiceManager.MyInstance.GetValidityCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                            if (validityCategories == null) return null;

                            List<ValidityCategoryView> validityCategoriesFiltered = new List<ValidityCategoryView>();
                            foreach (ValidityCategoryView validityCategory in validityCategories)
                            {
                                foreach (string referenceId in actionInfo.ReferenceIds)
                                {
                                    if (validityCategory.Id == referenceId)
                                    {
                                        validityCategoriesFiltered.Add(validityCategory);
                                        break;
                                    }
                                }
                            }

                            return validityCategoriesFiltered.ToArray();
                        }
                    // All product-like actions share the product getter and validator when ids are
                    // given; the product type filter applies only on the unrestricted path.
                    case ActionPadActionEnum.SetProduct:
                    case ActionPadActionEnum.SetProductFix:
                    case ActionPadActionEnum.SetTicket:
                    case ActionPadActionEnum.SetTicketFix:
                    case ActionPadActionEnum.SetPass:
                    case ActionPadActionEnum.SetPassFix:
                    case ActionPadActionEnum.SetProgramme:
                    case ActionPadActionEnum.SetProgrammeFix:
                    case ActionPadActionEnum.SetResource:
                    case ActionPadActionEnum.SetResourceFix:
                        serviceManager = ProductOperationServiceManager.MyInstance;
                        serviceMethodName = "GetProduct";
                        validateObjectMethodName = "ValidateProduct";
                        validateObjectMethodAdditionalParameters = new object[] { _currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation };
                        break;
                    // the desk's fixed objects (cash desks, printers, ..., reasons): the service of
                    // the kind the action names
                    default:
                        // The getter and validator are then looked up by the generic names
                        // GetObject and ValidateObject on whatever object Of returns.
                        serviceManager = FixedObjectServiceManager.Of(actionInfo.Action);
                        serviceMethodName = "GetObject";
                        validateObjectMethodName = "ValidateObject";
                        validateObjectMethodAdditionalParameters = new object[] { _currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation };
                        break;
                }

                // The validator must accept the four context values followed by the retrieved
                // object, since that is the order GetObjectsFromIds builds.
                return GetObjectsFromIds(actionInfo.ReferenceIds, serviceManager, serviceMethodName, validateObjectMethodName, validateObjectMethodAdditionalParameters);
            }

            // Reached only when there are no reference ids; each action returns the full set of
            // its kind.
            switch (actionInfo.Action)
            {
                case ActionPadActionEnum.SetB2BCustomer:
                case ActionPadActionEnum.SetB2BCustomerFix:
                case ActionPadActionEnum.SelectExistingB2BCustomers:
                    // Service results are returned as they come, including null.
                    return B2BCustomerServiceManager.MyInstance.GetB2BCustomers(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                case ActionPadActionEnum.SetB2CCustomer:
                case ActionPadActionEnum.SetB2CCustomerFix:
                    return B2CCustomerServiceManager.MyInstance.GetB2CCustomers(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                case ActionPadActionEnum.SetCatalog:
                case ActionPadActionEnum.SetCatalogFix:
                    return ProductOperationServiceManager.MyInstance.GetCatalogs(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                case ActionPadActionEnum.SetPriceCategory:
                case ActionPadActionEnum.SetPriceCategoryFix:
                    {
                        PriceCategoryView[] priceCategories = ProductOperationServiceManager.MyInstance.GetPriceCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                        if (priceCategories != null)
                        {
                            // Pre-sized to the full count. Null entries and those with Enabled
                            // false are dropped, so {A enabled, B disabled, null} becomes {A}.
                            List<PriceCategoryView> enabledPriceCategories = new List<PriceCategoryView>(priceCategories.Length);
                            foreach (PriceCategoryView priceCategoryView in priceCategories)
                            {
                                if (priceCategoryView != null && priceCategoryView.Enabled)
                                    enabledPriceCategories.Add(priceCategoryView);
                            }
                            priceCategories = enabledPriceCategories.ToArray();
                        }
                        // A null list from the service passes through as null.
                        return priceCategories;
                    }
                case ActionPadActionEnum.SetProductCategory:
                case ActionPadActionEnum.SetProductCategoryFix:
                    return ProductOperationServiceManager.MyInstance.GetProductCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                case ActionPadActionEnum.SetConsumerCategory:
                case ActionPadActionEnum.SetConsumerCategoryFix:
                    return ProductOperationServiceManager.MyInstance.GetConsumerCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                case ActionPadActionEnum.SetValidityCategory:
                case ActionPadActionEnum.SetValidityCategoryFix:
                    return ProductOperationServiceManager.MyInstance.GetValidityCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                case ActionPadActionEnum.SetProduct:
                case ActionPadActionEnum.SetProductFix:
                    // SetProduct lists every product through GetProducts, while the typed actions
                    // below go through the category-based lookup.
                    return ProductOperationServiceManager.MyInstance.GetProducts(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                case ActionPadActionEnum.SetTicket:
                case ActionPadActionEnum.SetTicketFix:
                case ActionPadActionEnum.SetPass:
                case ActionPadActionEnum.SetPassFix:
                case ActionPadActionEnum.SetProgramme:
                case ActionPadActionEnum.SetProgrammeFix:
                case ActionPadActionEnum.SetResource:
                case ActionPadActionEnum.SetResourceFix:
                    // Ticket is the starting value, so SetTicket and SetTicketFix pass through the
                    // inner switch unchanged.
                    ProductTypeFilterEnum productType = ProductTypeFilterEnum.Ticket;
                    switch (actionInfo.Action)
                    {
                        case ActionPadActionEnum.SetPass:
                        case ActionPadActionEnum.SetPassFix:
                            productType = ProductTypeFilterEnum.Pass;
                            break;
                        case ActionPadActionEnum.SetProgramme:
                        case ActionPadActionEnum.SetProgrammeFix:
                            productType = ProductTypeFilterEnum.Programme;
                            break;
                        case ActionPadActionEnum.SetResource:
                        case ActionPadActionEnum.SetResourceFix:
                            productType = ProductTypeFilterEnum.Resource;
                            break;
                    }
                    // The type filter is the only argument that differs between the four product
                    // kinds.
                    return ProductOperationServiceManager.MyInstance.GetProductsFromCategories(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation, productType);
                // the desk's fixed objects (cash desks, printers, ..., reasons): all of the kind the
                // action names
                default:
                    // Of may return null for an action it does not cover; the result is then null
                    // rather than an exception.
                    FixedObjectServiceManager fixedObjects = FixedObjectServiceManager.Of(actionInfo.Action);
                    return fixedObjects != null ? fixedObjects.GetObjects(_currentContext.Login) : null;
            }

            return null;
        }
        #endregion
    }
}
