/*
 * Drives the cash desk application end to end through its Windows Forms windows. It checks that
 * supervisor settings are saved to data.xml, reach devices and mail servers, and produce the right
 * messages. SupervisorDesk.Run starts the application and answers every window from one callback:
 * it logs in, runs the test's action once on the main window, passes settings windows to a
 * test-supplied answer, and records message box texts. Each test runs inside a TestData scope,
 * then reads data.xml, the device log or what SmtpListener received. Edit builds answers for
 * titled settings windows, while FreePort, WriteScript and Appears provide closed ports,
 * executable scripts and waits for files that started programs leave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using Torvozo.CashDeskApplication;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.Services;
using TorvoZo.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

namespace CashDesk.Tests
{
    /// <summary>The supervisor at the desk: logs in, runs one job on the main window, leaves.</summary>
    internal static class SupervisorDesk
    {
        /// <summary>Runs act once on the main window; other windows go to answer, else Exit / OK.
        /// Returns the texts of every message box shown.</summary>
        public static List<string> Run(Action<FormCashDesk> act, Func<Form, bool> answer = null, string user = "supervisor", string password = "9876")
        {
            // Holds the texts of windows that are neither login, main nor secondary windows; Run
            // returns this list to the test.
            List<string> messages = new List<string>();
            // Set when the main window first appears, so act runs only once and a later login
            // window is cancelled instead of filled.
            bool done = false;
            // The callback passed to Ui.Answer decides what to do with each window; the timer it
            // returns is disposed only after RunApplication has returned.
            using (Timer timer = Ui.Answer(form =>
            {
                // Once the job is done, a login window is cancelled so the application can stop
                // instead of starting another session.
                if (form is FormLogin && done)
                {
                    return Ui.Click(form, "Cancel");
                }
                if (form is FormLogin)
                {
                    // The credentials default to the supervisor account; a test passes others to
                    // log in as someone else.
                    Ui.LogIn(form, user, password);
                    return true;
                }
                if (form is FormCashDesk)
                {
                    if (!done)
                    {
                        done = true;
                        // act gets the main window before it is closed, so everything act does
                        // happens within the one session.
                        act((FormCashDesk)form);
                    }
                    // Closed every time it appears, including right after act; this is what leads
                    // to the second login window.
                    form.Close();
                    return true;
                }
                // Secondary windows are settings editors rather than messages, so only other
                // windows, such as message boxes, are recorded.
                if (!(form is SecondaryWindowForm))
                {
                    messages.Add(Texts(form));
                }
                // The test's answer is tried first; if it declines or is null, Exit and then OK
                // are tried, so unexpected windows get dismissed rather than left open.
                return (answer != null && answer(form)) || Ui.Click(form, "Exit") || Ui.Click(form, "OK");
            }))
            {
                // Blocks until the application ends; all the window handling above runs during
                // this call.
                CashDeskLoader.MyInstance.RunApplication();
            }
            // Fails when the main window was never reached, for example after a refused login.
            Assert.True(done);
            return messages;
        }

        /// <summary>Presses the buttons one after the other, as a user does (a panel switch, then a job).</summary>
        public static void Press(FormCashDesk form, params string[] buttons)
        {
            // Order matters: a panel switch such as "More jobs" must make the next button visible
            // before that button can be found.
            foreach (string button in buttons)
            {
                Press(form, button);
            }
        }

        public static void Press(FormCashDesk form, string button)
        {
            // Matches exact text among visible buttons only, so a same-named button on a hidden
            // panel is skipped; First throws when no visible button matches.
            Button pad = Ui.All(form).OfType<Button>().First(b => b.Visible && b.Text == button);
            // PerformClick does nothing on a disabled button, so this fails first, with the button
            // text as the message.
            Assert.True(pad.Enabled, button);
            pad.PerformClick();
        }

        public static string Texts(Control window)
        {
            // Joins the non-empty visible labels and text boxes with " | ", so a test can search a
            // single string for a message wherever it sits.
            return string.Join(" | ", Ui.All(window).Where(c => c.Visible && (c is Label || c is TextBox) && !string.IsNullOrEmpty(c.Text)).Select(c => c.Text));
        }

        public static string Data(TestData data)
        {
            // Returns the raw text so tests can match exact attribute strings, such as a saved
            // port number.
            return File.ReadAllText(Path.Combine(data.Folder, "data.xml"));
        }
    }

    /// <summary>A small SMTP listener on 127.0.0.1 that accepts every mail and keeps what it was told.</summary>
    internal sealed class SmtpListener : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free loopback port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Written by the serving thread and read by the test thread, so both use a lock on it.
        /// </summary>
        private readonly StringBuilder _received = new StringBuilder();

        public SmtpListener()
        {
            _listener.Start();
            // A background thread cannot keep the test process alive if a client never
            // disconnects.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public string Received
        {
            get { lock (_received) { return _received.ToString(); } }
        }

        /// <summary>
        /// Serves one client at a time with a minimal SMTP dialogue that accepts every command and
        /// records every line, message body included.
        /// </summary>
        private void Serve()
        {
            try
            {
                while (true)
                {
                    // Blocks until a client connects; once Dispose stops the listener, this call
                    // throws, and the catch below ends the thread.
                    using (TcpClient client = _listener.AcceptTcpClient())
                    using (NetworkStream stream = client.GetStream())
                    using (StreamReader reader = new StreamReader(stream))
                    using (StreamWriter writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true })
                    {
                        writer.WriteLine("220 test SMTP");
                        bool data = false;
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            lock (_received)
                            {
                                _received.AppendLine(line);
                            }
                            // In DATA mode each line is message content: it is recorded but not
                            // answered, until a lone "." ends the message.
                            if (data)
                            {
                                if (line == ".")
                                {
                                    data = false;
                                    writer.WriteLine("250 queued");
                                }
                                continue;
                            }
                            // Only the first word counts, upper-cased, so "ehlo x" and "EHLO x"
                            // are treated alike.
                            string verb = line.Split(' ')[0].ToUpperInvariant();
                            if (verb == "EHLO")
                            {
                                writer.WriteLine("250-test\r\n250 8BITMIME");
                            }
                            else if (verb == "DATA")
                            {
                                data = true;
                                writer.WriteLine("354 go on");
                            }
                            else if (verb == "QUIT")
                            {
                                writer.WriteLine("221 bye");
                                // Leaving the read loop disposes this client's streams; the outer
                                // loop then waits for the next connection.
                                break;
                            }
                            else
                            {
                                // Any other command, such as MAIL FROM or RCPT TO, gets a plain
                                // 250.
                                writer.WriteLine("250 ok");
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        public void Dispose()
        {
            // Stopping the listener makes the pending AcceptTcpClient fail, which ends the serving
            // thread.
            _listener.Stop();
        }
    }

    public class ConfigurationTests
    {
        /// <summary>
        /// The answer acts only on a secondary window whose title equals title exactly, and returns
        /// false for any other window so Run falls back to its defaults.
        /// </summary>
        private static Func<Form, bool> Edit(string title, Action<Form> edit, bool ok = true)
        {
            return form =>
            {
                if (!(form is SecondaryWindowForm) || form.Text != title)
                {
                    return false;
                }
                edit(form);
                // With ok, the result is whether OK could be clicked; without it, the edit action
                // must close the window itself, and the window counts as handled.
                return !ok || Ui.Click(form, "OK");
            };
        }

        /// <summary>
        /// The system picks a free port and the probe is stopped before the number is returned, so
        /// nothing from this code listens on it afterwards.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Points the e-mail configuration window at 127.0.0.1:port and presses OK (Cancel when it stays open).</summary>
        private static Func<Form, bool> EMailSettings(int port)
        {
            return Edit("E-mail configuration", form =>
            {
                // Finds the server box by its current value, so the window must open showing
                // "localhost".
                Ui.TextBoxes(form).First(t => t.Text == "localhost").Text = "127.0.0.1";
                // Takes the first NumericUpDown in the window as the port field.
                Ui.All(form).OfType<NumericUpDown>().First().Value = port;
                Ui.Click(form, "OK");
                // If the window is still visible after OK, the settings were refused; Cancel
                // closes it so the run can end.
                if (form.Visible)
                {
                    Ui.Click(form, "Cancel");
                }
            }, false);
        }

        [Fact]
        public void EMailConfigurationIsCheckedWithTheSmtpServerAndSaved()
        {
            using (TestData data = new TestData())
            using (SmtpListener smtp = new SmtpListener())
            {
                List<string> messages = SupervisorDesk.Run(form => SupervisorDesk.Press(form, "E-mail"), EMailSettings(smtp.Port));

                // The EHLO line shows the window contacted the server while checking the settings.
                Assert.Contains("EHLO", smtp.Received);
                Assert.Contains("SMTPServerAddress=\"127.0.0.1\"", SupervisorDesk.Data(data));
                Assert.Contains("SMTPPortNumber=\"" + smtp.Port + "\"", SupervisorDesk.Data(data));
                Assert.DoesNotContain(messages, m => m.Contains("does not answer"));
            }
        }

        [Fact]
        public void EMailConfigurationWithASilentServerIsRefusedAndNotSaved()
        {
            using (TestData data = new TestData())
            {
                // Nothing listens on this port, so the window's server check fails.
                int port = FreePort();
                List<string> messages = SupervisorDesk.Run(form => SupervisorDesk.Press(form, "E-mail"), EMailSettings(port));

                // The message includes address and port, so it is matched with the exact port
                // number.
                Assert.Contains(messages, m => m.Contains("127.0.0.1:" + port + " does not answer"));
                // Searching the whole file for the address shows the refused settings were written
                // nowhere.
                Assert.DoesNotContain("127.0.0.1", SupervisorDesk.Data(data));
            }
        }

        [Fact]
        public void FeedbackMailIsSentThroughTheConfiguredSmtpServer()
        {
            using (new TestData())
            using (SmtpListener smtp = new SmtpListener())
            {
                // The configuration is set through the service before the run, so mail goes to the
                // listener without using the settings window.
                EMailConfigurationView configuration = EMailServiceManager.MyInstance.GetEMailConfiguration();
                configuration.SMTPServerAddress = "127.0.0.1";
                configuration.SMTPPortNumber = smtp.Port;
                Assert.True(EMailServiceManager.MyInstance.SetEMailConfiguration(configuration).Value);

                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "More jobs", "Mail support"), Edit("E-mail", form =>
                    Ui.TextBoxes(form).Last().Text = "The receipt printer jams."));

                // The recipient line shows the mail was actually addressed, not just that a
                // connection was opened.
                Assert.Contains("RCPT TO:<support@localhost>", smtp.Received);
                Assert.Contains("The receipt printer jams.", smtp.Received);
            }
        }

        [Fact]
        public void LetterConfigurationIsSaved()
        {
            using (TestData data = new TestData())
            {
                List<string> messages = SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Letter configuration"), Edit("Letter configuration", form =>
                    Ui.TextBoxes(form).First(t => t.Text == "cashdesk@localhost").Text = "letters@localhost"));

                Assert.Contains("ShipperAddress=\"letters@localhost\"", SupervisorDesk.Data(data));
                Assert.Contains(messages, m => m.Contains("The letter configuration is saved."));
            }
        }

        [Fact]
        public void LetterConfigurationWithoutAShipperAddressSaysWhyItIsRefused()
        {
            using (new TestData())
            {
                List<string> messages = SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Letter configuration"), Edit("Letter configuration", form =>
                {
                    // An empty shipper address makes OK fail, so Cancel closes the window; ok is
                    // false because the action closes the window itself.
                    Ui.TextBoxes(form).First(t => t.Text == "cashdesk@localhost").Text = "";
                    Ui.Click(form, "OK");
                    Ui.Click(form, "Cancel");
                }, false));

                Assert.Contains(messages, m => m.Contains("The shipper address is not a valid e-mail address."));
            }
        }

        [Fact]
        public void FiscalPrinterIsInitialisedWithTheNewDeviceIdAndSaved()
        {
            using (TestData data = new TestData())
            {
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Fiscal printer"), Edit("Fiscal device configuration", form =>
                    Ui.TextBoxes(form).First(t => t.Text == "FP-01").Text = "FP-07"));

                // The device log line shows the printer was initialised on its port with the new
                // id, not the old one.
                Assert.Contains("initialise on COM1 device id FP-07", data.DeviceLog);
                Assert.Contains("DeviceId=\"FP-07\"", SupervisorDesk.Data(data));
            }
        }

        [Fact]
        public void CustomerDisplaySwitchedOnIsInitialisedAndSaved()
        {
            using (TestData data = new TestData())
            {
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Customer display"), Edit("Customer display configuration", form =>
                    Ui.All(form).OfType<CheckBox>().First().Checked = true));

                // Initialisation and the port are asserted as separate substrings, so the rest of
                // the log line does not matter.
                Assert.Contains("initialise", data.DeviceLog);
                Assert.Contains("on COM2", data.DeviceLog);
                Assert.Contains("CustomerDisplayEnabled=\"True\"", SupervisorDesk.Data(data));
            }
        }

        [Fact]
        public void CustomerDisplayTypeSavedIsTheOneTheWindowShowsNextTime()
        {
            using (TestData data = new TestData())
            {
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Customer display"), Edit("Customer display configuration", form =>
                    Ui.All(form).OfType<ComboBox>().First().SelectedIndex = 1));
                Assert.Contains("DisplayType=\"UsbTwoLines\"", SupervisorDesk.Data(data));

                string shown = null;
                // The second run only reads what the reopened window shows and presses OK, which
                // proves the saved type is loaded back.
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Customer display"), Edit("Customer display configuration", form =>
                    shown = Ui.All(form).OfType<ComboBox>().First().Text));
                Assert.Equal("Two-line display (USB)", shown);
                // Pressing OK on the reloaded window must leave the stored type unchanged.
                Assert.Contains("DisplayType=\"UsbTwoLines\"", SupervisorDesk.Data(data));
            }
        }

        [Fact]
        public void PaymentTerminalDeviceIdIsSaved()
        {
            using (TestData data = new TestData())
            {
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Payment terminal"), Edit("Payment terminal", form =>
                    Ui.TextBoxes(form).First(t => t.Text == "PT-01").Text = "PT-09"));

                Assert.Contains("DeviceId=\"PT-09\"", SupervisorDesk.Data(data));
            }
        }

        [Fact]
        public void PreferencesOnLineCheckIntervalIsSaved()
        {
            using (TestData data = new TestData())
            {
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Preferences"), Edit("Preferences", form =>
                    Ui.All(form).OfType<NumericUpDown>().First().Value = 12));

                Assert.Contains("CheckOnLineStatusInMinutes=\"12\"", SupervisorDesk.Data(data));
            }
        }

        [Fact]
        public void TraceLevelIsSaved()
        {
            using (TestData data = new TestData())
            {
                string chosen = null;
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Trace level"), Edit("Trace configuration", form =>
                {
                    ComboBox levels = Ui.All(form).OfType<ComboBox>().First();
                    // Picks the last entry, whatever it is; the text it shows is what must appear
                    // as the saved attribute.
                    levels.SelectedIndex = levels.Items.Count - 1;
                    chosen = levels.Text;
                }));

                // Makes sure the chosen entry differs from "Error", so the test does not pass on
                // an unchanged value.
                Assert.NotEqual("Error", chosen);
                Assert.Contains("TraceLevel=\"" + chosen + "\"", SupervisorDesk.Data(data));
            }
        }

        [Fact]
        public void SoftwareUpdateSaysWhenThereIsNoNewerVersion()
        {
            using (new TestData())
            {
                // No answer is passed, so Run's Exit or OK fallback dismisses the message box and
                // records its text.
                List<string> messages = SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Software update"));

                Assert.Contains(messages, m => m.Contains("No software update available"));
            }
        }

        [Fact]
        public void ReconnectFindsAnOffLineServerOnLineOnceItAnswers()
        {
            using (new TestData())
            {
                int port = FreePort();
                // Adds a server on a port where nothing listens yet and saves it so the
                // application reads it when it starts.
                CashDeskStandIns.DataStore.Root.Element("Servers").Add(new XElement("Server",
                    new XAttribute("Id", "2"), new XAttribute("Name", "Ticket server"), new XAttribute("Host", "127.0.0.1"), new XAttribute("Port", port)));
                CashDeskStandIns.DataStore.Save();
                List<string> offLine = SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Reconnect"));
                // This listener never calls Accept; being reachable on the port is all the second
                // Reconnect needs to report every server on-line.
                TcpListener server = new TcpListener(IPAddress.Loopback, port);
                server.Start();
                try
                {
                    List<string> onLine = SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Reconnect"));

                    Assert.Contains(offLine, m => m.Contains("The server Ticket server does not answer."));
                    Assert.Contains(onLine, m => m.Contains("All servers are on-line."));
                }
                finally
                {
                    // Stopped in finally so the port is released even when an assertion fails.
                    server.Stop();
                }
            }
        }

        [Fact]
        public void AboutBoxShowsTheVersion()
        {
            using (new TestData())
            {
                string about = null;
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "About"), form =>
                {
                    // Keeps the texts of the first window answered only, which is the about box.
                    about = about ?? SupervisorDesk.Texts(form);
                    return Ui.Click(form, "OK");
                });

                Assert.Contains("1.0.0", about);
            }
        }

        [Fact]
        public void SaveExitClosesTheShiftWithTheAccountingDateChosen()
        {
            using (TestData data = new TestData())
            {
                DateTime yesterday = DateTime.Today.AddDays(-1);
                string up = null, shown = null;
                int days = 0;
                // The action is empty: closing the main window starts the exit path, and the
                // answer walks through it by trying Save exit, then the shift-closing yes, then
                // the accounting date window.
                List<string> messages = SupervisorDesk.Run(form => { }, form =>
                    Ui.Click(form, "Save exit") || Ui.Click(form, "Shift closing button yes") || Edit("Accounting date", window =>
                    {
                        // Up asks for tomorrow, after the latest day allowed (today): the date stays today.
                        DateTimePicker date = Ui.All(window).OfType<DateTimePicker>().Single();
                        Ui.Key(date, Keys.Right);
                        Ui.Key(date, Keys.Up);
                        up = date.Text;
                        // Down after the refused Up gives yesterday, as the assertion on shown
                        // requires.
                        Ui.Key(date, Keys.Down);
                        shown = date.Text;
                        // The number Ui.DayInk reports for the picker's calendar must exceed 100,
                        // otherwise the calendar counts as showing no days.
                        MonthCalendar calendar = Ui.Calendar(date);
                        days = Ui.DayInk(calendar);
                        // Clicking yesterday on the calendar sets the accounting date; Edit then
                        // presses OK.
                        Ui.Click(calendar, MonthCalendar.HitArea.Date, yesterday);
                    })(form));

                Assert.Contains(messages, m => m.Contains("Shift exit message?"));
                Assert.Equal(DateTime.Today.ToString("D"), up);
                Assert.Equal(yesterday.ToString("D"), shown);
                Assert.True(days > 100, "the calendar shows no days");
                // Single fails if the shift is missing or duplicated in the file.
                XElement shift = XDocument.Load(Path.Combine(data.Folder, "data.xml")).Descendants("Shift").Single();
                Assert.Equal("Closed", (string)shift.Attribute("Status"));
                Assert.Equal(yesterday, (DateTime)shift.Attribute("AccountingDate"));
            }
        }

        /// <summary>Presses Help with path as PATH (the data file in a folder of its own, as the settings allow).</summary>
        private static void PressHelp(string path)
        {
            // PATH belongs to the whole process, so the old value is restored in finally even when
            // the run throws.
            string previous = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", path);
            try
            {
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Help"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", previous);
            }
        }

        [Fact]
        public void HelpOpensTheShippedHelpFileThroughXdgOpen()
        {
            using (TestData data = new TestData())
            {
                string opener = Path.Combine(data.Folder, "xdg-open");
                string opened = Path.Combine(data.Folder, "opened");
                // The script writes the arguments it was started with into opened, recording which
                // file Help asked to open.
                WriteScript(opener, "echo \"$@\" > " + opened);

                // Putting the test folder first on PATH means this xdg-open is found before any
                // other; the rest of PATH is kept.
                PressHelp(data.Folder + ":" + Environment.GetEnvironmentVariable("PATH"));

                // The opener runs as a separate process, so the test waits for its file instead of
                // checking at once.
                Assert.True(Appears(opened));
                // Trim drops the newline that echo adds.
                Assert.Equal(Path.Combine(data.Folder, "CashDeskHelp.html"), File.ReadAllText(opened).Trim());
            }
        }

        [Fact]
        public void TraceLevelDecidesWhatTheTraceFileGets()
        {
            Dictionary<string, string> traces = new Dictionary<string, string>();
            // Each level gets its own TestData, so every trace file starts out absent.
            foreach (string level in new[] { "Off", "Error", "Verbose" })
            {
                using (TestData data = new TestData())
                {
                    CashDeskStandIns.DataStore.Root.Element("TraceConfigurations").Element("Configuration").SetAttributeValue("TraceLevel", level);
                    CashDeskStandIns.DataStore.Save();
                    // The trace goes to this test's CASHDESK_TRACE_FILE.
                    Torvozo.Helpers.TraceHelper.TraceFilePath = null;
                    string trace = Path.Combine(data.Folder, "trace.log");

                    // Help without an opener on the PATH: the failure to start it is traced.
                    PressHelp(data.Folder);

                    // A missing file counts as empty, so "Off" passes whether no file or an empty
                    // file was written.
                    traces[level] = File.Exists(trace) ? File.ReadAllText(trace) : string.Empty;
                }
            }

            Assert.Equal(string.Empty, traces["Off"]);
            Assert.Contains("\tError\tSystem.ComponentModel.Win32Exception", traces["Error"]);
            // At Error, the failed start is traced, but method-entry lines are not.
            Assert.DoesNotContain("\tEnter\t", traces["Error"]);
            Assert.Contains("\tEnter\tTorvozo.CashDeskApplication.CashDeskWindowManager.DoAction (", traces["Verbose"]);
            Assert.Contains("\tError\t", traces["Verbose"]);
        }

        [Fact]
        public void SettingsLevelChoiceSavesTheEMailConfigurationForThisCashDesk()
        {
            using (TestData data = new TestData())
            using (SmtpListener smtp = new SmtpListener())
            {
                // Enabling the level choice makes E-mail show a window with a ListBox before the
                // settings window.
                CashDeskStandIns.DataStore.Root.Element("Application").SetAttributeValue("ConfigurationLevelChoice", "true");
                CashDeskStandIns.DataStore.Save();
                Func<Form, bool> settings = EMailSettings(smtp.Port);
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "E-mail"), form =>
                {
                    // Windows without a ListBox are passed to the e-mail settings answer.
                    ListBox levels = Ui.All(form).OfType<ListBox>().FirstOrDefault();
                    if (levels == null)
                    {
                        return settings(form);
                    }
                    levels.SelectedIndex = 1;
                    return Ui.Click(form, "OK");
                });

                // Single fails unless exactly one e-mail configuration holds the new address.
                XElement saved = XDocument.Load(Path.Combine(data.Folder, "data.xml")).Descendants("EMailConfigurations").Elements()
                    .Single(c => (string)c.Attribute("SMTPServerAddress") == "127.0.0.1");
                Assert.Equal("CashDesk", (string)saved.Attribute("Level"));
                // The other configuration still holding "localhost" shows the other level was left
                // unchanged.
                Assert.Contains("SMTPServerAddress=\"localhost\"", SupervisorDesk.Data(data));
            }
        }

        private static List<string> ChooseReceipts(bool leaveOnDemand)
        {
            // An empty title matches only an untitled secondary window, which here is the receipts
            // window.
            return SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Receipts"), Edit("", form =>
            {
                List<CheckedListBox> lists = Ui.All(form).OfType<CheckedListBox>().ToList();
                // Item 1 is ticked in the first list, and in the second list only when
                // leaveOnDemand is set; with false, the file gets AutomaticReceipts 1,2 and
                // OnDemandReceipts 3, and with true the same receipt would be in both lists.
                lists[0].SetItemChecked(1, true);
                lists[1].SetItemChecked(1, leaveOnDemand);
                // The comment text is what the refusal test looks for in the file.
                Ui.TextBoxes(form).First().Text = "Thank you for travelling";
            }));
        }

        [Fact]
        public void ReceiptMovedToAutomaticPrintingIsSaved()
        {
            using (TestData data = new TestData())
            {
                ChooseReceipts(false);

                // The whole run of attributes is matched at once, which also checks their order.
                Assert.Contains("AutomaticReceipts=\"1,2\" OnDemandReceipts=\"3\" Comment=\"Thank you for travelling\"", SupervisorDesk.Data(data));
            }
        }

        [Fact]
        public void ReceiptBothAutomaticAndOnDemandIsRefused()
        {
            using (TestData data = new TestData())
            {
                List<string> messages = ChooseReceipts(true);

                Assert.Contains(messages, m => m.Contains("either automatically or on demand"));
                Assert.DoesNotContain("Thank you for travelling", SupervisorDesk.Data(data));
            }
        }

        [Fact]
        public void TraceWindowShowsAndClearsTheTraceFile()
        {
            using (TestData data = new TestData())
            {
                string trace = Path.Combine(data.Folder, "trace.log");
                // Written before the run so the trace window has content to show.
                File.WriteAllText(trace, "printer timeout at 10:12\n");
                string shown = null;
                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Trace"), Edit("Trace", form =>
                {
                    shown = SupervisorDesk.Texts(form);
                    Ui.Click(form, "Clear the trace");
                }));

                Assert.Contains("printer timeout at 10:12", shown);
                // After clearing, the file may be gone or emptied; either case passes.
                Assert.DoesNotContain("printer timeout", File.Exists(trace) ? File.ReadAllText(trace) : string.Empty);
            }
        }

        [Fact]
        public void TraceIsSentByMailToTheFeedbackAddress()
        {
            using (TestData data = new TestData())
            using (SmtpListener smtp = new SmtpListener())
            {
                File.WriteAllText(Path.Combine(data.Folder, "trace.log"), "printer timeout at 10:12\n");
                EMailConfigurationView configuration = EMailServiceManager.MyInstance.GetEMailConfiguration();
                configuration.SMTPServerAddress = "127.0.0.1";
                configuration.SMTPPortNumber = smtp.Port;
                Assert.True(EMailServiceManager.MyInstance.SetEMailConfiguration(configuration).Value);

                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "Trace"), Edit("Trace", form => Ui.Click(form, "Send the trace by mail")));

                Assert.Contains("RCPT TO:<support@localhost>", smtp.Received);
            }
        }

        private static void SupervisorLogin(Form form)
        {
            // Only enabled boxes count, so a read-only field before them does not receive the user
            // name.
            List<TextBox> boxes = Ui.TextBoxes(form).Where(t => t.Enabled).ToList();
            boxes[0].Text = "supervisor";
            boxes[1].Text = "9876";
        }

        [Fact]
        public void SupervisorTakesOverTheCashiersDeskAndHandsItBack()
        {
            using (new TestData())
            {
                string connected = null;
                string disconnected = null;
                // Logs in as the cashier; the supervisor's credentials are typed only into the
                // usage supervisor login window.
                SupervisorDesk.Run(form =>
                {
                    // The same two buttons connect the supervisor on the first press and
                    // disconnect on the second.
                    SupervisorDesk.Press(form, "More jobs", "Supervisor");
                    connected = SupervisorDesk.Texts(form);
                    SupervisorDesk.Press(form, "More jobs", "Supervisor");
                    disconnected = SupervisorDesk.Texts(form);
                }, Edit("Usage supervisor login", form =>
                {
                    SupervisorLogin(form);
                }), "cashier", "1234");

                Assert.Contains("Sam Supervisor", connected);
                Assert.Contains("Chris Cashier", disconnected);
                Assert.DoesNotContain("Sam Supervisor", disconnected);
            }
        }

        [Fact]
        public void LaunchStartsTheProgramItsButtonNames()
        {
            using (TestData data = new TestData())
            {
                string script = Path.Combine(data.Folder, "launched.sh");
                string mark = Path.Combine(data.Folder, "launched");
                WriteScript(script, "touch '" + mark + "'");
                // Single fails unless exactly one Tag key starts with this prefix; its Value is
                // set to the script path.
                XElement tag = CashDeskStandIns.DataStore.Root.Descendants().Single(e => e.Name.LocalName == "Tag" && ((string)e.Attribute("Key")).StartsWith("actionid;startapplicationwithpath;"));
                tag.SetAttributeValue("Value", script);
                CashDeskStandIns.DataStore.Save();

                SupervisorDesk.Run(form => SupervisorDesk.Press(form, "More jobs", "Launch"));

                // The script only creates the mark file, so the file appearing proves the button
                // started it.
                Assert.True(Appears(mark));
            }
        }

        /// <summary>An executable shell script at path running body.</summary>
        private static void WriteScript(string path, string body)
        {
            // The shebang line lets the file be started directly by its path.
            File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
            // The test waits for chmod so the script is executable before anything starts it.
            System.Diagnostics.Process.Start("chmod", "+x " + path).WaitForExit();
        }

        /// <summary>Whether the file a started program leaves appears within five seconds.</summary>
        private static bool Appears(string path)
        {
            // Polls up to 50 times at 100 ms intervals and stops as soon as the file exists.
            for (int i = 0; i < 50 && !File.Exists(path); i++)
            {
                Thread.Sleep(100);
            }
            return File.Exists(path);
        }
    }
}
