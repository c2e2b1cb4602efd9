/*
 * Runs the cash desk program with scripted answers to check how customers and orders get onto a
 * sale. Each test calls Session inside a TestData scope with a user, a list of main-pad buttons
 * and the texts to pick, then asserts on the label and button texts Session collected. Session
 * passes one callback to Ui.Answer, and that callback keeps its place in shared locals (step,
 * pickQueue, shown) from one call to the next. A second timer acts as a watchdog: after forty
 * seconds it closes every open form and records each one in the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Torvozo.CashDeskApplication;
using Torvozo.CashDeskPresentationLayer;
using Xunit;

namespace CashDesk.Tests
{
    public class CustomerTests
    {
        /// <summary>
        /// Logs user in, presses the main pad's buttons in turn, picks the row holding the next pick
        /// text in every list or pad window that opens (none left: Cancel), and returns what the main
        /// window shows afterwards (texts of its labels and enabled buttons).
        /// </summary>
        private static List<string> Session(string user, string[] presses, params string[] picks)
        {
            // Holds the main window's texts, taken once all presses are done, plus a "left open:"
            // entry for each form the watchdog had to close.
            List<string> shown = new List<string>();
            Queue<string> pickQueue = new Queue<string>(picks);
            // Index of the next entry in presses; it moves forward only on the cash desk window,
            // by one button per call, so every press gets its own round before the next one.
            int step = 0;
            // Deadline forty seconds ahead; once the watchdog fires it moves this to
            // DateTime.MaxValue, so it closes the forms only once.
            DateTime end = DateTime.Now.AddSeconds(40);
            using (Timer watchdog = new Timer { Interval = 1000, Enabled = true })
            using (Timer timer = Ui.Answer(form =>
            {
                if (form is FormLogin)
                {
                    // The user name "cashier" gets its own PIN, and any other user, such as
                    // "supervisor", gets the second one.
                    Ui.LogIn(form, user, user == "cashier" ? "1234" : "9876");
                    return true;
                }
                if (form is FormCashDesk)
                {
                    if (step < presses.Length)
                    {
                        // Returning false after a press leaves the main window unhandled, so the
                        // callback meets it again for the next press or for the final reading.
                        Ui.Click(form, presses[step++]);
                        return false;
                    }
                    // Labels are listed first, then visible enabled buttons in brackets, so a test
                    // can tell a button from a label with the same text: "[B2B list]" means that
                    // button was offered.
                    shown.AddRange(Ui.All(form).Where(c => c.Visible && c is Label).Select(c => c.Text));
                    shown.AddRange(Ui.All(form).Where(c => c.Visible && c.Enabled && c is ButtonBase).Select(c => "[" + c.Text + "]"));
                    // An open sale keeps the window: then it is cleared away.
                    form.Close();
                    if (form.Visible)
                    {
                        form.Dispose();
                    }
                    return true;
                }
                // A window counts as a list window when it holds a ListView or a ListBox; if it
                // holds both, the ListView is used.
                ListView view = Ui.All(form).OfType<ListView>().FirstOrDefault();
                ListBox box = Ui.All(form).OfType<ListBox>().FirstOrDefault();
                if (view != null || box != null)
                {
                    if (pickQueue.Count == 0)
                    {
                        return Ui.Click(form, "Cancel");
                    }
                    string pick = pickQueue.Dequeue();
                    if (view != null)
                    {
                        // Every item whose text contains the pick is selected and every other item
                        // is cleared, so a short pick such as "Maria" can select several rows.
                        foreach (ListViewItem item in view.Items)
                        {
                            item.Selected = item.Text.Contains(pick);
                        }
                    }
                    else
                    {
                        // FindIndex returns -1 when no row matches, which leaves the box with
                        // nothing selected before OK is pressed.
                        box.SelectedIndex = box.Items.Cast<object>().ToList().FindIndex(i => box.GetItemText(i).Contains(pick));
                    }
                }
                // List windows reach this line after their pick. Every window is closed with OK,
                // or else Exit, and counts as unhandled (false) when it offers neither.
                return Ui.Click(form, "OK") || Ui.Click(form, "Exit");
            }))
            {
                // A window left open (a step that did not close it) ends the session.
                watchdog.Tick += delegate
                {
                    if (DateTime.Now > end)
                    {
                        end = DateTime.MaxValue;
                        // OpenForms is copied before anything is closed, because closing a form
                        // changes the collection; the reversed order closes the newest forms
                        // first.
                        foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Reverse().ToList())
                        {
                            shown.Add("left open: " + form.Text);
                            form.Close();
                        }
                    }
                };
                // Runs the whole program on this thread; Session returns only after this call
                // comes back, with everything collected by then.
                CashDeskLoader.MyInstance.RunApplication();
            }
            return shown;
        }

        [Fact]
        public void PrivateCustomerChosenInThePadIsShownOnTheSaleLine()
        {
            using (new TestData())
            {
                Assert.Contains("Maria Muster", Session("cashier", new[] { "Private customer" }, "Maria"));
            }
        }

        [Fact]
        public void SecondPressOnPrivateCustomerTakesTheCustomerOffTheSale()
        {
            using (new TestData())
            {
                // Only one pick is given, so any list window the second press opens finds no pick
                // left and is cancelled.
                Assert.DoesNotContain("Maria Muster", Session("cashier", new[] { "Private customer", "Private customer" }, "Maria"));
            }
        }

        [Fact]
        public void FastCustomerWindowPutsTheCustomerOfTheChosenFamilyOnTheSaleLine()
        {
            using (new TestData())
            {
                Assert.Contains("Jean Dupont", Session("cashier", new[] { "Fast customer" }, "Jean Dupont"));
            }
        }

        [Fact]
        public void OrderChosenInThePadBringsItsLinesIntoTheSale()
        {
            using (new TestData())
            {
                List<string> shown = Session("cashier", new[] { "Orders" }, "Muster week");
                Assert.Contains("Muster week", shown);
                // Both the order's name and its total must appear on the main window.
                Assert.Contains("217.00 CHF", shown);
            }
        }

        [Fact]
        public void ShiftTurnoverLeavesOutACapturedOrderNotYetPaid()
        {
            using (new TestData())
            {
                List<string> shown = Session("supervisor", new[] { "Orders" }, "Muster week");
                Assert.Contains("217.00 CHF", shown);
                // The sale shows the order's 217.00 while the shift turnover label must still end
                // in 0.00, so a loaded order that has not been paid adds nothing to the turnover.
                Assert.Contains(shown, s => s.StartsWith("Shift turnover") && s.EndsWith(" 0.00 CHF"));
            }
        }

        [Fact]
        public void PayOnACapturedOrderStoresItsLinesInTheOrderAndReturnsToTheOrderList()
        {
            using (new TestData())
            {
                // Pay ends the capture and shows the order list again (no pick left: Cancel).
                List<string> shown = Session("supervisor", new[] { "Orders", "Pay" }, "Muster week");

                // After Pay, neither the order's name nor its total may remain on the main window.
                Assert.DoesNotContain("Muster week", shown);
                Assert.DoesNotContain("217.00 CHF", shown);
                // Read from CashDeskStandIns.DataStore: the first order must still be Open and
                // hold two lines, and no product operation may have been booked.
                System.Xml.Linq.XElement order = CashDeskStandIns.DataStore.Items("Orders").First();
                Assert.Equal("Open", (string)order.Attribute("Status"));
                Assert.Equal(2, order.Elements("Line").Count());
                Assert.Empty(CashDeskStandIns.DataStore.Items("ProductOperations"));
            }
        }

        [Fact]
        public void BusinessCustomerChosenFromTheListGoesWithTheSale()
        {
            using (new TestData())
            {
                List<string> shown = Session("supervisor", new[] { "B2B list" }, "Alpine");
                Assert.Contains(shown, s => s.Contains("Alpine Travel Ltd"));
            }
        }

        [Fact]
        public void BusinessCustomerChosenInThePadGoesWithTheSale()
        {
            using (new TestData())
            {
                List<string> shown = Session("supervisor", new[] { "B2B customer" }, "Hotel");
                Assert.Contains(shown, s => s.Contains("Hotel Bellevue"));
            }
        }

        [Fact]
        public void CashierWithoutTheB2BUserRightCannotChooseABusinessCustomer()
        {
            using (new TestData())
            {
                // With no presses and no picks, the main window is read at once; the bracketed
                // text checks that no visible, enabled B2B list button is offered.
                Assert.DoesNotContain("[B2B list]", Session("cashier", new string[0]));
            }
        }
    }
}
