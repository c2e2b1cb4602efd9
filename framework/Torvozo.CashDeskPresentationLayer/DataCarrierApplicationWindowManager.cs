/*
 * Holds the dates and the message of a carrier blocking and checks them when the dialog is
 * confirmed. The message is either typed or copied from the chosen entry of Messages. CreateView
 * uses Messages and ValueOutSideListAllowed to decide which of those two rows is shown or
 * editable. FinishProcess checks the date order first and the message length second, and shows
 * only the first problem it finds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The blocking data of a carrier application: start and end dates within their limits and a message,
    /// typed (between MinLength and MaxLength characters, when allowed) or chosen from Messages.
    /// </summary>
    public class DataCarrierApplicationWindowManager : SecondaryWindowManager
    {
        /// <summary>
        /// Both dates start at today; their limits start at the full range a DateTimePicker
        /// accepts.
        /// </summary>
        private DateTime _startDate = DateTime.Today;
        private DateTime _endDate = DateTime.Today;
        private DateTime _minStartDate = DateTimePicker.MinimumDateTime;
        private DateTime _maxStartDate = DateTimePicker.MaximumDateTime;
        private DateTime _minEndDate = DateTimePicker.MinimumDateTime;
        private DateTime _maxEndDate = DateTimePicker.MaximumDateTime;
        private string _message = string.Empty;
        private int _minLength;
        /// <summary>
        /// A MaxLength of zero or less removes the upper bound in FinishProcess; the MinLength of 0
        /// allows an empty message.
        /// </summary>
        private int _maxLength = 255;
        /// <summary>
        /// There is no default, so Messages may stay null, which CreateView treats like an empty
        /// list.
        /// </summary>
        private OneToOneRelationStruct[] _messages;
        private OneToOneRelationStruct _selectedMessage;
        private bool _valueOutSideListAllowed = true;

        public DataCarrierApplicationWindowManager()
        {
            TitleText = "Blocking";
            Size = new System.Drawing.Size(460, 300);
        }


        public DateTime StartDate
        {
            get { return _startDate; }
            set { Set(ref _startDate, value, "StartDate"); }
        }

        public DateTime EndDate
        {
            get { return _endDate; }
            set { Set(ref _endDate, value, "EndDate"); }
        }

        public DateTime MinStartDate
        {
            get { return _minStartDate; }
            set { Set(ref _minStartDate, value, "MinStartDate"); }
        }

        public DateTime MaxStartDate
        {
            get { return _maxStartDate; }
            set { Set(ref _maxStartDate, value, "MaxStartDate"); }
        }

        public DateTime MinEndDate
        {
            get { return _minEndDate; }
            set { Set(ref _minEndDate, value, "MinEndDate"); }
        }

        public DateTime MaxEndDate
        {
            get { return _maxEndDate; }
            set { Set(ref _maxEndDate, value, "MaxEndDate"); }
        }

        public string Message
        {
            get { return _message; }
            set { Set(ref _message, value ?? string.Empty, "Message"); }
        }

        public int MinLength
        {
            get { return _minLength; }
            set { Set(ref _minLength, value, "MinLength"); }
        }

        public int MaxLength
        {
            get { return _maxLength; }
            set { Set(ref _maxLength, value, "MaxLength"); }
        }

        public OneToOneRelationStruct[] Messages
        {
            get { return _messages; }
            set { _messages = value; OnPropertyChanged(new PropertyChangedEventArgs("Messages")); }
        }

        /// <summary>The message chosen from the list; its text becomes the Message.</summary>
        public OneToOneRelationStruct SelectedMessage
        {
            get { return _selectedMessage; }
            set
            {
                Set(ref _selectedMessage, value, "SelectedMessage");
                // Only entries with a RelatedObject overwrite Message; picking one without it
                // keeps the text already typed.
                if (value.RelatedObject != null)
                {
                    Message = value.Text;
                }
            }
        }

        public bool ValueOutSideListAllowed
        {
            get { return _valueOutSideListAllowed; }
            set { Set(ref _valueOutSideListAllowed, value, "ValueOutSideListAllowed"); }
        }

        /// <summary>OK needs an end not before the start and a message of the allowed length.</summary>
        public override bool FinishProcess()
        {
            if (DialogResult != DialogResult.OK)
            {
                return true;
            }
            string error = null;
            // Only the calendar days are compared, so a blocking that starts and ends on the same
            // day is accepted whatever the times.
            if (EndDate.Date < StartDate.Date)
            {
                error = "The end of the blocking lies before its start.";
            }
            else if (Message.Length < MinLength || (MaxLength > 0 && Message.Length > MaxLength))
            {
                // Example: MinLength 3, MaxLength 20 and the message "ab" give "The message needs
                // 3 to 20 characters."; with MaxLength 0 the text names 0 as the upper figure.
                error = string.Format("The message needs {0} to {1} characters.", MinLength, MaxLength);
            }
            if (error == null)
            {
                return true;
            }
            OnStandardMessageBoxRequired(new StandardMessageBoxEventArgs(error, TitleText, StandardMessageBoxButtons.Ok, StandardMessageBoxIcon.Warning));
            // Clearing the result and returning false withdraws the OK after the warning.
            DialogResult = DialogResult.None;
            return false;
        }

        public override Control CreateView()
        {
            // Add returns the control it builds; the two date rows cast it to DateTimePicker to
            // show their dates in the short format.
            PropertyRowsView view = new PropertyRowsView(this);
            ((DateTimePicker)view.Add("Blocked from", "StartDate")).Format = DateTimePickerFormat.Short;
            ((DateTimePicker)view.Add("Blocked until", "EndDate")).Format = DateTimePickerFormat.Short;
            // The list row gets no enabling rule and is shown only while Messages has entries.
            view.Add("Message", "SelectedMessage", "Messages", null, delegate { return Messages != null && Messages.Length > 0; });
            // In the fourth position this delegate is the enabling rule, as Row passes it in the
            // permission window: the text box can be edited only while free text is allowed or no
            // list exists, and otherwise holds the text copied from the chosen entry.
            view.Add(string.Empty, "Message", null, delegate { return ValueOutSideListAllowed || Messages == null || Messages.Length == 0; });
            return view;
        }
    }
}
