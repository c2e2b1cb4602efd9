using System;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Actions of the main window that the view enables (0 = none).
    /// </summary>
    [Flags]
    public enum EnabledActions4CashDeskWindowEnum
    {
        None = 0,
        CaptureProductOperation = 1,
        ProductOperationValidation = 2,
        TransactionCancellation = 4,
        ProductOperationDetails = 8,
        ProductOperationDelete = 16
    }
}
