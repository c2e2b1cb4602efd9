using System.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>The answer of an extra's edit window.</summary>
    public interface IAdditionalProductWindowManager
    {
        DialogResult DialogResult { get; }
        int Quantity { get; }
        int AdditionalProductQuantity { get; }
        decimal UnitPrice { get; }
    }
}
