/*
 * Gives the cash desk access to the CRM module. It checks rights for pads and wizards, maps a
 * customer card to its private customer, releases an order after capture, and e-mails letters to
 * the customers of orders. Each call first converts the services login into a cash-desk login,
 * then calls the matching service manager singleton. Letters for produced orders take two paths
 * that share the static _lettersMailed set. Each order mailed right after its production is
 * recorded there, so the pass at the end of the production skips it, and that pass then empties
 * the set for the next production.
 */
using System;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using Torvozo.CRMApplication.Resources;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using AppHelperClass = Torvozo.Application.HelperClass;
using CashDeskLoginView = Torvozo.CashDeskServices.LoginView;
using ServicesLoginView = Torvozo.Services.LoginView;

namespace Torvozo.CRMApplication
{
    /// <summary>
    /// The CRM module as the cash desk uses it: its rights, customer cards, order capture and the
    /// letters (mails) to the customers of orders.
    /// </summary>
    public static class CRMApplicationHelper
    {
        #region Rights

        /// <summary>
        /// Each right check below asks HasRight about one login function.
        /// </summary>
        public static bool IsB2CCustomerObjectPadAllowed(ServicesLoginView login)
        {
            return HasRight(login, LoginFunctionEnum.B2CCustomerObjectPad);
        }

        public static bool IsB2CCustomerSelectionAllowed(ServicesLoginView login)
        {
            return HasRight(login, LoginFunctionEnum.B2CCustomerSelection);
        }

        /// <summary>
        /// Whether a card that belongs to no customer is reported.
        /// </summary>
        public static bool WarnIfNullOnB2CCustomerSelection(ServicesLoginView login)
        {
            return HasRight(login, LoginFunctionEnum.B2CCustomerSelectionWarning);
        }

        public static bool IsGroupWizardAllowed(ServicesLoginView login)
        {
            return HasRight(login, LoginFunctionEnum.GroupWizard);
        }

        public static bool IsOrderReportAllowed(ServicesLoginView login)
        {
            return HasRight(login, LoginFunctionEnum.OrderReport);
        }

        public static bool IsOrderObjectPadAllowed(ServicesLoginView login)
        {
            return HasRight(login, LoginFunctionEnum.OrderObjectPad);
        }

        public static bool IsLetterConfigurationModificationAllowed(ServicesLoginView login)
        {
            return HasRight(login, LoginFunctionEnum.ManageLetterConfiguration);
        }

        /// <summary>
        /// A login that cannot be converted, or a right the service does not return, counts as not
        /// granted; only a returned true grants the right.
        /// </summary>
        private static bool HasRight(ServicesLoginView login, LoginFunctionEnum function)
        {
            CashDeskLoginView cashDeskLogin = AppHelperClass.ToCashDeskLogin(login);
            if (cashDeskLogin == null)
            {
                return false;
            }
            ValidationView right = LoginServiceManager.MyInstance.GetLoginRight(cashDeskLogin, function);
            return right != null && right.Value;
        }

        #endregion

        #region Customer cards

        /// <summary>
        /// The private customer whose customer card the card is, or null.
        /// </summary>
        public static string GetB2CCustomerIdFromCardId(ServicesLoginView login, string cardId)
        {
            // The converted login is passed on even when it is null.
            return B2CCustomerServiceManager.MyInstance.GetB2CCustomerIdFromCardId(AppHelperClass.ToCashDeskLogin(login), cardId);
        }

        /// <summary>
        /// The card must be the customer's card, and the customer may be chosen.
        /// </summary>
        public static ValidationView ValidateCardForB2CCustomer(ServicesLoginView login, string cardId, string b2cCustomerId)
        {
            CashDeskLoginView cashDeskLogin = AppHelperClass.ToCashDeskLogin(login);
            // A plain string comparison: a card with no customer matches a null customer id and
            // goes on to the customer check.
            if (GetB2CCustomerIdFromCardId(login, cardId) != b2cCustomerId)
            {
                return new ValidationView(false, Texts.CardOfOtherCustomer);
            }
            B2CCustomerView customer = B2CCustomerServiceManager.MyInstance.GetB2CCustomer(cashDeskLogin, b2cCustomerId);
            // The customer is then checked as a selection, with the three null arguments passed as
            // they are.
            return B2CCustomerServiceManager.MyInstance.ValidateB2CCustomer(cashDeskLogin, null, null, null, customer);
        }

        #endregion

        #region Orders

        /// <summary>
        /// Ends the capture of an order: it is open for a later capture again.
        /// </summary>
        public static ValidationView StopOrderCapture(ServicesLoginView login, string orderId)
        {
            return OrderServiceManager.MyInstance.ReleaseOrder(AppHelperClass.ToCashDeskLogin(login), orderId);
        }

        #endregion

        #region Letters

        /// <summary>The orders of the production under way whose letter was mailed after they were produced.</summary>
        private static readonly System.Collections.Generic.HashSet<string> _lettersMailed = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Letters are mailed on demand: the e-mail configuration must allow sending.
        /// </summary>
        public static ValidationView ValidateManualLetterConfiguration()
        {
            // Both letter modes run the same check on the same stored configuration.
            return AppHelperClass.ValidateEMailConfiguration(EMailServiceManager.MyInstance.GetEMailConfiguration());
        }

        /// <summary>
        /// Letters are mailed when orders are produced: the e-mail configuration must allow sending.
        /// </summary>
        public static ValidationView ValidateAutomaticLetterConfiguration()
        {
            return AppHelperClass.ValidateEMailConfiguration(EMailServiceManager.MyInstance.GetEMailConfiguration());
        }

        /// <summary>
        /// Mails the letter of a produced order to its private customer.
        /// </summary>
        public static void ProduceLettersAfterEachProducedOrder(IWindowManager windowManager, ServicesLoginView login, string orderId)
        {
            ValidationView validation = ValidateAutomaticLetterConfiguration();
            // A null validation counts as success.
            if (validation != null && !validation.Value)
            {
                AppHelperClass.ShowValidationViewMessage(windowManager, validation);
                return;
            }
            ValidationView sent = SendLetter(AppHelperClass.ToCashDeskLogin(login), orderId);
            // Only a letter that actually went out is recorded, so a failed one is tried again at
            // the end of the production.
            if (sent.Value)
            {
                _lettersMailed.Add(orderId);
            }
            // The result is shown in both cases, including the success message.
            AppHelperClass.ShowValidationViewMessage(windowManager, sent);
        }

        /// <summary>
        /// Mails the letters of the orders produced that were not mailed after their production (each once),
        /// then reports what failed.
        /// </summary>
        public static void ProduceLettersAtOrdersProductionEnd(IWindowManager windowManager, ServicesLoginView login, string[] orderIds)
        {
            // Empty input returns before the set is cleared, so the recorded orders stay recorded.
            if (orderIds == null || orderIds.Length == 0)
            {
                return;
            }
            ValidationView validation = ValidateAutomaticLetterConfiguration();
            if (validation != null && !validation.Value)
            {
                // A configuration failure also keeps the recorded orders.
                AppHelperClass.ShowValidationViewMessage(windowManager, validation);
                return;
            }
            CashDeskLoginView cashDeskLogin = AppHelperClass.ToCashDeskLogin(login);
            // The set drops duplicate ids. For example, recorded {A} and orderIds [A, B, B] give
            // toMail {B}, so one letter is sent.
            System.Collections.Generic.HashSet<string> toMail = new System.Collections.Generic.HashSet<string>(orderIds);
            toMail.ExceptWith(_lettersMailed);
            // Cleared before mailing, so the next production starts with no recorded orders even
            // if letters below fail.
            _lettersMailed.Clear();
            foreach (string orderId in toMail)
            {
                ValidationView sent = SendLetter(cashDeskLogin, orderId);
                // Unlike the per-order path, only failures are shown here, with one message for
                // each failed order.
                if (sent != null && !sent.Value)
                {
                    AppHelperClass.ShowValidationViewMessage(windowManager, sent);
                }
            }
        }

        private static ValidationView SendLetter(CashDeskLoginView login, string orderId)
        {
            OrderView order = OrderServiceManager.MyInstance.GetOrder(login, orderId);
            // A missing order, or one with no customer id, gives no letter. Otherwise the
            // customer's mail view supplies the letter and its address.
            Torvozo.Services.EMailView letter = order == null || string.IsNullOrEmpty(order.B2CCustomerId) ? null : B2CCustomerServiceManager.MyInstance.GetB2CMail(login, order.B2CCustomerId);
            if (letter == null)
            {
                // Names the order by its text when it was found, and by its id otherwise.
                return new ValidationView(false, string.Format(Texts.OrderWithoutCustomer, order != null ? order.StringRepresentation : orderId));
            }
            // The letter is addressed to the customer's own e-mail.
            letter.AddressTo = letter.Email;
            letter.Subject = string.Format(Texts.LetterSubject, order.StringRepresentation);
            try
            {
                // The configuration is read again for each letter. A send exception becomes a
                // failed validation with its message, so callers get a result instead of an
                // exception.
                EMailServiceManager.MyInstance.SendEMail(EMailServiceManager.MyInstance.GetEMailConfiguration(), letter);
            }
            catch (Exception exception)
            {
                return new ValidationView(false, exception.Message);
            }
            return new ValidationView(true, string.Format(Texts.LetterSent, order.StringRepresentation, letter.Email));
        }

        /// <summary>
        /// Mails the letters through the configured server and says to whom they went; false (the window
        /// stays open) when there is nobody to write to or the server refuses.
        /// </summary>
        public static bool MailLetters(WindowManager windowManager, Torvozo.Services.EMailView[] letters)
        {
            // Starts as the no-address failure, which stands when the array is empty.
            ValidationView result = new ValidationView(false, Texts.NoAddressToWriteTo);
            if (letters.Length > 0)
            {
                try
                {
                    // Letters go out in array order. The first failure leaves the loop, and
                    // letters sent before it stay sent.
                    foreach (Torvozo.Services.EMailView letter in letters)
                    {
                        EMailServiceManager.MyInstance.SendEMail(EMailServiceManager.MyInstance.GetEMailConfiguration(), letter);
                    }
                    // Lists every letter's AddressTo, joined with a comma and a space.
                    result = new ValidationView(true, string.Format(Texts.LetterMailed, string.Join(", ", Array.ConvertAll(letters, l => l.AddressTo))));
                }
                catch (Exception exception)
                {
                    result = new ValidationView(false, exception.Message);
                }
            }
            AppHelperClass.ShowValidationViewMessage(windowManager, result);
            if (!result.Value)
            {
                // DialogResult.None keeps the calling window from closing after this failure.
                windowManager.DialogResult = DialogResult.None;
            }
            return result.Value;
        }

        /// <summary>
        /// Shows the letters' e-mail configuration and saves it on OK.
        /// </summary>
        public static void ShowLetterConfiguration(IWindowManager windowManager)
        {
            // With no stored configuration, an empty one is edited and saved on OK.
            EMailConfigurationView configuration = EMailServiceManager.MyInstance.GetEMailConfiguration() ?? new EMailConfigurationView();
            using (Torvozo.PresentationLayer.EMailConfigurationWindowManager manager = new Torvozo.PresentationLayer.EMailConfigurationWindowManager())
            {
                manager.TitleText = Texts.LetterConfiguration;
                manager.ShipperAddress = configuration.ShipperAddress;
                manager.SMTPServerAddress = configuration.SMTPServerAddress;
                manager.SMTPPortNumber = configuration.SMTPPortNumber;
                manager.Login = configuration.Login;
                manager.Password = configuration.Password;
                manager.UseSSLEncryption = configuration.UseSSLEncryption;
                manager.FeedbackEMailAddress = configuration.FeedbackEMailAddress;
                // The editor gets the touch-screen extension only when the calling window uses it;
                // a null window manager means no extension.
                manager.UseTouchScreenExtension = windowManager != null && windowManager.UseTouchScreenExtension;
                Torvozo.PresentationLayer.PresentationLayerHelper.ShowSecondaryWindow(windowManager, new SecondaryWindowEventArgs(manager));
                // Any result other than OK discards the edits and leaves the stored configuration
                // untouched.
                if (manager.DialogResult == DialogResult.OK)
                {
                    configuration.ShipperAddress = manager.ShipperAddress;
                    configuration.SMTPServerAddress = manager.SMTPServerAddress;
                    configuration.SMTPPortNumber = manager.SMTPPortNumber;
                    configuration.Login = manager.Login;
                    configuration.Password = manager.Password;
                    configuration.UseSSLEncryption = manager.UseSSLEncryption;
                    configuration.FeedbackEMailAddress = manager.FeedbackEMailAddress;
                    ValidationView saved = EMailServiceManager.MyInstance.SetEMailConfiguration(configuration);
                    // A success with no message is replaced by the saved text. A failure, or a
                    // success carrying its own message, is shown as the service returned it.
                    AppHelperClass.ShowValidationViewMessage(windowManager, saved != null && saved.Value && string.IsNullOrEmpty(saved.Message) ? new ValidationView(true, Texts.LetterConfigurationSaved) : saved);
                }
            }
        }

        #endregion
    }
}
