using Torvozo.Helpers.Generics;

namespace TorvoZo.Resources.Application
{
    /// <summary>
    /// Art of the Application library ("TorvoZo.Resources.Application.Actions...", ...): blank placeholders.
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
