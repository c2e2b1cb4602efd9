namespace TorvoZo
{
    /// <summary>
    /// The first commit imports this namespace (AdditionalDataWindowManager.2.cs, CashDeskWindowManager.13.cs) but uses none of its types; this marker
    /// keeps the using directive valid.
    /// </summary>
    public static class TorvoZoNamespace
    {
    }
}
