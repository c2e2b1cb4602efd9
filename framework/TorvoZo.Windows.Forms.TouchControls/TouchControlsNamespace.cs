namespace TorvoZo.Windows.Forms.TouchControls
{
    /// <summary>
    /// The first commit imports this namespace (AdditionalDataWindowManager, CashDeskWindowManager, PaymentsWindowManager) but uses none of its types; this marker
    /// keeps the using directive valid.
    /// </summary>
    public static class TouchControlsNamespace
    {
    }
}
