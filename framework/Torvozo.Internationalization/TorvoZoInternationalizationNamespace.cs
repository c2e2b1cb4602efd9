namespace TorvoZo.Internationalization
{
    /// <summary>
    /// (Kept in the Torvozo.Internationalization folder: the two folder names differ only in case.)
    /// The first commit imports this namespace (CashDeskWindowManager.PreferredData.cs) but uses none of its types; this marker
    /// keeps the using directive valid.
    /// </summary>
    public static class InternationalizationNamespace
    {
    }
}
