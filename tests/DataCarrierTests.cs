/*
 * Tests the data carrier, refund, recycling, coding unit and issuing functions by running the
 * whole cash desk program once, or twice, per test. Run logs in as supervisor, presses a main-pad
 * button and then an optional second one such as Pay. It passes every window to a callback
 * supplied by the test and falls back to default answers. It collects the message box texts and
 * stores the sale grid's rows in the static _saleLines. Afterwards the tests read data.xml back
 * from the TestData folder through Data and Carrier, and check data.DeviceLog for the device calls
 * and their order. Press, Titled, TreeTexts and Nodes find buttons, windows and tree nodes by
 * their visible texts.
 */
using System;
using System.Collections.Generic;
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
    public class DataCarrierTests
    {
        // Logs in, presses the main pad's button (then the next one, e.g. Pay, when given; the sale is paid
        // in cash) and lets answer act on every window that opens (true: handled); returns the texts of the
        // message boxes seen.
        private static List<string> Run(string button, Func<Form, bool> answer, string next = null)
        {
            // Message box texts in the order they appeared; the shift-exit, restart and issuing
            // prompts are answered but not recorded.
            List<string> messages = new List<string>();
            // Becomes true only once Press actually finds the main button, so a pad that is not
            // ready yet is tried again on the next call.
            bool pressed = false;
            // Counts Close attempts on the main window across calls, for the retry limit below.
            int closing = 0;
            // as in a fresh start of the program: no operation of an earlier run counts as issued
            IssuingManager.BeforeNewTransaction();
            using (Timer timer = Ui.Answer(form =>
            {
                // Disabled forms, such as one behind a modal dialog, and the splash screen are
                // left alone; returning false lets them come round again.
                if (!form.Enabled || form.GetType().Name.Contains("Splash"))
                {
                    return false;
                }
                if (form is FormLogin)
                {
                    Ui.LogIn(form, "supervisor", "9876");
                    return true;
                }
                if (form is FormCashDesk)
                {
                    if (!pressed)
                    {
                        pressed = Press(form, button);
                        return false;
                    }
                    // Another window is still visible, such as a dialog the press opened, so the
                    // main window waits until it is the only visible form.
                    if (System.Windows.Forms.Application.OpenForms.Cast<Form>().Count(f => f.Visible) > 1)
                    {
                        return false;
                    }
                    // The optional second button is pressed only once; setting next to null makes
                    // the following round take the reading instead.
                    if (next != null)
                    {
                        Press(form, next);
                        next = null;
                        return false;
                    }
                    // Each grid row becomes its cell values joined by commas, with a null value
                    // giving an empty field. The list is replaced on every round, so the reading
                    // from the last round before closing is the one kept.
                    _saleLines = Ui.All(form).OfType<DataGridView>().SelectMany(g => g.Rows.Cast<DataGridViewRow>())
                        .Select(r => string.Join(",", r.Cells.Cast<DataGridViewCell>().Select(c => "" + c.Value))).ToList();
                    // A sale still being issued or left open keeps the window: it is tried again, then dropped.
                    form.Close();
                    // With ++closing < 15, the first fourteen refusals return false so the close
                    // is tried again; on the fifteenth attempt a window that still shows is
                    // disposed.
                    if (form.Visible && ++closing < 15)
                    {
                        return false;
                    }
                    if (form.Visible)
                    {
                        form.Dispose();
                    }
                    return true;
                }
                // The standard box is matched by its type and the choice box by its type name.
                if (form is StandardMessageBox || form.GetType().Name == "ChoiceMessageBox")
                {
                    // Non-empty label texts joined by single spaces; tests compare against this
                    // exact string, for example "Invalid data carrier".
                    string text = string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text).Where(t => t.Length > 0));
                    if (text.Contains("Shift exit") || text.Contains("Restart is needed") || text.Contains("Issuing must be done"))
                    {
                        // These prompts are answered with whichever of the three buttons the box
                        // offers.
                        return Press(form, "Exit") || Press(form, "Stay in application") || Press(form, "OK");
                    }
                    messages.Add(text);
                }
                // The test's callback goes first. If it does not handle the window, a Payments
                // window gets a payment added and confirmed, and any other window gets OK. If Add
                // payment is missing, the final OK is still tried.
                return answer(form) || (form.Text == "Payments" && Press(form, "Add payment") && Press(form, "OK")) || Press(form, "OK");
            }))
            {
                // Runs the whole program on this thread; Run returns only after this call comes
                // back.
                CashDeskLoader.MyInstance.RunApplication();
            }
            return messages;
        }

        /// <summary>
        /// Sale grid rows from the most recent Run. The field is static and shared by every test in
        /// the class, so it must be read right after the Run that set it.
        /// </summary>
        private static List<string> _saleLines;

        [Fact]
        public void ReadingTheCarrierOnTheReaderPutsItsOrderedPermissionIntoTheSaleAndEncodesItAfterPayment()
        {
            using (TestData data = new TestData())
            {
                Run("Read carrier", form => false, "Pay");

                // A sale line for the ordered permission must have been stored. The log must show
                // the read, then the encoding, with the drawer opening before the encoding;
                // [\s\S]* matches across line breaks.
                Assert.Contains(Data(data).Element("ProductOperations").Elements(), l => ((string)l.Attribute("StringRepresentation")).StartsWith("Day pass, Adult, 12/20/2026"));
                string log = data.DeviceLog;
                Assert.Contains("read carrier 01-0000-1001", log);
                Assert.Contains("encode 01-0000-1001: Day pass, 12/20/2026 - 12/20/2026 #1003", log);
                Assert.Matches("CashDrawer: open[\\s\\S]*encode 01-0000-1001", log);
            }
        }

        [Fact]
        public void ReadingWithAnEmptyReaderIsRefusedAndLeavesTheSaleEmpty()
        {
            using (TestData data = new TestData())
            {
                // Leaves the reader without a carrier for this run.
                CashDeskStandIns.CodingDevice.PlaceCarrier(null);
                List<string> messages = Run("Read carrier", form => false);

                Assert.Contains("Invalid data carrier", messages);
                // The grid reading is empty, so the refused read added no line.
                Assert.Empty(_saleLines);
                Assert.Contains("read: no carrier on the reader", data.DeviceLog);
            }
        }

        [Fact]
        public void CarrierWindowShowsTheCarrierWithApplicationsAndPermissionsAndEjectsItAfterwards()
        {
            using (TestData data = new TestData())
            {
                List<string> tree = null;
                bool printShown = false;
                Run("Carrier", form =>
                {
                    // The callback acts only once the view has tree nodes; earlier rounds and
                    // every other window fall back to Run's defaults.
                    if (!Titled(form, "Data carrier view") || TreeTexts(form).Count == 0)
                    {
                        return false;
                    }
                    tree = TreeTexts(form);
                    ReportViewerControl viewer = Ui.All(form).OfType<ReportViewerControl>().Single();
                    // printShown takes the result of ReportsTests.Inside for the viewer's single
                    // Print button before that button is pressed.
                    printShown = ReportsTests.Inside(Ui.All(viewer).OfType<Button>().Single(b => b.Text == "Print"), viewer);
                    Press(form, "Print");
                    return Press(form, "OK");
                });

                Assert.True(printShown);
                Assert.Contains("#1001 Day pass, 01/01/2026 - 12/31/2027", ReportsTests.Printed(data));
                // Nodes walks the tree depth-first, so the first two texts are the root node and
                // its first child.
                Assert.Equal(new[] { "Keycard 01-0000-1001", "Access" }, tree.Take(2));
                Assert.Contains("Day pass, 12/20/2026 - 12/31/2027 (ordered)", tree);
                Assert.Contains("Afternoon pass, 01/01/2026 - 01/02/2026 (expired)", tree);
                Assert.Contains("eject carrier 01-0000-1001", data.DeviceLog);
            }
        }

        [Fact]
        public void CloseOnTheCarrierWindowPadClosesIt()
        {
            using (new TestData())
            {
                bool closed = false;
                Run("Carrier", form =>
                {
                    if (!Titled(form, "Data carrier view") || TreeTexts(form).Count == 0)
                    {
                        return false;
                    }
                    // closed records whether a visible, enabled Close button was found and
                    // clicked.
                    closed = Press(form, "Close");
                    return closed;
                });

                Assert.True(closed);
            }
        }

        [Fact]
        public void EjectInTheCarrierWindowGivesTheCarrierBackAndAsksForTheNextOne()
        {
            using (TestData data = new TestData())
            {
                bool nextAsked = false;
                Run("Carrier", form =>
                {
                    // The filled view is ejected and closed first. The ID prompt that follows is
                    // noted and then cancelled.
                    if (Titled(form, "Data carrier view") && TreeTexts(form).Count > 0)
                    {
                        Press(form, "Eject");
                        return Press(form, "OK");
                    }
                    if (Titled(form, "Data carrier ID"))
                    {
                        nextAsked = true;
                        return Press(form, "Cancel");
                    }
                    return false;
                });

                Assert.True(nextAsked);
                Assert.Contains("eject carrier 01-0000-1001", data.DeviceLog);
                // After the eject, the stored coding device no longer has a ReaderCarrier
                // attribute.
                Assert.Null(Data(data).Element("CodingDevice").Attribute("ReaderCarrier"));
            }
        }

        [Fact]
        public void EjectGivesBackTheCarrierThatTheReaderSettingPutsOnTheReader()
        {
            using (TestData data = new TestData())
            {
                // Puts the other carrier on the reader through this setting; the finally block
                // clears it again (a null value deletes the variable), so later tests see the
                // default.
                Environment.SetEnvironmentVariable("CASHDESK_READER_CARRIER", "01-0000-1002");
                try
                {
                    List<string> tree = null;
                    Run("Carrier", form =>
                    {
                        if (!Titled(form, "Data carrier view") || TreeTexts(form).Count == 0)
                        {
                            return false;
                        }
                        tree = TreeTexts(form);
                        Press(form, "Eject");
                        return Press(form, "OK");
                    });

                    Assert.Equal("Keycard 01-0000-1002", tree[0]);
                    Assert.Contains("eject carrier 01-0000-1002", data.DeviceLog);
                    // Only the carrier named by the setting may be ejected, not the default one.
                    Assert.DoesNotContain("eject carrier 01-0000-1001", data.DeviceLog);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("CASHDESK_READER_CARRIER", null);
                }
            }
        }

        [Fact]
        public void RefundOfAScannedTicketBooksWhatItsWindowComputedOnceTheReasonThatFinishAllAsksForIsGiven()
        {
            using (TestData data = new TestData())
            {
                // This desk reads carriers with its scanner (the reading medium chosen first is kept for the whole run).
                foreach (XElement medium in CashDeskStandIns.DataStore.Items("ReadingMedia"))
                {
                    medium.SetAttributeValue("Device", "Scanner");
                }
                // Saved before Run, so the program reads the scanner setting when it starts.
                CashDeskStandIns.DataStore.Save();
                string computed = null;
                bool reasonAsked = false;
                List<string> messages = Run("Carrier", form =>
                {
                    // computed == null limits the refund to the first filled view; later showings
                    // of the view go to the other branches or to Run's OK.
                    if (Titled(form, "Data carrier view") && TreeTexts(form).Count > 0 && computed == null)
                    {
                        TreeView tree = Ui.All(form).OfType<TreeView>().First();
                        tree.SelectedNode = Nodes(tree.Nodes).First(n => n.Text.StartsWith("Afternoon pass"));
                        // DoEvents lets the selection change be handled, so the pad matches this
                        // node before Refund is pressed.
                        System.Windows.Forms.Application.DoEvents();
                        Press(form, "Refund");
                        return Press(form, "OK");
                    }
                    if (Titled(form, "Permission"))
                    {
                        // The first visible NumericUpDown is set to 3 and the labels are read
                        // right after, so computed holds the window's own figures for that count.
                        Ui.All(form).OfType<NumericUpDown>().First(n => n.Visible).Value = 3m;
                        computed = string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text));
                        return Press(form, "OK");
                    }
                    if (Titled(form, "Attribute transaction"))
                    {
                        // The same form object is reused: after Finish all, its title may change
                        // to the reason window, which reasonAsked records. Without that change the
                        // window is treated as done.
                        Press(form, "Finish all");
                        reasonAsked = Titled(form, "Manual cancellation attribute");
                        if (!reasonAsked)
                        {
                            return true;
                        }
                        ListBox reasons = Ui.All(form).OfType<ListBox>().First();
                        // Chooses the reason by its list text; IndexOf returns -1, which leaves
                        // nothing selected, if "Injury" is not listed.
                        reasons.SelectedIndex = reasons.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf("Injury");
                        return Press(form, "Finish all");
                    }
                    return false;
                });

                Assert.Contains("scanned 20000001", data.DeviceLog);
                // The window must have shown "x 27.00 = 27.00"; the second argument prints the
                // collected labels if the check fails.
                Assert.True(computed.Contains("x 27.00  =  27.00"), computed);
                Assert.Contains("Cancellation reason: a value is required.", messages);
                Assert.True(reasonAsked);
                // Single requires exactly one stored Refund line. It must carry the shown amount,
                // the scanned carrier's number and the reason attribute.
                XElement refund = Data(data).Element("ProductOperations").Elements().Single(l => (string)l.Attribute("Type") == "Refund");
                Assert.Equal("27.00", (string)refund.Attribute("Amount"));
                Assert.Equal("20000001", (string)refund.Attribute("DataCarrierId"));
                Assert.Contains(refund.Elements("Attribute"), a => (string)a.Attribute("TypeId") == "4" && (string)a.Attribute("Value") == "2");
            }
        }

        [Fact]
        public void RefundOfAPermissionBooksWhatItsWindowShowedAndLeavesThePermissionRefundedAndNoLongerRefundable()
        {
            using (TestData data = new TestData())
            {
                string computed = null;
                Run("Carrier", form =>
                {
                    // As in the previous test, the guard limits the refund to the first filled
                    // view.
                    if (Titled(form, "Data carrier view") && TreeTexts(form).Count > 0 && computed == null)
                    {
                        TreeView tree = Ui.All(form).OfType<TreeView>().First();
                        tree.SelectedNode = Nodes(tree.Nodes).First(n => n.Text == "Day pass, 01/01/2026 - 12/31/2027");
                        System.Windows.Forms.Application.DoEvents();
                        Press(form, "Refund");
                        return Press(form, "OK");
                    }
                    if (Titled(form, "Permission"))
                    {
                        Ui.All(form).OfType<NumericUpDown>().First(n => n.Visible).Value = 7m;
                        computed = string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text));
                        return Press(form, "OK");
                    }
                    if (Titled(form, "Attribute transaction"))
                    {
                        Press(form, "Finish all");
                        if (!Titled(form, "Manual cancellation attribute"))
                        {
                            return true;
                        }
                        ListBox reasons = Ui.All(form).OfType<ListBox>().First();
                        // Takes the first reason listed, whatever it is.
                        reasons.SelectedIndex = 0;
                        return Press(form, "Finish all");
                    }
                    // Pay settles the refund within the same run.
                    return false;
                }, "Pay");
                List<string> after = null;
                // Starts as true, so Assert.False fails if the view never appeared in the second
                // run.
                bool refundOffered = true;
                // the carrier is read again
                CashDeskStandIns.CodingDevice.PlaceCarrier("01-0000-1001");
                Run("Carrier", form =>
                {
                    if (!Titled(form, "Data carrier view") || TreeTexts(form).Count == 0)
                    {
                        return false;
                    }
                    TreeView tree = Ui.All(form).OfType<TreeView>().First();
                    tree.SelectedNode = Nodes(tree.Nodes).First(n => n.Text.StartsWith("Day pass, 01/01/2026 - 12/31/2027"));
                    System.Windows.Forms.Application.DoEvents();
                    // After the refunded permission is selected, no visible, enabled Refund button
                    // may be offered.
                    refundOffered = Ui.All(form).OfType<Button>().Any(b => b.Visible && b.Enabled && b.Text == "Refund");
                    after = TreeTexts(form);
                    return Press(form, "OK");
                });

                Assert.True(computed.Contains("x 38.00  =  38.00"), computed);
                // Single requires the refund to be the only stored product operation; the first
                // transaction's Paid value is the refunded 38.00 as a negative number.
                XElement line = Data(data).Element("ProductOperations").Elements().Single();
                Assert.Equal("Refund", (string)line.Attribute("Type"));
                Assert.Equal("38.00", (string)line.Attribute("Amount"));
                Assert.Equal("-38.00", (string)Data(data).Element("Transactions").Elements().First().Attribute("Paid"));
                // Permission 1001 in the carrier's stored data must be Refunded, and the tree read
                // again must show it as refunded.
                Assert.Equal("Refunded", (string)Carrier(data, "01-0000-1001").Descendants("Permission").Single(p => (string)p.Attribute("Number") == "1001").Attribute("State"));
                Assert.Contains("Day pass, 01/01/2026 - 12/31/2027 (refunded)", after);
                Assert.False(refundOffered);
            }
        }

        [Fact]
        public void AssigningTheCarrierToAnotherCustomerEncodesAndStoresIt()
        {
            using (TestData data = new TestData())
            {
                List<string> customers = null;
                Run("Carrier", form =>
                {
                    if (Titled(form, "Data carrier view") && TreeTexts(form).Count > 0)
                    {
                        TreeView tree = Ui.All(form).OfType<TreeView>().First();
                        // Nodes[0] is the root node, the one Assign to a customer is pressed for.
                        tree.SelectedNode = tree.Nodes[0];
                        System.Windows.Forms.Application.DoEvents();
                        Press(form, "Assign to a customer");
                        return Press(form, "OK");
                    }
                    ListBox list = Ui.All(form).OfType<ListBox>().FirstOrDefault();
                    // The customer list appears in a window with the same title; customers == null
                    // takes it only once. Every other window is answered Yes.
                    if (Titled(form, "Data carrier view") && list != null && customers == null)
                    {
                        customers = list.Items.Cast<object>().Select(i => i.ToString()).ToList();
                        list.SelectedIndex = customers.IndexOf("Peter Muster");
                        return Press(form, "OK");
                    }
                    return Press(form, "Yes");
                });

                Assert.Contains("Maria Muster", customers);
                // Both the stored customer id and the encoding entry must name the chosen
                // customer.
                Assert.Equal("2", (string)Carrier(data, "01-0000-1001").Attribute("B2CCustomerId"));
                Assert.Contains("encode 01-0000-1001: customer 2", data.DeviceLog);
            }
        }

        [Fact]
        public void BlockingTheApplicationInTheCarrierWindowStoresTheDaysChosenInTheCalendarsAndTheMessage()
        {
            using (TestData data = new TestData())
            {
                bool blocked = false;
                string pad = null, from = null, back = null, until = null;
                // start becomes the 5th day of next month. end becomes the 10th day of the month
                // two months after the date a week from today. The calendar clicks below reach
                // exactly these days.
                DateTime start = DateTime.Today.AddMonths(1), end = DateTime.Today.AddDays(7).AddMonths(2);
                start = new DateTime(start.Year, start.Month, 5);
                end = new DateTime(end.Year, end.Month, 10);
                Run("Carrier", form =>
                {
                    if (Titled(form, "Data carrier view") && TreeTexts(form).Count > 0)
                    {
                        TreeView tree = Ui.All(form).OfType<TreeView>().First();
                        tree.SelectedNode = Nodes(tree.Nodes).First(n => n.Text == "Access");
                        System.Windows.Forms.Application.DoEvents();
                        blocked = Press(form, "Block");
                        // the tree is read again: the application, chosen anew, offers Unblock
                        tree = Ui.All(form).OfType<TreeView>().First();
                        tree.SelectedNode = Nodes(tree.Nodes).First(n => n.Text.StartsWith("Access"));
                        System.Windows.Forms.Application.DoEvents();
                        // A disabled button's text gets "(off)" and a hidden one gets "(hidden)",
                        // so an exact "Unblock" in the split list means it is both shown and
                        // usable.
                        pad = string.Join(",", Ui.All(form).OfType<ActionButton>().Select(b => b.Text + (b.Enabled ? "" : "(off)") + (b.Visible ? "" : "(hidden)")));
                        return Press(form, "OK");
                    }
                    // The blocking window is recognised as the secondary window that has text
                    // boxes.
                    if (form is SecondaryWindowForm && Ui.TextBoxes(form).Count > 0)
                    {
                        // The earliest day is today: the month before is refused, the months after are allowed.
                        List<DateTimePicker> dates = Ui.All(form).OfType<DateTimePicker>().ToList();
                        // Both pickers' starting texts are kept, and the asserts expect today and
                        // a week from today.
                        from = dates[0].Text;
                        until = dates[1].Text;
                        MonthCalendar calendar = Ui.Calendar(dates[0]);
                        // Going back a month must be refused, so back has to equal from.
                        Ui.Click(calendar, MonthCalendar.HitArea.PrevMonthButton);
                        back = dates[0].Text;
                        // From today's month, two Next clicks reach next month, where start is
                        // clicked.
                        Ui.Click(calendar, MonthCalendar.HitArea.NextMonthButton);
                        Ui.Click(calendar, MonthCalendar.HitArea.NextMonthButton);
                        Ui.Click(calendar, MonthCalendar.HitArea.Date, start);
                        calendar = Ui.Calendar(dates[1]);
                        // The until calendar starts a week ahead; two Next clicks reach end's
                        // month.
                        Ui.Click(calendar, MonthCalendar.HitArea.NextMonthButton);
                        Ui.Click(calendar, MonthCalendar.HitArea.NextMonthButton);
                        Ui.Click(calendar, MonthCalendar.HitArea.Date, end);
                        // The last text box takes the blocking message.
                        Ui.TextBoxes(form).Last().Text = "Reported lost at the desk";
                        return Press(form, "OK");
                    }
                    return Press(form, "Yes");
                });

                XElement application = Carrier(data, "01-0000-1001").Element("Application");
                Assert.Equal(DateTime.Today.ToShortDateString(), from);
                Assert.Equal(DateTime.Today.AddDays(7).ToShortDateString(), until);
                Assert.Equal(from, back);
                Assert.Equal(start, (DateTime)application.Attribute("BlockingStartDate"));
                Assert.Equal(end, (DateTime)application.Attribute("BlockingEndDate"));
                Assert.True(blocked, pad);
                Assert.Contains("Unblock", pad.Split(','));
                Assert.DoesNotContain("Block", pad.Split(','));
                // Blocked is compared in lower case, and a missing attribute counts as an empty
                // string.
                Assert.Equal("true", ((string)application.Attribute("Blocked") ?? "").ToLowerInvariant());
                Assert.Equal("Reported lost at the desk", (string)application.Attribute("BlockingMessage"));
            }
        }

        [Fact]
        public void ReloadingAPermissionInTheCarrierWindowEncodesANewPermissionAfterPaymentAndKeepsTheOrderedOne()
        {
            using (TestData data = new TestData())
            {
                string validFrom = null;
                Run("Carrier", form =>
                {
                    if (Titled(form, "Permission"))
                    {
                        // validFrom is only recorded here; the method does not return, so the
                        // Permission window falls through to the check below and then to Run's
                        // default OK.
                        validFrom = Ui.All(form).OfType<DateTimePicker>().Single(p => p.Visible).Text;
                    }
                    if (!Titled(form, "Data carrier view") || TreeTexts(form).Count == 0)
                    {
                        return false;
                    }
                    TreeView tree = Ui.All(form).OfType<TreeView>().First();
                    tree.SelectedNode = Nodes(tree.Nodes).First(n => n.Text == "Day pass, 01/01/2026 - 12/31/2027");
                    System.Windows.Forms.Application.DoEvents();
                    Press(form, "Reload");
                    return Press(form, "OK");
                }, "Pay");

                List<XElement> permissions = Carrier(data, "01-0000-1001").Descendants("Permission").ToList();
                // The reload must begin at midnight on the day after the reloaded permission ends,
                // written in the general "g" format.
                Assert.Equal(new DateTime(2028, 1, 1).ToString("g"), validFrom);
                Assert.Contains(Data(data).Element("ProductOperations").Elements(), l => ((string)l.Attribute("StringRepresentation")).StartsWith("Day pass, Adult, 01/01/2028"));
                Assert.Matches("CashDrawer: open[\\s\\S]*encode 01-0000-1001", data.DeviceLog);
                // The ordered permission 1003 keeps its Ordered state, and a new Valid permission
                // starting on that day is stored as well.
                Assert.Equal("Ordered", (string)permissions.Single(p => (string)p.Attribute("Number") == "1003").Attribute("State"));
                Assert.Contains(permissions, p => (string)p.Attribute("State") == "Valid" && ((string)p.Attribute("ValidFrom")).StartsWith("2028-01-01"));
            }
        }

        [Fact]
        public void WithAnEmptyReaderTheTypedIdIsAskedAndAWrongIdIsRefusedUntilAKnownOneIsTyped()
        {
            using (TestData data = new TestData())
            {
                CashDeskStandIns.CodingDevice.PlaceCarrier(null);
                // Typed one after another: the first number is unknown and must be refused, the
                // second is known. Once the list is empty, the prompt falls to Run's OK.
                List<string> typed = new List<string> { "01-0000-9999", "01-0000-1002" };
                List<string> tree = null;
                List<string> messages = Run("Carrier", form =>
                {
                    if (Titled(form, "Data carrier view") && TreeTexts(form).Count > 0)
                    {
                        tree = TreeTexts(form);
                        return Press(form, "OK");
                    }
                    if (Titled(form, "Data carrier ID") && typed.Count > 0)
                    {
                        Ui.TextBoxes(form)[0].Text = typed[0];
                        typed.RemoveAt(0);
                        return Press(form, "OK");
                    }
                    return false;
                });

                Assert.Contains("No data carrier has the number 01-0000-9999.", messages);
                // The first tree text must be the typed number.
                Assert.Equal("01-0000-1002", tree[0]);
            }
        }

        [Fact]
        public void RecyclingOneByOneAsksForACarrierWithValidPermissionsAndErasesIt()
        {
            using (TestData data = new TestData())
            {
                // Every window, including the question about valid permissions, is answered Yes.
                List<string> messages = Run("Recycle", form => Press(form, "Yes"));

                // The question about valid permissions must be the first message that appears.
                Assert.Equal("The data carrier 01-0000-1001 still holds valid permissions. Recycle it anyway?", messages[0]);
                Assert.Contains("Recycled data carriers: 1/1.", messages);
                Assert.Equal("Stock", (string)Carrier(data, "01-0000-1001").Attribute("State"));
                Assert.Contains("encode 01-0000-1001: erase (recycled into the stock)", data.DeviceLog);
            }
        }

        [Fact]
        public void RecyclingTheReturnBoxInSeriesLeavesTheCarriersWithValidPermissions()
        {
            using (TestData data = new TestData())
            {
                List<string> messages = Run("Recycle in series", form =>
                {
                    if (!Titled(form, "Medium types for recycling"))
                    {
                        return false;
                    }
                    // Index 1 chooses the second medium type in the list.
                    Ui.All(form).OfType<ListBox>().First().SelectedIndex = 1;
                    return Press(form, "OK");
                });

                // Of the two carriers, one is recycled into Stock and the other stays Returned.
                Assert.Contains("1 of 2 data carriers were recycled.", messages);
                Assert.Equal("Stock", (string)Carrier(data, "01-0000-1003").Attribute("State"));
                Assert.Equal("Returned", (string)Carrier(data, "01-0000-1004").Attribute("State"));
            }
        }

        [Fact]
        public void CoderMaintenanceShowsTheDeviceAndCleansAndTestsTheThermoHead()
        {
            using (TestData data = new TestData())
            {
                string shown = null;
                Run("Coding unit", form =>
                {
                    if (!Titled(form, "Coder maintenance"))
                    {
                        return false;
                    }
                    shown = string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text));
                    Press(form, "Clean the thermo head");
                    Press(form, "Test the thermo head");
                    return Press(form, "OK");
                });

                Assert.Contains("CU-2041-0007", shown);
                Assert.Contains("3.2.1", shown);
                string log = data.DeviceLog;
                // The cleaning entry must come before the clean test result in the log; the log is
                // printed if the check fails.
                Assert.True(log.IndexOf("clean thermo head") < log.IndexOf("test thermo head: clean"), log);
            }
        }

        [Fact]
        public void FirmwareUpdateFlashesTheChosenFileAndTheCoderReportsTheNewVersion()
        {
            using (TestData data = new TestData())
            {
                // Writes the file that the firmware update is expected to use, in the test folder.
                File.WriteAllText(Path.Combine(data.Folder, "CU400-3.3.0.fw"), "firmware 3.3.0");
                List<string> messages = Run("Coding unit", form =>
                {
                    if (Titled(form, "Coder maintenance"))
                    {
                        Press(form, "Update the firmware...");
                        return Press(form, "OK");
                    }
                    // Any other window is confirmed with Open, or else Yes.
                    return Press(form, "Open") || Press(form, "Yes");
                });

                Assert.Contains("The firmware of the coding unit is now version 3.3.0.", messages);
                Assert.Contains("firmware update from " + Path.Combine(data.Folder, "CU400-3.3.0.fw") + " to version 3.3.0", data.DeviceLog);
                Assert.Equal("3.3.0", (string)Data(data).Element("CodingDevice").Attribute("FirmwareVersion"));
            }
        }

        [Fact]
        public void ChangedIssuingConfigurationIsStored()
        {
            using (TestData data = new TestData())
            {
                Run("Issuing", form =>
                {
                    if (!Titled(form, "Issuing configuration"))
                    {
                        return false;
                    }
                    // The port box is found by its current text, USB, and switched to COM1.
                    ComboBox port = Ui.All(form).OfType<ComboBox>().First(c => c.Text == "USB");
                    port.SelectedIndex = port.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "COM1");
                    return Press(form, "OK");
                });

                // The last stored configuration must carry the new port.
                XElement configuration = Data(data).Element("IssuingConfigurations").Elements().Last();
                Assert.Equal("COM1", (string)configuration.Attribute("PrinterPortId"));
            }
        }

        [Fact]
        public void PrinterTypeWithoutTheStoredPortOffersItsFirstPort()
        {
            using (new TestData())
            {
                // the coding unit was stored on COM2, which the ticket printer lacks
                CashDeskStandIns.DataStore.Root.Element("IssuingConfigurations").Element("Configuration").SetAttributeValue("PrinterPortId", "COM2");
                string shownPort = null;
                Run("Issuing", form =>
                {
                    if (!Titled(form, "Issuing configuration"))
                    {
                        return false;
                    }
                    // Changing the printer type must refresh the port box. That box is then found
                    // as the one listing COM1, and its shown text is read.
                    ComboBox type = Ui.All(form).OfType<ComboBox>().First(c => c.Text.StartsWith("Coding unit CU 400"));
                    type.SelectedIndex = type.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Ticket printer TP 80");
                    shownPort = Ui.All(form).OfType<ComboBox>().First(c => c.Items.Cast<object>().Any(i => i.ToString() == "COM1")).Text;
                    // Cancel closes the window without storing anything.
                    return Press(form, "Cancel");
                });

                Assert.Equal("USB", shownPort);
            }
        }

        [Fact]
        public void VariableTicketTextIsStored()
        {
            using (TestData data = new TestData())
            {
                Run("Ticket text", form =>
                {
                    if (!Titled(form, "Variable text"))
                    {
                        return false;
                    }
                    Ui.TextBoxes(form)[0].Text = "Snow chains required";
                    return Press(form, "OK");
                });

                // Any element whose local name contains VariableText counts, wherever it sits in
                // data.xml.
                Assert.Contains("Snow chains required", Data(data).Descendants().Where(e => e.Name.LocalName.Contains("VariableText")).Select(e => (string)e.Attribute("Text")));
            }
        }

        private static bool Press(Control window, string text)
        {
            // Finds the first visible, enabled Button whose text matches once & mnemonic markers
            // are removed, so "&OK" matches "OK", and clicks it.
            Button button = Ui.All(window).OfType<Button>().FirstOrDefault(b => b.Visible && b.Enabled && b.Text.Replace("&", "") == text);
            if (button != null)
            {
                button.PerformClick();
            }
            return button != null;
        }

        private static bool Titled(Form form, string title)
        {
            // Only SecondaryWindowForm windows count, so a message box with the same caption never
            // matches.
            return form is SecondaryWindowForm && form.Text == title;
        }

        private static List<string> TreeTexts(Form form)
        {
            // Collects the nodes of every tree view in the form, each one flattened by Nodes.
            return Ui.All(form).OfType<TreeView>().SelectMany(t => Nodes(t.Nodes)).Select(n => n.Text).ToList();
        }

        /// <summary>
        /// Pre-order walk: each node comes before its children, at any depth.
        /// </summary>
        private static IEnumerable<TreeNode> Nodes(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                yield return node;
                foreach (TreeNode child in Nodes(node.Nodes))
                {
                    yield return child;
                }
            }
        }

        private static XElement Data(TestData data)
        {
            // Loads data.xml from disk on every call, so it reflects what the program saved rather
            // than the in-memory DataStore.
            return XDocument.Load(Path.Combine(data.Folder, "data.xml")).Root;
        }

        private static XElement Carrier(TestData data, string number)
        {
            // Single throws unless exactly one carrier has the given number.
            return Data(data).Element("DataCarriers").Elements().Single(c => (string)c.Attribute("Number") == number);
        }

        private static bool ChooseFirst(Form form, string title)
        {
            // Picks the first row of the window's first ListBox and confirms it; returns false for
            // any window with another title.
            if (!Titled(form, title))
            {
                return false;
            }
            ListBox list = Ui.All(form).OfType<ListBox>().First();
            list.SelectedIndex = 0;
            return Press(form, "OK");
        }
    }
}
