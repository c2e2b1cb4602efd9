namespace TorvoZo.Windows.Forms.CrystalReportControls
{
    /// <summary>
    /// The first commit imports this namespace (CashDeskWindowManager, ReportsWindowManager) but uses none of its types; this marker
    /// keeps the using directive valid.
    /// </summary>
    public static class CrystalReportControlsNamespace
    {
    }
}
