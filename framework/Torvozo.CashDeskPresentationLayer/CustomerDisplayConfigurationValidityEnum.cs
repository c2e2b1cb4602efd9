namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>The answer of the customer display configuration's check.</summary>
    public enum CustomerDisplayConfigurationValidityEnum
    {
        Validated,
        StopRequired
    }
}
