namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// How a data carrier is read: scanned with a reading medium chosen each time, from the reader chosen
    /// once, or by its typed id. The other names are the callers' names of these three: the reader (Reader,
    /// Default, Auto, and the carriers that lie in the reader: KeycardWithoutStock, Cash, BarcodePrinter) and the
    /// typed id (Manual).
    /// </summary>
    public enum DataCarrierLoadingMediumEnum
    {
        ScanDataCarrier = 0,
        DataCarrierReader = 1,
        DataCarrierId = 2,
        Reader = DataCarrierReader,
        Default = DataCarrierReader,
        Auto = DataCarrierReader,
        KeycardWithoutStock = DataCarrierReader,
        Cash = DataCarrierReader,
        BarcodePrinter = DataCarrierReader,
        Manual = DataCarrierId
    }
}
