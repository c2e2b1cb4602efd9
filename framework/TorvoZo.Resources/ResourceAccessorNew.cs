using System.Drawing;
using CashDeskStandIns;
using Torvozo.Helpers.Generics;

namespace TorvoZo.Resources
{
    /// <summary>
    /// The toolkit's art by name ("TorvoZo.Resources.Objects.Shift", ...). The art itself is not at
    /// hand: every icon and bitmap is a new blank placeholder of the size asked, owned by the caller.
    /// </summary>
    public class ResourceAccessorNew
    {
        private const int _cDefaultIconSize = 32;

        protected ResourceAccessorNew()
        {
        }

        public static ResourceAccessorNew MyInstance
        {
            get { return Singleton<ResourceAccessorNew>.GetInstance(() => new ResourceAccessorNew()); }
        }

        public Icon GetIcon(string name)
        {
            return GetIcon(name, _cDefaultIconSize, _cDefaultIconSize);
        }

        public Icon GetIcon(string name, int width, int height)
        {
            return Placeholders.BlankIcon(System.Math.Max(1, System.Math.Max(width, height)));
        }

        public Bitmap GetBitmap(string name, int width, int height)
        {
            return Placeholders.BlankBitmap(System.Math.Max(1, width), System.Math.Max(1, height));
        }
    }
}
