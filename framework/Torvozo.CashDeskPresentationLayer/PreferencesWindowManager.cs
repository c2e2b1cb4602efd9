/*
 * Edits three preference values in a property-row dialog that starts as Cancel. The constructor
 * copies them from the given preferences and leaves zero and false when none are given. The
 * setters go through the base's Set with each property's name, and saving is left to subclasses
 * such as PreferencePropertySheetWindowManager.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using Torvozo.Services;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>The cash desk's preferences: the on-line check period, the production deadline and dynamic pricing.</summary>
    public class PreferencesWindowManager : SecondaryWindowManager
    {
        private int _checkOnLineStatusInMinutes;
        private int _deadlineBeforeProductionInMinutes;
        private bool _isDynamicPricing;

        public PreferencesWindowManager(PreferencesView preferences)
        {
            TitleText = "Preferences";
            Size = new System.Drawing.Size(440, 240);
            ValidationView touchRight = TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            // A missing touch-screen answer counts as allowed; only an explicit false turns the
            // extension off.
            UseTouchScreenExtension = touchRight == null || touchRight.Value;
            if (preferences != null)
            {
                _checkOnLineStatusInMinutes = preferences.CheckOnLineStatusInMinutes;
                _deadlineBeforeProductionInMinutes = preferences.DeadlineBeforeProductionInMinutes;
                _isDynamicPricing = preferences.IsDynamicPricing;
            }
            DialogResult = DialogResult.Cancel;
        }


        public int CheckOnLineStatusInMinutes
        {
            get { return _checkOnLineStatusInMinutes; }
            set { Set(ref _checkOnLineStatusInMinutes, value, "CheckOnLineStatusInMinutes"); }
        }

        public int DeadlineBeforeProductionInMinutes
        {
            get { return _deadlineBeforeProductionInMinutes; }
            set { Set(ref _deadlineBeforeProductionInMinutes, value, "DeadlineBeforeProductionInMinutes"); }
        }

        public bool IsDynamicPricing
        {
            get { return _isDynamicPricing; }
            set { Set(ref _isDynamicPricing, value, "IsDynamicPricing"); }
        }

        public override Control CreateView()
        {
            // Int properties get a NumericUpDown from PropertyRowsView, which makes the casts
            // below valid; raising Minimum to 0 means later refreshes show a negative stored value
            // as 0.
            PropertyRowsView view = new PropertyRowsView(this);
            ((NumericUpDown)view.Add("Check the on-line state every (minutes)", "CheckOnLineStatusInMinutes")).Minimum = 0;
            ((NumericUpDown)view.Add("Deadline before production (minutes)", "DeadlineBeforeProductionInMinutes")).Minimum = 0;
            // A bool property becomes a check box that carries its own text.
            view.Add("Dynamic pricing", "IsDynamicPricing");
            return view;
        }
    }
}
