using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>Helpers of the cash desk's controls that have no window manager of their own.</summary>
    public static class HelperClass
    {
        /// <summary>Shows the secondary window of e modally over owner; the answer is the manager's DialogResult.</summary>
        public static void OnWindowRequired(Form owner, SecondaryWindowEventArgs e)
        {
            SecondaryWindowForm.ShowModal(owner, e);
        }
    }
}
