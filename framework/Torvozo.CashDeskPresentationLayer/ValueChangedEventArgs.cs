using System;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>Raised by a control manager when the value it edits has changed.</summary>
    public class ValueChangedEventArgs : EventArgs
    {
        public static new readonly ValueChangedEventArgs Empty = new ValueChangedEventArgs();
    }
}
