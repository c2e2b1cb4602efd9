/*
 * Part of the cash desk window manager: the exit and shift-closing flow, digit-key quantity entry,
 * opening external files, the feedback e-mail window, editing the ticket's variable text, and the
 * help, about, trace, update and configuration windows. All of it works on the shared
 * _currentContext (Login, Shift, Transaction, ProductOperation). Each dialog is raised through
 * OnSecondaryWindowRequired, and its DialogResult is read right after the call, so the handler is
 * expected to show the window modally before returning. UpdateSoftware and the configuration
 * methods set ApplicationMustRestart before they request a close. FinishProcess reads that flag to
 * skip its exit question and treat the close as a plain exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Torvozo.Application;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using LoginView = Torvozo.CashDeskServices.LoginView;
using Torvozo.CRMApplication;
using Torvozo.Helpers;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
    internal partial class CashDeskWindowManager : Torvozo.CashDeskPresentationLayer.CashDeskWindowManager
    {
        #region Exit, settings, help etc.

        /// <summary>
        /// Returns true when the application may close and false to keep it open. The checks run in
        /// a fixed order: issuing state, logout validation, the auto-logon shortcut, the exit
        /// question, then the chosen branch. For most service results a null ValidationView counts
        /// as success, and only an explicit false Value stops the exit.
        /// </summary>
        public override bool FinishProcess()
        {
            // Outstanding issuing blocks the exit before any service is asked about logout.
            if (!IssuingManager.IsIssuingDone())
            {
                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, new ValidationView(false, FindMessage(LocalizationEnum.IssuingMustBeDone)));
                return false;
            }
            // The message helper is called even when the view is null or successful, so it decides
            // for itself whether anything is shown.
            ValidationView validationView = LogoutServiceManager.MyInstance.ValidateLogout(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction);
            Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
            if (validationView != null && !validationView.Value)
                return false;

            // Auto-logon sessions close at once, with no question and no shift closing.
            if (_currentContext.Login.LoginMode == LoginModeEnum.AutoLogon)
                return true;

            // The branches below tell the answers apart only by RelatedObject, so these four
            // entries must stay distinguishable from one another.
            OneToOneRelationStruct buttonLockApp    = new OneToOneRelationStruct("cmdBreak",      FindMessage(LocalizationEnum.LockApplicationButtonLabel));
            OneToOneRelationStruct buttonSaveExit   = new OneToOneRelationStruct("cmdSaveExit",   FindMessage(LocalizationEnum.SaveExitButtonLabel));
            OneToOneRelationStruct buttonExit       = new OneToOneRelationStruct("cmdExit",       FindMessage(LocalizationEnum.ExitButtonLabel));
            OneToOneRelationStruct buttonCancel     = new OneToOneRelationStruct("cmdCancel",     FindMessage(LocalizationEnum.CancelButtonLabel));

            // While a restart is pending the question is skipped and this default makes the method
            // return true, as for a plain exit.
            OneToOneRelationStruct buttonClickedExit = buttonExit;
            if (!ApplicationMustRestart)
            {
                {
                    // Lock is offered only with the LockApplication right, and save-and-exit only
                    // when ValidateCloseShift returns a view whose Value is true. Here a null view
                    // means the button is left out. Exit and Cancel are always present, and Cancel
                    // is the preselected default.
                    List<OneToOneRelationStruct> availableActionList = new List<OneToOneRelationStruct>();
                    // Get the rights
                    validationView = LoginServiceManager.MyInstance.GetLoginRight(_currentContext.Login, LoginFunctionEnum.LockApplication);
                    if (validationView != null && validationView.Value)
                        availableActionList.Add(buttonLockApp);
                    validationView = ShiftServiceManager.MyInstance.ValidateCloseShift(_currentContext.Login, _currentContext.Shift);
                    if (validationView != null && validationView.Value)
                        availableActionList.Add(buttonSaveExit);
                    // But the exit button is always there
                    availableActionList.Add(buttonExit);
                    availableActionList.Add(buttonCancel);
                    
                    // The returned entry is matched below, and Cancel or any unmatched answer
                    // reaches the final return false.
                    buttonClickedExit = Torvozo.Application.HelperClass.ShowQuestionMessageBox(this, FindMessage(LocalizationEnum.ShiftExitMessageQuestion), String.Empty, availableActionList, buttonCancel);
                }
            }
            // Save-and-exit closes the shift: an optional accounting date, a confirmation, storing
            // the date, closing the shift and unhooking the timer. Any cancel or failed step keeps
            // the application open.
            if (buttonClickedExit.RelatedObject == buttonSaveExit.RelatedObject)
            {
                // The accounting date stays today's date unless the user may pick a past date and
                // does so.
                DateTime AccountingDate = DateTime.Today;
                // Check if the user has the right to store transactions to the past
                validationView = ShiftServiceManager.MyInstance.GetShiftRight(_currentContext.Login, _currentContext.Shift, ShiftFunctionEnum.StorePastAccountingDateCashDeskHistoryTransactions);
                // Unlike the checks above, a null right view here counts as granted, so the date
                // dialog is shown.
                if (validationView == null || validationView.Value)
                {
                    #region Ask for accounting date

                    // Cancelling the date dialog aborts the whole exit, and the shift is left
                    // open.
                    using (AccountingDateSelectionWindowManager AccountingDateSelection = new AccountingDateSelectionWindowManager(_currentContext.Login, _currentContext.Shift, true))
                    {
                        OnSecondaryWindowRequired(new SecondaryWindowEventArgs(AccountingDateSelection));

                        if (AccountingDateSelection.DialogResult == DialogResult.Cancel)
                            return false;

                        AccountingDate = AccountingDateSelection.SelectedDateTime;
                    }
                    #endregion
                }
                // Validate
                OneToOneRelationStruct OkButton     = new OneToOneRelationStruct("cmdCloseShiftYes",    FindMessage(LocalizationEnum.ShiftClosingButtonYes));
                // No is both the preselected button and the starting value, so anything but an
                // explicit Yes keeps the shift open.
                OneToOneRelationStruct NokButton    = new OneToOneRelationStruct("cmdCloseShiftNo",     FindMessage(LocalizationEnum.ShiftClosingButtonNo));
                OneToOneRelationStruct buttonClicked = NokButton;
                List<OneToOneRelationStruct> CloseShiftActionList = new List<OneToOneRelationStruct>();
                CloseShiftActionList.Add(OkButton);
                CloseShiftActionList.Add(NokButton);
                string InfoHeaderText = string.Empty;
                // Each date is put in the header only when it is not the DateTime.MinValue or
                // MaxValue sentinel. With both dates valid the header reads "<open label>: <open
                // date> - <accounting label>: <accounting date>". If the open date is missing, the
                // accounting part is added without the leading " - ".
                if (_currentContext.Shift.OpenDate > DateTime.MinValue
                 && _currentContext.Shift.OpenDate < DateTime.MaxValue)
                    InfoHeaderText += FindMessage(LocalizationEnum.ShiftClosingHeaderOpenDate) + LocalizedText.Colon + " " + _currentContext.Shift.OpenDate.ToShortDateString();
                if (AccountingDate > DateTime.MinValue
                 && AccountingDate < DateTime.MaxValue)
                    InfoHeaderText += (!string.IsNullOrEmpty(InfoHeaderText) ? " - " : string.Empty) + FindMessage(LocalizationEnum.ShiftClosingHeaderAccountingDate) + LocalizedText.Colon + " " + AccountingDate.ToShortDateString();
                buttonClicked = Torvozo.Application.HelperClass.ShowQuestionMessageBox(this, FindMessage(LocalizationEnum.ShiftClosingMessageQuestion), InfoHeaderText, CloseShiftActionList, NokButton);

                // Answering No keeps the application running with the shift still open.
                if (buttonClicked.RelatedObject == NokButton.RelatedObject)
                    return false;
                // Store accounting date
                validationView = ShiftServiceManager.MyInstance.SetShiftAccountingDate(_currentContext.Login, _currentContext.Shift, AccountingDate);
                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                if (validationView != null && !validationView.Value)
                    return false;
                // Close Shift
                validationView = ShiftServiceManager.MyInstance.CloseShift(_currentContext.Login, _currentContext.Shift);
                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                if (validationView != null && !validationView.Value)
                    return false;
                // Removing the Tick handler stops the timer from calling tmrFollowUp_Tick once the
                // shift is closed.
                if(tmrFollowUp != null)
                    tmrFollowUp.Tick -= new EventHandler(tmrFollowUp_Tick);
                // The success box is raised only after both service calls succeed, and then the
                // method allows the exit.
                OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(FindMessage(LocalizationEnum.ShiftClosingSuccess), ApplicationServiceManager.MyInstance.GetApplicationTitle(), StandardMessageBoxButtons.OkButton, StandardMessageBoxIcon.Information));
                return true;
            }
            else if (buttonClickedExit.RelatedObject == buttonExit.RelatedObject)
                return true;
            else if (buttonClickedExit.RelatedObject == buttonLockApp.RelatedObject)
            {
                // Locking keeps the process running, so the method reports that the application
                // must not close.
                RunLockApplication();
                return false;
            }

            // Cancel and any other answer keep the application open.
            return false;
        }

        #endregion

        #region Main

        /// <summary>
        /// Builds the current operation's quantity from digit keys. Only characters accepted by
        /// IsOKForNumbers are handled. A quantity of int.MinValue, or a filter that allows only
        /// listed values, blocks typed input.
        /// </summary>
        public override void ProcessKeyPress(KeyPressEventArgs e)
        {
            if (HelperClass.IsOKForNumbers(e.KeyChar))
            {
                if (_currentContext.ProductOperation != null && _currentContext.ProductOperation.Quantity == int.MinValue)
                    return;
                NumericAttributeTypeView QuantityFilter = ProductOperationServiceManager.MyInstance.GetQuantityFilter(_currentContext.Login, _currentContext.Shift, _currentContext.Transaction, _currentContext.ProductOperation);
                // Test if the quantities are allowed
                if (QuantityFilter != null
                 && QuantityFilter.AttributeValueRestrictions == AttributeValueRestrictionsEnum.ListOnly)
                    return;
                // The new text comes from the key and the current quantity. _withQuantityConcat
                // tells the helper whether to extend the current number or start a new one.
                string QuantityValue = HelperClass.HandleCharForNumbers(e.KeyChar, _currentContext.ProductOperation.Quantity.ToString(), true, _withQuantityConcat, 4, 0);
                // An empty result is treated as zero, which takes the reset path below.
                if (QuantityValue == null || QuantityValue.Length == 0)
                    QuantityValue = "0";
                int Quantity = Int32.Parse(QuantityValue);
                // A result of 1 is handled even when it equals the current quantity. For example,
                // with quantity 1 and result 1 the code still runs ClearTransaction and sets
                // _withQuantityConcat to true.
                if (Quantity == 1 || Quantity != _currentContext.ProductOperation.Quantity)
                {
                    int OldQuantity;
                    // Zero resets the quantity to the preferred value and turns concatenation off,
                    // so the next digit starts a new number. Listeners and prices are updated only
                    // when the reset actually changed the quantity.
                    if (Quantity == 0)
                    {
                        ClearTransaction();
                        // Delete ProductOperation=>Quantity and Quantity Setup
                        OldQuantity = _currentContext.ProductOperation.Quantity;
                        UpdateContextWithPreferredData(PreferredDataEnum.Quantity);
                        _withQuantityConcat = false;
                        if (_currentContext.ProductOperation.Quantity != OldQuantity)
                        {
                            OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("CurrentOperationQuantity"));
                            UpdateCurrentOperationPrices();
                        }
                    }
                    else
                    {
                        // A nonzero value is accepted only inside the filter's inclusive
                        // MinValue..MaxValue range, or when there is no filter. With a range of
                        // 1..10, a result of 25 is dropped without a message and the quantity is
                        // unchanged.
                        if (QuantityFilter == null
                         || QuantityFilter != null && Quantity >= QuantityFilter.MinValue
                         && Quantity <= QuantityFilter.MaxValue)
                        {
                            ClearTransaction();
                            // Concatenation is set on even when the value did not change, so the
                            // next digit extends this number.
                            _withQuantityConcat = true;
                            if (_currentContext.ProductOperation.Quantity != Quantity)
                            {
                                _currentContext.ProductOperation.Quantity = Quantity;
                                OnPropertyChanged(new System.ComponentModel.PropertyChangedEventArgs("CurrentOperationQuantity"));
                                UpdateCurrentOperationPrices();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs its refresh at most once for each time _haveToEmptyOperationsToShow is raised. The
        /// flag is cleared first, then the operations list, the action pad and the unsecured data
        /// carrier (set to an empty string) are refreshed.
        /// </summary>
        private void ClearTransaction()
        {
            if (_haveToEmptyOperationsToShow)
            {
                _haveToEmptyOperationsToShow = false;
                UpdateOperationsToShowWithTransactionData();
                UpdateActionPad();
                UpdateUnsecuredDataCarrier(String.Empty);
            }
        }

        /// <summary>
        /// Starts the path once through the shell, minimized, and records the process name, machine
        /// and window title. It then closes and kills that instance. Next it looks for a running,
        /// responding process with the same name and title and brings its window to the front. When
        /// identification fails at any stage, it falls back to a plain Process.Start(path).
        /// </summary>
        private void LaunchApplicationWithPath(string path)
        {
            try
            {
                // Launch the application to make sure we pass over
                // any security challenge...
                string possibleProcessName = null;
                string possibleMachineName = null;
                string mainWindowTitle = null;
                using (System.Diagnostics.Process p = new System.Diagnostics.Process())
                {
                    p.StartInfo.FileName = path;
                    p.StartInfo.WorkingDirectory = System.IO.Path.GetDirectoryName(path);
                    // UseShellExecute lets the shell resolve the file's associated application, so
                    // documents such as a help file can be given as the path.
                    p.StartInfo.UseShellExecute = true;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Minimized;

                    p.Start();

                    // Waits up to 500 ms for the started process to become idle before its name
                    // and main window title are read.
                    p.WaitForInputIdle(500);
                    possibleProcessName = p.ProcessName;
                    possibleMachineName = p.MachineName;
                    mainWindowTitle = p.MainWindowTitle;

                    // The first instance is asked to close, then killed. A failing Kill, for
                    // example on an instance that has already exited, is ignored.
                    p.CloseMainWindow();
                    p.WaitForInputIdle(500);
                    try
                    {
                        p.Kill();
                    }
                    catch{}
                }

                // If we could not identify the started process,
                // we simply start it again.
                if(string.IsNullOrEmpty(possibleProcessName) || string.IsNullOrEmpty(mainWindowTitle))
                {
                    // Without a process name and window title nothing can be matched, so the path
                    // is simply started again.
                    System.Diagnostics.Process.Start(path);
                    return;
                }

                // But the application started. We search from the same name
                System.Diagnostics.Process[] procs =
                    System.Diagnostics.Process.GetProcessesByName(possibleProcessName, possibleMachineName);

                // If we didn't find any process - start new!
                if (procs.Length == 0)
                {
                    System.Diagnostics.Process.Start(path);
                    return;
                }

                // Find the process we are looking for
                System.Diagnostics.Process proc = null;
                foreach (System.Diagnostics.Process prc in procs)
                {
                    // The first process that is still alive, responding and has the same title
                    // (culture-invariant, case-insensitive) is taken.
                    if (!prc.HasExited && prc.Responding && prc.MainWindowTitle.Equals(mainWindowTitle, StringComparison.InvariantCultureIgnoreCase))
                    {
                        proc = prc;
                        break;
                    }
                }
                if (proc == null)
                {
                    System.Diagnostics.Process.Start(path);
                    return;
                }

                // Get a handle to the found process's main window
                IntPtr ptrHandle = System.IntPtr.Zero;
                int i;
                // Up to 1000 attempts, each refreshing the process data and waiting up to 2000 ms
                // for idle, until MainWindowHandle is non-zero.
                for (i = 0; ptrHandle == System.IntPtr.Zero && i < 1000; i++)
                {
                    proc.Refresh();
                    proc.WaitForInputIdle(2000);
                    ptrHandle = proc.MainWindowHandle;
                }
                if (ptrHandle == System.IntPtr.Zero)
                {
                    // Backup solution
                    ptrHandle = FindWindow(null, proc.MainWindowTitle);
                }

                // If we have a valid handle, bring it in front
                if (ptrHandle != System.IntPtr.Zero)
                {
                    // Restore the window, if it's minimized
                    if (IsIconic(ptrHandle))
                        ShowWindowAsync(ptrHandle, SW_RESTORE);

                    // Make it foreground
                    SetForegroundWindow(ptrHandle);
                } // end if handle ok
            }
            catch (Exception exc)
            {
                // Every failure in the launch sequence is only traced, and the caller gets no
                // indication that nothing was opened.
                Torvozo.Helpers.TraceHelper.WriteException(exc);
            }
        }

        /// <summary>
        /// Opens the feedback e-mail window, set up from the stored e-mail configuration. A failed
        /// validation shows its message instead. A null configuration that passes validation opens
        /// nothing. The cursor is restored on both paths.
        /// </summary>
        private void MailTo()
        {
            Cursor CurrentCursor = Cursor;
            Cursor = Cursors.WaitCursor;

            EMailConfigurationView eMailConfigurationView = EMailServiceManager.MyInstance.GetEMailConfiguration();
            ValidationView v = Torvozo.Application.HelperClass.ValidateEMailConfiguration(eMailConfigurationView);
            if (v!=null && !v.Value)
            {
                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, v);
            }
            else
            {
                if (eMailConfigurationView != null)
                {      
                    EMailWindowManager EMail=new EMailWindowManager();
                    // The SMTP client is rebuilt from the server address, using the configured
                    // port only when it is nonzero. A port of 0 leaves the SmtpClient
                    // constructor's default port.
                    if(!string.IsNullOrEmpty(eMailConfigurationView.SMTPServerAddress))
                    {
                        EMail.EMail.SmtpClient.Host=eMailConfigurationView.SMTPServerAddress;
                        if(eMailConfigurationView.SMTPPortNumber==0)
                            EMail.EMail.SmtpClient=new System.Net.Mail.SmtpClient(eMailConfigurationView.SMTPServerAddress);
                        else
                            EMail.EMail.SmtpClient=new System.Net.Mail.SmtpClient(eMailConfigurationView.SMTPServerAddress,eMailConfigurationView.SMTPPortNumber);
                    }
                    // Without a configured login, the current user's default network credentials
                    // are used. Otherwise the stored login and password are used.
                    if (string.IsNullOrEmpty(eMailConfigurationView.Login))
                        EMail.EMail.SmtpClient.Credentials=System.Net.CredentialCache.DefaultNetworkCredentials;
                    else
                        EMail.EMail.SmtpClient.Credentials=new System.Net.NetworkCredential(eMailConfigurationView.Login,eMailConfigurationView.Password);
                    EMail.EMail.SmtpClient.DeliveryMethod=System.Net.Mail.SmtpDeliveryMethod.Network;
                    EMail.EMail.SmtpClient.EnableSsl=eMailConfigurationView.UseSSLEncryption;

                    // The sender field is editable only when no shipper address is configured, or
                    // when the configured one is rejected with a FormatException.
                    EMail.EMail.AddressFromEnabled=string.IsNullOrEmpty(eMailConfigurationView.ShipperAddress);
                    try
                    {
                        EMail.EMail.AddressFrom=eMailConfigurationView.ShipperAddress;
                    }
                    catch(System.FormatException)
                    {
                        EMail.EMail.AddressFromEnabled=true;
                    }
                   
                    // The recipient is handled the same way: it is preset from the feedback
                    // address and editable only when that is empty or fails to parse.
                    EMail.EMail.AddressesToEnabled=string.IsNullOrEmpty(eMailConfigurationView.FeedbackEMailAddress);
                    if (!string.IsNullOrEmpty(eMailConfigurationView.FeedbackEMailAddress))
                    {
                        try
                        {
                            EMail.EMail.AddAddressTo(eMailConfigurationView.FeedbackEMailAddress);
                        }
                        catch (System.FormatException)
                        {
                            EMail.EMail.AddressesToEnabled=true;
                        }
                    }

                    // The subject is fixed to the localized feedback subject, and CC, BCC and
                    // attachments are hidden because the mail is only feedback.
                    EMail.EMail.Subject=FindMessage(LocalizationEnum.FeedbackSubject);
                    EMail.EMail.AddressesCCVisible=false;
                    EMail.EMail.AddressesBCCVisible=false;
                    EMail.EMail.AttachmentsVisible=false;
                    // The touch-screen setting is passed on so the e-mail window matches this
                    // window's input mode.
                    EMail.UseTouchScreenExtension=this.UseTouchScreenExtension;
                    OnSecondaryWindowRequired(new SecondaryWindowEventArgs(EMail));
                }
            }

            Cursor = CurrentCursor;
        }

        /// <summary>
        /// Loads the ticket's variable text and shows it in an editor inside a secondary window.
        /// The edited text is saved only when the window closes with OK. The icon and bitmap made
        /// for the window are disposed right after it closes.
        /// </summary>
        private void PrintVariableTextOnTicket()
        {
            Cursor OldCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;

            MultilineStringAttributeTypeView multilineStringDataView = IssuingServiceManager.MyInstance.GetIssuingVariableText();
            using (IMultilineStringDataControlManager MultilineStringDataControlManager = Torvozo.Application.HelperClass.GetMultilineStringAttributeTypeViewControlManager(multilineStringDataView))
            {
                using (ControlMultilineStringData multilineStringDataControl = new ControlMultilineStringData(MultilineStringDataControlManager))
                {
                    using (SecondaryWindowManager SecondaryWindow = new SecondaryWindowManager())
                    {
                        SecondaryWindow.TitleIcon = TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetIcon("TorvoZo.Resources.CashDeskServices.Actions.Ticket-Configuration");
                        SecondaryWindow.DefinitionImage = TorvoZo.Resources.CashDeskServices.ResourceAccessor.MyInstance.GetBitmap("TorvoZo.Resources.CashDeskServices.Actions.Ticket-Configuration", 32, 32);
                        SecondaryWindow.DefinitionText = FindMessage(LocalizationEnum.GlossaryDefinitionForVariableText);
                        SecondaryWindow.TitleText = FindMessage(LocalizationEnum.SingularTextForVariableText);
                        SecondaryWindow.Size = PresentationLayerHelper.cSecondaryWindowBigSize;

                        SecondaryWindow.ControlHeader = HelperClass.FormatLocalConfigurationHeader();

                        OnSecondaryWindowRequired(new SecondaryWindowEventArgs(SecondaryWindow, multilineStringDataControl));
                        SecondaryWindow.TitleIcon.Dispose();
                        SecondaryWindow.DefinitionImage.Dispose();

                        // Any result other than OK restores the cursor and returns before anything
                        // is saved.
                        if (SecondaryWindow.DialogResult != DialogResult.OK)
                        {
                            this.Cursor = OldCursor;
                            return;
                        }
                    }
                    // The edited value goes into the view's DefaultValue, which is what
                    // SetIssuingVariableText receives.
                    if (multilineStringDataControl != null && MultilineStringDataControlManager != null)
                        multilineStringDataView.DefaultValue = MultilineStringDataControlManager.Value;
                    ValidationView v = IssuingServiceManager.MyInstance.SetIssuingVariableText(multilineStringDataView);

                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, v);

                    this.Cursor = OldCursor;
                }
            }
        }

        /// <summary>
        /// Shows the trace window for the current login, with a wait cursor around it.
        /// </summary>
        private void ShowTraceWindow()
        {
            Cursor OldCursor = Cursor;
            Cursor = Cursors.WaitCursor;

            using (TraceWindowManager TraceWindow = new TraceWindowManager(this._currentContext.Login))
            {
                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(TraceWindow));
            }

            Cursor = OldCursor;
        }

        /// <summary>
        /// The cursor is switched to default while the about box is open and back to wait while it
        /// is disposed, then restored.
        /// </summary>
        private void ShowAboutBox()
        {
            Cursor OldCursor = Cursor;
            Cursor = Cursors.WaitCursor;

            using (AboutBoxManager AboutBoxWin = new AboutBoxManager())
            {
                Cursor = Cursors.Default;

                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(AboutBoxWin));
                Cursor = Cursors.WaitCursor;
            }
            Cursor = OldCursor;
        }

        /// <summary>
        /// Opens the help file given by the application service for the current login.
        /// </summary>
        private void ShowHelp()
        {
            Cursor OldCursor = Cursor;
            Cursor = Cursors.WaitCursor;

            String HelpFilePath = ApplicationServiceManager.MyInstance.GetHelpFilePath(_currentContext.Login.GetServicesLogin());
            // Without the Windows shell, the desktop's opener (xdg-open) opens the help file.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                try
                {
                    // The quotes keep a path that contains spaces as one argument to xdg-open.
                    // Dispose releases only the Process object, not the opened viewer.
                    System.Diagnostics.Process.Start("xdg-open", "\"" + HelpFilePath + "\"").Dispose();
                }
                catch (Exception exc)
                {
                    Torvozo.Helpers.TraceHelper.WriteException(exc);
                }
            }
            else
                LaunchApplicationWithPath(HelpFilePath);

            Cursor = OldCursor;
        }

        /// <summary>
        /// If an update is available, it is refused while CanExitApplicationNow is false; otherwise
        /// the user is asked. On Yes and a successful update, ApplicationMustRestart is set and a
        /// close is requested. If no update is available, an information box is shown and
        /// DoNotUpdateApplicationSoftware is called.
        /// </summary>
        private void UpdateSoftware()
        {
            ValidationView validationView = ApplicationServiceManager.MyInstance.IsApplicationSoftwareUpdateAvailable();

            if (validationView != null && validationView.Value)
            {
                if (!CanExitApplicationNow())
                {
                    Torvozo.Application.HelperClass.ShowWarningMessageBox(this, FindMessage(LocalizationEnum.CannotUpdateApplicationNowTransactionMustBeFinished), String.Empty);
                    return;
                }

                StandardMessageBoxButtons buttonClicked = Torvozo.Application.HelperClass.ShowQuestionMessageBox(this, FindMessage(LocalizationEnum.SoftwareUpdateAvailable), String.Empty);

                // Any answer other than Yes leaves the update pending with no further call.
                if (buttonClicked == StandardMessageBoxButtons.YesButton)
                {
                    validationView = ApplicationServiceManager.MyInstance.UpdateApplicationSoftware();
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                    if (validationView.Value)
                    {
                        this.ApplicationMustRestart = true;
                        OnCloseWindowRequired(EventArgs.Empty);
                    }
                }
            }
            else
            {
                Torvozo.Application.HelperClass.ShowInformationMessageBox(this, FindMessage(LocalizationEnum.NoSoftwareUpdateAvailable), String.Empty);
                validationView = ApplicationServiceManager.MyInstance.DoNotUpdateApplicationSoftware();
                Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
            }
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Shows the coder maintenance window with the whole current context, with the default
        /// cursor while it is open.
        /// </summary>
        private void ShowCoderMaintenance()
        {
            Cursor OldCursor = Cursor;
            Cursor = Cursors.WaitCursor;

            using (CoderMaintenanceWindowManager CoderMaintenanceWindow = new CoderMaintenanceWindowManager(this._currentContext))
            {
                Cursor = Cursors.Default;
                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(CoderMaintenanceWindow));
                Cursor = Cursors.WaitCursor;
            }
            Cursor = OldCursor;
        }

        /// <summary>
        /// Edits the auto-logon settings. When none are stored, the current login is used as the
        /// starting values. After OK, the service decides whether a restart is needed, and Close
        /// now is the preselected answer.
        /// </summary>
        private void ShowAutoLogonConfiguration()
        {
            Cursor OldCursor = Cursor;
            Cursor = Cursors.WaitCursor;

            LoginView AutoLogonSettings = LoginServiceManager.MyInstance.GetAutoLogon();

            using (LoginWindowManager LoginWindow = new LoginWindowManager(_currentContext.Login, AutoLogonSettings ?? _currentContext.Login, LoginWindowManager.LoginWindowManagerUsageEnum.UpdateAutoLogon))
            {
                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(LoginWindow));
                if (LoginWindow.DialogResult == DialogResult.OK)
                {
                    ValidationView validationView = LoginServiceManager.MyInstance.IsRestartNeededAfterSetAutologon();
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);
                    if (validationView != null && validationView.Value)
                    {
                        OneToOneRelationStruct ButtonClose = new OneToOneRelationStruct("CloseNow", FindMessage(LocalizationEnum.CloseNow));
                        OneToOneRelationStruct ButtonStay = new OneToOneRelationStruct("StayInApplication", FindMessage(LocalizationEnum.StayInApplication));
                        OneToOneRelationStruct ButtonClicked = Torvozo.Application.HelperClass.ShowQuestionMessageBox(this, FindMessage(LocalizationEnum.RestartIsNeeded), String.Empty, new List<OneToOneRelationStruct>(new OneToOneRelationStruct[] { ButtonClose, ButtonStay }), ButtonClose);

                        if (ButtonClicked.RelatedObject == ButtonClose.RelatedObject)
                        {
                            // The flag is set before the close request so FinishProcess skips its
                            // exit question.
                            ApplicationMustRestart = true;
                            OnCloseWindowRequired(EventArgs.Empty);
                        }
                    }
                }
            }

            Cursor = OldCursor;
        }

        /// <summary>
        /// When the level choice is allowed, the user first picks a settings level. A null level
        /// means the choice was cancelled, and no window is shown. The header shows the remote cash
        /// desk for a chosen level, or the local header otherwise.
        /// </summary>
        private void ShowIssuingConfiguration()
        {
            Cursor OldCursor = Cursor;
            Cursor = Cursors.WaitCursor;

            IssuingConfigurationView issuingConfigurationView = IssuingServiceManager.MyInstance.GetIssuingConfiguration();
            String cashDeskStringRepresentation = null;
            ValidationView validationView = ApplicationServiceManager.MyInstance.IsApplicationConfigurationLevelChoiceAllowed();
            if (validationView != null && validationView.Value)
            {
                SettingsLevelEnum? settingsLevel = GetSettingsLevel(issuingConfigurationView, out cashDeskStringRepresentation);
                if (settingsLevel != null)
                    issuingConfigurationView = IssuingServiceManager.MyInstance.GetIssuingConfiguration(settingsLevel.Value);
                else
                    issuingConfigurationView = null;
            }
            if (issuingConfigurationView != null)
            {
                var issuingMediaConfigurations = issuingConfigurationView.IssuingMediaConfigurations;
                var issuingMediaPrintConfigurations = issuingConfigurationView.IssuingMediaPrintConfigurations;

                String sHeader=null;
                if (validationView != null && validationView.Value)
                    sHeader = HelperClass.FormatRemoteConfigurationHeader(issuingConfigurationView, cashDeskStringRepresentation);
                else
                    sHeader = HelperClass.FormatLocalConfigurationHeader();

                using (IssuingConfigurationWindowManager IssuingConfigurationWin = new IssuingConfigurationWindowManager(issuingConfigurationView, false, sHeader))
                {
                    OnSecondaryWindowRequired(new SecondaryWindowEventArgs(IssuingConfigurationWin));

                    if (IssuingConfigurationWin.DialogResult == DialogResult.OK)
                    {
                        // The saved view merges the window's main settings with its media and
                        // print-media lists, which are returned separately.
                        issuingConfigurationView = IssuingConfigurationWin.GetUpdatedIssuingConfigurationView();
                        issuingConfigurationView.IssuingMediaConfigurations = IssuingConfigurationWin.GetUpdatedIssuingMediaConfigurations();
                        issuingConfigurationView.IssuingMediaPrintConfigurations = IssuingConfigurationWin.GetUpdatedIssuingPrintMediaConfigurations();
                        //Set new Configuration
                        CashDeskLoadingValidationView MyCashDeskLoadingValidationView = IssuingServiceManager.MyInstance.SetIssuingConfiguration(issuingConfigurationView);
                        if (MyCashDeskLoadingValidationView != null
                         && !String.IsNullOrEmpty(MyCashDeskLoadingValidationView.Message))
                        {
                            Torvozo.Application.HelperClass.ShowInformationMessageBox(this, MyCashDeskLoadingValidationView.Message, String.Empty);
                        }
                        //Test if Restart is needed
                        validationView = IssuingServiceManager.MyInstance.IsRestartNeededAfterSetIssuingConfiguration();
                        Torvozo.Application.HelperClass.ShowValidationViewMessage(this, validationView);

                        if (validationView != null && validationView.Value)
                        {
                            OneToOneRelationStruct ButtonClose = new OneToOneRelationStruct("CloseNow", FindMessage(LocalizationEnum.CloseNow));
                            OneToOneRelationStruct ButtonStay = new OneToOneRelationStruct("StayInApplication", FindMessage(LocalizationEnum.StayInApplication));
                            OneToOneRelationStruct ButtonClicked = Torvozo.Application.HelperClass.ShowQuestionMessageBox(this, FindMessage(LocalizationEnum.RestartIsNeeded), String.Empty, new List<OneToOneRelationStruct>(new OneToOneRelationStruct[] { ButtonClose, ButtonStay }), ButtonClose);

                            if (ButtonClicked.RelatedObject == ButtonClose.RelatedObject)
                            {
                                ApplicationMustRestart = true;
                                OnCloseWindowRequired(EventArgs.Empty);
                            }
                        }
                        UpdateContextWithPreferredData(PreferredDataEnum.IssuingMediaType);
                    }
                }
            }

            Cursor = OldCursor;
        }

        /// <summary>
        /// Hands the letter configuration to the CRM helper, with a wait cursor around it.
        /// </summary>
        private void ShowLetterConfiguration()
        {
            Cursor OldCursor = Cursor;
            Cursor = Cursors.WaitCursor;

            CRMApplicationHelper.ShowLetterConfiguration(this);

            Cursor = OldCursor;

        }

        /// <summary>
        /// Edits the trace configuration. A null configuration returns at once. After OK, only
        /// TraceLevel is copied back before the configuration is saved.
        /// </summary>
        private void ShowTraceConfiguration()
        {
            Cursor OldCursor = Cursor;
            Cursor = Cursors.WaitCursor;

            TraceConfigurationView myTraceConfigurationView = TraceServiceManager.MyInstance.GetTraceConfiguration();

            if (myTraceConfigurationView == null)
            {
                Cursor = OldCursor;
                return;
            }

            using (TraceConfigurationWindowManager TraceConfigurationWindow = new TraceConfigurationWindowManager(myTraceConfigurationView))
            {
                OnSecondaryWindowRequired(new SecondaryWindowEventArgs(TraceConfigurationWindow));

                if (TraceConfigurationWindow.DialogResult == DialogResult.OK)
                {
                    myTraceConfigurationView.TraceLevel = TraceConfigurationWindow.TraceLevel;
                    ValidationView v = TraceServiceManager.MyInstance.SetTraceConfiguration(myTraceConfigurationView);
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(this, v);
                }
            }

            Cursor = OldCursor;
        }


        #endregion
    }
}
