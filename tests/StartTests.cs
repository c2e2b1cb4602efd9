using System.Linq;
using System.Windows.Forms;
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
                    CashDeskLoader.MyInstance.RunApplication();
                }

                Assert.True(cashDeskShown);
                ShiftView shift = ShiftServiceManager.MyInstance.GetShifts(null).Single();
                Assert.Equal(ShiftStatusEnum.Open, shift.Status);
            }
        }
    }
}
