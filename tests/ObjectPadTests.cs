/*
 * Exercises the desk's object lists and pads, its letters, its customer searches and order closing
 * by logging in, pressing main-window buttons and answering each list window from a queue of
 * picks. Press collects what every list shows, the main window's labels at the end and the
 * messages that Run returns, and the tests assert on those strings. Letter tests point the e-mail
 * configuration at a local SmtpListener through SetSmtpPort and check what it received. Other
 * tests read the saved data or the device log instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Timer = System.Windows.Forms.Timer;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using Xunit;

namespace CashDesk.Tests
{
    /// <summary>The lists and object pads of the desk's objects, the letters, the searches and closing orders.</summary>
    public class ObjectPadTests
    {
        /// <summary>
        /// Logs user in and presses the buttons in turn on the main window. Each list or pad window that opens is
        /// written down ("title: row, *selected row, ...") and answered: the row of the next pick is chosen and OK
        /// pressed (none left: Cancel); a pick "?text=row" first types text into the pad's filter. Returns those
        /// windows, the message boxes, and what the main window shows at the end (its labels).
        /// </summary>
        private static List<string> Press(string user, string[] buttons, params string[] picks)
        {
            // Entries come in this order: list windows as they are answered, the main labels once
            // all buttons are pressed, then the list that Run returns.
            List<string> shown = new List<string>();
            Queue<string> pickQueue = new Queue<string>(picks);
            shown.AddRange(SupervisorDesk.Run(form =>
            {
                foreach (string button in buttons)
                {
                    SupervisorDesk.Press(form, button);
                }
                // Only visible labels are taken, after the last button, so they show the main
                // window's final state, such as the customer on the sale line.
                shown.AddRange(Ui.All(form).Where(c => c.Visible && c is Label).Select(c => c.Text));
            }, form =>
            {
                // Any window offering "&Yes" is confirmed before list handling, so confirmations
                // never consume a pick.
                if (Ui.Click(form, "&Yes"))
                {
                    return true;
                }
                // A form with neither a ListView nor a ListBox returns false and is not answered
                // here.
                ListView view = Ui.All(form).OfType<ListView>().FirstOrDefault();
                ListBox box = Ui.All(form).OfType<ListBox>().FirstOrDefault();
                if (view == null && box == null)
                {
                    return false;
                }
                // ListView rows are named by their second column (SubItems[1]) and ListBox rows by
                // GetItemText; the selected row gets a "*" prefix, as in "Printers: Ticket printer
                // valley station, *Receipt printer summit station".
                List<string> rows = view != null
                    ? view.Items.Cast<ListViewItem>().Select(i => (i.Selected ? "*" : string.Empty) + i.SubItems[1].Text).ToList()
                    : box.Items.Cast<object>().Select((i, n) => (n == box.SelectedIndex ? "*" : string.Empty) + box.GetItemText(i)).ToList();
                shown.Add(form.Text + ": " + string.Join(", ", rows));
                // Every list window uses up one pick; with none left it is cancelled after being
                // recorded, which is how a test reads a list's current selection without changing
                // it.
                if (pickQueue.Count == 0)
                {
                    return Ui.Click(form, "Cancel");
                }
                string pick = pickQueue.Dequeue();
                // The filter is the first text box, and it is looked up only for ListView windows.
                TextBox filter = view != null ? Ui.TextBoxes(form).FirstOrDefault() : null;
                if (pick.StartsWith("?"))
                {
                    // a search "?text=row": the text typed into the pad's filter, then the row chosen (none: Cancel)
                    string[] search = pick.Substring(1).Split('=');
                    filter.Text = search[0];
                    // The rows are read again after the filter text is set, without selection
                    // marks; "?zzz" gives "Private customers for zzz: " with nothing after the
                    // colon.
                    shown.Add(form.Text + " for " + search[0] + ": " + string.Join(", ", view.Items.Cast<ListViewItem>().Select(i => i.SubItems[1].Text)));
                    // A pick with no "=", such as "?zzz", only records the filtered rows and
                    // cancels.
                    if (search.Length == 1)
                    {
                        return Ui.Click(form, "Cancel");
                    }
                    pick = search[1];
                }
                if (view != null)
                {
                    foreach (ListViewItem item in view.Items)
                    {
                        // Each item's selection is set from whether its name matches, so any
                        // earlier selection is cleared.
                        item.Selected = item.SubItems[1].Text == pick;
                    }
                }
                else
                {
                    // FindIndex gives -1 when no row matches, which leaves the ListBox with
                    // nothing selected.
                    box.SelectedIndex = box.Items.Cast<object>().ToList().FindIndex(i => box.GetItemText(i) == pick);
                }
                Ui.Click(form, "OK");
                // A window that refused its OK stays open: it is then cancelled.
                Timer later = new Timer { Interval = 1000, Enabled = true };
                // The timer disposes itself on its first tick, so it fires only once; IsDisposed
                // is checked first because the form may be gone by then.
                later.Tick += delegate
                {
                    later.Dispose();
                    if (!form.IsDisposed && form.Visible)
                    {
                        Ui.Click(form, "Cancel");
                    }
                };
                return true;
            }, user, user == "cashier" ? "1234" : "9876"));
            return shown;
        }

        internal static void SetSmtpPort(int port)
        {
            EMailConfigurationView configuration = EMailServiceManager.MyInstance.GetEMailConfiguration();
            configuration.SMTPServerAddress = "127.0.0.1";
            configuration.SMTPPortNumber = port;
            Assert.True(EMailServiceManager.MyInstance.SetEMailConfiguration(configuration).Value);
        }

        [Fact]
        public void PrinterChosenFromItsListIsTheOneTheListShowsChosenNextTime()
        {
            using (new TestData())
            {
                // The list is opened twice: the first visit picks the receipt printer, and the
                // second, with no pick left, is recorded with its star and cancelled.
                List<string> shown = Press("cashier", new[] { "Objects", "Printer list", "Printer list" }, "Receipt printer summit station");

                Assert.Contains("Printers: Ticket printer valley station, Receipt printer summit station", shown);
                Assert.Contains("Printers: Ticket printer valley station, *Receipt printer summit station", shown);
            }
        }

        [Fact]
        public void ZonePressedOnTheZonesPadIsTheOneTheZoneListShowsChosen()
        {
            using (new TestData())
            {
                // "Summit zone" is a button on the zones pad; with no picks the zone list is only
                // recorded and cancelled.
                List<string> shown = Press("cashier", new[] { "Objects", "Zones", "Summit zone", "Objects", "Zone list" });

                Assert.Contains("Zones: Valley zone, *Summit zone", shown);
            }
        }

        [Fact]
        public void FareClassChosenInItsObjectPadIsTheOneTheFareClassListShowsChosen()
        {
            using (new TestData())
            {
                // The one pick goes to the fare class view's list; the fare class list opened
                // after it is then recorded and cancelled.
                List<string> shown = Press("cashier", new[] { "Objects", "Fare class view", "Fare class list" }, "Second class");

                Assert.Contains("Fare classes: First class, Second class", shown);
                Assert.Contains("Fare classes: First class, *Second class", shown);
            }
        }

        [Fact]
        public void VendorSelectedByItsButtonIsTheOneTheVendorListShowsChosen()
        {
            using (new TestData())
            {
                // The vendor is set by a button press alone, so the vendor list is only read.
                List<string> shown = Press("cashier", new[] { "Objects", "Choose vendor", "Vendor list" });

                Assert.Contains("Ticket vendors: *Tourist office Zermatt, Hotel Bellevue reception", shown);
            }
        }

        [Fact]
        public void BusinessCustomerPressedOnThePreferencePadGoesWithTheSale()
        {
            using (new TestData())
            {
                // No list window is expected, so the check is on the main window's labels, matched
                // by their start.
                List<string> shown = Press("cashier", new[] { "Objects", "B2B preference", "Hotel Bellevue" });

                Assert.Contains(shown, s => s.StartsWith("Hotel Bellevue"));
            }
        }

        [Fact]
        public void PrivateCustomerSearchWithoutMatchShowsAnEmptyListAndAMatchGoesOnTheSaleLine()
        {
            using (new TestData())
            {
                // The first search finds nothing and is cancelled; the second picks Lena Muster,
                // who must then show as a main-window label of exactly that text.
                List<string> shown = Press("cashier", new[] { "Objects", "Search private", "Search private" }, "?zzz", "?Lena=Lena Muster");

                Assert.Contains("Private customers for zzz: ", shown);
                Assert.Contains("Private customers for Lena: Lena Muster", shown);
                Assert.Contains("Lena Muster", shown);
            }
        }

        [Fact]
        public void BusinessCustomerFoundBySearchGoesWithTheSale()
        {
            using (new TestData())
            {
                // Only one button is pressed, and its search window types "Snow" and then picks
                // the matching customer.
                List<string> shown = Press("cashier", new[] { "Objects", "Search B2B" }, "?Snow=Snow School Zermatt");

                Assert.Contains("Business customers for Snow: Snow School Zermatt", shown);
                Assert.Contains(shown, s => s.StartsWith("Snow School Zermatt"));
            }
        }

        [Fact]
        public void LetterChosenIsMailedToThePrivateCustomerOfTheSale()
        {
            using (new TestData())
            using (SmtpListener smtp = new SmtpListener())
            {
                SetSmtpPort(smtp.Port);
                // "Choose customer" puts a private customer on the sale before the letter is
                // chosen, so the letter has an address to go to.
                List<string> shown = Press("cashier", new[] { "Objects", "Choose customer", "Letters" }, "Season opening");

                Assert.Contains("Letters: Welcome, Season opening", shown);
                Assert.Contains(shown, s => s.Contains("The letter was sent to maria.muster@example.org."));
                // The SMTP envelope line proves that the mail reached the listener, not only that
                // the desk reported it.
                Assert.Contains("RCPT TO:<maria.muster@example.org>", smtp.Received);
                Assert.Contains("Subject: The season opens on 5 December", smtp.Received);
            }
        }

        [Fact]
        public void LetterWithoutAPrivateCustomerOnTheSaleIsNotSent()
        {
            using (new TestData())
            using (SmtpListener smtp = new SmtpListener())
            {
                SetSmtpPort(smtp.Port);
                // No customer is put on the sale, so the refusal message is expected and nothing
                // may reach the listener.
                List<string> shown = Press("cashier", new[] { "Objects", "Manual letter" }, "Welcome");

                Assert.Contains(shown, s => s.Contains("There is no private customer with an e-mail address to write to."));
                Assert.DoesNotContain("RCPT TO", smtp.Received);
            }
        }

        [Fact]
        public void MailingListMailsItsLetterToEachOfItsCustomers()
        {
            using (new TestData())
            using (SmtpListener smtp = new SmtpListener())
            {
                SetSmtpPort(smtp.Port);
                // The list's letter must go to both of its customers in one run, each with its own
                // RCPT line.
                List<string> shown = Press("cashier", new[] { "Objects", "Mailing list" }, "Season pass holders");

                Assert.Contains("Mailing lists: Season pass holders, Family Muster", shown);
                Assert.Contains(shown, s => s.Contains("The letter was sent to maria.muster@example.org, jean.dupont@example.org."));
                Assert.Contains("RCPT TO:<jean.dupont@example.org>", smtp.Received);
            }
        }

        [Fact]
        public void PreferenceSheetSavesTheProductionDeadline()
        {
            using (TestData data = new TestData())
            {
                SupervisorDesk.Run(form =>
                {
                    SupervisorDesk.Press(form, "More jobs");
                    SupervisorDesk.Press(form, "Preference sheet");
                }, form =>
                {
                    // The deadline control is found by its current value of 90; forms without such
                    // a control return false.
                    NumericUpDown deadline = Ui.All(form).OfType<NumericUpDown>().FirstOrDefault(n => n.Value == 90);
                    if (deadline == null)
                    {
                        return false;
                    }
                    deadline.Value = 120;
                    return Ui.Click(form, "OK");
                });

                // The saved data must carry the new value 120 as an attribute.
                Assert.Contains("DeadlineBeforeProductionInMinutes=\"120\"", SupervisorDesk.Data(data));
            }
        }

        [Fact]
        public void ClosingOrdersIssuesTheirTicketsAndMailsEachLetterOnce()
        {
            using (TestData data = new TestData())
            using (SmtpListener smtp = new SmtpListener())
            {
                SetSmtpPort(smtp.Port);
                // Counts the Subject lines of an order's letter; it serves as the wait condition
                // and, in the assertions, requires exactly one letter per order.
                Func<string, int> letters = subject => smtp.Received.Split('\n').Count(l => l.StartsWith("Subject: Your order " + subject));
                List<string> messages = SupervisorDesk.Run(form =>
                {
                    SupervisorDesk.Press(form, "More jobs");
                    SupervisorDesk.Press(form, "Close orders");
                    // the orders are produced one after the other while the desk runs; the last letters then follow
                    DateTime end = DateTime.Now.AddSeconds(60);
                    // Waits up to 60 seconds for the Dupont letter, pumping messages with DoEvents
                    // so the desk keeps working meanwhile.
                    while (DateTime.Now < end && letters("Afternoon Dupont") == 0)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    }
                    end = DateTime.Now.AddSeconds(30);
                    // Then waits up to 30 more seconds until three Afternoon pass ticket prints
                    // are logged, the count asserted below.
                    while (DateTime.Now < end && data.DeviceLog.Split('\n').Count(l => l.Contains("print ticket") && l.Contains("Afternoon pass")) < 3)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    }
                }, form => Ui.Click(form, "&Yes"), "cashier", "1234");

                Assert.Contains(messages, m => m.Contains("Orders close"));
                // Both orders with Id 4 and Id 5 must end with the status Closed.
                Assert.Equal(new[] { "Closed", "Closed" }, XDocument.Load(System.IO.Path.Combine(data.Folder, "data.xml")).Descendants("Order")
                    .Where(o => (string)o.Attribute("Id") == "4" || (string)o.Attribute("Id") == "5").Select(o => (string)o.Attribute("Status")));
                Assert.Equal(3, data.DeviceLog.Split('\n').Count(l => l.Contains("print ticket") && l.Contains("Afternoon pass")));
                Assert.Contains(messages, m => m.Contains("The letter for the order Afternoon Dupont was sent to jean.dupont@example.org."));
                Assert.Equal(1, letters("Afternoon Muster"));
                Assert.Equal(1, letters("Afternoon Dupont"));
            }
        }
    }
}
