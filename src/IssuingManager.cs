/*
 * Coordinates ticket, receipt and duplicate issuing at the cash desk through a first-in first-out
 * list of IssuingView entries. The Start methods and DoDuplicateOfOperation add entries, and
 * DoFollowUp is called repeatedly to refresh them through IssuingServiceManager, show their
 * warnings or dialogs, and remove finished ones. Init must run first: DoFollowUp,
 * DoDuplicateOfOperation and BeginStopIssuing return early without it, and the window manager it
 * stores is used for every dialog. An emergency stop is split into BeginStopIssuing and
 * FinishStopIssuing, which share the entered reason through a static field. All state is static
 * and shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using TorvoZo.Resources;
using TorvoZo.Windows.Forms;
using Torvozo.Services;
using Torvozo.Internationalization;
using Torvozo.Application;
using Torvozo.CashDeskServices;
using LoginView = Torvozo.CashDeskServices.LoginView;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.PresentationLayer;
using System.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
    // The Warming-up in case of Issuings
    //  - The Warming-up is only to progress to wait until coding is ok.
    //    It's a waiting form showing the progress of the coding device.
    static class IssuingManager
    {
        /// <summary>
        /// Each value is the message number looked up in the localization domain below; they come
        /// in caption, prompt and definition sets for the duplicate attribute dialog, the emergency
        /// stop input and the cancellation reason input.
        /// </summary>
        private enum LocalizationEnum
	    {
            GetDuplicateAttrCaption = 1,
            GetDuplicateAttrDefinition = 2,
            StopIssuingCaption = 3,
            StopIssuingPrompt = 4,
            StopIssuingDefinition = 5,
            CancelIssuingCaption = 6,
            CancelIssuingPrompt = 7,
            CancelIssuingDefinition = 8,
        };
        /// <summary>
        /// Domain number that FindMessage passes with every localized text lookup for this class.
        /// </summary>
        private const int _cLocalizationDomain = 33;

        /// <summary>
        /// Pending issuings in start order. A DoFollowUp pass drops finished entries from the front
        /// and stops at the first unfinished one, so later entries wait behind it.
        /// </summary>
        private static List<IssuingView> Issuings = new List<IssuingView>();
        /// <summary>
        /// Product operation Ids already sent for issuing in the current transaction, keyed by Id.
        /// It stops single and batch starts from issuing the same operation twice and is replaced
        /// by BeforeNewTransaction.
        /// </summary>
        private static Dictionary<string, ProductOperationView> ProductOperationsAlreadyIssued = new Dictionary<string, ProductOperationView>();
        /// <summary>
        /// Set when any entry visited in a pass reports IsPausedIssuing, and reset to false at the
        /// start of each pass over a non-empty queue.
        /// </summary>
        private static bool _IsIssuingPaused = false;
        /// <summary>
        /// Re-entrancy guard: while a pass is running, including any modal dialog it opens, a
        /// nested DoFollowUp call returns false at once.
        /// </summary>
        private static bool _bInsideFollowUp = false;
        /// <summary>
        /// Records whether the previous call found nothing left to do, so that the first call after
        /// the queue drains can report the change once.
        /// </summary>
        private static bool _IsIssuingDone = true;
        private static bool _IsInitDone = false;

        private static CashDeskWindowManager _cashDeskWindowManager = null;

        /// <summary>
        /// Icons are loaded once, when the type is initialized, and used for the cancellation
        /// reason input, the duplicate attribute dialog and the emergency stop input.
        /// </summary>
        private static Icon _iconCodingUnitCancel = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Actions.CodingUnit-Cancel");
        private static Icon _iconDuplicate    = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Objects.Duplicate");
        private static Icon _iconCodingUnitStop = ResourceAccessorNew.MyInstance.GetIcon("TorvoZo.Resources.Actions.CodingUnit-Stop");

        /// <summary>
        /// Task handed to the waiting form during coding-device warm-up;
        /// WaitForDeviceCodingWarmingUp reports progress through it.
        /// </summary>
        private static AbortableTask _warmingUpTask;
        /// <summary>
        /// Text of the warm-up entry, shown in the waiting form with the current percentage
        /// appended.
        /// </summary>
        private static String _warmingUpFormMessage = "";
        /// <summary>
        /// Reason entered in BeginStopIssuing and passed to the service in FinishStopIssuing; null
        /// means the operator dismissed the stop prompt.
        /// </summary>
        private static string _msgClearIssuing = null;

        private static string FindMessage(IssuingManager.LocalizationEnum localizationNumber)
        {
            // Resolves a message number from the enum against this class's domain in the
            // application's localization file.
            return LocalizedText.MyInstance.GetLocalizedText(MyLocalization.MdbFileName, _cLocalizationDomain, (int)localizationNumber);
        }

        // Init
        public static void Init(CashDeskWindowManager cashDeskWindowManager)
        {
            // Every public entry point that checks this flag does nothing until this method has
            // run.
            _IsInitDone = true;
            _cashDeskWindowManager = cashDeskWindowManager;
        }

        /// <summary>
        /// Follow-up enable flag, together with the object that disabled it; only that object, or
        /// anyone when no owner is recorded, can turn it back on.
        /// </summary>
        private static bool _isIssuingEnabled = true;
        private static object _whoDisabledFollowUp = null;

        public static bool IsIssuingEnabled
        {
            get { return _isIssuingEnabled; }
        }

        /// <summary>
        /// Disabling works only when nobody holds the lock, and the caller becomes the owner.
        /// Example: A disables, then B disables (ignored), then B enables (ignored because A owns
        /// it), then A enables, and the flag is true again. When null is passed as the owner, as
        /// BeginStopIssuing does, no owner is recorded, so any caller can re-enable.
        /// </summary>
        public static void EnableIssuingFollowUp(bool enable, object objectDoingAction) 
        {
            if (enable)
            {
                if ((_whoDisabledFollowUp == null) || (_whoDisabledFollowUp == objectDoingAction))
                {
                    _isIssuingEnabled = true;
                    _whoDisabledFollowUp = null;
                }
            }
            else
            {
                if (_whoDisabledFollowUp == null)
                {
                    _isIssuingEnabled = false;
                    _whoDisabledFollowUp = objectDoingAction;
                }
            }
        }

        // Check that Issuings are done
        // First in FirstOut overall operation queue list of all issuing in all operations
        // to be done or being done (or waiting something).
        // Will proceed with each issuing to send to coding.
        // If an issuing have finished remove it from the queue : not done anymore.
        // A pause can be requested if an issuing message need to be shown.
        // An issuing message can need to show a dialog (warning or manual issuing).
        // Upon End of Issuing (Done) continue with the next one, otherwise stop the process.
        // returns true if at least an issuing was sent to the coding interface
        public static bool DoFollowUp(Context context)
        {
            // Nothing is processed before Init, because dialogs need the stored window manager.
            if (!_IsInitDone)
                return false;
            // A pass is already running higher up the call stack, for example while one of its
            // dialogs is open.
            if (_bInsideFollowUp)
                return false;
            //
            if (Issuings.Count == 0)
            {
                // With an empty queue this returns true only on the first call after the previous
                // call saw work pending, then false. Example: if the last pass left an entry
                // waiting and the list is now empty, this call returns true, and the next one
                // returns false.
                bool b = !_IsIssuingDone;
                _IsIssuingDone = true;
                return b;
            }
            //
            _IsIssuingDone = false;
            // Set before the loop and cleared after it, so that dialogs shown inside the loop
            // cannot start a nested pass.
            _bInsideFollowUp = true;
            //
            bool bAtLeastDone = false;
            _IsIssuingPaused = false;
            //
            foreach (IssuingView issuing in Issuings.ToArray())
            {
                // The quantity is captured before the service refresh, so a change made by
                // UpdateIssuing can be detected further down.
                int quantity = issuing.IssuingQuantity;

                // Refreshes the entry through the issuing service; every check below reads the
                // entry after this call.
                IssuingServiceManager.MyInstance.UpdateIssuing(context.Login, context.Shift, context.Transaction, issuing);

                if (issuing.IsPausedIssuing)
                    _IsIssuingPaused = true;

                // The warning is cleared after it is shown, so the same text is not shown again on
                // the next pass.
                if (!String.IsNullOrWhiteSpace(issuing.WarningMessage))
                {
                    ShowWarning(issuing);
                    issuing.WarningMessage = null;
                }
                if (!String.IsNullOrWhiteSpace(issuing.InformationMessage))
                {
                    // Information messages go to the window manager's unsecured data carrier
                    // display instead of a message box, and are cleared once passed on.
                    _cashDeskWindowManager.UpdateUnsecuredDataCarrier(issuing.InformationMessage);
                    issuing.InformationMessage = null;
                }

                // A finished entry counts as a change only when it belongs to a product operation.
                // For a sale, a mismatch between ordered and issued quantity removes the sale as
                // canceled unless the transaction end is being shown. Example: a sale of 3 with
                // only 2 issued is deleted, whereas a duplicate is left alone.
                if (issuing.Status == IssuingStatusEnum.Done)
                {
                    if (!String.IsNullOrEmpty(issuing.ProductOperationId))
                        bAtLeastDone = true;
                    ProductOperationView po = ProductOperationServiceManager.MyInstance.GetProductOperation(context.Login, issuing.ProductOperationId);
                    if ((po != null) && (po.Type == ProductOperationTypeEnum.Sale))
                    {
                        if ((po.Quantity != issuing.IssuingQuantity) && (!_cashDeskWindowManager.ShowTransactionEnd))
                        {
                            // Error during issuing : delete the product if it's a sale (not a duplicate)
                            _cashDeskWindowManager.DeleteProductOperationView(context.Transaction.Id, po, ProductCancellationModeEnum.OperationCanceled);
                        }
                    }
                    // Removing the entry lets the loop go on to the next one in the same pass.
                    Issuings.Remove(issuing);

                    continue;
                }
                // An unfinished entry whose issued quantity changed during the refresh still makes
                // the pass return true.
                if ((issuing.ProductOperationId != null) && (issuing.IssuingQuantity != quantity))
                {
                    // Error during issuing
                    bAtLeastDone = true;
                }

                // Mode None means the device is still working, so the pass stops here and later
                // entries keep waiting.
                if (issuing.MessageManagementMode == IssuingStatusManagementModeEnum.None)
                {
                    // Nothing to do: just wait
                    break;
                }

                // At most one dialog is shown per pass, after which the pass stops; the answer is
                // sent to the service, and the next call picks up the result.
                ShowIssuing(context, issuing);
                break;
            }

            _bInsideFollowUp = false;

            // An empty queue after the pass is reported as a change and marks issuing as done, so
            // the next empty call returns false.
            if (Issuings.Count == 0)
            {
                bAtLeastDone = true;
                _IsIssuingDone = true;
            }

            return bAtLeastDone;
        }
        //
        // Show information messages about Issuing
        private static void ShowWarning(IssuingView issuing)
        {
            // Shows a modal, information-only OK box captioned with the application title, with
            // the message source as its header.
            StandardMessageBoxParameter warningMessageBoxParameter = new StandardMessageBoxParameter();
            warningMessageBoxParameter.Caption = ApplicationServiceManager.MyInstance.GetApplicationTitle();
            warningMessageBoxParameter.Text = issuing.WarningMessage;
            warningMessageBoxParameter.HeaderMessage = issuing.MessageSource;
            warningMessageBoxParameter.StandardMessageBoxButtons = StandardMessageBoxButtons.OK;
            warningMessageBoxParameter.StandardMessageBoxIcon = StandardMessageBoxIcon.Information;
            PresentationLayerHelper.ShowStandardMessageBox(_cashDeskWindowManager, new StandardMessageBoxEventArgs(warningMessageBoxParameter));
        }

        // Show a Request from Coding
        private static void ShowIssuing(Context context, IssuingView issuing)
        {
            // Icon and buttons depend on the management mode; any mode not listed, including
            // WarmingUp, gets a single OK button, with an information icon for manual requests and
            // an error icon otherwise.
            StandardMessageBoxIcon icon = System.Windows.Forms.StandardMessageBoxIcon.Warning;
            StandardMessageBoxButtons standardMessageBoxButtons = StandardMessageBoxButtons.OK;

            switch (issuing.MessageManagementMode)
            {
                case IssuingStatusManagementModeEnum.UserMessage:
                    icon = StandardMessageBoxIcon.Information;
                    standardMessageBoxButtons = StandardMessageBoxButtons.Yes;
                    break;

                case IssuingStatusManagementModeEnum.ManualIssuingWithQuestion:
                case IssuingStatusManagementModeEnum.ManualIssuingWithQuestionAndWithCancellationQuestion:
                    icon = StandardMessageBoxIcon.Information;
                    standardMessageBoxButtons = StandardMessageBoxButtons.Yes | StandardMessageBoxButtons.Cancel;
                    break;

                case IssuingStatusManagementModeEnum.SupportCardCollectErrorWithQuestion:
                    icon = StandardMessageBoxIcon.Warning;
                    standardMessageBoxButtons = StandardMessageBoxButtons.SupportCardCollectErrorRetry | StandardMessageBoxButtons.SupportCardCollectErrorContinue;
                    break;

                default:
                    icon = issuing.Status == IssuingStatusEnum.ManualRequest
                            ? StandardMessageBoxIcon.Information
                            : StandardMessageBoxIcon.Error;
                    standardMessageBoxButtons = StandardMessageBoxButtons.OK;
                    break;
            }

            // The Warming-up
            if (issuing.MessageManagementMode == IssuingStatusManagementModeEnum.WarmingUp)
            {
                _warmingUpFormMessage = issuing.MessageName;
                _warmingUpTask = new AbortableTask();
                var m = _cashDeskWindowManager.GetType().GetMethod("OnWaitingFormRequired"
		                                                         , System.Reflection.BindingFlags.Instance
                                                                 | System.Reflection.BindingFlags.Public
                                                                 | System.Reflection.BindingFlags.NonPublic
                                                                 ,null
                                                                 ,new[] { typeof(WaitingFormEventArgs) }
                                                                 ,null
				                                                 );
                if (m != null)
                {
                    m.Invoke(_cashDeskWindowManager
                             ,new object[]
                           	      {	new WaitingFormEventArgs(_warmingUpTask
      		                                                    ,WaitForDeviceCodingWarmingUp
      		                                                    ,0
                                                                ,true
                                                                )
                           	      }
      		                 );
                }

                // Launching warming-up
                IssuingServiceManager.MyInstance.ContinueIssuing(context.Login, context.Shift, context.Transaction, issuing, IssuingStatusManagementModeEnum.Ok, String.Empty);
                // Returns without reaching the message box or the answer mapping below.
                return;
            }

            // Message box built from the entry's message name and source, captioned with the
            // application title.
            StandardMessageBoxEventArgs standardMessageBoxEvent = new StandardMessageBoxEventArgs(issuing.MessageName, ApplicationServiceManager.MyInstance.GetApplicationTitle(), standardMessageBoxButtons, icon, issuing.MessageSource);

            // Yes becomes the default button whenever it is offered, which applies to user
            // messages and manual issuing questions.
            if ((StandardMessageBoxButtons.Yes & standardMessageBoxButtons) == StandardMessageBoxButtons.Yes)
                standardMessageBoxEvent.Parameters.StandardDefaultButton = StandardMessageBoxButtons.Yes;

            // Repeats the dialog until an answer is accepted. Cancel needs a right check only for
            // duplicates or for entries whose operation cannot be found. If the current login
            // lacks the Cancel right, a supervisor login is requested; when none is given, or the
            // supervisor also lacks the right, the dialog is shown again.
            while (true)
            {
                PresentationLayerHelper.ShowStandardMessageBox(_cashDeskWindowManager, standardMessageBoxEvent);

                if (standardMessageBoxEvent.Result == StandardMessageBoxButtons.Cancel)
                {
                    // Check rights for Cancel
                    ProductOperationView po = ProductOperationServiceManager.MyInstance.GetProductOperation(context.Login, issuing.ProductOperationId);
                    // Rights are only checked for duplicates (or unknown operations)
                    if ((po != null) && (po.Type != ProductOperationTypeEnum.Duplicate))
                        break;
                    // A null validation view counts as permission, just as a true value does.
                    ValidationView transactionFunctionValidateView = TransactionServiceManager.MyInstance.GetTransactionRight(context.Login, context.Shift, context.Transaction, TransactionFunctionEnum.Cancel);
                    // No problem here
                    if ((transactionFunctionValidateView == null) || transactionFunctionValidateView.Value)
                        break;
                    // Not OK: get login with privilege
                    LoginView loginView = _cashDeskWindowManager.GetSupervisorLogin();
                    // No authorized login: still not OK
                    if (loginView == null)
                        continue;
                    // The new login is now the reference
                    transactionFunctionValidateView = TransactionServiceManager.MyInstance.GetTransactionRight(loginView, context.Shift, context.Transaction, TransactionFunctionEnum.Cancel);
                    // The supervisor's validation result is shown to the operator before it is
                    // checked.
                    Torvozo.Application.HelperClass.ShowValidationViewMessage(_cashDeskWindowManager, transactionFunctionValidateView);
                    if ((transactionFunctionValidateView != null) && !transactionFunctionValidateView.Value)
                        continue;
                }
                break;
            }

            // The reason is asked for only when the operator cancelled and the mode carries the
            // UserReasonIfCancellationRequired flag bit; a dismissed input becomes an empty
            // string.
            string input = "";
            if ((standardMessageBoxEvent.Result == StandardMessageBoxButtons.Cancel) && ((issuing.MessageManagementMode & IssuingStatusManagementModeEnum.UserReasonIfCancellationRequired) != 0))
            {
                input = _cashDeskWindowManager.InputStringMessage(FindMessage(LocalizationEnum.CancelIssuingCaption)
                                                                 ,issuing.MessageSource
                                                                 ,_iconCodingUnitCancel
                                                                 ,FindMessage(LocalizationEnum.CancelIssuingDefinition)
                                                                 ,FindMessage(LocalizationEnum.CancelIssuingPrompt)
                                                                 ,0
                                                                 ,0
                                                                 );
                if (input == null)
                    input = "";
            }

            // Maps the clicked button to the instruction for the service. Cancel with the reason
            // flag becomes WarnAndCancel, and a button not listed here leaves None.
            IssuingStatusManagementModeEnum issuingStatusManagement = IssuingStatusManagementModeEnum.None;
            switch (standardMessageBoxEvent.Result) 
            {
                case StandardMessageBoxButtons.Cancel:
                    if ((issuing.MessageManagementMode & IssuingStatusManagementModeEnum.UserReasonIfCancellationRequired) != 0)
                        issuingStatusManagement = IssuingStatusManagementModeEnum.WarnAndCancel;
                    else
                        issuingStatusManagement = IssuingStatusManagementModeEnum.Cancel;
                    break;
                case StandardMessageBoxButtons.OK:
                    issuingStatusManagement = IssuingStatusManagementModeEnum.Continue;
                    break;
                case StandardMessageBoxButtons.Yes:
                    issuingStatusManagement = IssuingStatusManagementModeEnum.Ok;
                    break;
                case StandardMessageBoxButtons.SupportCardCollectErrorRetry:
                    issuingStatusManagement = IssuingStatusManagementModeEnum.Retry;
                    break;
                case StandardMessageBoxButtons.SupportCardCollectErrorContinue:
                    issuingStatusManagement = IssuingStatusManagementModeEnum.Collect;
                    break;
            }

            // The decision and any cancellation reason are passed back to the service, which moves
            // the entry on; DoFollowUp sees the outcome on its next call.
            IssuingServiceManager.MyInstance.ContinueIssuing(context.Login, context.Shift, context.Transaction, issuing, issuingStatusManagement, input);
        }

        // This is the message box for the coding unit warming-up...
        private static void WaitForDeviceCodingWarmingUp()
        {
            // Polls the device every 500 ms and updates the waiting form's text and bar, stopping
            // once the reported percentage reaches 100. Example: a reading of 40 shows the warm-up
            // message followed by " [40%]".
            int percent = 100;
            do
            {
                percent = IssuingServiceManager.MyInstance.GetCodingDeviceWarmingUpPercent();

                _warmingUpTask.UpdateWaitingForm(_warmingUpFormMessage + " [" + percent.ToString() + "%]", percent);

                System.Threading.Thread.Sleep(500);

            } while (percent < 100);
        }

        // Check that the issuing process stuff is done
        public static bool IsIssuingDone()
        {
            // Based on the queue itself, unlike the flag that DoFollowUp keeps for its own return
            // value.
            return Issuings.Count == 0;
        }

        // Check that the issuing process is paused
        public static bool IsIssuingPaused()
        {
            // Reflects the most recent follow-up pass over a non-empty queue.
            return _IsIssuingPaused;
        }

        // Check for automatic issuing completion
        public static bool IsAutomaticEndOfOperation(Context context)
        {
            // Stand-alone logins never issue automatically; otherwise the issuing preference must
            // be per operation. A missing preference means false.
            if (context.Login.LoginMode == LoginModeEnum.StandAlone)
                return false;

            IssuingPreferenceView issuingPreferenceView = IssuingServiceManager.MyInstance.GetIssuingPreference(context.Login, context.Shift, context.Transaction);
            return (issuingPreferenceView != null) && (issuingPreferenceView.IssuingAutomaticMode == IssuingAutomaticModeEnum.PerOperation);
        }

        // Check for automatic issuing completion
        public static bool IsAutomaticEndOfTransaction(Context context)
        {
            // Same check as above, but for per-transaction mode; StartTransactionTicketsIssuing
            // starts nothing unless this returns true.
            if (context.Login.LoginMode == LoginModeEnum.StandAlone)
                return false;

            IssuingPreferenceView issuingPreferenceView = IssuingServiceManager.MyInstance.GetIssuingPreference(context.Login, context.Shift, context.Transaction);
            return (issuingPreferenceView != null) && (issuingPreferenceView.IssuingAutomaticMode == IssuingAutomaticModeEnum.PerTransaction);
        }

        #region Begin of Transaction and Product Operations

        public static void BeforeNewTransaction()
        {
            // Forgets the operations issued in the previous transaction, so their Ids do not block
            // the new one.
            ProductOperationsAlreadyIssued = new Dictionary<string, ProductOperationView>();
        }

        public static void StartTicketsIssuing(Context context, ProductOperationView productOperation)
        {
            // The operation is recorded before the service call, so it is not started again even
            // when the service returns no issuing.
            if (ProductOperationsAlreadyIssued.ContainsKey(productOperation.Id))
                return;

            ProductOperationsAlreadyIssued.Add(productOperation.Id, productOperation);

            IssuingView issuingView = IssuingServiceManager.MyInstance.StartTicketsIssuing(context.Login, context.Shift, context.Transaction, productOperation);
            if (issuingView != null)
            {
                Issuings.Add(issuingView);
            }
        }

        public static void StartTransactionTicketsIssuing(Context context, bool updateForceManualFeed)
        {
            // Batch issuing at the end of a transaction happens only in per-transaction automatic
            // mode.
            if (!IsAutomaticEndOfTransaction(context))
                return;

            ProductOperationView[] productOperations = TransactionServiceManager.MyInstance.GetProductOperations(context.Login, context.Shift, context.Transaction);
            if ((productOperations == null) || (productOperations.Length == 0))
                return;

            List<ProductOperationView> toIssue = new List<ProductOperationView>();

            foreach (var productOperation in productOperations)
            {
                // Only operations not yet started, singly or in an earlier batch, are collected
                // and marked as issued.
                if (!ProductOperationsAlreadyIssued.ContainsKey(productOperation.Id))
                {
                    if (updateForceManualFeed && (context != null) && (context.ProductOperation != null))
                    {
                        // Switch with a Reduce Product (like the Paper Cost) Force Manual Feed is always false
                        // So we have to ensure that the station Force Manual Feed setting is the one used coming from the original product operation
                        productOperation.ForceManualFeed = context.ProductOperation.ForceManualFeed;
                    }

                    ProductOperationsAlreadyIssued.Add(productOperation.Id, productOperation);
                    toIssue.Add(productOperation);
                }
            }

            if (toIssue.Count > 0)
            {
                // A single service call starts every collected operation; all returned entries are
                // queued in the order returned.
                IssuingView[] issuingView = IssuingServiceManager.MyInstance.StartBatchTicketsIssuing(context.Login, context.Shift, context.Transaction, toIssue.ToArray());
                if (issuingView != null)
                {
                    Issuings.AddRange(issuingView);
                }
            }
        }

        public static void StartReceiptIssuing(LoginView login, ShiftView shift, TransactionView transaction)
        {
            // Receipts are not checked against the issued-operation dictionary, so each call can
            // queue another receipt.
            IssuingView issuing = IssuingServiceManager.MyInstance.StartReceiptIssuing(login, shift, transaction);
            if (issuing != null)
            {
                Issuings.Add(issuing);
            }
        }

        public static void DoDuplicateOfOperation(Context context, ProductOperationView productOperation)
        {
            AttributeView[] attributeViewDuQuantityDuplication = null;

            // Before Init, and for stand-alone logins or a null operation, no duplicate is made.
            if (!_IsInitDone)
                return;

            if ((context.Login.LoginMode == LoginModeEnum.StandAlone) || (productOperation == null))
                return;

            // The validation message is shown first; an explicit false result stops the duplicate,
            // while a null result lets it go ahead.
            ValidationView validationViewForDuplicate = IssuingServiceManager.MyInstance.ValidateDuplicateTicketIssuing(context.Login, context.Shift, context.Transaction, productOperation);
            Torvozo.Application.HelperClass.ShowValidationViewMessage(_cashDeskWindowManager, validationViewForDuplicate);
            if ((validationViewForDuplicate != null) && !validationViewForDuplicate.Value)
            {
                return;
            }

            // Sometimes the Attribute list to get can retrieve by itself all the attributes (no attribute null because product is not
            // complicated). Example the DayPass with 4 attributes each with one value possibility...
            AttributeTypeView[] attributeTypesQuantityDuplication = IssuingServiceManager.MyInstance.GetDuplicateTicketAttributeTypes(context.Login, context.Shift, context.Transaction, productOperation);
            // The attribute dialog appears only when the service returns attribute types;
            // otherwise null attributes are passed to the duplicate start.
            if ((attributeTypesQuantityDuplication != null) && (attributeTypesQuantityDuplication.Length > 0))
            {
                // Overriding the dialog title + labels
                String captionOfDialog = FindMessage(LocalizationEnum.GetDuplicateAttrCaption);
                String product = "";
                String definitionOfDialog = FindMessage(LocalizationEnum.GetDuplicateAttrDefinition);

                ProductView productView = ProductOperationServiceManager.MyInstance.GetProduct(context.Login, productOperation.ProductId);
                if (productView != null)
                {
                    product = productView.StringRepresentation;
                }

                // When ShowTheWindow is true, the window is shown through the cash desk. Otherwise
                // it is finished without being shown, and its message box requests are forwarded
                // to the cash desk for that step only. Both paths leave a DialogResult that
                // decides whether to go on.
                using (AdditionalDataWindowManager windowManager = new AdditionalDataWindowManager(context, attributeTypesQuantityDuplication, captionOfDialog, product, _iconDuplicate, definitionOfDialog, false))
                {
                    if (windowManager.ShowTheWindow())
                    {
                        _cashDeskWindowManager.ShowAdditionalDataWindowManager(windowManager, false);
                    }
                    else
                    {
                        windowManager.StandardMessageBoxRequired += new TorvoZo.Windows.Forms.StandardMessageBoxEventHandler(AdditionalDataWindowManager_StandardMessageBoxRequired);
                        if (windowManager.FinishProcess(false))
                        {
                            windowManager.DialogResult = System.Windows.Forms.DialogResult.OK;
                        }
                        else
                        {
                            windowManager.DialogResult = System.Windows.Forms.DialogResult.Cancel;
                        }
                        windowManager.StandardMessageBoxRequired -= new TorvoZo.Windows.Forms.StandardMessageBoxEventHandler(AdditionalDataWindowManager_StandardMessageBoxRequired);
                    }

                    // User not OK: so stop the process
                    if (windowManager.DialogResult != DialogResult.OK)
                    {
                        return;
                    }
                    //
                    attributeViewDuQuantityDuplication = windowManager.AttributeViewResult;
                }

                // In case of 'BEGIN' dialog termination (i.e. OK button) the 'END' of the dialog can take some milliseconds.
                // Those seconds are dedicated to garbage collector to finalize the GUI instance.
                // This way there is no accumulation of windows while the cash desk is starting.
                // (because if cash desk has nothing to do, it starts the duplication immediately).
                System.GC.Collect();
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect();
            }

            // A duplicate can produce several issuing entries; all are queued in the order
            // returned.
            IssuingView[] issuingViews = IssuingServiceManager.MyInstance.StartDuplicateTicketIssuing(context.Login, context.Shift, context.Transaction, productOperation, attributeViewDuQuantityDuplication);
            if (issuingViews != null)
            {
                Issuings.AddRange(issuingViews);
            }
        }

        /// <summary>
        /// Forwards message box requests from the attribute window to the cash desk's standard
        /// message box.
        /// </summary>
        private static void AdditionalDataWindowManager_StandardMessageBoxRequired(object sender, StandardMessageBoxEventArgs e)
        {
            PresentationLayerHelper.ShowStandardMessageBox(_cashDeskWindowManager, e);
        }

        #endregion

        #region Issuing Emergency Stop

        // Button emergency stop + confirm or cancel
        // Notify database that we pause
        // Ask for confirmation and store the confirmation or cancel message
        // Different database calls for
        // continuing issuing or
        // validating pause request and database clearing
        public static bool BeginStopIssuing(Context context)
        {
            // Returns false without pausing when Init has not run.
            if (!_IsInitDone)
                return false;

            // Follow-up is disabled with no owner while the service is paused and the operator is
            // asked for a stop reason, then re-enabled whatever the answer.
            EnableIssuingFollowUp(false, null);
            IssuingServiceManager.MyInstance.PauseIssuing(context.Login, context.Shift, context.Transaction);

            _msgClearIssuing = _cashDeskWindowManager.InputStringMessage(FindMessage(LocalizationEnum.StopIssuingCaption)
                                                                        ,""
                                                                        ,_iconCodingUnitStop
                                                                        ,FindMessage(LocalizationEnum.StopIssuingDefinition)
                                                                        ,FindMessage(LocalizationEnum.StopIssuingPrompt)
                                                                        ,0
                                                                        ,0);

            EnableIssuingFollowUp(true, null);

            // A dismissed prompt resumes issuing and returns false. Any text, even an empty one,
            // confirms the stop and returns true, after which the caller is expected to call
            // FinishStopIssuing.
            if (_msgClearIssuing == null)
            {
                IssuingServiceManager.MyInstance.RestartIssuing(context.Login, context.Shift, context.Transaction);
                return false;
            }

            return true;
        }

        // Hard clear, notify database that we are now restarting
        public static void FinishStopIssuing(Context context)
        {
            // Clears the service's waiting queue with the reason saved by BeginStopIssuing, then
            // resumes issuing; the order matters so that issuing restarts on an empty queue.
            IssuingServiceManager.MyInstance.ClearIssuingWaitingQueue(context.Login, context.Shift, context.Transaction, _msgClearIssuing);
            IssuingServiceManager.MyInstance.RestartIssuing(context.Login, context.Shift, context.Transaction);
        }

        #endregion
    }
}
