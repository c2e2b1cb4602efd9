namespace TorvoZo.Windows.Forms.GridControls
{
    /// <summary>
    /// The first commit imports this namespace (AdditionalDataWindowManager, CashDeskWindowManager, ReportsWindowManager) but uses none of its types; this marker
    /// keeps the using directive valid.
    /// </summary>
    public static class GridControlsNamespace
    {
    }
}
