namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>The answer of the fiscal device configuration's check.</summary>
    public enum FiscalDeviceConfigurationValidityEnum
    {
        Valid,
        DeviceInitializationFailed,
        WrongCommunicationChannel
    }
}
