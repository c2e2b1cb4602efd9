using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using LoginView = Torvozo.CashDeskServices.LoginView;
using Torvozo.Helpers;
using Torvozo.Internationalization;
using Torvozo.PresentationLayer;
using Torvozo.Services;
using TorvoZo.Resources;
using TorvoZo.Windows.Forms;
using GCashDeskService;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// Cash desk loader
    /// </summary>
    public class CashDeskLoader : IDisposable
    {
        #region Constants

        /// <summary>
        /// Domain number passed with every lookup in FindMessage; LocalizationEnum values are
        /// message numbers within this domain.
        /// </summary>
        private const int _cLocalizationDomain = 26;

        #endregion

        #region METHODS

        /// <summary>
        /// Looks up localized text in the file named by MyLocalization.MdbFileName, using the fixed
        /// domain and the enum's integer value as the message number, so ErrorShift is looked up as
        /// number 3 and HandleShift as number 13.
        /// </summary>
        internal static string FindMessage(LocalizationEnum localizationNumber)
        {
            return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
        }

        #endregion

        #region FIELDS

        /// <summary>
        /// Written by HandleShift through its out parameter and narrowed after the cash desk window
        /// closes; while it is true the shift loop in RunApplication runs again, and
        /// Form_VisibleChanged reads it to decide whether to dispose the splash when the cash desk
        /// window appears.
        /// </summary>
        private bool _stayInApplication;

        #endregion

        #region CONSTRUCTOR

        /// <summary>
        /// Private, so the only instance is the static _myInstance; building it creates the splash
        /// manager with a progress bar and fills it from the services at once, so the application
        /// service is already called when the type is first used.
        /// </summary>
        private CashDeskLoader()
        {
            SplashScreenManager = new SplashScreenManager();
            SplashScreenManager.WaitingControl = DisplayedWaitingControlEnum.ProgressBar;

            UpdateSplaschScreenManagerFromServices();

            ApplicationMustRestart = false;
        }

        #endregion

        #region PROPERTIES

        /// <summary>
        /// One and only instance of cash desk loader service
        /// </summary>
        public static CashDeskLoader MyInstance
        {
            get
            {
                return _myInstance;
            }
        }

        /// <summary>
        /// Transient splash screen manager service
        /// </summary>
        public SplashScreenManager SplashScreenManager { get; private set; }

        /// <summary>
        /// Application must restart flag
        /// </summary>
        public bool ApplicationMustRestart { get; private set; }

        #endregion

        #region internal

        private bool Disposed { get; set; }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Releases the splash window singleton and the splash manager, the same pair that
        /// RunApplication disposes at its normal end and Form_VisibleChanged disposes when the cash
        /// desk window appears on the last pass.
        /// </summary>
        public void Dispose()
        {
            Splasher.MyInstance.Dispose();

            SplashScreenManager.Dispose();
        }

        /// <summary>
        /// Update SplashScreenManager from services
        /// </summary>
        public void UpdateSplaschScreenManagerFromServices()
        {
            Assembly assembly = Assembly.GetEntryAssembly();

            SplashScreenManager.ApplicationCopyright = ApplicationServiceManager.MyInstance.GetApplicationCopyright();
            if (string.IsNullOrEmpty(SplashScreenManager.ApplicationCopyright))
            {
                SplashScreenManager.ApplicationCopyright = ((AssemblyCopyrightAttribute)assembly.GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright;
            }

            // Icons and the logo from an earlier call, such as the constructor's before the call
            // at the start of RunApplication, are disposed before being replaced.
            if (SplashScreenManager.ApplicationIcon != null)
            {
                SplashScreenManager.ApplicationIcon.Dispose();
            }
            SplashScreenManager.ApplicationIcon = ApplicationServiceManager.MyInstance.GetApplicationIcon();

            if (SplashScreenManager.ApplicationLogo != null)
            {
                SplashScreenManager.ApplicationLogo.Dispose();
            }
            SplashScreenManager.ApplicationLogo = ApplicationServiceManager.MyInstance.GetApplicationLogoBig();

            SplashScreenManager.ApplicationName = ApplicationServiceManager.MyInstance.GetApplicationName();
            if (string.IsNullOrEmpty(SplashScreenManager.ApplicationName))
            {
                SplashScreenManager.ApplicationName = ((AssemblyTitleAttribute)assembly.GetCustomAttributes(typeof(AssemblyTitleAttribute), false)[0]).Title;
            }

            SplashScreenManager.ApplicationVersion = ApplicationServiceManager.MyInstance.GetApplicationVersion();
            if (string.IsNullOrEmpty(SplashScreenManager.ApplicationVersion))
            {
                // Fallback version is the entry assembly's four-part version string, for example
                // 1.2.0.0.
                SplashScreenManager.ApplicationVersion = assembly.GetName().Version.ToString();
            }

            if (SplashScreenManager.SplashIcon != null)
            {
                SplashScreenManager.SplashIcon.Dispose();
            }

            // SplashIcon refers to the same object as ApplicationIcon, so disposing either one
            // disposes the shared icon.
            SplashScreenManager.SplashIcon = SplashScreenManager.ApplicationIcon;

            SplashScreenManager.SplashTitle = ApplicationServiceManager.MyInstance.GetApplicationTitle();
            if (string.IsNullOrEmpty(SplashScreenManager.SplashTitle))
            {
                // Fallback title joins company and application name with " - ", e.g. company
                // "Company" and name "Name" give "Company - Name"; with an empty company only the
                // name remains.
                SplashScreenManager.SplashTitle = ((AssemblyCompanyAttribute)assembly.GetCustomAttributes(typeof(AssemblyCompanyAttribute), false)[0]).Company;
                if (SplashScreenManager.SplashTitle.Length > 0)
                {
                    SplashScreenManager.SplashTitle += " - ";
                }
                SplashScreenManager.SplashTitle += SplashScreenManager.ApplicationName;
            }

            SplashScreenManager.CopyrightText = ApplicationServiceManager.MyInstance.GetCopyrightText();
            if (string.IsNullOrEmpty(SplashScreenManager.CopyrightText))
            {
                // Falls back to ApplicationCopyright as resolved above, service value first and
                // assembly attribute second.
                SplashScreenManager.CopyrightText = SplashScreenManager.ApplicationCopyright;
            }
        }

        #endregion

        #region PUBLIC RUN APPLICATION METHOD

        /// <summary>
        /// Calls login window manager and shows login window,
        /// calls shift window manager and shows selected shift dependend window,
        /// calls cash desk window manager and show cash desk window.
        /// </summary>
        public void RunApplication()
        {
            if (Disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            // Entry and exit tracing bracket the whole run; the finally block logs the exit even
            // on the early returns and on exceptions.
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod());
            }

            try
            {
                bool applicationExitIsNeeded;
                LoginView login;
                ShiftView shift;
                ValidationView validation;
                LoginValidationView loginValidation;


                // Reloads the splash data from the services before the splash is first shown for
                // this run.
                UpdateSplaschScreenManagerFromServices();
                SplasherStart(ProgressEnum.ApplicationIsStarting_0);

                //////////////////////////
                // HandleLogin ///////////
                //////////////////////////
                SplasherStart(ProgressEnum.HandleLogin_300);
                // A null login means the user cancelled the login window or no login resulted;
                // HandleLogin has already stopped the splash and shown any error, so the run just
                // ends.
                login = HandleLogin(SplashScreenManager.SplashTitle);
                if (login == null)
                {
                    return;
                }

                //////////////////////////
                // HandleCheckReceiveGD //
                //////////////////////////
                SplasherStart(ProgressEnum.HandleCheckReceiveGD_400);

                //check receive gd
                if (GCashDeskService.GGCashDeskService.MyInstance.CheckReceiveGD(login))
                {
                    //////////////////////////
                    // HandleReceiveGD ///////
                    //////////////////////////
                    SplasherStart(ProgressEnum.HandleReceiveGD_450);

                    //receive gd
                    validation = GCashDeskService.GGCashDeskService.MyInstance.ReceiveGD(login);
                    // A null result skips this block. A successful GD receipt triggers a second
                    // login validation, and an invalid result there ends the run. A failed receipt
                    // only shows its message, and start-up continues.
                    if (validation != null)
                    {
                        if (validation.Value)
                        {
                            //validate login again
                            loginValidation = LoginServiceManager.MyInstance.ValidateLogin(login);
                            if (loginValidation != null && loginValidation.Value != LoginValidationValueEnum.Valid)
                            {
                                Splasher.MyInstance.Stop();
                                StandardMessageBox.Show(loginValidation.Message, SplashScreenManager.SplashTitle);
                                return;
                            }
                        }
                        else
                        {
                            Splasher.MyInstance.Stop();
                            StandardMessageBox.Show(validation.Message, SplashScreenManager.SplashTitle);
                        }
                    }
                }

                ///////////////////////////
                // handle login /////////
                ///////////////////////////
                SplasherStart(ProgressEnum.HandleValidateLogin_500);
                // SetLogin is retried until it returns null or a true validation; each failure
                // stops the splash and asks OK/Cancel, where Cancel ends the run and OK calls
                // SetLogin again without restarting the splash.
                do
                {
                    validation = LoginServiceManager.MyInstance.SetLogin(login);
                    if (validation != null && !validation.Value)
                    {
                        Splasher.MyInstance.Stop();
                        var result = StandardMessageBox.Show(validation.Message, SplashScreenManager.SplashTitle
                            , StandardMessageBoxButtons.OkCancel, StandardMessageBoxIcon.Error);
                        if (result == StandardMessageBoxButtons.Cancel)
                        {
                            return;
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                while (true);

                // Only Vkis logins initialise a payment terminal; a terminal failure the user
                // cancels does not stop start-up.
                if (login != null && login.LoginMode == LoginModeEnum.Vkis)
                {

                    //////////////////////////
                    // HandlePaymentTerminal /
                    //////////////////////////
                    SplasherStart(ProgressEnum.HandlePaymentTerminal_700);
                    HandlePaymentTerminal(SplashScreenManager.SplashTitle, login);

                }

                //do login first, and afterwards the shift
                _stayInApplication = true;

                // Each pass handles a shift and runs one main window; the flag is cleared first,
                // so the loop ends unless HandleShift sets it again and, for the cash desk, no
                // restart is required.
                while (_stayInApplication)
                {
                    _stayInApplication = false;

                    //////////////////////////
                    // HandleShift ///////////
                    //////////////////////////
                    SplasherStart(ProgressEnum.HandleShift_1100);
                    // Passing the field itself as the out argument writes this pass's value
                    // straight into _stayInApplication, which Form_VisibleChanged then reads while
                    // the window is open.
                    HandleShift(SplashScreenManager.SplashTitle, login, out shift, out _stayInApplication, out applicationExitIsNeeded);


                    if (applicationExitIsNeeded)
                    {
                        return;
                    }


                    SplasherStart(ProgressEnum.HandleOpeningCashDeskWindow_1200);
                    // ReportsOnly logins get the opening reports window, with a context holding
                    // only login and shift; every other mode gets the cash desk window.
                    if (login.LoginMode == LoginModeEnum.ReportsOnly)
                    {
                        using (ReportsWindowManager manager = new ReportsWindowManager(new Context(login, shift, null, null), ReportTypeEnum.Opening))
                        {
                            using (FormReports form = new FormReports(manager))
                            {
                                form.CreateControl();
                                form.VisibleChanged += new EventHandler(Form_VisibleChanged);
                                // XXEnd_1300 reports 100 percent, since every stage number is
                                // measured against 1300.
                                SplasherStart(ProgressEnum.XXEnd_1300);
                                // Application.Run blocks in a message loop until the form closes;
                                // DoEvents then processes pending messages before the handler is
                                // detached and the form disposed.
                                System.Windows.Forms.Application.Run(form);
                                System.Windows.Forms.Application.DoEvents();
                                form.VisibleChanged -= new EventHandler(Form_VisibleChanged);
                            }
                        }
                    }
                    else
                    {
                        using (CashDeskWindowManager manager = new CashDeskWindowManager(login, shift))
                        {
                            using (FormCashDesk form = new FormCashDesk(manager))
                            {
                                form.CreateControl();
                                form.VisibleChanged += new EventHandler(Form_VisibleChanged);
                                SplasherStart(ProgressEnum.XXEnd_1300);
                                System.Windows.Forms.Application.Run(form);
                                System.Windows.Forms.Application.DoEvents();
                                form.VisibleChanged -= new EventHandler(Form_VisibleChanged);
                            }
                            // The cash desk manager decides whether a restart is needed; the value
                            // is exposed through ApplicationMustRestart and also stops further
                            // passes of the loop.
                            ApplicationMustRestart = manager.ApplicationMustRestart;
                            _stayInApplication = (_stayInApplication && !manager.ApplicationMustRestart);
                        }

                    }
                }

                // The early returns above skip these calls; Dispose releases the same two objects.
                Splasher.MyInstance.Dispose();
                SplashScreenManager.Dispose();
            }
            finally
            {
                if (TraceHelper.UseMethodCallTracking)
                {
                    TraceHelper.TraceMethodLeft(MethodBase.GetCurrentMethod());
                }
            }
        }

        #endregion

        private void FormReports_Shown(object sender, EventArgs e)
        {
            FormReports form = (FormReports)sender;

            string print_me = Path.GetTempFileName();
            Thread.Sleep(100);
            form.Manager.Report.ExportToDisk(CrystalDecisions.Shared.ExportFormatType.CrystalReport, print_me);
            Thread.Sleep(100);
            File.Delete(print_me);

            form.Close();
        }

        /// <summary>
        /// Returns a validated login, or null when the user cancels or nothing usable results. An
        /// auto logon that validates as Valid, or whose validation comes back null, skips the login
        /// window. Otherwise the window opens with the auto logon, if any, and focus on the field
        /// that failed. On success the thread's UI culture is switched to the login's culture.
        /// </summary>
        private LoginView HandleLogin(string applicationTitle)
        {
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod());
            }

            try
            {
                LoginView login = LoginServiceManager.MyInstance.GetAutoLogon();
                LoginValidationView loginValidation = null;

                if (login != null)
                {
                    loginValidation = LoginServiceManager.MyInstance.ValidateLogin(login);
                }

                if (login == null || (loginValidation != null && loginValidation.Value != LoginValidationValueEnum.Valid))
                {
                    using (LoginWindowManager manager = new LoginWindowManager(login, login, LoginWindowManager.LoginWindowManagerUsageEnum.NormalLogin))
                    {
                        // No validation exists when there was no auto logon, so the window keeps
                        // its default focus; any failure not listed here focuses the user name.
                        if (loginValidation != null)
                        {
                            switch (loginValidation.Value)
                            {
                                case LoginValidationValueEnum.InvalidPointOfSale:
                                    manager.FocusedControl = Controls4LoginWindowEnum.PointOfSale;
                                    break;
                                case LoginValidationValueEnum.InvalidCashDesk:
                                    manager.FocusedControl = Controls4LoginWindowEnum.CashDesk;
                                    break;
                                case LoginValidationValueEnum.InvalidCulture:
                                    manager.FocusedControl = Controls4LoginWindowEnum.Culture;
                                    break;
                                case LoginValidationValueEnum.InvalidPassword:
                                    manager.FocusedControl = Controls4LoginWindowEnum.Password;
                                    break;
                                default:
                                    manager.FocusedControl = Controls4LoginWindowEnum.UserName;
                                    break;
                            }
                        }

                        using (FormLogin form = new FormLogin(manager))
                        {
                            form.CreateControl();
                            form.VisibleChanged += new EventHandler(Form_VisibleChanged);
                            System.Windows.Forms.Application.Run(form);
                            System.Windows.Forms.Application.DoEvents();
                            form.VisibleChanged -= new EventHandler(Form_VisibleChanged);

                            // Cancel stops the splash and returns null, which ends RunApplication;
                            // otherwise the splash restarts at 360 of 1300 (27 percent) and the
                            // manager's validated login is taken.
                            if (manager.DialogResult == DialogResult.Cancel)
                            {
                                Splasher.MyInstance.Stop();
                                return null;
                            }

                            SplasherStart(ProgressEnum.HandleLogin_360);
                            login = manager.ValidatedLogin;
                        }
                    }
                }

                // Reached when the window gave no validated login; the localized ErrorLogin
                // message is shown and null returned.
                if (login == null)
                {
                    Splasher.MyInstance.Stop();
                    StandardMessageBox.Show(FindMessage(LocalizationEnum.ErrorLogin), applicationTitle, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Error);
                    return null;
                }

                // The culture is looked up by the login's CultureId; with no result the current UI
                // culture is kept, and the tag must be a valid IETF tag or
                // GetCultureInfoByIetfLanguageTag throws.
                CultureView culture = LoginServiceManager.MyInstance.GetCulture(login, login.CultureId);
                if (culture != null)
                {
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfoByIetfLanguageTag(culture.IetfLanguageTag);
                }

                return login;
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
        /// Initialises the payment terminal until it reports success or null, or the user picks
        /// Cancel in the Retry/Cancel box; in both cases start-up continues. After each failure the
        /// splash restarts at 750 of 1300 (57 percent), also when Cancel is chosen.
        /// </summary>
        private void HandlePaymentTerminal(string applicationTitle, LoginView login)
        {
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod());
            }

            try
            {
                ValidationView validation;
                StandardMessageBoxButtons result;

                do
                {
                    validation = ElectronicPaymentServiceManager.MyInstance.InitPaymentTerminal(login);
                    if (validation == null || validation.Value)
                    {
                        break;
                    }

                    Splasher.MyInstance.Stop();
                    result = StandardMessageBox.Show(validation.Message, applicationTitle, MessageBoxButtons.RetryCancel);
                    SplasherStart(ProgressEnum.HandlePaymentTerminal_750);
                }
                while (result != StandardMessageBoxButtons.Cancel);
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
        /// Finds the shift to work with and opens it. An existing current shift must validate
        /// before it is used. If none is current and the login is Administration or ReportsOnly,
        /// the user picks one, and when no current shift exists at all a new one is created. The
        /// out flags tell RunApplication whether to end the run or to come back here after the
        /// window closes.
        /// </summary>
        private void HandleShift(string applicationTitle, LoginView login, out ShiftView shift, out bool stayInApplication, out bool applicationExitIsNeeded)
        {
            if (TraceHelper.UseMethodCallTracking)
            {
                TraceHelper.TraceMethodEntered(MethodBase.GetCurrentMethod());
            }

            try
            {
                // All out values are set first so each return, early ones included, leaves defined
                // results: no shift, no return, no exit.
                shift = null;
                stayInApplication = false;
                applicationExitIsNeeded = false;

                if (ShiftServiceManager.MyInstance.IsExistingCurrentShift(login))
                {
                    ValidationView validation = ShiftServiceManager.MyInstance.ValidateCurrentShift(login);
                    if (validation != null && !validation.Value)
                    {
                        Splasher.MyInstance.Stop();
                        StandardMessageBox.Show(validation.Message, applicationTitle, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Error);
                        applicationExitIsNeeded = true;
                        return;
                    }

                    shift = ShiftServiceManager.MyInstance.GetCurrentShift(login);
                    // Only Administration and ReportsOnly logins may choose a shift; other modes
                    // without a current shift fall through to the ErrorShift exit below.
                    if (shift == null && (login.LoginMode == LoginModeEnum.Administration || login.LoginMode == LoginModeEnum.ReportsOnly))
                    {
                        bool selectAgain = true;
                        // Repeats until a shift is obtained; a null result shows ErrorShift and
                        // offers the choice again, and only cancelling the window leaves the loop,
                        // with an exit request.
                        while (selectAgain)
                        {
                            selectAgain = false;

                            if (login.LoginMode == LoginModeEnum.ReportsOnly || login.LoginMode == LoginModeEnum.Administration)
                            {
                                using (SelectShiftWindowManager selectManager = new SelectShiftWindowManager(login))
                                {
                                    // With accounting dates available the shift is chosen in the
                                    // select-shift window; otherwise an object pad returns the
                                    // selected ids.
                                    if (selectManager.AccountingDates != null)
                                    {
                                        using (FormSelectShift form = new FormSelectShift(selectManager))
                                        {
                                            form.CreateControl();
                                            form.VisibleChanged += new EventHandler(Form_VisibleChanged);
                                            shift = null;
                                            System.Windows.Forms.Application.Run(form);
                                            System.Windows.Forms.Application.DoEvents();
                                            form.VisibleChanged -= new EventHandler(Form_VisibleChanged);
                                        }

                                        if (selectManager.DialogResult == DialogResult.Cancel)
                                        {
                                            Splasher.MyInstance.Stop();
                                            applicationExitIsNeeded = true;
                                            return;
                                        }

                                        SplasherStart(ProgressEnum.HandleShift_1150);
                                        // The shift is reloaded by its identifier, so a missing
                                        // selection or an empty identifier leaves shift null and
                                        // leads to the retry.
                                        if (selectManager.SelectedShift != null && !string.IsNullOrEmpty(selectManager.SelectedShift.Identifier))
                                        {
                                            shift = ShiftServiceManager.MyInstance.GetShift(login, selectManager.SelectedShift.Identifier);
                                        }

                                        if (shift != null)
                                        {
                                            // Whether to come back to shift handling after the
                                            // main window closes follows the manager's
                                            // GoBackAfterAction.
                                            stayInApplication = selectManager.GoBackAfterAction;
                                        }
                                    }
                                    else
                                    {
                                        using (ShiftObjectPadWindowManager padManager = new ShiftObjectPadWindowManager(login.GetServicesLogin()))
                                        {
                                            using (ObjectPadForm form = new ObjectPadForm(padManager))
                                            {
                                                form.StartPosition = FormStartPosition.CenterScreen;
                                                form.CreateControl();
                                                shift = null;
                                                Splasher.MyInstance.Stop();
                                                System.Windows.Forms.Application.Run(form);
                                                System.Windows.Forms.Application.DoEvents();

                                                // None counts like Cancel, so closing the pad
                                                // without an explicit result also ends the run.
                                                if (padManager.DialogResult == DialogResult.Cancel || padManager.DialogResult == DialogResult.None)
                                                {
                                                    Splasher.MyInstance.Stop();
                                                    applicationExitIsNeeded = true;
                                                    return;
                                                }

                                                SplasherStart(ProgressEnum.HandleShift_1150);
                                                // Exactly one selected id is required; none or
                                                // several leave shift null and the user is asked
                                                // again.
                                                if (padManager.SelectedIds != null && padManager.SelectedIds.Length == 1)
                                                {
                                                    shift = ShiftServiceManager.MyInstance.GetShift(login, (string)padManager.SelectedIds[0]);
                                                }

                                                if (shift != null)
                                                {
                                                    // A shift chosen in the pad always brings the user
                                                    // back to shift handling when the main window
                                                    // closes.
                                                    stayInApplication = true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            if (shift == null)
                            {
                                selectAgain = true;
                                StandardMessageBox.Show(FindMessage(LocalizationEnum.ErrorShift), applicationTitle, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Error);
                            }
                        }
                    }
                }
                else
                {
                    // With no current shift a new one is created; a null result is reported as
                    // ErrorShift below.
                    shift = ShiftServiceManager.MyInstance.CreateShift(login);
                }

                if (shift == null)
                {
                    Splasher.MyInstance.Stop();
                    StandardMessageBox.Show(FindMessage(LocalizationEnum.ErrorShift), applicationTitle, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Error);
                    applicationExitIsNeeded = true;
                    return;
                }

                // Every shift, whether current, chosen or created, is opened here; a failed open
                // clears the shift and requests exit.
                ValidationView openValidation = ShiftServiceManager.MyInstance.OpenShift(login, shift);
                if (openValidation != null && !openValidation.Value)
                {
                    Splasher.MyInstance.Stop();
                    StandardMessageBox.Show(openValidation.Message, applicationTitle, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Error);
                    shift = null;
                    applicationExitIsNeeded = true;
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
        /// Shared handler for the login, select-shift, reports and cash desk forms. When a form
        /// becomes visible the splash is stopped and the form is activated and brought to the
        /// front; hiding does nothing. For the cash desk window on a pass that will not repeat, the
        /// splash and its manager are disposed at once.
        /// </summary>
        private void Form_VisibleChanged(object sender, EventArgs e)
        {
            if (sender is Form)
            {
                Form form = (Form)sender;
                if (form.Visible)
                {
                    Splasher.MyInstance.Stop();

                    if (sender is FormCashDesk && !_stayInApplication)
                    {
                        Splasher.MyInstance.Dispose();
                        SplashScreenManager.Dispose();
                    }

                    form.Activate();
                    form.Select();
                    form.Focus();
                    form.BringToFront();
                }
            }
        }

        /// <summary>
        /// Starts the splash with the shared manager and then reports the stage; steps call it
        /// again after a message box has stopped the splash.
        /// </summary>
        private void SplasherStart(ProgressEnum progressEnum)
        {
            Splasher.MyInstance.Start(SplashScreenManager);
            SplasherReportProgress(progressEnum);
        }

        /// <summary>
        /// Builds the message and percentage from the enum name. The first line is the application
        /// name plus the localized starting text. For any stage but the first, the full name, or
        /// else its part before the underscore, is parsed as a LocalizationEnum and that text is
        /// added as a second line. HandleShift_1100 adds the HandleShift text; XXEnd_1300 has no
        /// match and adds nothing.
        /// </summary>
        private void SplasherReportProgress(ProgressEnum progressEnum)
        {
            string message = string.Empty;
            if (!string.IsNullOrEmpty(SplashScreenManager.ApplicationName))
            {
                message = SplashScreenManager.ApplicationName;
                message = message + " " + FindMessage(LocalizationEnum.ApplicationIsStarting);
            }

            if (progressEnum != ProgressEnum.ApplicationIsStarting_0)
            {
                string progressName = progressEnum.ToString();
                LocalizationEnum localization;

                if (!EnumHelper.EnumTryParse<LocalizationEnum>(progressName, out localization))
                {
                    if (progressName.Contains("_"))
                    {
                        progressName = progressName.Substring(0, progressName.IndexOf('_'));
                    }

                    if (!EnumHelper.EnumTryParse<LocalizationEnum>(progressName, out localization))
                    {
                        localization = LocalizationEnum.ApplicationIsStarting;
                    }
                }

                if (localization != LocalizationEnum.ApplicationIsStarting)
                {
                    message += "\n";
                    message += FindMessage(localization);
                }
            }

            // The number after the underscore is scaled against XXEnd_1300: HandleShift_1100 gives
            // 1100 / 1300 * 100 = 84.6, truncated to 84, and XXEnd_1300 gives 100; a name without
            // an underscore reports 0.
            int percent = 0;
            string progressText = progressEnum.ToString();
            if (progressText.Contains("_"))
            {
                progressText = progressText.Substring(progressText.IndexOf('_') + 1);
                if (!int.TryParse(progressText, out percent))
                {
                    percent = 0;
                }

                int endValue;
                string endText = ProgressEnum.XXEnd_1300.ToString();
                if (!int.TryParse(endText.Substring(endText.IndexOf('_') + 1), out endValue))
                {
                    endValue = 1;
                }

                percent = (int)((decimal)percent / endValue * 100);
            }

            Splasher.MyInstance.ReportProgress(percent, message);
        }

        /// <summary>
        /// Created when the type is initialised, so the constructor's service calls run at that
        /// moment.
        /// </summary>
        private static CashDeskLoader _myInstance = new CashDeskLoader();

        /// <summary>
        /// Message numbers within the localization domain; from ApplicationIsStarting on, the names
        /// match the prefixes of ProgressEnum names, which lets SplasherReportProgress map a stage
        /// to its text.
        /// </summary>
        internal enum LocalizationEnum
        {
            ErrorLogin = 2,
            ErrorShift = 3,
            ApplicationIsStarting = 7,
            HandleLogin = 8,
            HandleCheckReceiveGD = 9,
            HandleReceiveGD = 10,
            HandleValidateLogin = 11,
            HandlePaymentTerminal = 12,
            HandleShift = 13,
            HandleOpeningCashDeskWindow = 14,
        }

        /// <summary>
        /// Splash stages; the name part before the underscore selects the localized text, and the
        /// number after it, equal to the enum value, is the progress out of 1300.
        /// </summary>
        internal enum ProgressEnum
        {
            ApplicationIsStarting_0 = 0,
            HandleLogin_300 = 300,
            HandleLogin_330 = 330,
            HandleLogin_350 = 350,
            HandleLogin_360 = 360,
            HandleCheckReceiveGD_400 = 400,
            HandleReceiveGD_450 = 450,
            HandleValidateLogin_500 = 500,
            HandlePaymentTerminal_700 = 700,
            HandlePaymentTerminal_750 = 750,
            HandleShift_1100 = 1100,
            HandleShift_1150 = 1150,
            HandleOpeningCashDeskWindow_1200 = 1200,
            XXEnd_1300 = 1300,
        }
    }
}
