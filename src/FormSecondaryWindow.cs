using System.Windows.Forms;

namespace Torvozo.CashDeskApplication
{
    /// <summary>
    /// The cash desk's secondary window; CashDeskWindowManager names it, the framework's
    /// SecondaryWindowForm shows the secondary windows.
    /// </summary>
    internal class FormSecondaryWindow : Form
    {
    }
}
