/*
 * Tests the reports side of the desk. Two tests run the whole application with a callback that
 * logs in as a reports or administration user and chooses a shift. Two drive a
 * ReportsWindowManager directly on a shift holding a sale made through HistoryTests.
 * ClosedShiftWithASale prepares a closed shift with a 124.00 sale. Inside tells whether a control
 * lies wholly within a window's client area. Printed and ViewerText collect the printed files and
 * the viewer's text boxes for the asserts. Every test runs inside a TestData scope, whose folder
 * Printed reads.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Torvozo.CashDeskApplication;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using TorvoZo.Windows.Forms;
using Xunit;
using LoginView = Torvozo.CashDeskServices.LoginView;
using ReportsWindowManager = Torvozo.CashDeskApplication.ReportsWindowManager;

namespace CashDesk.Tests
{
    /// <summary>
    /// Tests of the reports window and of the logins that lead to a chosen shift.
    /// </summary>
    public class ReportsTests
    {
        /// <summary>A closed shift of the cashier with one finished sale of two day passes.</summary>
        private static ShiftView ClosedShiftWithASale()
        {
            // The 124m sale is the figure the transactions report test later looks for as 124.00.
            LoginView cashier = HistoryTests.Login();
            ShiftView shift = HistoryTests.OpenShift(cashier);
            HistoryTests.Sale(cashier, shift, "1", 2, "1", 124m);
            // CloseShift's Value must be true; otherwise the reports tests would start from a
            // shift that is still open.
            Assert.True(ShiftServiceManager.MyInstance.CloseShift(cashier, shift).Value);
            return shift;
        }

        private static bool LogIn(Form form, string user, string password)
        {
            // Always returns true, so the callback treats the login window as handled.
            Ui.LogIn(form, user, password);
            return true;
        }

        /// <summary>The control lies inside the client area of the window (or of the control holding it).</summary>
        internal static bool Inside(Control control, Control window)
        {
            // The control's client rectangle is mapped to the screen, then into the window's
            // client coordinates, and must be wholly contained. A button whose bottom edge sits 4
            // pixels below the client area fails.
            return window.ClientRectangle.Contains(window.RectangleToClient(control.RectangleToScreen(control.ClientRectangle)));
        }

        /// <summary>What was printed into the test's print folder.</summary>
        internal static string Printed(TestData data)
        {
            // Every file in the folder except .xml and .log files counts as printed output. The
            // files are joined with newlines in the order GetFiles returns them.
            return string.Join("\n", Directory.GetFiles(data.Folder).Where(f => !f.EndsWith(".xml") && !f.EndsWith(".log")).Select(File.ReadAllText));
        }

        private static string ViewerText(Control window)
        {
            // Joins the text of every TextBox in the window, one per line, as the report viewer
            // shows it.
            return string.Join("\n", Ui.All(window).OfType<TextBox>().Select(t => t.Text));
        }

        [Fact]
        public void ReportsLoginChoosesAClosedShiftAndReadsItsTransactionsReport()
        {
            using (new TestData())
            {
                ShiftView closed = ClosedShiftWithASale();
                // Counts how often the shift choice window appears; the test expects exactly two
                // showings.
                int shiftChoices = 0;
                string report = null;
                bool backInside = false;
                using (Ui.Answer(form =>
                {
                    if (form is FormLogin)
                    {
                        return LogIn(form, "accountant", "5555");
                    }
                    if (form is FormSelectShift)
                    {
                        // The second time (after the reports window) the choice is left.
                        return Ui.Click(form, ++shiftChoices == 1 ? "OK" : "Cancel");
                    }
                    if (form is FormReports)
                    {
                        // Checked before anything is clicked, so the Back button must fit the
                        // reports window as it first opens.
                        backInside = Inside(Ui.All(form).OfType<Button>().Single(b => b.Text == "Back"), form);
                        Ui.Click(form, "Transactions");
                        report = ViewerText(form);
                        // The callback closes the reports window itself rather than through a
                        // button. Per the comment above, the shift choice is then met a second
                        // time.
                        form.Close();
                        return true;
                    }
                    return Ui.Click(form, "OK");
                }))
                {
                    // The asserts below rely on the values the callback set during this call.
                    CashDeskLoader.MyInstance.RunApplication();
                }

                Assert.True(backInside);
                Assert.Equal(2, shiftChoices);
                Assert.True(report.Contains("124.00"), report);
                // Reading the report must not change the shift: its status is still Closed.
                Assert.Equal(ShiftStatusEnum.Closed, ShiftServiceManager.MyInstance.GetShift(null, closed.Id).Status);
            }
        }

        [Fact]
        public void AdministrationLoginWorksInTheShiftItChose()
        {
            using (new TestData())
            {
                ShiftView closed = ClosedShiftWithASale();
                string shiftShown = null;
                using (Ui.Answer(form =>
                {
                    if (form is FormLogin)
                    {
                        return LogIn(form, "admin", "7777");
                    }
                    if (form is FormSelectShift)
                    {
                        // shiftShown doubles as the state. It is null until the desk has been
                        // read, so the first choice confirms and any later one cancels.
                        return Ui.Click(form, shiftShown == null ? "OK" : "Cancel");
                    }
                    if (form is FormCashDesk)
                    {
                        // All label texts are joined so the chosen shift's StringRepresentation
                        // can be found among them.
                        shiftShown = string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text));
                        // Application.Exit closes the windows and ends the message loops once the
                        // desk has been read.
                        System.Windows.Forms.Application.Exit();
                        return true;
                    }
                    // OK is tried first; Exit is tried only when that call returns false.
                    return Ui.Click(form, "OK") || Ui.Click(form, "Exit");
                }))
                {
                    CashDeskLoader.MyInstance.RunApplication();
                }

                Assert.Contains(closed.StringRepresentation, shiftShown);
            }
        }

        [Fact]
        public void SoldProductsReportIsPrintedForTheShift()
        {
            using (TestData data = new TestData())
            {
                LoginView login = HistoryTests.Login();
                ShiftView shift = HistoryTests.OpenShift(login);
                HistoryTests.Sale(login, shift, "2", 3, "1", 135m);
                // Context gets the login and the shift, with its two other arguments null.
                using (ReportsWindowManager manager = new ReportsWindowManager(new Context(login, shift, null, null), Torvozo.Services.ReportTypeEnum.All))
                {
                    string filters = null;
                    HistoryTests.Show(manager, form =>
                    {
                        // The manager's own window is recognised by its title. Any other window
                        // the callback meets has its labels kept, and the test expects "Period"
                        // among them.
                        if (form.Text == manager.TitleText)
                        {
                            Ui.Click(form, "Sold products");
                            Ui.Click(form, "Print");
                            return Ui.Click(form, "OK");
                        }
                        filters = string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text));
                        return Ui.Click(form, "OK");
                    });

                    Assert.Contains("Period", filters);
                    string printed = Printed(data);
                    // Three units sold for 135m, 45.00 each; the product name and the total must
                    // both appear in the printed files.
                    Assert.Contains("Afternoon pass", printed);
                    Assert.Contains("135.00", printed);
                }
            }
        }

        [Fact]
        public void PaymentsReportIsShownWholeAndPrintedFromItsPrintButton()
        {
            using (TestData data = new TestData())
            {
                LoginView login = HistoryTests.Login();
                ShiftView shift = HistoryTests.OpenShift(login);
                HistoryTests.Sale(login, shift, "1", 2, "1", 124m);
                using (ReportsWindowManager manager = new ReportsWindowManager(new Context(login, shift, null, null), Torvozo.Services.ReportTypeEnum.All))
                {
                    bool printInside = false;
                    string[] cut = null;
                    HistoryTests.Show(manager, form =>
                    {
                        Ui.Click(form, "Payments");
                        // The page is the one text box holding 124.00; Single throws if none or
                        // several do.
                        TextBox page = Ui.All(form).OfType<TextBox>().Single(t => t.Text.Contains("124.00"));
                        // A line measured wider than the box's client width in its font would be
                        // cut off, and the test expects none.
                        cut = page.Lines.Where(l => TextRenderer.MeasureText(l, page.Font).Width > page.ClientSize.Width).ToArray();
                        Button print = Ui.All(form).OfType<Button>().Single(b => b.Text == "Print");
                        printInside = Inside(print, form);
                        // The button found above is clicked directly, after Inside has checked
                        // that it lies within the window.
                        print.PerformClick();
                        return Ui.Click(form, "OK");
                    });

                    Assert.Empty(cut);
                    Assert.True(printInside);
                    string printed = Printed(data);
                    // The spacing is part of the expected text, so the report's fixed-width column
                    // layout is checked as well.
                    Assert.Contains("Cash                     1 x          124.00", printed);
                }
            }
        }
    }
}
