using System;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>What the shift history window lets the user do with the current selection.</summary>
    [Flags]
    public enum EnabledActions4ShiftHistoryWindowEnum
    {
        None = 0,
        ModificationFilter = 1,
        HistoryDetail = 2,
        Cancel = 4
    }
}
