/*
 * These tests check the shift history of the cash desk: the list of finished sales, filtering,
 * details, cancelling sales or lines, changing line attributes, invoices and closing the shift.
 * Sales are set up directly through the singleton service managers. The results are then checked
 * in one of three ways: on a ShiftHistoryWindowManager's data table, in its window shown modally
 * through Show, or by running the whole program through RunDesk. In the last two cases a Ui.Answer
 * callback gets each window that opens and clicks through it. Every test runs inside a TestData
 * scope and reads the outcome back from DataStore's XML elements.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using CashDeskStandIns;
using Torvozo.CashDeskApplication;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using TorvoZo.Windows.Forms;
using Xunit;
using LoginView = Torvozo.CashDeskServices.LoginView;
using ShiftHistoryWindowManager = Torvozo.CashDeskApplication.ShiftHistoryWindowManager;

namespace CashDesk.Tests
{
    /// <summary>
    /// The helpers are internal static so that other test classes can build logins, shifts and
    /// sales the same way.
    /// </summary>
    public class HistoryTests
    {
        /// <summary>The seed cashier's login as the login window completes it.</summary>
        internal static LoginView Login(string user = "1", string password = "1234", LoginModeEnum mode = LoginModeEnum.Sale)
        {
            // The login starts with the sale profile fields, the user credentials and the mode.
            // UpdateLoginFromAttributes then returns the login object the tests actually use. With
            // the defaults this is user "1" with password "1234" in Sale mode.
            LoginView login = new LoginView { SaleProfileId = "1", SaleProfilePassword = "4321", UserId = user, UserPassword = password, LoginMode = mode };
            return LoginServiceManager.MyInstance.UpdateLoginFromAttributes(login);
        }

        internal static ShiftView OpenShift(LoginView login)
        {
            // A shift must be created and then opened. The Value of the open result is asserted
            // here, so a failed open stops the test at once instead of at some later sale.
            ShiftView shift = ShiftServiceManager.MyInstance.CreateShift(login);
            Assert.True(ShiftServiceManager.MyInstance.OpenShift(login, shift).Value);
            return shift;
        }

        /// <summary>A finished sale: quantity x product in the public price category, paid with one payment type.</summary>
        internal static TransactionView Sale(LoginView login, ShiftView shift, string productId, int quantity, string paymentTypeId, decimal paid)
        {
            // Every step of the sale goes through the same singleton service: create, add one
            // product line, add one payment, close. Each step's Value is asserted true.
            TransactionServiceManager service = TransactionServiceManager.MyInstance;
            TransactionView transaction = service.CreateTransaction(login, shift);
            ProductOperationView line = new ProductOperationView { ProductId = productId, Quantity = quantity, PriceCategoryId = "1", ConsumerCategoryId = "1", ValidityStartDate = DateTime.Today };
            Assert.True(service.AddProductOperation(login, shift, transaction, line).Value);
            Assert.True(service.AddPaymentOperation(login, shift, transaction, new PaymentOperationView { PaymentTypeId = paymentTypeId, Amount = paid }).Value);
            Assert.True(service.CloseTransaction(login, shift, transaction).Value);
            // The transaction is read again by Id, so the caller gets the state after closing and
            // not the object it built before adding lines.
            return service.GetTransaction(login, transaction.Id);
        }

        [Fact]
        public void ShiftHistoryShowsTheFinishedSalesOfTheShift()
        {
            // Disposing the TestData at the end of the using block ends this test's data scope.
            using (new TestData())
            {
                LoginView login = Login();
                ShiftView shift = OpenShift(login);
                // Two units of product "1" come to 124.00, the amount the first Contains check
                // below looks for.
                Sale(login, shift, "1", 2, "1", 124m);
                // This payment uses payment type "4". The assertion below shows it in francs.
                Sale(login, shift, "2", 1, "4", 50m);
                // The manager is built straight from a Context and never shown. Its ObjectTable
                // and ControlHeader are read without any window.
                using (ShiftHistoryWindowManager manager = new ShiftHistoryWindowManager(new Context(login, shift, null, null)))
                {
                    // Each row becomes "Text|Amount", so a single string covers both columns. The
                    // day pass line must end in "|124.00".
                    string[] texts = manager.ObjectTable.Rows.Cast<DataRow>().Select(r => r["Text"] + "|" + r["Amount"]).ToArray();
                    Assert.Contains(texts, t => t.StartsWith("Day pass") && t.EndsWith("|124.00"));
                    Assert.Contains(texts, t => t.StartsWith("Afternoon pass"));
                    // the payment of 50.00 EUR in francs, at the seed's rate of 0.94
                    Assert.Contains("Cash EUR|47.00", texts);
                    // The header ends in the count " 2", which matches the two sales made above.
                    Assert.EndsWith(" 2", manager.ControlHeader);
                }
            }
        }

        /// <summary>Shows a manager's window modally, as its host form does, while act answers the open windows.</summary>
        internal static void Show(IWindowManager manager, Func<Form, bool> act)
        {
            // Ui.Answer hands act the windows that open while the returned object is alive.
            // Disposing it after ShowModal returns ends the answering.
            using (Ui.Answer(act))
            {
                // ShowModal blocks until the window closes. Every check on the window therefore
                // has to happen inside act, and its results are captured in outer variables.
                SecondaryWindowForm.ShowModal(null, new SecondaryWindowEventArgs(manager));
            }
        }

        internal static DataGridView Grid(Form form)
        {
            // Takes the first DataGridView that Ui.All returns for the form. First throws if the
            // form has none.
            return Ui.All(form).OfType<DataGridView>().First();
        }

        /// <summary>Selects the first visible row whose Text starts with text, as a click on it does.</summary>
        internal static void Select(DataGridView grid, string text)
        {
            // Every row's DataBoundItem is cast to DataRowView, so the grid must be bound to table
            // data. First throws when no Text starts with the given text.
            DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(((DataRowView)r.DataBoundItem)["Text"]).StartsWith(text));
            // Only a visible cell may become the current cell. Setting it moves the grid's current
            // row to the matching row, as a click would.
            grid.CurrentCell = row.Cells.Cast<DataGridViewCell>().First(c => c.Visible);
        }

        [Fact]
        public void SaleFilterNarrowsTheHistoryToTheChosenSaleNumber()
        {
            using (new TestData())
            {
                LoginView login = Login();
                ShiftView shift = OpenShift(login);
                Sale(login, shift, "1", 2, "1", 124m);
                Sale(login, shift, "2", 1, "1", 45m);
                using (ShiftHistoryWindowManager manager = new ShiftHistoryWindowManager(new Context(login, shift, null, null)))
                {
                    // Both variables are filled inside the callback and read after Show returns.
                    string filterWindow = null;
                    string[] shown = null;
                    Show(manager, form =>
                    {
                        // The callback is called for the history window and also for the filter
                        // window it opens. The window title tells the two apart.
                        if (form.Text == "Shift history")
                        {
                            ComboBox filters = Ui.All(form).OfType<ComboBox>().First();
                            // The combo box items are the manager's own filter objects, so the
                            // item is chosen from manager.Filters by its Id.
                            filters.SelectedItem = manager.Filters.First(f => f.Id == "TransactionFilter");
                            // Filter... opens the sale filter window, which the code after this
                            // branch answers. Once the click returns, the grid holds the filtered
                            // rows.
                            Ui.Click(form, "Filter...");
                            shown = Grid(form).Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(((DataRowView)r.DataBoundItem)["Text"])).ToArray();
                            return Ui.Click(form, "OK");
                        }
                        // Any window other than the history window is taken to be the filter
                        // window. Its title is kept so the assertion can confirm which window it
                        // was.
                        filterWindow = form.Text;
                        // Sale number 2 is the second sale, the one with product "2" and 45.00.
                        Ui.All(form).OfType<NumericUpDown>().First().Value = 2;
                        return Ui.Click(form, "OK");
                    });

                    Assert.Equal("Sale filter", filterWindow);
                    // The second sale gives two rows: its product line and its cash payment line.
                    Assert.Equal(2, shown.Length);
                    Assert.All(shown, t => Assert.True(t.StartsWith("Afternoon pass") || t == "Cash"));
                    // With the filter set, the header counts a single transaction.
                    Assert.EndsWith("1 Transaction", manager.ControlHeader);
                    manager.ResetFilter();
                    // ResetFilter brings back all rows: two sales, each with one product line and
                    // one payment line, make 4.
                    Assert.Equal(4, manager.ObjectTable.Rows.Count);
                }
            }
        }

        [Fact]
        public void DetailsOfASaleLineShowItsReport()
        {
            using (new TestData())
            {
                LoginView login = Login();
                ShiftView shift = OpenShift(login);
                Sale(login, shift, "1", 2, "1", 124m);
                using (ShiftHistoryWindowManager manager = new ShiftHistoryWindowManager(new Context(login, shift, null, null)))
                {
                    string report = null;
                    Show(manager, form =>
                    {
                        if (form.Text == "Shift history")
                        {
                            // The day pass line must be current before Details, because Details
                            // works on the selected line.
                            Select(Grid(form), "Day pass");
                            // Details opens the report window, which the code after this branch
                            // reads. OK then closes the history window.
                            Ui.Click(form, "Details");
                            return Ui.Click(form, "OK");
                        }
                        // The report is gathered from every text box of the window, joined by
                        // newlines, so a single Contains can check it.
                        report = string.Join("\n", Ui.All(form).OfType<TextBox>().Select(t => t.Text));
                        return Ui.Click(form, "OK");
                    });

                    // The report names the quantity and product as "2 x Day pass", and its amount
                    // of 124.00 is shown in CHF.
                    Assert.Contains("2 x Day pass", report);
                    Assert.Contains("Amount 124.00 CHF", report);
                }
            }
        }

        /// <summary>
        /// Runs the program: logs in, opens the shift history (or the window of the button press) from the main window's
        /// pad and hands every other window to act; once it is closed, desk sees the main window, and the program ends.
        /// </summary>
        internal static void RunDesk(string user, string password, Func<Form, bool> act, Action<FormCashDesk> desk, string press = "Shift history")
        {
            // One answer callback runs the whole program. It logs in on the login form, presses a
            // button on the main window, and hands every other window to act.
            using (Ui.Answer(form =>
            {
                if (form is FormLogin)
                {
                    Ui.LogIn(form, user, password);
                    return true;
                }
                if (form is FormCashDesk)
                {
                    // The pressed button opens its window, and act answers that window. The click
                    // returns once that window is closed.
                    Ui.Click(form, press);
                    desk((FormCashDesk)form);
                    // Application.Exit ends the message loop, so RunApplication returns and the
                    // test can go on.
                    System.Windows.Forms.Application.Exit();
                    return true;
                }
                // Every other window, including message boxes, goes to act. Its result is returned
                // to Ui.Answer unchanged.
                return act(form);
            }))
            {
                // RunApplication runs the real start-up path of the program, so the login and main
                // window are the ones a user sees.
                CashDeskLoader.MyInstance.RunApplication();
            }
        }

        [Fact]
        public void CancellingAWholeSaleMovesItsCounterLinesIntoTheCurrentSale()
        {
            using (new TestData())
            {
                // The sale is made by user "2", and the program is then run as "supervisor".
                LoginView login = Login("2", "9876");
                ShiftView shift = OpenShift(login);
                TransactionView sale = Sale(login, shift, "1", 2, "1", 124m);
                string question = null;
                // This stays false unless the button check below runs and finds both buttons
                // disabled.
                bool lockedDuring = false;
                RunDesk("supervisor", "9876", form =>
                {
                    if (form.Text == "Shift history")
                    {
                        Select(Grid(form), "Day pass");
                        Ui.Click(form, "Cancel sale");
                        // The state is read right after Cancel sale returns, while the history
                        // window is still open. Details and Cancel sale must both be disabled by
                        // then.
                        lockedDuring = Ui.All(form).OfType<Button>().Where(b => b.Text == "Details" || b.Text == "Cancel sale").All(b => !b.Enabled);
                        return Ui.Click(form, "OK");
                    }
                    if (form is StandardMessageBox)
                    {
                        question = string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text));
                        // Answering Yes to the question about payments cancels the sale together
                        // with its payments.
                        return Ui.Click(form, "&Yes");
                    }
                    // Any other window is confirmed with OK.
                    return Ui.Click(form, "OK");
                }, desk => { });

                Assert.Contains("cancelling transaction with payments", question);
                Assert.True(lockedDuring);
                // The cancelled sale's CancelledByTransactionId attribute points to the sale that
                // cancels it.
                XElement cancelled = DataStore.Find("Transactions", int.Parse(sale.Id));
                XElement current = DataStore.Find("Transactions", (int)cancelled.Attribute("CancelledByTransactionId"));
                // That cancelling sale stays Open, since its counter lines are now part of the
                // current sale.
                Assert.Equal("Open", (string)current.Attribute("Status"));
                // -124 is the negative of the sale's 2 day passes at 124.00. The amount is stored
                // in invariant format, so it is parsed with that culture.
                Assert.Equal(-124m, decimal.Parse((string)current.Attribute("Amount"), CultureInfo.InvariantCulture));
            }
        }

        [Fact]
        public void CancellingASaleWithoutItsPaymentsClosesTheCancellingSaleWithoutCounterPayments()
        {
            using (new TestData())
            {
                LoginView login = Login("2", "9876");
                ShiftView shift = OpenShift(login);
                TransactionView sale = Sale(login, shift, "1", 2, "1", 124m);
                // Every message box text is appended with a newline, so the whole dialogue can be
                // checked after the run.
                string messages = "";
                // The cancelled sale's element is fetched before the program runs. Its
                // CancelledByTransactionId is read after the run.
                XElement cancelled = DataStore.Find("Transactions", int.Parse(sale.Id));
                RunDesk("supervisor", "9876", form =>
                {
                    if (form.Text == "Shift history")
                    {
                        Select(Grid(form), "Day pass");
                        Ui.Click(form, "Cancel sale");
                        return Ui.Click(form, "OK");
                    }
                    if (form is StandardMessageBox)
                    {
                        string text = string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text));
                        messages += text + "\n";
                        // The question about payments gets No, and any other question gets Yes.
                        // The || chain stops at the first Click that returns true, and falls back
                        // to OK when neither button exists.
                        return Ui.Click(form, text.Contains("with payments") ? "&No" : "&Yes") || Ui.Click(form, "OK");
                    }
                    // Plain windows get OK, and a window without OK gets Finish all.
                    return Ui.Click(form, "OK") || Ui.Click(form, "Finish all");
                }, desk =>
                {
                    // The main window's follow-up closes the cancelling sale once its issuing is done.
                    for (DateTime end = DateTime.Now.AddSeconds(30); DateTime.Now < end && !DataStore.Items("Transactions").Any(t => (string)t.Attribute("CancelledTransactionId") == sale.Id && (string)t.Attribute("Status") == "Closed");)
                    {
                        // DoEvents keeps the main window's messages flowing while the test waits,
                        // so the follow-up can run. The loop polls every 50 ms for at most 30
                        // seconds, and a timeout shows up in the assertions below.
                        System.Windows.Forms.Application.DoEvents();
                        System.Threading.Thread.Sleep(50);
                    }
                });

                // The payments question must have been asked. No message about an unpaid sale may
                // have appeared.
                Assert.Contains("with payments", messages);
                Assert.DoesNotContain("not paid", messages);
                XElement current = DataStore.Find("Transactions", (int)cancelled.Attribute("CancelledByTransactionId"));
                // The cancelling sale is Closed and still carries the -124 counter amount.
                Assert.Equal("Closed", (string)current.Attribute("Status"));
                Assert.Equal(-124m, decimal.Parse((string)current.Attribute("Amount"), CultureInfo.InvariantCulture));
                // No payment operation belongs to the cancelling sale, because its counter
                // payments were declined.
                Assert.DoesNotContain(DataStore.Items("PaymentOperations"), p => (string)p.Attribute("TransactionId") == (string)current.Attribute("Id"));
            }
        }

        [Fact]
        public void ASaleThatCancelsAnotherIsRefusedForCancelling()
        {
            using (new TestData())
            {
                LoginView login = Login("2", "9876");
                ShiftView shift = OpenShift(login);
                TransactionView sale = Sale(login, shift, "1", 2, "1", 124m);
                // The cancellation is set up through the services. A new transaction cancels the
                // sale in WithTickets mode and is then closed, so the history shows a Cancellation
                // line.
                TransactionView cancelling = TransactionServiceManager.MyInstance.CreateTransaction(login, shift);
                ShiftServiceManager.MyInstance.CancelTransaction(login, shift, cancelling, sale, TransactionCancellationModeEnum.WithTickets);
                Assert.True(TransactionServiceManager.MyInstance.CloseTransaction(login, shift, cancelling).Value);
                string messages = "";
                RunDesk("supervisor", "9876", form =>
                {
                    if (form is StandardMessageBox)
                    {
                        // Message boxes are not clicked in this branch. Their text is collected
                        // and the box is closed by the OK click below.
                        messages += SupervisorDesk.Texts(form) + "\n";
                    }
                    else if (form.Text == "Shift history")
                    {
                        // The line to pick is the one the cancelling transaction shows in the
                        // history.
                        Select(Grid(form), "Cancellation");
                        Ui.Click(form, "Cancel sale");
                    }
                    // Every window gets OK, including the history window after Cancel sale.
                    return Ui.Click(form, "OK");
                }, desk => { });

                // The refusal is the only message, and it appears exactly once.
                Assert.Equal("The transaction cancels another transaction.\n", messages);
                // No transaction may point to the cancelling sale as the one it cancels, so
                // nothing was created for it.
                Assert.DoesNotContain(DataStore.Items("Transactions"), t => (string)t.Attribute("CancelledTransactionId") == cancelling.Id);
            }
        }

        [Fact]
        public void CancellingASaleLineRefundsItInTheCurrentSale()
        {
            using (new TestData())
            {
                // the cashier sells and logs off, leaving the desk's next (empty) sale open
                LoginView login = Login();
                ShiftView shift = OpenShift(login);
                TransactionView sale = Sale(login, shift, "1", 2, "1", 124m);
                Sale(login, shift, "2", 1, "1", 45m);
                // This empty sale stays open, and the line cancelled below is refunded into it.
                TransactionServiceManager.MyInstance.CreateTransaction(login, shift);
                RunDesk("supervisor", "9876", form =>
                {
                    if (form.Text == "Shift history")
                    {
                        Select(Grid(form), "Day pass");
                        // Cancel line works on the selected day pass line only. The second sale's
                        // line is left alone.
                        Ui.Click(form, "Cancel line");
                    }
                    return Ui.Click(form, "OK");
                }, desk => { });

                // Single throws unless exactly one sale is open, namely the one created before the
                // run.
                XElement current = DataStore.Items("Transactions").Single(t => (string)t.Attribute("Status") == "Open");
                // The open sale holds exactly one product line, the counter line of the cancelled
                // day pass line.
                XElement counter = DataStore.Items("ProductOperations").Single(l => (string)l.Attribute("TransactionId") == (string)current.Attribute("Id"));
                Assert.Equal("1", (string)counter.Attribute("ProductId"));
                // The counter line has the same product and the negative of the line's 124.00.
                Assert.Equal(-124m, decimal.Parse((string)counter.Attribute("Amount"), CultureInfo.InvariantCulture));
                // The original sale is not reopened by the line cancellation.
                Assert.Equal("Closed", (string)DataStore.Find("Transactions", int.Parse(sale.Id)).Attribute("Status"));
                // The open sale's UserId is checked as "2", while it was created with Login's
                // default user "1".
                Assert.Equal("2", (string)current.Attribute("UserId"));
            }
        }

        [Fact]
        public void AttributesOfALineOfAClosedSaleAreChangedFromTheHistory()
        {
            using (new TestData())
            {
                LoginView login = Login();
                ShiftView shift = OpenShift(login);
                Sale(login, shift, "2", 1, "1", 45m);
                // The line's Date is kept so the test can show that the change leaves it
                // unchanged.
                string sold = (string)DataStore.Items("ProductOperations").Single().Attribute("Date");
                string messages = "";
                RunDesk("cashier", "1234", form =>
                {
                    if (form.Text == "Shift history")
                    {
                        Select(Grid(form), "Afternoon pass");
                        Ui.Click(form, "Attributes");
                        return Ui.Click(form, "OK");
                    }
                    if (form is StandardMessageBox)
                    {
                        // Any message box text is collected. An empty result proves that no
                        // message appeared.
                        messages += string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text));
                    }
                    else if (form.Text == "Medium type for writing")
                    {
                        ListBox media = Ui.All(form).OfType<ListBox>().First();
                        // The entry is found by its text. If "Ticket" were missing, IndexOf would
                        // give -1 and clear the selection.
                        media.SelectedIndex = media.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf("Ticket");
                        // Finish all confirms the medium and ends the attribute change.
                        return Ui.Click(form, "Finish all");
                    }
                    return Ui.Click(form, "OK");
                }, desk => { });

                Assert.Equal("", messages);
                XElement line = DataStore.Items("ProductOperations").Single();
                // The line now has Ticket as its preferred issuing medium, and its Date is still
                // the sale date.
                Assert.Equal("Ticket", (string)line.Attribute("PreferredIssuingMediaType"));
                Assert.Equal(sold, (string)line.Attribute("Date"));
            }
        }

        [Fact]
        public void SaveExitClosesTheShift()
        {
            using (new TestData())
            {
                string success = null;
                // This test has no sale and no history window. It closes the main window and
                // answers the closing windows itself.
                using (Ui.Answer(form =>
                {
                    if (form is FormLogin)
                    {
                        Ui.LogIn(form, "cashier", "1234");
                        return true;
                    }
                    if (form is FormCashDesk)
                    {
                        // Closing the main window starts the exit dialogue that the last return
                        // below clicks through.
                        form.Close();
                        return true;
                    }
                    if (form is StandardMessageBox)
                    {
                        // Only the latest message box text is kept. A non-null value proves at
                        // least one message appeared.
                        success = string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text));
                    }
                    // The buttons are tried in the order the closing flow shows them. The || chain
                    // stops at the first click that succeeds.
                    return Ui.Click(form, "Save exit") || Ui.Click(form, "Shift closing button yes") || Ui.Click(form, "OK");
                }))
                {
                    CashDeskLoader.MyInstance.RunApplication();
                }

                // The login opened exactly one shift. GetShifts(null) must return only that shift,
                // now Closed.
                ShiftView shift = ShiftServiceManager.MyInstance.GetShifts(null).Single();
                Assert.Equal(ShiftStatusEnum.Closed, shift.Status);
                Assert.NotNull(success);
            }
        }

        [Fact]
        public void ACashierWithoutTheCancelRightCannotCancelFromTheHistory()
        {
            using (new TestData())
            {
                LoginView login = Login();
                ShiftView shift = OpenShift(login);
                Sale(login, shift, "1", 2, "1", 124m);
                // These stay null unless the history window is reached. Assert.False and
                // Assert.True then fail on null.
                bool? cancelEnabled = null;
                bool? detailsEnabled = null;
                RunDesk("cashier", "1234", form =>
                {
                    if (form.Text == "Shift history")
                    {
                        Select(Grid(form), "Day pass");
                        // Neither cancel button may be enabled for this user, checked with a day
                        // pass line selected.
                        cancelEnabled = Ui.All(form).OfType<Button>().Where(b => b.Text == "Cancel sale" || b.Text == "Cancel line").Any(b => b.Enabled);
                        // Details still works for the same user.
                        detailsEnabled = Ui.All(form).OfType<Button>().Single(b => b.Text == "Details").Enabled;
                    }
                    return Ui.Click(form, "OK");
                }, desk => { });

                Assert.False(cancelEnabled);
                Assert.True(detailsEnabled);
            }
        }

        [Fact]
        public void CloseOnTheHistoryPadClosesTheWindow()
        {
            using (new TestData())
            {
                int visits = 0;
                // A second visit means that Close left the window open: OK ends it then.
                RunDesk("cashier", "1234", form => form.Text == "Shift history" && visits++ == 0 ? !Ui.Click(form, "Close") : Ui.Click(form, "OK"), desk => { });

                // Exactly one visit means Close closed the history window by itself.
                Assert.Equal(1, visits);
            }
        }

        [Fact]
        public void InvoiceOfASaleIsPrintedFromTheHistory()
        {
            // The data instance is kept because its Folder holds the printed output read below.
            using (TestData data = new TestData())
            {
                LoginView login = Login();
                ShiftView shift = OpenShift(login);
                Sale(login, shift, "1", 2, "1", 124m);
                RunDesk("cashier", "1234", form =>
                {
                    if (form.Text == "Shift history")
                    {
                        Select(Grid(form), "Day pass");
                        // Invoice opens the invoice windows, which the branch below answers.
                        Ui.Click(form, "Invoice");
                    }
                    else if (!(form is StandardMessageBox) && !Ui.Click(form, "Print"))
                    {
                        // the addressee of the invoice
                        Ui.TextBoxes(form)[0].Text = "Maria Muster";
                    }
                    return Ui.Click(form, "OK");
                }, desk => { });

                // Single fails unless the printing wrote exactly one print-*.txt file into the
                // test folder.
                string printed = File.ReadAllText(Directory.GetFiles(data.Folder, "print-*.txt").Single());
                Assert.Contains("To: Maria Muster", printed);
                // The invoice total equals the sale's 124.00.
                Assert.Contains("Invoice total 124.00", printed);
            }
        }

        [Fact]
        public void LineCancelledFromTheSaleSheetIsRefundedInTheCurrentSale()
        {
            using (new TestData())
            {
                // two day passes on paper tickets, paid with 30.00 EUR and the rest in cash, issued by a warm coding unit
                DataStore.Root.Element("CodingDevice").SetAttributeValue("WarmUpSeconds", "0");
                LoginView login = Login("2", "9876");
                ShiftView shift = OpenShift(login);
                TransactionServiceManager service = TransactionServiceManager.MyInstance;
                TransactionView sale = service.CreateTransaction(login, shift);
                // The line asks for paper tickets, so issuing below produces Tickets elements.
                ProductOperationView line = new ProductOperationView { ProductId = "1", Quantity = 2, PriceCategoryId = "1", ConsumerCategoryId = "1", ValidityStartDate = DateTime.Today, PreferredIssuingMediaType = IssuingMediaTypeEnum.Ticket };
                service.AddProductOperation(login, shift, sale, line);
                // At the seed's rate of 0.94, 30.00 EUR counts as 28.20 francs.
                service.AddPaymentOperation(login, shift, sale, new PaymentOperationView { PaymentTypeId = "4", Amount = 30m });
                // 28.20 plus 95.80 in cash makes exactly the 124.00 of the two day passes.
                service.AddPaymentOperation(login, shift, sale, new PaymentOperationView { PaymentTypeId = "1", Amount = 95.80m });
                Assert.True(service.CloseTransaction(login, shift, sale).Value);
                // Issuing is driven by repeated UpdateIssuing calls, at most 10 of them, until its
                // status is Done. Done is never asserted.
                IssuingView issuing = IssuingServiceManager.MyInstance.StartTicketsIssuing(login, shift, sale, line);
                for (int i = 0; i < 10 && issuing.Status != IssuingStatusEnum.Done; i++)
                {
                    IssuingServiceManager.MyInstance.UpdateIssuing(login, shift, sale, issuing);
                }
                // The sale is read again, so its TransactionNumber is current for the heading
                // check.
                sale = service.GetTransaction(login, sale.Id);
                string heading = null;
                string[] euros = null;
                RunDesk("supervisor", "9876", form =>
                {
                    // Only the sales list window has a ListView, so its presence tells that window
                    // apart from the others.
                    ListView list = Ui.All(form).OfType<ListView>().FirstOrDefault();
                    if (list != null)
                    {
                        // Selecting the first sale and clicking Details opens the sale sheet,
                        // which the grid branch answers.
                        list.Items[0].Selected = true;
                        Ui.Click(form, "Details");
                        // A cancelled line closes the sheet and the list.
                        return !form.Visible || Ui.Click(form, "Cancel");
                    }
                    DataGridView grid = Ui.All(form).OfType<DataGridView>().FirstOrDefault();
                    if (grid != null)
                    {
                        // The first cell of the first row holds the sale's group heading.
                        heading = Convert.ToString(grid.Rows[0].Cells[0].Value);
                        // Single fails unless exactly one row shows "Cash EUR". Its cells are kept
                        // as text for the assertion.
                        euros = grid.Rows.Cast<DataGridViewRow>().Single(r => r.Cells.Cast<DataGridViewCell>().Any(c => Convert.ToString(c.Value) == "Cash EUR"))
                            .Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray();
                        // the sheet: the sale line is chosen and cancelled from the pad under the grid
                        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(r => r.Cells.Cast<DataGridViewCell>().Any(c => Convert.ToString(c.Value).StartsWith("Day pass"))).Cells[0];
                        // The current cell is the day pass line, so Cancel the line refunds that
                        // line.
                        return Ui.Click(form, "Cancel the line");
                    }
                    return Ui.Click(form, "OK");
                }, desk => { }, "Sales");

                // The grid's heading is the sale's group row.
                Assert.StartsWith("Transaction " + sale.TransactionNumber + "  ", heading);
                // the payment in euros counts in francs (at the seed's rate of 0.94)
                Assert.EndsWith("Cash EUR|Paid||28.2|28.2", string.Join("|", euros));
                // Both tickets of the quantity 2 line are cancelled with it.
                Assert.Equal(2, DataStore.Items("Tickets").Count(t => (string)t.Attribute("Status") == "Cancelled"));
                XElement current = DataStore.Items("Transactions").Single(t => (string)t.Attribute("Status") == "Open");
                // The only open sale holds exactly one product line, the refund of -124.00, and
                // the original sale stays Closed.
                XElement counter = DataStore.Items("ProductOperations").Single(l => (string)l.Attribute("TransactionId") == (string)current.Attribute("Id"));
                Assert.Equal(-124m, decimal.Parse((string)counter.Attribute("Amount"), CultureInfo.InvariantCulture));
                Assert.Equal("Closed", (string)DataStore.Find("Transactions", int.Parse(sale.Id)).Attribute("Status"));
            }
        }
    }
}
