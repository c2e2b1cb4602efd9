using Torvozo.Helpers.Generics;

namespace TorvoZo.Resources.PresentationLayer
{
    /// <summary>
    /// Art of the PresentationLayer library ("TorvoZo.Resources.PresentationLayer.Actions...", ...): blank placeholders.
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
