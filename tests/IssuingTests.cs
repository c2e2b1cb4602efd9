using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Torvozo.CashDeskApplication;
using Torvozo.CashDeskPresentationLayer;
using TorvoZo.Windows.Forms;
using Xunit;

namespace CashDesk.Tests
{
    /// <summary>
    /// The issuing jobs of the main pad's "More jobs" panel, run by the supervisor: a sale paid through the
    /// panel's issuing buttons, issuing paused while it runs, a sold line duplicated, the free-of-charge receipt.
    /// </summary>
    public class IssuingTests
    {
        // The sale's windows: payments paid in full, the steps of the additional data finished, the coding unit's
        // collect question retried, the stop of issuing given a reason, the invoice's addressee named and printed.
        private static bool Answer(Form form)
        {
            if (form.Text == "Payments")
            {
                Ui.Click(form, "Add payment");
                return Ui.Click(form, "OK");
            }
            if (form.Text == "Stop issuing caption")
            {
                Ui.TextBoxes(form)[0].Text = "paper jam";
                return Ui.Click(form, "Finish");
            }
            if (Ui.All(form).OfType<Label>().Any(l => l.Text == "Name"))
            {
                Ui.TextBoxes(form)[0].Text = "Maria Muster";
            }
            Ui.Click(form, "Print");
            return Ui.Click(form, "&Retry") || Ui.Click(form, "Finish all") || Ui.Click(form, "OK");
        }

        // Lets the program run (its timers, the windows it opens) until done or 20 seconds have passed.
        private static void WaitFor(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done() && DateTime.Now < end)
            {
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        private static bool Enabled(Form form, string button)
        {
            return Ui.All(form).OfType<Button>().Any(b => b.Visible && b.Enabled && b.Text == button);
        }

        // On the "More jobs" panel: a sale of the current line, paid through one of the panel's issuing buttons
        // (Reprint ticket, Recreate ticket and Stop issuing start the payment and the issuing alike).
        private static void SellFromThePanel(FormCashDesk desk, string button)
        {
            // as in a fresh start of the program: no operation of an earlier run counts as issued
            IssuingManager.BeforeNewTransaction();
            Ui.Click(desk, "Add");
            Assert.True(Enabled(desk, button));
            Ui.Click(desk, button);
        }

        [Fact]
        public void PauseIssuingWhileTicketsArePrintedClearsTheQueueWithTheReason()
        {
            using (TestData data = new TestData())
            {
                int cancelled = 0;
                HistoryTests.RunDesk("supervisor", "9876", Answer, desk =>
                {
                    Ui.Click(desk, "Barcode");
                    desk.Manager.ProcessKeyPress(new KeyPressEventArgs('5'));
                    SellFromThePanel(desk, "Reprint ticket");
                    WaitFor(() => Enabled(desk, "Pause issuing"));
                    Ui.Click(desk, "Pause issuing");
                    // The tickets not issued are taken back in the next sale.
                    WaitFor(() => (cancelled = Ui.All(desk).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>()
                        .Count(r => Convert.ToString(r.Cells[1].Value).StartsWith("Cancellation: Day pass"))) > 0
                        && System.Windows.Forms.Application.OpenForms.Cast<Form>().Count(f => f.Visible) == 1);
                }, "More jobs");

                Assert.Equal(1, cancelled);

                Assert.Contains("CashDrawer: open (transaction 1)", data.DeviceLog);
                Assert.Contains("CodingDevice: issuing paused", data.DeviceLog);
                Assert.Contains("CodingDevice: waiting queue cleared: paper jam", data.DeviceLog);
                Assert.InRange(data.DeviceLog.Split('\n').Count(l => l.Contains("print ticket 2")), 0, 4);
            }
        }

        [Fact]
        public void DuplicateLineIssuesADuplicateOfTheSelectedLine()
        {
            using (TestData data = new TestData())
            {
                HistoryTests.RunDesk("supervisor", "9876", Answer, desk =>
                {
                    SellFromThePanel(desk, "Recreate ticket");
                    WaitFor(() => data.DeviceLog.Contains("receipt of transaction 1"));
                    // The sold line is chosen, as a click on it does (again, once the list is shown anew after issuing).
                    WaitFor(() => (desk.Manager.SelectedOperation = desk.Manager.Operations[0]) != null && Enabled(desk, "Duplicate line"));
                    Ui.Click(desk, "Duplicate line");
                    WaitFor(() => data.DeviceLog.Contains("DUPLICATE"));
                }, "More jobs");

                // The stock's second keycard is defective: the duplicate goes on the third.
                Assert.Contains("CodingDevice: encode 01-0000-2003: Day pass, ", data.DeviceLog);
                Assert.Contains(" #2002 DUPLICATE", data.DeviceLog);
            }
        }

        [Fact]
        public void FreeReceiptPrintsTheLastSaleForTheAddressee()
        {
            using (TestData data = new TestData())
            {
                HistoryTests.RunDesk("supervisor", "9876", Answer, desk =>
                {
                    SellFromThePanel(desk, "Stop issuing");
                    WaitFor(() => Enabled(desk, "Free receipt"));
                    Ui.Click(desk, "Free receipt");
                }, "More jobs");

                string printed = File.ReadAllText(Directory.GetFiles(data.Folder, "print-*.txt").Single());
                Assert.Contains("To: Maria Muster", printed);
                Assert.Contains("Invoice total 73.00", printed);
            }
        }
    }
}
