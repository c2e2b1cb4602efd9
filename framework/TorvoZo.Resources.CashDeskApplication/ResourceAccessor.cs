using Torvozo.Helpers.Generics;

namespace TorvoZo.Resources.CashDeskApplication
{
    /// <summary>
    /// Art of the CashDeskApplication library ("TorvoZo.Resources.CashDeskApplication.Actions...", ...): blank placeholders.
    /// </summary>
    public class ResourceAccessor : ResourceAccessorNew
    {
        protected ResourceAccessor()
        {
        }

        public static new ResourceAccessor MyInstance
        {
            get { return Singleton<ResourceAccessor>.GetInstance(() => new ResourceAccessor()); }
        }
    }
}
