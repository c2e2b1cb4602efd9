using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Torvozo.CashDeskPresentationLayer.Resources;
using Torvozo.CashDeskServices;
using TorvoZo.Resources;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The shift choice of administration and reports logins: the accounting dates of the cash
    /// desk's shifts, the shifts of the chosen date, the chosen shift, and whether to come back to
    /// this choice after the main window closes.
    /// </summary>
    public class SelectShiftWindowManager : WindowManager
    {
        private readonly ShiftView[] _shifts;
        private DateTime _selectedAccountingDate;
        private Shift _selectedShift;
        private bool _goBackAfterAction = true;

        public SelectShiftWindowManager(LoginView login)
        {
            TitleText = "Shift";
            TitleIcon = ResourceAccessorNew.MyInstance.GetIcon(ResourceNames.Shift);
            DefinitionText = "Choose the accounting date and the shift to work on.";
            Size = new System.Drawing.Size(480, 420);
            _shifts = ShiftServiceManager.MyInstance.GetShifts(login) ?? new ShiftView[0];
            if (_shifts.Length > 0)
            {
                AccountingDates = _shifts.Select(s => s.AccountingDate.Date).Distinct().OrderByDescending(d => d).ToArray();
                SelectedAccountingDate = AccountingDates[0];
            }
        }

        /// <summary>
        /// The accounting dates of the shifts, latest first; null when the cash desk has no shift.
        /// </summary>
        public DateTime[] AccountingDates { get; private set; }

        public DateTime SelectedAccountingDate
        {
            get
            {
                return _selectedAccountingDate;
            }
            set
            {
                _selectedAccountingDate = value.Date;
                Shifts = _shifts.Where(s => s.AccountingDate.Date == _selectedAccountingDate)
                    .Select(s => new Shift(s.Id, s.StringRepresentation, s.OpenDate, s.AccountingDate)).ToArray();
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedAccountingDate"));
                OnPropertyChanged(new PropertyChangedEventArgs("Shifts"));
                SelectedShift = Shifts.Length > 0 ? Shifts[Shifts.Length - 1] : null;
            }
        }

        /// <summary>
        /// The shifts of the selected accounting date.
        /// </summary>
        public Shift[] Shifts { get; private set; }

        public Shift SelectedShift
        {
            get { return _selectedShift; }
            set { _selectedShift = value; OnPropertyChanged(new PropertyChangedEventArgs("SelectedShift")); }
        }

        /// <summary>
        /// True to come back to the shift choice once the main window is closed.
        /// </summary>
        public bool GoBackAfterAction
        {
            get { return _goBackAfterAction; }
            set { _goBackAfterAction = value; OnPropertyChanged(new PropertyChangedEventArgs("GoBackAfterAction")); }
        }

        /// <summary>
        /// OK needs a chosen shift.
        /// </summary>
        public override bool FinishProcess()
        {
            return DialogResult != DialogResult.OK || SelectedShift != null;
        }

        public override Control CreateView()
        {
            return new SelectShiftView(this);
        }
    }
}
