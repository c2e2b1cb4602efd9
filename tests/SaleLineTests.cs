/*
 * Drives the cashier's main window through the whole application. Desk logs in, runs a test's
 * action once on FormCashDesk and closes it, while an optional answer callback handles the windows
 * the action opens, most often the line wizard through Wizard and Finish. Rows, Shown and Title
 * turn the grid, the visible labels and all labels into text, and Stored reads data.xml. Select
 * sets the manager's SelectedOperation directly, and Press clicks pad buttons by text in order.
 * Values found in the callbacks go into captured locals and are checked after RunApplication
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Torvozo.CashDeskApplication;
using Torvozo.CashDeskPresentationLayer;
using Torvozo.CashDeskServices;
using Xunit;
using AppManager = Torvozo.CashDeskApplication.CashDeskWindowManager;

namespace CashDesk.Tests
{
    /// <summary>The sale line of the main window: product and quantity, validity start, adding, editing,
    /// deleting and showing a line, sale or return, the day change and the pad's gate.</summary>
    public class SaleLineTests
    {
        /// <summary>Logs the cashier in, runs act once on the main window, then leaves (clearing the form
        /// when the open sale keeps it). Other windows: answer, else OK / Exit.</summary>
        private static void Desk(Action<FormCashDesk> act, Func<Form, bool> answer = null)
        {
            // done makes act run on the first showing of the main window only. Desk asserts at the
            // end that it ran.
            bool done = false;
            using (Timer timer = Ui.Answer(form =>
            {
                if (form is FormLogin)
                {
                    Ui.LogIn(form, "cashier", "1234");
                    return true;
                }
                if (form is FormCashDesk)
                {
                    if (!done)
                    {
                        done = true;
                        act((FormCashDesk)form);
                    }
                    // Visible is read after Close to tell whether closing was refused; only then
                    // is the form disposed.
                    form.Close();
                    if (form.Visible)
                    {
                        form.Dispose();
                    }
                    return true;
                }
                // The test's answer gets the first chance. OK and then Exit are tried only when
                // the answer is absent or returns false.
                return (answer != null && answer(form)) || Ui.Click(form, "OK") || Ui.Click(form, "Exit");
            }))
            {
                CashDeskLoader.MyInstance.RunApplication();
            }
            Assert.True(done);
        }

        private static List<string> Rows(Form form)
        {
            // Only the first DataGridView is read. Each row becomes its cell values joined by " |
            // ", with null cells empty through Convert.ToString, e.g. a row ending "| 62.00 CHF |
            // 62.00 CHF".
            return Ui.All(form).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>()
                .Select(r => string.Join(" | ", r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray())).ToList();
        }

        /// <summary>The current line and the sale's total as shown (labels, top to bottom).</summary>
        private static string Shown(Form form)
        {
            // Sorting by each label's screen Y gives top-to-bottom order whatever the control
            // tree's order. Labels at the same height keep tree order, because OrderBy is stable.
            return string.Join(" / ", Ui.All(form).OfType<Label>().Where(l => l.Visible && !string.IsNullOrEmpty(l.Text))
                .OrderBy(l => l.PointToScreen(System.Drawing.Point.Empty).Y).Select(l => l.Text).ToArray());
        }

        private static Button PadButton(Form form, string text)
        {
            // Only visible buttons count, since the same text can sit on a panel not shown. First
            // throws when no visible button has the text.
            return Ui.All(form).OfType<Button>().First(b => b.Visible && b.Text == text);
        }

        private static void Select(FormCashDesk form, int row)
        {
            AppManager manager = (AppManager)form.Manager;
            // The selection is set on the manager instead of clicking the grid. Indexes count
            // extras as rows, so 3 is the fourth grid row.
            manager.SelectedOperation = manager.Operations[row];
        }

        private static string Day(int days)
        {
            // Today plus the given number of days, as a short date in the current culture, which
            // is how the validity labels show it.
            return DateTime.Today.AddDays(days).ToShortDateString();
        }

        [Fact]
        public void AddingTheCurrentLineRunsTheWizardAndListsTheLineWithItsExtras()
        {
            using (new TestData())
            {
                List<string> rows = null;
                string shown = null;
                Desk(form =>
                {
                    Ui.Click(form, "Add");
                    rows = Rows(form);
                    shown = Shown(form);
                });
                // The day pass and its two extras give three rows. The total of 73.00 CHF is 11.00
                // above the pass's 62.00.
                Assert.Equal(3, rows.Count);
                Assert.Contains("Day pass, Adult", rows[0]);
                Assert.EndsWith("| 62.00 CHF | 62.00 CHF", rows[0]);
                Assert.StartsWith("1 | Keycard deposit", rows[1]);
                Assert.Contains("73.00 CHF", shown);
                // With the " - " separators between dates removed, no '-' may remain, so no amount
                // in a sale is negative.
                Assert.DoesNotContain("-", string.Join(" ", rows).Replace(" - ", " "));
            }
        }

        [Fact]
        public void ReturnLineWithItsReasonsAnsweredGoesIntoTheSaleNegative()
        {
            using (new TestData())
            {
                List<string> rows = null;
                string shown = null;
                Desk(form =>
                {
                    // The first check box whose text starts with "Sale" is cleared, turning the
                    // line into a return.
                    Ui.All(form).OfType<CheckBox>().First(c => c.Text.StartsWith("Sale")).Checked = false;
                    Ui.Click(form, "Add");
                    rows = Rows(form);
                    shown = Shown(form);
                }, form =>
                {
                    // The wizard, step by step: the first choice of every list that has none yet.
                    Button next = Ui.All(form).OfType<Button>().FirstOrDefault(b => b.Text == "Next >");
                    // The cap of 20 steps bounds the loop if Next never becomes disabled.
                    for (int step = 0; next != null && step < 20; step++)
                    {
                        ListBox list = Ui.All(form).OfType<ListBox>().FirstOrDefault(l => l.Visible);
                        if (list != null && list.SelectedIndex < 0 && list.Items.Count > 0)
                        {
                            list.SelectedIndex = 0;
                        }
                        // A disabled Next marks the last step, where Finish is clicked.
                        if (!next.Enabled)
                        {
                            return Ui.Click(form, "Finish");
                        }
                        next.PerformClick();
                    }
                    // Returning false hands the window on to Desk's OK / Exit.
                    return false;
                });
                Assert.Equal(3, rows.Count);
                // On a return the unit price stays positive while the amount is negated: -62.00
                // here, and -73.00 for the sale.
                Assert.EndsWith("| 62.00 CHF | -62.00 CHF", rows[0]);
                Assert.Contains("-73.00 CHF", shown);
            }
        }

        [Fact]
        public void TypedQuantityGoesIntoTheLineAndItsAmount()
        {
            using (new TestData())
            {
                List<string> rows = null;
                Desk(form =>
                {
                    // The digit goes to the manager as a key press, setting quantity 3, so the
                    // amount is 3 × 62.00 = 186.00.
                    form.Manager.ProcessKeyPress(new KeyPressEventArgs('3'));
                    Ui.Click(form, "Add");
                    rows = Rows(form);
                });
                Assert.Contains("Day pass", rows[0]);
                Assert.EndsWith("| 62.00 CHF | 186.00 CHF", rows[0]);
            }
        }

        [Fact]
        public void QuantityAtTheThresholdIsAddedOnlyWhenConfirmed()
        {
            using (new TestData())
            {
                int asked = 0;
                List<string> rows = null;
                Desk(form =>
                {
                    // Typing 1 then 2 asks for a quantity of 12, which brings up a question before
                    // the line is added.
                    form.Manager.ProcessKeyPress(new KeyPressEventArgs('1'));
                    form.Manager.ProcessKeyPress(new KeyPressEventArgs('2'));
                    Ui.Click(form, "Add");
                    rows = Rows(form);
                }, form =>
                {
                    // Only a window on which clicking No succeeds counts as the question. Refusing
                    // it leaves the sale with no rows.
                    if (Ui.Click(form, "&No"))
                    {
                        asked++;
                        return true;
                    }
                    return false;
                });
                Assert.Equal(1, asked);
                Assert.Empty(rows);
            }
        }

        [Fact]
        public void DeletingALineTakesItAndItsExtrasOffTheSale()
        {
            using (new TestData())
            {
                List<string> rows = null;
                string shown = null;
                Desk(form =>
                {
                    Ui.Click(form, "Add");
                    // Row 0 is the pass itself. Deleting it must take its two extras too, leaving
                    // the grid empty.
                    Select(form, 0);
                    Ui.Click(form, "Delete");
                    rows = Rows(form);
                    shown = Shown(form);
                });
                Assert.Empty(rows);
                Assert.DoesNotContain("73.00 CHF", shown);
            }
        }

        [Fact]
        public void DeletingAPackageTakesItsPartsAndTheirExtrasOffTheSaleAndLeavesTheOtherLines()
        {
            using (new TestData())
            {
                List<string> before = null, after = null;
                Desk(form =>
                {
                    // Sale line switches the pad to its panel, so Family day can be found there.
                    Press(form, "Sale line", "Family day");
                    Ui.Click(form, "Add");
                    Press(form, "Locker");
                    Ui.Click(form, "Add");
                    before = Rows(form);
                    Select(form, 0);
                    Ui.Click(form, "Delete");
                    after = Rows(form);
                });
                // Family day with its day passes, each with its locker, then a locker of its own
                Assert.Equal(6, before.Count);
                // Row 4 is a child locker starting with quantity 2. After row 0 goes, only the
                // separately added locker remains, as a single row starting "0/1".
                Assert.StartsWith("2 | Locker, Child", before[4]);
                Assert.Single(after);
                Assert.StartsWith("0/1 | Locker, Adult", after[0]);
            }
        }

        [Fact]
        public void DetailsInTheSalesPadShowTheOpenSaleOnceWithItsLines()
        {
            using (new TestData())
            {
                int listed = -1;
                string report = null;
                Desk(form =>
                {
                    Ui.Click(form, "Add");
                    Ui.Click(form, "Sales");
                }, form =>
                {
                    ListView list = Ui.All(form).OfType<ListView>().FirstOrDefault();
                    // listed < 0 means the pad has not been handled yet. The first ListView window
                    // is read; later windows fall through to the report check.
                    if (list != null && listed < 0)
                    {
                        listed = list.Items.Count;
                        // Item 0 is selected for Details; the pad itself is then cancelled.
                        list.Items[0].Selected = true;
                        Ui.Click(form, "Details");
                        return Ui.Click(form, "Cancel");
                    }
                    string text = string.Join("\n", Ui.All(form).OfType<TextBox>().Select(t => t.Text).ToArray());
                    // A window whose text boxes lack "Transaction 1" returns false and is left to
                    // Desk's OK / Exit.
                    if (!text.Contains("Transaction 1"))
                    {
                        return false;
                    }
                    report = text;
                    return Ui.Click(form, "OK");
                });
                // One listed sale: the open sale appears once, not once per line.
                Assert.Equal(1, listed);
                Assert.Contains("1 x Day pass", report);
            }
        }

        [Fact]
        public void EditingALineTakesItBackIntoTheCurrentLine()
        {
            using (new TestData())
            {
                List<string> rows = null;
                string shown = null;
                Desk(form =>
                {
                    // Quantity 2 prices the line at 124.00 CHF. After Edit the grid is empty and
                    // the current line shows that amount again.
                    form.Manager.ProcessKeyPress(new KeyPressEventArgs('2'));
                    Ui.Click(form, "Add");
                    Select(form, 0);
                    Ui.Click(form, "Edit");
                    rows = Rows(form);
                    shown = Shown(form);
                });
                Assert.Empty(rows);
                Assert.Contains("124.00 CHF", shown);
            }
        }

        [Fact]
        public void TomorrowButtonMovesTheValidityOfTheLineToTomorrow()
        {
            using (new TestData())
            {
                string shown = null;
                Desk(form =>
                {
                    // Tomorrow moves both ends of the one-day validity, shown as tomorrow -
                    // tomorrow.
                    PadButton(form, "Tomorrow").PerformClick();
                    shown = Shown(form);
                });
                Assert.Contains(Day(1) + " - " + Day(1), shown);
            }
        }

        [Fact]
        public void StartDatePickerSetsTheValidityStartOfTheLine()
        {
            using (new TestData())
            {
                string shown = null, down = null;
                Desk(form =>
                {
                    PadButton(form, "Start date").PerformClick();
                    shown = Shown(form);
                }, form =>
                {
                    DateTimePicker picker = Ui.All(form).OfType<DateTimePicker>().FirstOrDefault();
                    if (picker == null)
                    {
                        return false;
                    }
                    // Down on the day asks for yesterday, before the earliest start (today): the date stays today.
                    Ui.Key(picker, Keys.Right);
                    Ui.Key(picker, Keys.Down);
                    down = picker.Text;
                    // Value is then set directly to three days ahead, so the line reads that day -
                    // that day.
                    picker.Value = DateTime.Today.AddDays(3);
                    return Ui.Click(form, "OK");
                });
                // The picker's text is compared as today's long date ("D"), the form the picker
                // shows.
                Assert.Equal(DateTime.Today.ToString("D"), down);
                Assert.Contains(Day(3) + " - " + Day(3), shown);
            }
        }

        [Fact]
        public void DayChangeRecomputesTheValidityOfTheCurrentLine()
        {
            using (new TestData())
            {
                string shown = null;
                Desk(form =>
                {
                    // Called directly on the manager; afterwards the line must still read today -
                    // today.
                    form.Manager.DoDayChange();
                    shown = Shown(form);
                });
                Assert.Contains(Day(0) + " - " + Day(0), shown);
            }
        }

        [Fact]
        public void UserNameIsShownOnceHoweverOftenTheConnectionLineIsRead()
        {
            using (new TestData())
            {
                string first = null, second = null;
                Desk(form =>
                {
                    // The property is read twice so the test can check that a second read does not
                    // change the text.
                    first = form.Manager.Connection2ndLine.Text;
                    second = form.Manager.Connection2ndLine.Text;
                });
                Assert.Equal("Chris Cashier", first);
                Assert.Equal(first, second);
            }
        }

        /// <summary>The wizard's answer: step runs on each step shown (true: it has finished the window), else Next.</summary>
        private static Func<Form, bool> Wizard(Func<Form, bool> step)
        {
            // step runs first on each page. When it does not end the window, a disabled Next means
            // the last page and Finish is called; otherwise Next advances. The loop stops after 20
            // pages or once the window is closed or hidden. A window without "Next >" returns
            // false, so Desk's OK / Exit takes it.
            return form =>
            {
                Button next = Ui.All(form).OfType<Button>().FirstOrDefault(b => b.Text == "Next >");
                for (int i = 0; next != null && i < 20 && !form.IsDisposed && form.Visible; i++)
                {
                    if (step(form))
                    {
                        return true;
                    }
                    if (!next.Enabled)
                    {
                        return Finish(form);
                    }
                    next.PerformClick();
                }
                return next != null;
            };
        }

        /// <summary>Ends the wizard: Finish all or Finish where enabled, else Cancel (a refused step can't leave it open).</summary>
        private static bool Finish(Form wizard)
        {
            // An enabled Finish all or Finish is preferred. Otherwise a visible Cancel, enabled or
            // not, is clicked, and First throws when there is none.
            Button end = Ui.All(wizard).OfType<Button>().FirstOrDefault(b => b.Visible && b.Enabled && (b.Text == "Finish all" || b.Text == "Finish"))
                ?? Ui.All(wizard).OfType<Button>().First(b => b.Visible && b.Text == "Cancel");
            end.PerformClick();
            return true;
        }

        private static string Title(Form form)
        {
            // All labels in tree order, visible or not, joined with spaces; the wizard's pages are
            // told apart by this heading text.
            return string.Join(" ", Ui.All(form).OfType<Label>().Select(l => l.Text).ToArray());
        }

        private static void Answer(Form form, string text)
        {
            // Writes into the first text box; a page with none makes First throw.
            Ui.TextBoxes(form).First().Text = text;
        }

        /// <summary>Answers a season pass's holder name or birth date step; false on another step.</summary>
        private static bool HolderData(Form form)
        {
            string title = Title(form);
            if (title.Contains("Holder name"))
            {
                Answer(form, "Lena Muster");
            }
            else if (title.Contains("Birth date"))
            {
                // Holder name gets a fixed name and Birth date a fixed day; the stored-data tests
                // later look for both.
                Ui.All(form).OfType<DateTimePicker>().First().Value = new DateTime(2015, 3, 1);
            }
            // Callers use true only to skip their own handling of the page; Wizard still presses
            // Next after it.
            return title.Contains("Holder name") || title.Contains("Birth date");
        }

        [Fact]
        public void ChoosingTicketAsMediumInTheWizardTakesTheKeycardDepositOffTheLine()
        {
            using (new TestData())
            {
                List<string> rows = null;
                Desk(form =>
                {
                    Ui.Click(form, "Add");
                    rows = Rows(form);
                }, Wizard(form =>
                {
                    // The media list is the visible ListBox holding an item whose ToString is
                    // "Ticket". Pages without one return false, so Wizard presses Next.
                    ListBox media = Ui.All(form).OfType<ListBox>().FirstOrDefault(l => l.Visible && l.Items.Cast<object>().Any(i => i.ToString() == "Ticket"));
                    if (media == null)
                    {
                        return false;
                    }
                    // Ticket is chosen by index and the wizard ends, so no keycard deposit row is
                    // added.
                    media.SelectedIndex = media.Items.Cast<object>().ToList().FindIndex(i => i.ToString() == "Ticket");
                    return Finish(form);
                }));
                Assert.Contains("Day pass", rows[0]);
                Assert.DoesNotContain(rows, r => r.Contains("Keycard deposit"));
            }
        }

        [Fact]
        public void TransactionDataTypedForTheFirstLineIsKeptWhenTheNextLineIsAdded()
        {
            using (TestData data = new TestData())
            {
                int wizards = 0;
                Desk(form =>
                {
                    Ui.Click(form, "Add");
                    Ui.Click(form, "Add");
                }, Wizard(form =>
                {
                    string title = Title(form);
                    // wizards counts finished wizards. The first answers the reference and the
                    // number of persons; the second is finished at once. The stored file must
                    // still hold the first line's values.
                    if (wizards == 0 && title.Contains("Customer reference"))
                    {
                        Answer(form, "REF-A1");
                    }
                    else if (wizards == 0 && title.Contains("Number of persons"))
                    {
                        Answer(form, "4");
                        wizards++;
                        return Finish(form);
                    }
                    else if (wizards == 1)
                    {
                        wizards++;
                        return Finish(form);
                    }
                    return false;
                }));
                string file = Stored(data);
                Assert.Equal(2, wizards);
                // Both values typed in the first wizard must be stored as attributes after the
                // second line has been added.
                Assert.Contains("<Attribute TypeId=\"6\" Index=\"0\" Value=\"REF-A1\" />", file);
                Assert.Contains("<Attribute TypeId=\"7\" Index=\"0\" Value=\"4\" />", file);
            }
        }

        [Fact]
        public void NumberOfPersonsOutOfRangeIsRefusedAtNextAndTheLineIsAddedOnceMended()
        {
            using (new TestData())
            {
                string refused = null;
                bool stayed = false;
                List<string> rows = null;
                Desk(form =>
                {
                    Ui.Click(form, "Add");
                    rows = Rows(form);
                }, form =>
                {
                    if (form is TorvoZo.Windows.Forms.StandardMessageBox)
                    {
                        // ?? keeps the first message shown, which carries the refused range.
                        refused = refused ?? Title(form);
                        return Ui.Click(form, "OK");
                    }
                    return Wizard(wizard =>
                    {
                        if (!Title(wizard).Contains("Number of persons"))
                        {
                            return false;
                        }
                        // 99 is above the range of 1.00 to 50.00, so the wizard must stay on the
                        // same page after Next.
                        Answer(wizard, "99");
                        Ui.Click(wizard, "Next >");
                        stayed = Title(wizard).Contains("Number of persons");
                        if (stayed)
                        {
                            // 4 lies inside the range, so Finish can add the line.
                            Answer(wizard, "4");
                        }
                        return Finish(wizard);
                    })(form);
                });
                Assert.True(stayed);
                Assert.Contains("between 1.00 and 50.00", refused);
                Assert.Equal(3, rows.Count);
                Assert.Contains("Day pass", rows[0]);
            }
        }

        [Fact]
        public void DeleteAfterALineWasEditedAndAddedAgainRemovesOnlyTheHighlightedLine()
        {
            using (new TestData())
            {
                List<string> rows = null;
                bool agree = false;
                Desk(form =>
                {
                    Ui.Click(form, "Add");
                    // Two day passes are added, the second valid from tomorrow. Row 3 is the
                    // second pass, which is taken back with Edit and added again.
                    PadButton(form, "Tomorrow").PerformClick();
                    Ui.Click(form, "Add");
                    Select(form, 3);
                    Ui.Click(form, "Edit");
                    Ui.Click(form, "Add");
                    DataGridView grid = Ui.All(form).OfType<DataGridView>().First();
                    // The grid's highlighted row, read through its Tag, must be the manager's
                    // SelectedOperation after the pass is added again.
                    Operation highlighted = grid.SelectedRows.Count > 0 ? (Operation)grid.SelectedRows[0].Tag : null;
                    agree = highlighted == form.Manager.SelectedOperation;
                    // Deleting row 0 must remove only today's pass and its extras, leaving the
                    // three rows of the tomorrow pass.
                    Select(form, 0);
                    Ui.Click(form, "Delete");
                    rows = Rows(form);
                });
                Assert.True(agree);
                Assert.Equal(3, rows.Count);
                Assert.Contains(Day(1), rows[0]);
            }
        }

        [Fact]
        public void ReturnLineCanBeEditedAndDeleted()
        {
            using (new TestData())
            {
                bool editable = false;
                List<string> rows = null;
                Desk(form =>
                {
                    Ui.All(form).OfType<CheckBox>().First(c => c.Text.StartsWith("Sale")).Checked = false;
                    Ui.Click(form, "Add");
                    Select(form, 0);
                    // Edit must be enabled for a return line; this is read before Delete removes
                    // the line.
                    editable = Ui.All(form).OfType<Button>().First(b => b.Text == "Edit").Enabled;
                    Ui.Click(form, "Delete");
                    rows = Rows(form);
                }, Wizard(form =>
                {
                    // The first item of any visible list still unanswered is chosen, and false
                    // lets Wizard go on with Next.
                    ListBox list = Ui.All(form).OfType<ListBox>().FirstOrDefault(l => l.Visible);
                    if (list != null && list.SelectedIndex < 0 && list.Items.Count > 0)
                    {
                        list.SelectedIndex = 0;
                    }
                    return false;
                }));
                Assert.True(editable);
                Assert.Empty(rows);
            }
        }

        [Fact]
        public void WizardShowsItsWholeButtonStripWithApplyToAllClearOfTheWindowsOk()
        {
            using (new TestData())
            {
                List<string> hidden = null;
                Desk(form => Ui.Click(form, "Add"), form =>
                {
                    // OK is found by its Name and the check box is the first in the window.
                    // Windows lacking either are left to Desk.
                    Button ok = Ui.All(form).OfType<Button>().FirstOrDefault(b => b.Name == "OkButton");
                    CheckBox applyToAll = Ui.All(form).OfType<CheckBox>().FirstOrDefault();
                    if (ok == null || applyToAll == null)
                    {
                        return false;
                    }
                    System.Drawing.Rectangle okArea = ok.RectangleToScreen(ok.ClientRectangle);
                    // A sibling of the check box counts as hidden when it is not wholly inside its
                    // parent's client area or overlaps OK, e.g. a button cut by the strip's right
                    // edge.
                    hidden = applyToAll.Parent.Controls.Cast<Control>().Where(c =>
                    {
                        System.Drawing.Rectangle area = c.RectangleToScreen(c.ClientRectangle);
                        return !c.Parent.RectangleToScreen(c.Parent.ClientRectangle).Contains(area) || area.IntersectsWith(okArea);
                    }).Select(c => c.Text).ToList();
                    return Finish(form);
                });
                Assert.Empty(hidden);
            }
        }

        [Fact]
        public void DigitsTypedAfterEachWizardHasClosedSetTheNextLinesQuantity()
        {
            using (new TestData())
            {
                List<string> rows = null;
                Desk(form =>
                {
                    // Each digit is typed after the previous wizard has closed. Rows 0, 3 and 6
                    // are the three passes, each followed by two extras, so their amounts are 3, 2
                    // and 4 × 62.00.
                    Ui.Keys(form, "3");
                    Ui.Click(form, "Add line");
                    Ui.Keys(form, "2");
                    Ui.Click(form, "Add line");
                    Ui.Keys(form, "4");
                    Ui.Click(form, "Add line");
                    rows = Rows(form);
                });
                Assert.EndsWith("| 62.00 CHF | 186.00 CHF", rows[0]);
                Assert.EndsWith("| 62.00 CHF | 124.00 CHF", rows[3]);
                Assert.EndsWith("| 62.00 CHF | 248.00 CHF", rows[6]);
            }
        }

        [Fact]
        public void BackInTheSeasonPassWizardReturnsToTheStepsOfTheLineNotYetSaved()
        {
            using (TestData data = new TestData())
            {
                List<string> rows = null;
                List<string> backTo = new List<string>();
                Desk(form =>
                {
                    Press(form, "Sale line", "Season pass", "Main");
                    Ui.Click(form, "Add line");
                    rows = Rows(form);
                }, Wizard(form =>
                {
                    if (!HolderData(form) && Ui.All(form).OfType<CheckBox>().Any(c => c.Text == "Photo on card"))
                    {
                        // backTo reaches 4 after two rounds of two Back presses; only then is the
                        // wizard finished.
                        if (backTo.Count == 4)
                        {
                            return Finish(form);
                        }
                        for (int i = 0; i < 2; i++)
                        {
                            // From the photo page, two Back presses lead first to Birth date and
                            // then to Holder name, as the assert expects.
                            Ui.Click(form, "< Back");
                            backTo.Add(Title(form).Contains("Birth date") ? "Birth date" : Title(form).Contains("Holder name") ? "Holder name" : Title(form));
                        }
                    }
                    return false;
                }));
                Assert.Equal(new[] { "Birth date", "Holder name", "Birth date", "Holder name" }, backTo);
                Assert.Contains("Season pass, Adult", rows[0]);
                // The holder name answered on the earlier page must be stored even after the Back
                // trips.
                Assert.Contains("Value=\"Lena Muster\"", Stored(data));
            }
        }

        [Fact]
        public void HolderNameTypedOnTheFirstPassIsOfferedWholeOnTheSecond()
        {
            using (new TestData())
            {
                string offered = null;
                bool typed = false;
                Desk(form =>
                {
                    // Quantity 2 gives two passes, so the holder pages come numbered, first with
                    // "1/2".
                    Ui.Keys(form, "2");
                    Press(form, "Sale line", "Season pass", "Main");
                    Ui.Click(form, "Add line");
                }, Wizard(form =>
                {
                    string title = Title(form);
                    if (title.Contains("Holder name") && title.Contains("1/2"))
                    {
                        if (!typed)
                        {
                            // The box may offer a name remembered from an earlier sale.
                            Ui.TextBoxes(form).First().Text = string.Empty;
                            Ui.Keys(form, "Anna Holder");
                            typed = true;
                            // Apply to all is cleared so that the second pass gets a holder page
                            // of its own.
                            Ui.All(form).OfType<CheckBox>().First(c => c.Text == "Apply to all").Checked = false;
                        }
                    }
                    else if (title.Contains("Holder name"))
                    {
                        // The second pass's holder box must offer the name typed on the first
                        // pass, whole. Cancel then ends the wizard.
                        offered = Ui.TextBoxes(form).First().Text;
                        return Ui.Click(form, "Cancel");
                    }
                    else if (title.Contains("Birth date"))
                    {
                        Ui.All(form).OfType<DateTimePicker>().First().Value = new DateTime(2015, 3, 1);
                    }
                    return false;
                }));
                Assert.Equal("Anna Holder", offered);
            }
        }

        /// <summary>Presses the pad's buttons of these texts one after the other (a panel switch among them).</summary>
        private static void Press(Form form, params string[] texts)
        {
            foreach (string text in texts)
            {
                // Each button is searched for only when its turn comes, so a button on a panel
                // made visible by an earlier press is found.
                PadButton(form, text).PerformClick();
            }
        }

        private static string Stored(TestData data)
        {
            return System.IO.File.ReadAllText(System.IO.Path.Combine(data.Folder, "data.xml"));
        }

        [Fact]
        public void ConsumerCategoryButtonsPriceTheLineForChildAndSenior()
        {
            using (new TestData())
            {
                string child = null, senior = null;
                Desk(form =>
                {
                    Press(form, "Sale line", "Child");
                    child = Shown(form);
                    Press(form, "Senior");
                    senior = Shown(form);
                });
                // Child and Senior change the price from the adult 62.00 to 31.00 and 52.00. The
                // labels read category / validity / period / price.
                Assert.Contains("Child / Day / " + Day(0) + " - " + Day(0) + " / 31.00 CHF", child);
                Assert.Contains("Senior / Day / " + Day(0) + " - " + Day(0) + " / 52.00 CHF", senior);
            }
        }

        [Fact]
        public void GroupsPriceCategoryButtonPricesTheLineAtTheGroupsPrice()
        {
            using (new TestData())
            {
                string shown = null;
                Desk(form =>
                {
                    Press(form, "Sale line", "Groups");
                    shown = Shown(form);
                });
                // The Groups category keeps the adult consumer but prices the day pass at 55.00
                // instead of 62.00.
                Assert.Contains("Adult / Day / " + Day(0) + " - " + Day(0) + " / 55.00 CHF", shown);
            }
        }

        [Fact]
        public void ProductButtonPutsAnotherProductIntoTheLine()
        {
            using (new TestData())
            {
                string shown = null;
                Desk(form =>
                {
                    Press(form, "Sale line", "Afternoon pass");
                    shown = Shown(form);
                });
                // Afternoon pass shows the PM validity at 45.00 CHF; the 4 hours test below
                // expects the same result.
                Assert.Contains("Adult / PM / ", shown);
                Assert.Contains("45.00 CHF", shown);
            }
        }

        [Fact]
        public void ProductCategoryButtonPutsAProductOfThatCategoryIntoTheLine()
        {
            using (new TestData())
            {
                string shown = null;
                Desk(form =>
                {
                    Press(form, "Sale line", "Season passes");
                    shown = Shown(form);
                });
                Assert.Contains("Adult / Season / ", shown);
                // The Season passes category puts the adult season pass at 980.00 CHF into the
                // line.
                Assert.Contains("980.00 CHF", shown);
            }
        }

        [Fact]
        public void ValidityCategoryButtonPutsTheProductOfThatValidityIntoTheLine()
        {
            using (new TestData())
            {
                string shown = null;
                Desk(form =>
                {
                    Press(form, "Sale line", "4 hours");
                    shown = Shown(form);
                });
                Assert.Contains("Adult / PM / ", shown);
                Assert.Contains("45.00 CHF", shown);
            }
        }

        [Fact]
        public void SeasonPassOnDepositIsSoldWithItsHoldersData()
        {
            using (TestData data = new TestData())
            {
                List<string> rows = null;
                bool pressed = false;
                Desk(form =>
                {
                    Press(form, "Sale line", "Season pass", "Child", "Main", "More jobs", "Deposit");
                    // Deposit must show as pressed before Add, so the line is created with it.
                    pressed = ((TorvoZo.Windows.Forms.ActionButton)PadButton(form, "Deposit")).Pressed;
                    Ui.Click(form, "Add");
                    rows = Rows(form);
                }, Wizard(form =>
                {
                    if (!HolderData(form) && Ui.All(form).OfType<CheckBox>().Any(c => c.Text == "Photo on card"))
                    {
                        Ui.All(form).OfType<CheckBox>().First(c => c.Text == "Photo on card").Checked = true;
                        return Finish(form);
                    }
                    return false;
                }));
                string file = Stored(data);
                Assert.True(pressed);
                Assert.Contains("Season pass, Child", rows[0]);
                Assert.EndsWith("| 490.00 CHF | 490.00 CHF", rows[0]);
                Assert.Contains("Value=\"Lena Muster\"", file);
                Assert.Contains("Value=\"2015-03-01", file);
                // The birth date is stored in ISO form, and the line carries Deposit set to True.
                Assert.Contains("Deposit=\"True\"", file);
            }
        }

        [Fact]
        public void BirthDateNotGivenShowsEmptyAndIsAskedForThenTheDayChosenInItsCalendarIsStored()
        {
            using (TestData data = new TestData())
            {
                string empty = null, opened = null;
                // The day chosen is the 3rd of last month, reached in the calendar after one press
                // of the previous-month button.
                DateTime day = DateTime.Today.AddMonths(-1);
                day = new DateTime(day.Year, day.Month, 3);
                List<string> messages = new List<string>();
                Func<Form, bool> wizard = Wizard(form =>
                {
                    string title = Title(form);
                    DateTimePicker birth = Ui.All(form).OfType<DateTimePicker>().FirstOrDefault(p => p.Visible);
                    if (title.Contains("Holder name"))
                    {
                        Answer(form, "Lena Muster");
                    }
                    else if (title.Contains("Birth date") && empty == null)
                    {
                        // On the first Birth date visit the text is only kept, and it must be
                        // blank. The test then expects the required-value message.
                        empty = birth.Text;
                    }
                    else if (title.Contains("Birth date"))
                    {
                        MonthCalendar calendar = Ui.Calendar(birth);
                        // The picker's text when the calendar opens must be today's long date.
                        opened = birth.Text;
                        Ui.Click(calendar, MonthCalendar.HitArea.PrevMonthButton);
                        Ui.Click(calendar, MonthCalendar.HitArea.Date, day);
                    }
                    else if (Ui.All(form).OfType<CheckBox>().Any(c => c.Text == "Photo on card"))
                    {
                        return Finish(form);
                    }
                    return false;
                });
                Desk(form =>
                {
                    Press(form, "Sale line", "Season pass");
                    Ui.Click(form, "Add");
                }, form =>
                {
                    // Windows other than SecondaryWindowForm are recorded by their labels and
                    // still passed to the wizard answer, which returns false when a window has no
                    // "Next >".
                    if (!(form is TorvoZo.Windows.Forms.SecondaryWindowForm))
                    {
                        messages.Add(Title(form));
                    }
                    return wizard(form);
                });

                Assert.Equal(string.Empty, empty.Trim());
                Assert.Contains(messages, m => m.Contains("Birth date: a value is required."));
                Assert.Equal(DateTime.Today.ToString("D"), opened);
                // The chosen day must be stored at midnight in yyyy-MM-dd form.
                Assert.Contains("TypeId=\"2\" Index=\"1\" Value=\"" + day.ToString("yyyy-MM-dd") + "T00:00:00\"", Stored(data));
            }
        }

        [Fact]
        public void FamilyDayIsPricedThroughItsPackageWindow()
        {
            using (new TestData())
            {
                string before = null, after = null;
                List<string> rows = null;
                Desk(form =>
                {
                    Press(form, "Sale line", "Family day");
                    Ui.Click(form, "Add");
                    rows = Rows(form);
                }, form =>
                {
                    // A second NumericUpDown, when present, marks the package window; it is set to
                    // 3 and confirmed.
                    NumericUpDown perMain = Ui.All(form).OfType<NumericUpDown>().Skip(1).FirstOrDefault();
                    if (perMain != null)
                    {
                        perMain.Value = 3;
                        return Ui.Click(form, "OK");
                    }
                    return Wizard(wizard =>
                    {
                        DataGridView package = Ui.All(wizard).OfType<DataGridView>().FirstOrDefault(g => g.Visible);
                        if (package == null)
                        {
                            return false;
                        }
                        before = Title(wizard);
                        package.CurrentCell = package.Rows[3].Cells[1];
                        Ui.Click(package.Parent, "Edit");
                        after = Title(wizard);
                        Ui.Click(wizard, "Next >");
                        return Finish(wizard);
                    })(form);
                });
                Assert.Contains("210.00 CHF", before);
                Assert.Contains("247.00 CHF", after);
                // Three child day passes at 31.00 give 93.00, and the child lockers come to 18.00.
                Assert.Contains(rows, r => r.StartsWith("0/3 | Day pass, Child") && r.EndsWith("| 31.00 CHF | 93.00 CHF"));
                Assert.Contains(rows, r => r.StartsWith("3 | Locker, Child") && r.EndsWith("| 18.00 CHF"));
            }
        }

        [Fact]
        public void BarcodeMediumAndFrontalFeedingButtonsGoIntoTheLine()
        {
            using (TestData data = new TestData())
            {
                List<string> rows = null;
                bool pressed = false;
                Desk(form =>
                {
                    Press(form, "More jobs", "Barcode", "Frontal feeding");
                    pressed = ((TorvoZo.Windows.Forms.ActionButton)PadButton(form, "Barcode")).Pressed && ((TorvoZo.Windows.Forms.ActionButton)PadButton(form, "Frontal feeding")).Pressed;
                    Ui.Click(form, "Add");
                    rows = Rows(form);
                }, form => Ui.All(form).Any(c => c.Text == "Finish all") && Finish(form));
                Assert.True(pressed);
                Assert.Contains("Day pass", rows[0]);
                Assert.DoesNotContain(rows, r => r.Contains("Keycard deposit"));
                // The Barcode and Frontal feeding choices show up as stored attributes of the
                // line.
                Assert.Contains("PreferredIssuingMediaType=\"Ticket\"", Stored(data));
                Assert.Contains("ForceManualFeed=\"True\"", Stored(data));
            }
        }

        [Fact]
        public void PadGateLetsTheStopIssuingButtonThroughOnlyWhileIssuingRuns()
        {
            // DoAction's StopIssuing is the gate's ClearCurrentSale: enabled only while issuing is not done.
            Assert.Equal(Torvozo.Services.ActionPadActionEnum.ClearCurrentSale, Torvozo.Services.ActionPadActionEnum.StopIssuing);
            using (new TestData())
            {
                bool? enabled = null;
                Desk(form =>
                {
                    // The private instance method is found by name through reflection and invoked
                    // with an ActionInfoView for StopIssuing. With no issuing running it must
                    // return false.
                    System.Reflection.MethodInfo gate = typeof(AppManager).GetMethod("GetActionInfoEnabledValue",
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    Torvozo.Services.ActionInfoView info = new Torvozo.Services.ActionInfoView { Action = Torvozo.Services.ActionPadActionEnum.StopIssuing };
                    enabled = (bool)gate.Invoke(form.Manager, new object[] { info });
                });
                Assert.False(enabled);
            }
        }
    }
}
