namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Kind of a line of the sale list. The first commit names some kinds twice (Sale/Sales/IssuingStart,
    /// Refund/ProductOperationRefund); both names carry the same value.
    /// </summary>
    public enum OperationTypeEnum
    {
        Sales = 0,
        Sale = Sales,
        SubOperation = 1,
        Refund = 2,
        ProductOperationRefund = Refund,
        Payment = 3,
        Cancellation = 4,
        IssuingStart = Sales,
        BottomRightSummaries = 6
    }
}
