namespace Torvozo.Exceptions
{
    /// <summary>
    /// The first commit imports this namespace (AdditionalDataWindowManager.Types.cs) but uses none of its types; this marker
    /// keeps the using directive valid.
    /// </summary>
    public static class ExceptionsNamespace
    {
    }
}
