/*
 * Start-up tests that run the whole cash desk application inside seeded test data and drive its
 * windows through a callback passed to Ui.Answer. Each test closes the cash desk window as soon as
 * it appears, which lets RunApplication return. The test then checks what the start left behind:
 * an open shift, or a line in the device log.
 */
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Torvozo.CashDeskApplication;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Xunit;

namespace CashDesk.Tests
{
    public class StartTests
    {
        [Fact]
        public void SeedCashierLogsInAndGetsAnOpenShiftInTheCashDeskWindow()
        {
            using (new TestData())
            {
                bool cashDeskShown = false;
                // Any form other than login or cash desk is answered by clicking Exit, so an
                // unexpected dialog cannot stall the run.
                using (Timer timer = Ui.Answer(form =>
                {
                    if (form is FormLogin)
                    {
                        Ui.LogIn(form, "cashier", "1234");
                        return true;
                    }
                    if (form is FormCashDesk)
                    {
                        cashDeskShown = true;
                        form.Close();
                        return true;
                    }
                    return Ui.Click(form, "Exit");
                }))
                {
                    // This call blocks until the cash desk form is closed inside the callback. The
                    // timer is disposed only after that.
                    CashDeskLoader.MyInstance.RunApplication();
                }

                Assert.True(cashDeskShown);
                // Single throws unless exactly one shift exists, so this also checks that logging
                // in opened one shift and no more.
                ShiftView shift = ShiftServiceManager.MyInstance.GetShifts(null).Single();
                Assert.Equal(ShiftStatusEnum.Open, shift.Status);
            }
        }

        [Fact]
        public void VkisLoginInitialisesThePaymentTerminalOnItsChannel()
        {
            using (TestData data = new TestData())
            {
                // the automatic logon of the cashier in the mode Vkis, as the README says
                CashDeskStandIns.DataStore.Section("AutoLogon").ReplaceAttributes(new XAttribute("Enabled", "true"), new XAttribute("LoginMode", "Vkis"),
                    new XAttribute("SaleProfileId", "1"), new XAttribute("SaleProfilePassword", "4321"), new XAttribute("UserId", "1"), new XAttribute("UserPassword", "1234"));
                bool cashDeskShown = false;
                using (Timer timer = Ui.Answer(form =>
                {
                    if (form is FormCashDesk)
                    {
                        cashDeskShown = true;
                        form.Close();
                        return true;
                    }
                    // without the mode the login window comes: Cancel ends the start
                    return Ui.Click(form, "Exit") || Ui.Click(form, "Cancel");
                }))
                {
                    // This call returns only after the callback has closed the cash desk window or
                    // cancelled the login window.
                    CashDeskLoader.MyInstance.RunApplication();
                }

                Assert.True(cashDeskShown);
                Assert.Contains("PaymentTerminal: initialize channel=COM3 device=PT-01", data.DeviceLog);
            }
        }
    }
}
