using Torvozo.Helpers.Generics;

namespace TorvoZo.Resources.CashDeskServices
{
    /// <summary>
    /// Art of the CashDeskServices library ("TorvoZo.Resources.CashDeskServices.Actions...", ...): blank placeholders.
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
