namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Issuing state of a sale line.
    /// </summary>
    public enum OperationStatusEnum
    {
        AllIssued,
        AlreadyAllIssued,
        SomeIssued
    }
}
