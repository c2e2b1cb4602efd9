using Torvozo.Helpers.Generics;

namespace TorvoZo.Resources.Services
{
    /// <summary>
    /// Art of the Services library ("TorvoZo.Resources.Services.Actions...", ...): blank placeholders.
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
