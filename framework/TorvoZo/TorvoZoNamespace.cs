namespace TorvoZo
{
    /// <summary>
    /// The first commit imports this namespace (AdditionalDataWindowManager.Properties.cs, CashDeskWindowManager.IssuingAndSupervisor.cs) but uses none of its types; this marker
    /// keeps the using directive valid.
    /// </summary>
    public static class TorvoZoNamespace
    {
    }
}
