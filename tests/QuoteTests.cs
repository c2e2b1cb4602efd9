/*
 * Runs the supervisor's quote workflow from start to finish. CaptureAndPay drives the desk through
 * Orders, Pay and any further buttons, while a window callback records each window as one line of
 * text and answers it. The tests then check those lines against data.xml and the print files in
 * the TestData folder. The callback's captured flag persists across calls, so the Orders pad gets
 * the quote only the first time it is shown. Quote and Printout read the folder back, so each test
 * keeps its TestData alive until its asserts are done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using TorvoZo.Windows.Forms;
using Xunit;

namespace CashDesk.Tests
{
    /// <summary>A quote captured from the Orders pad, and its invoice mailed or printed when its capture ends.</summary>
    public class QuoteTests
    {
        /// <summary>
        /// The supervisor captures the quote from the Orders pad and ends its capture with Pay. Each window met is written
        /// down ("title: texts | rows", the chosen row starred) and answered: the quote's row of the pad chosen (the pad
        /// shown again: Cancel), the choice's row of the mail-or-print window (null: Cancel), the e-mail window sent, the
        /// invoice printed, a question answered Yes (the closing of orders: Cancel). Then the buttons afterwards are
        /// pressed. Returns those windows, the message boxes and the main window's texts while capturing ("Main: ...")
        /// and after those buttons ("After: ...").
        /// </summary>
        private static List<string> CaptureAndPay(string quote, string choice, params string[] afterwards)
        {
            // Run's own result is appended only after Run returns, so its entries follow
            // everything the two callbacks added while it ran.
            List<string> shown = new List<string>();
            // Set the first time the pad is met, so any later showing of the pad is cancelled
            // instead of choosing the quote again; the close-orders test depends on this.
            bool captured = false;
            shown.AddRange(SupervisorDesk.Run(form =>
            {
                SupervisorDesk.Press(form, "Orders");
                shown.Add("Main: " + SupervisorDesk.Texts(form));
                SupervisorDesk.Press(form, "Pay");
                SupervisorDesk.Press(form, afterwards);
                shown.Add("After: " + SupervisorDesk.Texts(form));
            }, form =>
            {
                if (!(form is SecondaryWindowForm))
                {
                    // The ampersand in "&Yes" is the access-key marker kept in the button's Text,
                    // so the text is given as set, not as displayed.
                    return Ui.Click(form, SupervisorDesk.Texts(form).Contains("Orders close") ? "Cancel" : "&Yes");
                }
                // Only the first ListView and the first ListBox count. A window with neither
                // writes an empty row list after the bar.
                ListView pad = Ui.All(form).OfType<ListView>().FirstOrDefault();
                ListBox box = Ui.All(form).OfType<ListBox>().FirstOrDefault();
                // Pad rows give each item's Text only. List rows go through GetItemText so the
                // displayed text is used, and the selected row gets a star, e.g. "*Print only"
                // when index 1 is preselected.
                IEnumerable<string> rows = pad != null ? pad.Items.Cast<ListViewItem>().Select(i => i.Text)
                    : box != null ? box.Items.Cast<object>().Select((i, n) => (n == box.SelectedIndex ? "*" : string.Empty) + box.GetItemText(i))
                    : new string[0];
                // An entry reads like "Mail or print: Enter or check the mail or print. | Send by
                // mail, *Print only", which the first test matches exactly.
                shown.Add(form.Text + ": " + SupervisorDesk.Texts(form) + " | " + string.Join(", ", rows));
                if (pad != null)
                {
                    if (captured)
                    {
                        return Ui.Click(form, "Cancel");
                    }
                    captured = true;
                    // Every item is assigned, not just the match, so a row the pad had preselected
                    // is cleared. A quote text matching nothing leaves no row selected when OK is
                    // pressed.
                    foreach (ListViewItem item in pad.Items)
                    {
                        item.Selected = item.Text == quote;
                    }
                }
                else if (form.Text == "Mail or print")
                {
                    if (choice == null)
                    {
                        return Ui.Click(form, "Cancel");
                    }
                    // FindIndex gives -1 when no item's text equals choice, and a SelectedIndex of
                    // -1 clears the list's selection before OK.
                    box.SelectedIndex = box.Items.Cast<object>().ToList().FindIndex(i => box.GetItemText(i) == choice);
                }
                else if (form.Text == "Invoice")
                {
                    // Print is pressed first, and control then falls through to OK, so the invoice
                    // window is both printed and confirmed.
                    Ui.Click(form, "Print");
                }
                // Every window not returned from above is confirmed with OK: the pad with its
                // quote chosen, the mail-or-print window with its choice, and the e-mail and
                // invoice windows.
                return Ui.Click(form, "OK");
            }));
            return shown;
        }

        private static XElement Quote(TestData data, string id)
        {
            // data.xml is reloaded on every call, so it shows what the desk stored. Single throws
            // when no Order, or more than one, has that Id.
            return XDocument.Load(Path.Combine(data.Folder, "data.xml")).Descendants("Order").Single(o => (string)o.Attribute("Id") == id);
        }

        private static string Printout(TestData data)
        {
            // Files are joined in the order Directory.GetFiles returns them, with no separator.
            return string.Concat(Directory.GetFiles(data.Folder, "print-*.txt").Select(File.ReadAllText));
        }

        [Fact]
        public void QuoteCapturedFromTheOrdersPadKeepsTheSaleLinesWhenItsCaptureEnds()
        {
            using (TestData data = new TestData())
            {
                // A null choice cancels the mail-or-print window, so the asserts expect no print
                // file.
                List<string> shown = CaptureAndPay("Dupont season", null);

                Assert.Contains(shown, s => s.StartsWith("Orders: ") && s.Contains("Muster week, Dupont season, Alpine group"));
                // 1,400.00 CHF is the sum of the two line prices checked below: 910.00 + 490.00.
                Assert.Contains(shown, s => s.StartsWith("Main: ") && s.Contains("Quote capture | Dupont season") && s.Contains("1,400.00 CHF"));
                // The star on Print only shows that row is preselected when the window opens.
                Assert.Contains("Mail or print: Enter or check the mail or print. | Send by mail, *Print only", shown);
                XElement quote = Quote(data, "2");
                // After Pay the order still has Status Open and keeps both line prices.
                Assert.Equal("Open", (string)quote.Attribute("Status"));
                Assert.Equal(new[] { "910.00", "490.00" }, quote.Elements("Line").Select(l => (string)l.Attribute("UnitPrice")));
                Assert.Equal(string.Empty, Printout(data));
            }
        }

        [Fact]
        public void CloseOrdersAfterACaptureOffersTheOpenOrdersInsteadOfCapturingAgain()
        {
            using (TestData data = new TestData())
            {
                // More jobs and then Close orders are pressed after Pay. The closing question is
                // cancelled by the callback, and the pad is cancelled if it shows again.
                List<string> shown = CaptureAndPay("Tim day passes", null, "More jobs", "Close orders");

                Assert.Contains(shown, s => s.StartsWith("Main: ") && s.Contains("Quote capture | Tim day passes"));
                Assert.Contains(shown, s => s.Contains("Orders close"));
                // Once those buttons have run, the main window must no longer show the quote
                // capture.
                Assert.Contains(shown, s => s.StartsWith("After: ") && !s.Contains("Quote capture"));
            }
        }

        [Fact]
        public void MailChosenWhenAQuoteCaptureEndsSendsItsInvoiceToTheCustomer()
        {
            using (TestData data = new TestData())
            using (SmtpListener smtp = new SmtpListener())
            {
                // The listener's port is handed over before the run, and the asserts then read the
                // listener's Received text.
                ObjectPadTests.SetSmtpPort(smtp.Port);
                List<string> shown = CaptureAndPay("Dupont season", "Send by mail");

                // The subject carries today's long date, built at run time, so the expected text
                // holds whichever day the test runs.
                Assert.Contains(shown, s => s.StartsWith("E-mail: ") && s.Contains("To | jean.dupont@example.org | Cc | Bcc | Subject | Subject for quote "
                    + DateTime.Today.ToLongDateString() + " | Attachments | Text | Dear Jean Dupont,") && s.EndsWith(".pdf"));
                Assert.Contains("RCPT TO:<jean.dupont@example.org>", smtp.Received);
                Assert.Contains("Subject: Subject for quote " + DateTime.Today.ToLongDateString(), smtp.Received);
                // Everything from the first "attachment; filename=" onward is searched, matched
                // without regard to case.
                string attachment = smtp.Received.Substring(smtp.Received.IndexOf("attachment; filename=", StringComparison.OrdinalIgnoreCase));
                // The body is the part after the first blank line, cut at the first '-', where the
                // MIME boundary begins; base64 has no '-'. It is decoded as UTF-8 to find the
                // total.
                Assert.Contains("Invoice total 1400.00", Encoding.UTF8.GetString(Convert.FromBase64String(attachment.Split(new[] { "\n\n" }, StringSplitOptions.None)[1].Split('-')[0])));
            }
        }

        [Fact]
        public void PrintChosenWhenAQuoteCaptureEndsPrintsItsInvoiceWithoutMail()
        {
            using (TestData data = new TestData())
            using (SmtpListener smtp = new SmtpListener())
            {
                ObjectPadTests.SetSmtpPort(smtp.Port);
                List<string> shown = CaptureAndPay("Dupont season", "Print only");

                // Print only leads to the invoice window but never to the e-mail window, and the
                // listener must see no recipient.
                Assert.DoesNotContain(shown, s => s.StartsWith("E-mail: "));
                Assert.Contains(shown, s => s.StartsWith("Invoice: "));
                Assert.Contains("1 x Season pass, Adult", Printout(data));
                Assert.Contains("Invoice total 1400.00", Printout(data));
                Assert.DoesNotContain("RCPT TO", smtp.Received);
            }
        }

        [Fact]
        public void QuoteOfACustomerWithoutAnEMailAddressOffersOnlyThePrintout()
        {
            using (TestData data = new TestData())
            {
                // Send by mail is asked for, but the asserts expect no mail-or-print or e-mail
                // window for this customer, so the choice is never used.
                List<string> shown = CaptureAndPay("Tim day passes", "Send by mail");

                Assert.DoesNotContain(shown, s => s.StartsWith("Mail or print: ") || s.StartsWith("E-mail: "));
                Assert.Contains(shown, s => s.Contains("Order invoice printing"));
                // The printout is addressed to the customer by name and totals 124.00.
                Assert.Contains("To: Tim Muster", Printout(data));
                Assert.Contains("Invoice total 124.00", Printout(data));
            }
        }
    }
}
