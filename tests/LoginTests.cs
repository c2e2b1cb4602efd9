/*
 * Checks that a cashier login with a wrong password is refused: the refusal's message box is read
 * and confirmed, the login window is still visible after the attempt, and the manager ends with no
 * validated login.
 */
using System.Linq;
using System.Windows.Forms;
using Torvozo.CashDeskApplication;
using Torvozo.CashDeskPresentationLayer;
using TorvoZo.Windows.Forms;
using Xunit;

namespace CashDesk.Tests
{
    public class LoginTests
    {
        [Fact]
        public void WrongPasswordIsRefusedWithItsMessageAndTheWindowStaysOpen()
        {
            using (new TestData())
            using (Torvozo.CashDeskApplication.LoginWindowManager manager = new Torvozo.CashDeskApplication.LoginWindowManager(null, null, Torvozo.CashDeskApplication.LoginWindowManager.LoginWindowManagerUsageEnum.NormalLogin))
            using (FormLogin form = new FormLogin(manager))
            {
                string message = null;
                bool stillOpenAfterRefusal = false;
                using (Timer timer = Ui.Answer(window =>
                {
                    // Logging in only while no message has been read means that a later visit to
                    // the login window, once the message box's labels are captured, does not try
                    // again.
                    if (window is FormLogin && message == null)
                    {
                        Ui.LogIn(window, "cashier", "wrong");
                        // Visibility is read right after the attempt and before Close, so it shows
                        // whether the refusal kept the window open.
                        stillOpenAfterRefusal = window.Visible;
                        window.Close();
                        return true;
                    }
                    if (window is StandardMessageBox)
                    {
                        message = string.Join(" ", Ui.All(window).OfType<Label>().Select(l => l.Text));
                        return Ui.Click(window, "OK");
                    }
                    return false;
                }))
                {
                    // Application.Run returns only once the form closes, which the callback's
                    // Close brings about; the assertions run after that.
                    System.Windows.Forms.Application.Run(form);
                }

                Assert.Contains("The password is wrong.", message);
                Assert.True(stillOpenAfterRefusal);
                Assert.Null(manager.ValidatedLogin);
            }
        }
    }
}
