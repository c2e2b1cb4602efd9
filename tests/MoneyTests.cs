/*
 * Drives the supervisor desk through money movements (money in and out, float and stock in and
 * out, the cash drawer button) and checks the MoneyMovement records saved to data.xml in the test
 * data folder, as well as the device log. Move presses a main-window button and fills in only the
 * window with the expected title, through Enter. Movements, Amount and Type read the saved records
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using Xunit;

namespace CashDesk.Tests
{
    public class MoneyTests
    {
        /// <summary>Runs a money job at the desk, entering amount and comment in its window.</summary>
        private static List<string> Move(string button, string title, string amount)
        {
            // The first callback presses the button on the main form; the second returns false for
            // every form but a SecondaryWindowForm with the given title. The list Run returns is
            // what the refusal tests search for messages.
            return SupervisorDesk.Run(form => SupervisorDesk.Press(form, button), form =>
            {
                if (!(form is SecondaryWindowForm) || form.Text != title)
                {
                    return false;
                }
                return Enter(form, amount);
            });
        }

        /// <summary>Clicks the amount's button where the window offers it (else types it), adds a comment and confirms.</summary>
        private static bool Enter(Form form, string amount)
        {
            // The amount box is taken as the first text box and the comment box as the second; the
            // comment is always "counted".
            List<TextBox> boxes = Ui.TextBoxes(form);
            // A window that offers a button labelled with the amount, such as "50", gets it
            // clicked; otherwise the amount is typed into the first box.
            if (!Ui.Click(form, amount))
            {
                boxes[0].Text = amount;
            }
            boxes[1].Text = "counted";
            return Ui.Click(form, "OK");
        }

        private static List<XElement> Movements(TestData data)
        {
            return XDocument.Load(Path.Combine(data.Folder, "data.xml")).Descendants("MoneyMovement").ToList();
        }

        private static decimal Amount(XElement movement)
        {
            // The attribute is read first and the element only if it is missing; the invariant
            // culture makes "50.00" parse as 50 on any machine.
            return decimal.Parse((string)movement.Attribute("Amount") ?? (string)movement.Element("Amount"), CultureInfo.InvariantCulture);
        }

        private static string Type(XElement movement)
        {
            return (string)movement.Attribute("Type") ?? (string)movement.Element("Type");
        }

        [Fact]
        public void MoneyInIsBookedAsAnInputOfTheShift()
        {
            using (TestData data = new TestData())
            {
                Move("Money in", "In payment movement", "50");

                XElement movement = Movements(data).Single();
                Assert.Equal("In", Type(movement));
                Assert.Equal(50m, Amount(movement));
            }
        }

        [Fact]
        public void MoneyOutIsBookedAsAnOutputOfTheShift()
        {
            using (TestData data = new TestData())
            {
                // Money is first put in (80) so that the later 30 can be taken out; Last then
                // picks the out movement, the second record.
                Move("Money in", "In payment movement", "80");
                Move("Money out", "Out payment movement", "30");

                XElement movement = Movements(data).Last();
                Assert.Equal("Out", Type(movement));
                Assert.Equal(30m, Amount(movement));
            }
        }

        [Fact]
        public void FloatAndStockMoneyGoInAndOutAsTheirButtonsSay()
        {
            using (TestData data = new TestData())
            {
                // The amounts follow the order of the buttons after "More jobs": Float in 300,
                // Stock in 70, Float out 100, Stock out 50; each secondary window dequeues the
                // next one.
                Queue<string> amounts = new Queue<string>(new[] { "300", "70", "100", "50" });
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "More jobs", "Float in", "Stock in", "Float out", "Stock out"),
                    form => form is SecondaryWindowForm && Enter(form, amounts.Dequeue()));

                Assert.Equal(new[] { "In", "In", "Out", "Out" }, Movements(data).Select(Type));
                Assert.Equal(new[] { 300m, 70m, 100m, 50m }, Movements(data).Select(Amount));
                // The drawer entry for the float out carries its amount, 100.00.
                Assert.Contains("CashDrawer: open (Out 100.00)", data.DeviceLog);
            }
        }

        [Fact]
        public void MoneyOutShowsItsCommentWithoutScrolling()
        {
            using (new TestData())
            {
                bool shown = false;
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Money out"), form =>
                {
                    if (!(form is SecondaryWindowForm))
                    {
                        return false;
                    }
                    TextBox comment = Ui.TextBoxes(form).Last();
                    // Both rectangles are in screen coordinates, so the comment box counts as
                    // shown only if its whole client area lies inside the parent's client area.
                    shown = comment.Parent.RectangleToScreen(comment.Parent.ClientRectangle).Contains(comment.RectangleToScreen(comment.ClientRectangle));
                    // Cancel leaves the window without booking a movement.
                    return Ui.Click(form, "Cancel");
                });

                Assert.True(shown);
            }
        }

        [Fact]
        public void MoneyOutAboveTheCashInTheDrawerIsRefused()
        {
            using (TestData data = new TestData())
            {
                // An amount of 100000 is expected to be refused with the drawer message, and no
                // movement may be saved.
                List<string> messages = Move("Money out", "Out payment movement", "100000");

                Assert.Contains(messages, m => m.Contains("The drawer holds only"));
                Assert.Empty(Movements(data));
            }
        }

        [Fact]
        public void MoneyInWithoutAnAmountIsRefusedUntilOneIsEntered()
        {
            using (TestData data = new TestData())
            {
                List<string> messages = SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Money in"), form =>
                {
                    if (!(form is SecondaryWindowForm) || form.Text != "In payment movement")
                    {
                        return false;
                    }
                    // The first OK, with the amount still empty, brings up the zero-amount
                    // message; 50 is then typed and OK pressed again, so exactly one movement of
                    // 50 is saved.
                    Ui.Click(form, "OK");
                    Ui.TextBoxes(form)[0].Text = "50";
                    return Ui.Click(form, "OK");
                });

                Assert.Contains(messages, m => m.Contains("Please enter an amount other than zero."));
                Assert.Equal(50m, Amount(Movements(data).Single()));
            }
        }

        [Fact]
        public void CashDrawerButtonOpensTheDrawer()
        {
            using (TestData data = new TestData())
            {
                // Only the main-window callback is given, since the button opens no window to fill
                // in.
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Cash drawer"));

                Assert.Contains("CashDrawer: open", data.DeviceLog);
            }
        }
    }
}
