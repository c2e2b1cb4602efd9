namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>The answer of the issuing configuration's check.</summary>
    public enum IssuingConfigurationValidityEnum
    {
        Ok,
        Invalid,
        PrinterTypeUnsupported,
        PrinterPortNotAvailable,
        CustomerChipUnavailable,
        NoUsablePrintLocationAvailable
    }
}
