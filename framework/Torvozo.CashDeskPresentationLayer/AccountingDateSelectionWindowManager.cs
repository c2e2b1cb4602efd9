/*
 * Works out the earliest and latest accounting day allowed from the shift and the flag, then picks
 * a starting day. SelectedDateTime clamps every later value into that range. CreateView shows one
 * long-format date row bound to SelectedDateTime by name, so edits in the picker come back through
 * the setter.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using TorvoZo.Windows.Forms;
using LoginView = Torvozo.CashDeskServices.LoginView;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The choice of the shift's accounting date: never in the future; with pastDatesAllowed any day from
    /// the shift's opening day on, otherwise today only.
    /// </summary>
    public class AccountingDateSelectionWindowManager : SecondaryWindowManager
    {
        private DateTime _selectedDateTime = DateTime.Today;

        public AccountingDateSelectionWindowManager(LoginView login, ShiftView shift, bool pastDatesAllowed)
        {
            TitleText = "Accounting date";
            Size = new System.Drawing.Size(380, 200);
            Torvozo.Services.ValidationView touchRight = Torvozo.Services.TouchScreenServiceManager.MyInstance.GetTouchScreenRight();
            // The touch-screen extension is on unless the right is present and false.
            UseTouchScreenExtension = touchRight == null || touchRight.Value;
            MaxSelectedDateTime = DateTime.Today;
            MinSelectedDateTime = DateTime.Today;
            if (pastDatesAllowed)
            {
                // A shift without a usable OpenDate falls back to its CreationDate; with no shift
                // the value stays below the picker's minimum.
                DateTime opened = shift == null ? DateTime.MinValue : (shift.OpenDate > DateTimePicker.MinimumDateTime ? shift.OpenDate : shift.CreationDate);
                // Example: a shift opened three days ago gives that day as the minimum; no shift,
                // or an opening today or later, gives today one year back instead.
                MinSelectedDateTime = opened > DateTimePicker.MinimumDateTime && opened.Date < DateTime.Today ? opened.Date : DateTime.Today.AddYears(-1);
            }
            // The shift's own accounting date is the starting value only when it lies in range;
            // otherwise Today is kept.
            if (shift != null && shift.AccountingDate.Date >= MinSelectedDateTime && shift.AccountingDate.Date <= MaxSelectedDateTime)
            {
                _selectedDateTime = shift.AccountingDate.Date;
            }
            DialogResult = DialogResult.Cancel;
        }

        private DateTime MinSelectedDateTime { get; set; }

        private DateTime MaxSelectedDateTime { get; set; }

        /// <summary>The accounting date chosen (a day, within the limits).</summary>
        public DateTime SelectedDateTime
        {
            get { return _selectedDateTime; }
            set
            {
                // Example: with the minimum two days back, a value a week back becomes that
                // minimum and tomorrow becomes today; the time of day is always dropped.
                DateTime day = value.Date < MinSelectedDateTime ? MinSelectedDateTime : (value.Date > MaxSelectedDateTime ? MaxSelectedDateTime : value.Date);
                if (_selectedDateTime != day)
                {
                    _selectedDateTime = day;
                    OnPropertyChanged(new PropertyChangedEventArgs("SelectedDateTime"));
                }
            }
        }

        public override Control CreateView()
        {
            PropertyRowsView view = new PropertyRowsView(this);
            ((DateTimePicker)view.Add("Accounting date", "SelectedDateTime")).Format = DateTimePickerFormat.Long;
            return view;
        }
    }
}
