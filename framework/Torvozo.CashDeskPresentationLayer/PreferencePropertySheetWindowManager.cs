/*
 * Loads the preferences once from the preferences service and hands them to the base editor. On
 * OK, it asks the service whether the login may change them, then copies the edited values into
 * the same object and saves it. A refusal or a failed save shows its message and keeps the dialog
 * open by setting DialogResult to None and returning false. Any other close returns true without
 * saving.
 */
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using TorvoZo.Windows.Forms;
using LoginView = Torvozo.CashDeskServices.LoginView;
using ValidationView = Torvozo.Services.ValidationView;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The preferences as the configurator edits them: loaded from the server, and saved by OK when the
    /// login may change them (a refusal keeps the window open with the reason).
    /// </summary>
    public class PreferencePropertySheetWindowManager : PreferencesWindowManager
    {
        private readonly LoginView _login;
        private readonly PreferencesView _preferences;

        /// <summary>
        /// Chained through the private constructor so that one fetched object both seeds the editor
        /// and is written back later.
        /// </summary>
        public PreferencePropertySheetWindowManager(LoginView login)
            : this(login, PreferencesServiceManager.MyInstance.GetPreferences())
        {
        }

        private PreferencePropertySheetWindowManager(LoginView login, PreferencesView preferences)
            : base(preferences)
        {
            _login = login;
            _preferences = preferences;
        }

        public override bool FinishProcess()
        {
            if (DialogResult != DialogResult.OK || _preferences == null)
            {
                return true;
            }
            ValidationView result = PreferencesServiceManager.MyInstance.IsPreferencesModificationAllowed(_login);
            // A null answer counts as allowed; a refusal skips the save, and its message is shown
            // below.
            if (result == null || result.Value)
            {
                _preferences.CheckOnLineStatusInMinutes = CheckOnLineStatusInMinutes;
                _preferences.DeadlineBeforeProductionInMinutes = DeadlineBeforeProductionInMinutes;
                _preferences.IsDynamicPricing = IsDynamicPricing;
                result = PreferencesServiceManager.MyInstance.SetPreferences(_preferences);
            }
            if (result == null || result.Value)
            {
                return true;
            }
            OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(result.Message, TitleText, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Warning));
            DialogResult = DialogResult.None;
            return false;
        }
    }
}
