namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Colour of the main window's lights: normal sale, live (back office or order) or order voucher.
    /// </summary>
    public enum LightsModeEnum
    {
        Normal,
        Live,
        Order
    }
}
