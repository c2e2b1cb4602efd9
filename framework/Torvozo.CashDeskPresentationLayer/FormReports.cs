using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// Main window of a reports-only login: the reports manager's view in a form of its own.
    /// </summary>
    public class FormReports : Form
    {
        public FormReports(ReportsWindowManager manager)
        {
            Manager = manager;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 700);
            Control view = manager.CreateView();
            view.Dock = DockStyle.Fill;
            Controls.Add(view);
            WindowHost.Attach(this, manager);
        }

        public ReportsWindowManager Manager { get; private set; }
    }
}
