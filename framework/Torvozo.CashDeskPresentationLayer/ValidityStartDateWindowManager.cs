/*
 * Lets the user pick the date or time from which a sale line is valid. The constructor asks the
 * product-operation service for a date or time filter and narrows the picker's full range to it.
 * It takes the filter's default value when that is a DateTime, then clamps the start value into
 * the range. SelectedDateTime clamps every value it receives. The nested view copies picker
 * changes into the manager and copies the manager's value and mode back to the picker.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using Torvozo.CashDeskServices;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using LoginView = Torvozo.CashDeskServices.LoginView;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Asks the validity start of a sale line: a date (a date picker) or, with DateTimeType Time, a time of
    /// day, within the limits the server gives for the line (GetValidityStartDateFilter / ...TimeFilter).
    /// </summary>
    public class ValidityStartDateWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// Start at the widest range a DateTimePicker accepts; the constructor can only narrow
        /// them.
        /// </summary>
        private readonly DateTime _minValue = DateTimePicker.MinimumDateTime;
        private readonly DateTime _maxValue = DateTimePicker.MaximumDateTime;
        private DateTimeTypeEnum _dateTimeType;
        private DateTime _selectedDateTime;

        public ValidityStartDateWindowManager(LoginView login, ShiftView shift, TransactionView transaction, ProductOperationView productOperation, bool timeMode)
        {
            _dateTimeType = timeMode ? DateTimeTypeEnum.Time : DateTimeTypeEnum.Date;
            DateAttributeTypeView filter = timeMode
                ? ProductOperationServiceManager.MyInstance.GetValidityStartTimeFilter(login, shift, transaction, productOperation)
                : ProductOperationServiceManager.MyInstance.GetValidityStartDateFilter(login, shift, transaction, productOperation);
            // Without a filter default, time mode starts from now and date mode from today at
            // midnight.
            _selectedDateTime = timeMode ? DateTime.Now : DateTime.Today;
            if (filter != null)
            {
                // The lower limit only moves up; a filter minimum earlier than the picker's
                // minimum is ignored.
                _minValue = filter.MinValue > _minValue ? filter.MinValue : _minValue;
                // The upper limit moves down only if it stays at or above the lower limit, so the
                // range is never inverted. Example: a filter whose maximum lies before its minimum
                // leaves the upper limit at the picker maximum.
                _maxValue = filter.MaxValue < _maxValue && filter.MaxValue >= _minValue ? filter.MaxValue : _maxValue;
                if (filter.DefaultValue is DateTime)
                {
                    _selectedDateTime = (DateTime)filter.DefaultValue;
                }
                if (!string.IsNullOrEmpty(filter.StringRepresentation))
                {
                    DefinitionText = filter.StringRepresentation;
                }
            }
            // Clamped after reading the filter, so a default outside the limits, or a today that
            // lies beyond them, moves to the nearest limit.
            _selectedDateTime = Clamp(_selectedDateTime);
            TitleText = "Validity start";
            Size = new System.Drawing.Size(360, 240);
        }

        public DateTimeTypeEnum DateTimeType
        {
            get { return _dateTimeType; }
            set
            {
                // Raised on every set, even when the value is unchanged.
                _dateTimeType = value;
                OnPropertyChanged(new PropertyChangedEventArgs("DateTimeType"));
            }
        }

        /// <summary>The date (Date) or the time of day on the chosen date (Time), kept within the limits.</summary>
        public DateTime SelectedDateTime
        {
            get { return _selectedDateTime; }
            set
            {
                _selectedDateTime = Clamp(value);
                OnPropertyChanged(new PropertyChangedEventArgs("SelectedDateTime"));
            }
        }

        private DateTime Clamp(DateTime value)
        {
            // Values below the lower limit become the lower limit and values above the upper limit
            // become the upper limit; others pass unchanged.
            return value < _minValue ? _minValue : (value > _maxValue ? _maxValue : value);
        }

        public override Control CreateView()
        {
            return new ValidityStartDateView(this);
        }

        private sealed class ValidityStartDateView : SaleViewBase
        {
            private readonly ValidityStartDateWindowManager _manager;
            private readonly DateTimePicker _picker = new DateTimePicker();

            public ValidityStartDateView(ValidityStartDateWindowManager manager)
                : base(manager)
            {
                _manager = manager;
                DateBoxCalendar.ShowDays(_picker);
                // no MinDate/MaxDate: Mono's picker throws where a key or its calendar's arrow leaves them; the
                // manager keeps the date within the limits and the picker shows what it kept
                AddRow("Valid from", _picker);
                // While the view refreshes from the manager, picker changes are not written back,
                // so the manager's own update does not loop into another SelectedDateTime set.
                _picker.ValueChanged += delegate { if (!Refreshing) { _manager.SelectedDateTime = _picker.Value; } };
                RefreshView(null);
            }

            protected override void UpdateFromManager(string propertyName)
            {
                // Time mode shows a time with up/down buttons; date mode shows the long date
                // format with a calendar drop-down.
                bool time = _manager.DateTimeType == DateTimeTypeEnum.Time;
                _picker.Format = time ? DateTimePickerFormat.Time : DateTimePickerFormat.Long;
                _picker.ShowUpDown = time;
                // Comparing first avoids setting the same value and raising ValueChanged for
                // nothing.
                if (_picker.Value != _manager.SelectedDateTime)
                {
                    _picker.Value = _manager.SelectedDateTime;
                }
            }
        }
    }
}
