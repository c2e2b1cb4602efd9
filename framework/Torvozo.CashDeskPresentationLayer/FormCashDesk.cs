/*
 * Hosts the cash desk manager in the main form. The manager's view fills the form, WindowHost
 * links the form to the manager, and two manager events are answered here for as long as the form
 * lives.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// The main sales window: shows the manager's view, turns its requests into windows (the
    /// WindowHost also asks the manager's FinishProcess before closing) and passes key presses on.
    /// </summary>
    public class FormCashDesk : Form
    {
        public FormCashDesk(CashDeskWindowManager manager)
        {
            Manager = manager;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1024, 740);
            // The form sees each key press before the focused control does, so it can hand typed
            // input to the manager.
            KeyPreview = true;
            Controls.Add(manager.CreateView());
            WindowHost.Attach(this, manager);
            if (manager.UseTouchScreenExtension)
            {
                TouchScreenExtension.Add(this);
            }
            manager.DataCarrierViewWindowRequired += Manager_DataCarrierViewWindowRequired;
            manager.WaitingFormRequired += Manager_WaitingFormRequired;
        }

        public CashDeskWindowManager Manager { get; private set; }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Manager.OnShown();
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            // Keys that a handler has already taken are not passed on, and neither is any key
            // while the manager is locked.
            if (!e.Handled && !Manager.IsLocked)
            {
                Manager.ProcessKeyPress(e);
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribed on close so the manager no longer calls into a closed form.
            Manager.DataCarrierViewWindowRequired -= Manager_DataCarrierViewWindowRequired;
            Manager.WaitingFormRequired -= Manager_WaitingFormRequired;
            base.OnFormClosed(e);
        }

        private void Manager_DataCarrierViewWindowRequired(object sender, DataCarrierViewWindowEventArgs e)
        {
            // The requested window opens as a modal window over this form.
            SecondaryWindowForm.ShowModal(this, new SecondaryWindowEventArgs(e.DataCarrierViewWindowManager));
        }

        private void Manager_WaitingFormRequired(object sender, WaitingFormEventArgs e)
        {
            e.Run();
        }
    }
}
