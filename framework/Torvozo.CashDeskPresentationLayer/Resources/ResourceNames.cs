namespace Torvozo.CashDeskPresentationLayer.Resources
{
    /// <summary>
    /// Names of the placeholder images the presentation layer's own windows ask for.
    /// </summary>
    public static class ResourceNames
    {
        public const string Shift = "TorvoZo.Resources.Objects.Shift";
        public const string Search = "TorvoZo.Resources.Actions.Search";
    }
}
