using System;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// A shift as the shift choice shows it: its identifier, text and dates.
    /// </summary>
    public class Shift
    {
        public Shift(string identifier, string text, DateTime openDate, DateTime accountingDate)
        {
            Identifier = identifier;
            Text = text;
            OpenDate = openDate;
            AccountingDate = accountingDate;
        }

        public string Identifier { get; private set; }

        public string Text { get; private set; }

        public DateTime OpenDate { get; private set; }

        public DateTime AccountingDate { get; private set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(Text) ? Identifier : Text;
        }
    }
}
