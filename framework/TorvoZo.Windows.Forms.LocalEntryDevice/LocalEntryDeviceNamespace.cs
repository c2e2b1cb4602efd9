namespace TorvoZo.Windows.Forms.LocalEntryDevice
{
    /// <summary>
    /// The first commit imports this namespace (CashDeskWindowManager.PreferredData.cs) but uses none of its types; this marker
    /// keeps the using directive valid.
    /// </summary>
    public static class LocalEntryDeviceNamespace
    {
    }
}
