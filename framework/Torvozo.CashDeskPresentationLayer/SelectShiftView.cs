/*
 * Lets the user pick an accounting date, a shift of that date and a "come back after closing"
 * option, and passes each choice to a SelectShiftWindowManager. The manager's PropertyChanged
 * events call RefreshFromManager, which rebuilds the shift list and copies the manager's values
 * back into the controls. The _refreshing flag marks that copy, so the control events raised while
 * it runs are not sent back to the manager as new choices. The dates are read only once, in the
 * constructor.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The plain shift choice: accounting dates, the shifts of the chosen date, "come back".
    /// </summary>
    public class SelectShiftView : UserControl
    {
        private readonly SelectShiftWindowManager _manager;
        private readonly ListBox _dates = new ListBox();
        private readonly ListBox _shifts = new ListBox();
        private readonly CheckBox _goBack = new CheckBox();
        /// <summary>
        /// True only while RefreshFromManager is writing the manager's values into the controls.
        /// </summary>
        private bool _refreshing;

        public SelectShiftView(SelectShiftWindowManager manager)
        {
            _manager = manager;
            Dock = DockStyle.Fill;
            _dates.Dock = DockStyle.Left;
            _dates.Width = 150;
            // The "d" format shows each DateTime item as a short date in the current culture.
            _dates.FormatString = "d";
            _dates.FormattingEnabled = true;
            _shifts.Dock = DockStyle.Fill;
            _goBack.Dock = DockStyle.Bottom;
            _goBack.Text = "Come back to the shift choice after closing";
            // The Fill list is added first, so the Left and Bottom controls, docked before it,
            // claim their edges and the shift list takes the rest.
            Controls.Add(_shifts);
            Controls.Add(_dates);
            Controls.Add(_goBack);

            if (_manager.AccountingDates != null)
            {
                foreach (DateTime date in _manager.AccountingDates)
                {
                    _dates.Items.Add(date);
                }
            }
            _dates.SelectedIndexChanged += delegate
            {
                // Clearing the selection leaves SelectedItem as something other than a DateTime,
                // so the manager keeps its last date.
                if (!_refreshing && _dates.SelectedItem is DateTime)
                {
                    _manager.SelectedAccountingDate = (DateTime)_dates.SelectedItem;
                }
            };
            _shifts.SelectedIndexChanged += delegate
            {
                if (!_refreshing)
                {
                    // Unlike the date, a cleared or non-Shift selection is passed on as null.
                    _manager.SelectedShift = _shifts.SelectedItem as Shift;
                }
            };
            _goBack.CheckedChanged += delegate
            {
                if (!_refreshing)
                {
                    _manager.GoBackAfterAction = _goBack.Checked;
                }
            };
            _manager.PropertyChanged += Manager_PropertyChanged;
            RefreshFromManager();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The manager can outlive the view, so the handler is removed here to keep the
                // manager from calling back into a disposed control.
                _manager.PropertyChanged -= Manager_PropertyChanged;
            }
            base.Dispose(disposing);
        }

        private void Manager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!IsDisposed)
            {
                // Every property change, whatever its name, triggers a full refresh.
                RefreshFromManager();
            }
        }

        private void RefreshFromManager()
        {
            _refreshing = true;
            try
            {
                _dates.SelectedItem = _manager.SelectedAccountingDate;
                // The shift list is rebuilt on each refresh, so a new date's shifts replace the
                // old ones before the manager's selected shift is restored.
                _shifts.Items.Clear();
                if (_manager.Shifts != null)
                {
                    _shifts.Items.AddRange(_manager.Shifts);
                }
                _shifts.SelectedItem = _manager.SelectedShift;
                _goBack.Checked = _manager.GoBackAfterAction;
            }
            finally
            {
                // Reset in finally, so an exception while filling the controls cannot leave the
                // view ignoring the user's choices.
                _refreshing = false;
            }
        }
    }
}
