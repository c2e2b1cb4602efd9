using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>A window manager shown as a secondary (modal) window; the product control managers keep and dispose them.</summary>
    public interface ISecondaryWindowManager : IWindowManager
    {
    }
}
