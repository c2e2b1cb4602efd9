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
            return SupervisorDesk.Run(form => SupervisorDesk.Press(form, button), form =>
            {
                if (!(form is SecondaryWindowForm) || form.Text != title)
                {
                    return false;
                }
                List<TextBox> boxes = Ui.TextBoxes(form);
                boxes[0].Text = amount;
                boxes[1].Text = "counted";
                Ui.Click(form, "OK");
                return true;
            });
        }

        private static List<XElement> Movements(TestData data)
        {
            return XDocument.Load(Path.Combine(data.Folder, "data.xml")).Descendants("MoneyMovement").ToList();
        }

        private static decimal Amount(XElement movement)
        {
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
                Move("Money in", "In payment movement", "80");
                Move("Money out", "Out payment movement", "30");

                XElement movement = Movements(data).Last();
                Assert.Equal("Out", Type(movement));
                Assert.Equal(30m, Amount(movement));
            }
        }

        [Fact]
        public void MoneyOutAboveTheCashInTheDrawerIsRefused()
        {
            using (TestData data = new TestData())
            {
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
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Cash drawer"));

                Assert.Contains("CashDrawer: open", data.DeviceLog);
            }
        }
    }
}
