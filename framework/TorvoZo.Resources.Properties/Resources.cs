namespace TorvoZo.Resources.Properties
{
    /// <summary>
    /// The resource library's own resources. AdditionalDataWindowManager names it (alias
    /// ResourcesControl); its art comes through ResourceAccessorNew.
    /// </summary>
    public static class Resources
    {
    }
}
