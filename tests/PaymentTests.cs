/*
 * Settles one sale through the payments window in several ways (cash, card on the terminal, a
 * refused card, a deleted payment, mixed currencies, edited and deleted payments) and checks the
 * saved transaction, payment operations and tickets and the device log. Sale runs the whole
 * application with one callback that logs in, clicks Add and Pay, hands the payments window and
 * the payment wizard to the test's functions, notes message boxes and finally records the main
 * window's labels. Clicks and CardDigits build the usual answers; Data and FirstSale read the
 * saved result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Torvozo.CashDeskApplication;
using Torvozo.CashDeskPresentationLayer;
using TorvoZo.Windows.Forms;
using Xunit;

namespace CashDesk.Tests
{
    /// <summary>
    /// Settling a sale: the cashier adds the current line (a day pass on a keycard, 73.00 CHF with its
    /// deposit and locker), presses Pay and works in the payments window; the store's data file and the
    /// device log show what came of it.
    /// </summary>
    public class PaymentTests
    {
        /// <summary>
        /// Entries are the box's title followed by its label texts; xUnit creates a new instance
        /// for each test, so the list starts empty every time.
        /// </summary>
        private readonly List<string> _messages = new List<string>();

        // What the main window shows when the cashier leaves (texts of its visible labels).
        private string _shownAtEnd;

        // Logs in, adds the current line, presses Pay (pays times) and hands the payments window to payments
        // and the additional-data steps of a payment to wizard (default: OK); message boxes are noted and confirmed.
        private void Sale(Func<Form, bool> payments, Func<Form, bool> wizard = null, int pays = 1)
        {
            // Counts visits to the main window: visit 1 clicks Add, visits 2 to 1+pays click Pay,
            // later visits wait, and after visit 15 the window closes. With pays 2, for example,
            // Pay is clicked on visits 2 and 3 and nothing happens on visits 4 to 15.
            int step = 0;
            using (Timer timer = Ui.Answer(form =>
            {
                if (form is FormLogin)
                {
                    Ui.LogIn(form, "cashier", "1234");
                    return true;
                }
                if (form is FormCashDesk)
                {
                    // Add, Pay, then some ticks for the issuing follow-up before closing.
                    step++;
                    if (step <= 1 + pays)
                    {
                        Ui.Click(form, step == 1 ? "Add" : "Pay");
                    }
                    else if (step > 15)
                    {
                        _shownAtEnd = string.Join("\n", Ui.All(form).OfType<Label>().Where(l => l.Visible).Select(l => l.Text).ToArray());
                        form.Close();
                        // An open sale keeps the window: then it is cleared away.
                        if (form.Visible)
                        {
                            form.Dispose();
                        }
                        return true;
                    }
                    // Returning false leaves the main window for later visits, which drive the
                    // count toward closing.
                    return false;
                }
                if (form is StandardMessageBox)
                {
                    _messages.Add(form.Text + " " + string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text)));
                    return Ui.Click(form, "OK");
                }
                if (form.Text == "Payments")
                {
                    return payments(form);
                }
                // The test's wizard handles Attribute windows only after Add (step above 1); any
                // that open while the line is added get a plain OK.
                if (form.Text.StartsWith("Attribute") && wizard != null && step > 1)
                {
                    return wizard(form);
                }
                if (form.Text.StartsWith("Attribute"))
                {
                    return Ui.Click(form, "OK");
                }
                // Any other window is left through Exit.
                return Ui.Click(form, "Exit");
            }))
            {
                // Runs the application until it ends; the timer is disposed once it returns.
                CashDeskLoader.MyInstance.RunApplication();
            }
        }

        private static string ToPay(Form payments)
        {
            return Row(payments, "To pay");
        }

        // The value the payments window shows in the row of that name.
        private static string Row(Form payments, string name)
        {
            List<Label> labels = Ui.All(payments).OfType<Label>().ToList();
            // The value label is taken to follow its name label in control order; if no label has
            // that name, FindIndex gives -1 and the first label's text comes back.
            return labels[labels.FindIndex(l => l.Text == name) + 1].Text;
        }

        private static XElement Data(TestData data)
        {
            return XDocument.Load(Path.Combine(data.Folder, "data.xml")).Root;
        }

        private static XElement FirstSale(TestData data)
        {
            return Data(data).Element("Transactions").Elements().First();
        }

        // Clicks the pad's buttons in turn, one per visit, then OK once nothing is left to pay.
        private static Func<Form, bool> Clicks(params string[] buttons)
        {
            // Each call to Clicks has its own counter, captured by the returned function, so two
            // pads never share progress.
            int visit = 0;
            return form =>
            {
                if (visit < buttons.Length)
                {
                    Ui.Click(form, buttons[visit++]);
                    // Returns false after every click; once the buttons are used up, OK is pressed
                    // only when "To pay" reads "0.00 CHF", and otherwise false is returned.
                    return false;
                }
                return ToPay(form) == "0.00 CHF" && Ui.Click(form, "OK");
            };
        }

        // The additional-data steps of a payment: Next up to the last step, the card's last digits where asked, Finish.
        private static bool CardDigits(Form form)
        {
            // Presses Next until an enabled Finish button appears, then fills in the digits if
            // asked and presses Finish; it always returns false.
            if (!Ui.All(form).OfType<Button>().Any(b => b.Text == "Finish" && b.Enabled))
            {
                Ui.Click(form, "Next >");
                return false;
            }
            if (Ui.All(form).OfType<Label>().Any(l => l.Text == "Card's last digits"))
            {
                // The card test later finds "4242" saved as the payment's Attribute value.
                Ui.TextBoxes(form)[0].Text = "4242";
            }
            Ui.Click(form, "Finish");
            return false;
        }

        [Fact]
        public void CashPaymentOpensTheDrawerClosesTheSaleAndIssuesItsKeycardAndReceipt()
        {
            using (TestData data = new TestData())
            {
                // A single "Add payment" pays the full 73.00 CHF in cash, and OK follows once
                // nothing is left to pay.
                Sale(Clicks("Add payment"));

                XElement sale = FirstSale(data);
                Assert.Equal("Closed", (string)sale.Attribute("Status"));
                Assert.Equal((string)sale.Attribute("Amount"), (string)sale.Attribute("Paid"));
                XElement payment = Data(data).Element("PaymentOperations").Elements().Single();
                Assert.Equal("1", (string)payment.Attribute("PaymentTypeId"));
                Assert.Contains("CashDrawer: open (transaction 1)", data.DeviceLog);
                Assert.Contains("CodingDevice: encode 01-0000-2001: Day pass", data.DeviceLog);
                Assert.Equal("1", (string)Data(data).Element("Tickets").Elements().Single().Attribute("TransactionId"));
                Assert.Contains("Transaction 1-1 (Closed): 73.00 CHF --", _shownAtEnd);
                // The receipt configuration prints the sales receipt automatically.
                Assert.Contains("CodingDevice: print ticket : receipt of transaction 1", data.DeviceLog);
            }
        }

        [Fact]
        public void CardPaymentIsTakenOnTheTerminal()
        {
            using (TestData data = new TestData())
            {
                // Credit card is chosen before the payment is added, and CardDigits answers the
                // wizard that follows.
                Sale(Clicks("Credit card", "Add payment"), CardDigits);

                Assert.Equal("Closed", (string)FirstSale(data).Attribute("Status"));
                XElement payment = Data(data).Element("PaymentOperations").Elements().Single();
                Assert.Equal("2", (string)payment.Attribute("PaymentTypeId"));
                Assert.Contains("PaymentTerminal: start " + (string)payment.Attribute("TerminalReference") + " amount=73.00", data.DeviceLog);
                Assert.Contains("PaymentTerminal: check " + (string)payment.Attribute("TerminalReference") + " Success", data.DeviceLog);
                Assert.DoesNotContain("CashDrawer", data.DeviceLog);
                Assert.Equal("4242", (string)payment.Element("Attribute").Attribute("Value"));
                Assert.Contains("CodingDevice: encode 01-0000-2001: Day pass", data.DeviceLog);
            }
        }

        [Fact]
        public void CardPaymentAboveTheTerminalLimitIsRefusedAndTakenOffTheSale()
        {
            using (TestData data = new TestData())
            {
                // The terminal limit is set to 50.00, below the sale's 73.00, and saved before the
                // desk starts, so the card payment must be refused.
                CashDeskStandIns.DataStore.Root.Element("PaymentTerminal").SetAttributeValue("Limit", "50.00");
                CashDeskStandIns.DataStore.Save();
                List<string> toPay = new List<string>();
                Func<Form, bool> pad = Clicks("Credit card", "Add payment", "Cash", "Add payment");
                Sale(form =>
                {
                    toPay.Add(ToPay(form));
                    return pad(form);
                });

                Assert.Contains(_messages, m => m.Contains("The terminal refused the amount."));
                // After the refusal the whole amount is still to pay; the cashier takes cash instead.
                Assert.Equal("73.00 CHF", toPay[2]);
                Assert.Matches("PaymentTerminal: answer T\\S+ Fail", data.DeviceLog);
                Assert.Equal("1", (string)Data(data).Element("PaymentOperations").Elements().Single().Attribute("PaymentTypeId"));
                Assert.Equal("Closed", (string)FirstSale(data).Attribute("Status"));
            }
        }

        [Fact]
        public void DeletedPaymentIsOwedAgainAndCancelLeavesTheSaleOpen()
        {
            using (TestData data = new TestData())
            {
                List<string> toPay = new List<string>();
                int visit = 0;
                Sale(form =>
                {
                    toPay.Add(ToPay(form));
                    // Trace of "To pay": 73.00 before the first payment, 0.00 before Delete, 73.00
                    // again before Cancel, 73.00 after the second Pay, 0.00 before OK.
                    switch (visit++)
                    {
                        case 0:
                            Ui.Click(form, "Add payment");
                            return false;
                        case 1:
                            Ui.All(form).OfType<ListBox>().Single().SelectedIndex = 0;
                            Ui.Click(form, "Delete");
                            return false;
                        case 2:
                            return Ui.Click(form, "Cancel");
                        case 3:
                            // Paying again after the cancel.
                            Ui.Click(form, "Add payment");
                            return false;
                        default:
                            return Ui.Click(form, "OK");
                    }
                }, pays: 2);

                Assert.Equal(new[] { "73.00 CHF", "0.00 CHF", "73.00 CHF", "73.00 CHF", "0.00 CHF" }, toPay);
                Assert.Single(Data(data).Element("PaymentOperations").Elements());
                // Only the two cash payments open the drawer; the deleted one was never saved, so
                // a single payment operation remains.
                Assert.Equal(2, data.DeviceLog.Split('\n').Count(l => l.Contains("CashDrawer: open")));
                Assert.Equal("Closed", (string)FirstSale(data).Attribute("Status"));
            }
        }

        [Fact]
        public void SaleIsPaidInCashByCardAndInEurosAndTheChangeIsGivenInCash()
        {
            using (TestData data = new TestData())
            {
                int visit = 0;
                Sale(form =>
                {
                    // Trace in CHF: 73.00 − 50 cash = 23.00, − 13 by card = 10.00, − 15 EUR
                    // (14.10) = −4.10, booked as a cash payment of change, type 1.
                    switch (visit++)
                    {
                        case 0:
                            Ui.Type(form, "50");
                            break;
                        case 1:
                            Ui.Click(form, "Credit card");
                            Ui.Type(form, "13");
                            break;
                        case 2:
                            Ui.Click(form, "Cash EUR");
                            Ui.Type(form, "15");
                            break;
                        default:
                            // Once the three payments are added, later visits press OK only when
                            // nothing is left to pay.
                            return ToPay(form) == "0.00 CHF" && Ui.Click(form, "OK");
                    }
                    Ui.Click(form, "Add payment");
                    return false;
                }, CardDigits);

                Assert.Empty(_messages);
                List<XElement> payments = Data(data).Element("PaymentOperations").Elements().ToList();
                Assert.Equal(new[] { "1", "2", "4", "1" }, payments.Select(p => (string)p.Attribute("PaymentTypeId")));
                Assert.Equal(new[] { "50.00", "13.00", "15.00", "-4.10" }, payments.Select(p => decimal.Parse((string)p.Attribute("Amount"), CultureInfo.InvariantCulture).ToString("0.00", CultureInfo.InvariantCulture)));
                // 15.00 EUR at the seed's rate of 0.94
                Assert.Equal(14.10m, decimal.Parse((string)payments[2].Attribute("AmountInMainCurrency"), CultureInfo.InvariantCulture));
                Assert.Contains("PaymentTerminal: start " + (string)payments[1].Attribute("TerminalReference") + " amount=13.00", data.DeviceLog);
                Assert.Equal("Closed", (string)FirstSale(data).Attribute("Status"));
            }
        }

        [Fact]
        public void PaymentsAreEditedAndDeletedFromThePadAndItsCloseLeavesTheSaleOpen()
        {
            using (TestData data = new TestData())
            {
                List<string> shown = new List<string>();
                int visit = 0;
                Sale(form =>
                {
                    // The list box is looked up again on every visit, so it reflects the window's
                    // current payments.
                    ListBox list = Ui.All(form).OfType<ListBox>().Single();
                    switch (visit++)
                    {
                        case 0:
                            Ui.Type(form, "50");
                            Ui.Click(form, "Add payment");
                            return false;
                        case 1:
                            Ui.Type(form, "20");
                            Ui.Click(form, "Add payment");
                            return false;
                        case 2:
                            // Editing the 50.00 takes it back into the payment being entered.
                            list.SelectedIndex = 0;
                            Ui.Click(form, "Edit payment");
                            shown.Add(ToPay(form) + " " + Row(form, "Amount"));
                            return false;
                        case 3:
                            // After the edit, index 0 is the 20.00 payment; deleting it leaves
                            // 73.00 to pay and an empty list.
                            list.SelectedIndex = 0;
                            Ui.Click(form, "Delete payment");
                            shown.Add(ToPay(form) + " " + list.Items.Count);
                            return false;
                        case 4:
                            Ui.Click(form, "Close");
                            return false;
                        default:
                            // Close left the window open: the sale is paid, so that the test ends.
                            Ui.Click(form, "Add payment");
                            return Ui.Click(form, "OK");
                    }
                });

                Assert.Equal(new[] { "53.00 CHF 50.00 CHF", "73.00 CHF 0" }, shown);
                Assert.Empty(Data(data).Elements("PaymentOperations").Elements());
                Assert.Equal("Open", (string)FirstSale(data).Attribute("Status"));
            }
        }
    }
}
