using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace CashDesk.Tests
{
    /// <summary>
    /// A fresh working copy of the server stand-in's data (made from the seed on first use), its
    /// own device log, print folder and trace file, for one test.
    /// </summary>
    public sealed class TestData : IDisposable
    {
        public TestData()
        {
            Folder = Path.Combine(Path.GetTempPath(), "cashdesk-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Environment.SetEnvironmentVariable("CASHDESK_DATA", Path.Combine(Folder, "data.xml"));
            Environment.SetEnvironmentVariable("CASHDESK_DEVICE_LOG", Path.Combine(Folder, "devices.log"));
            Environment.SetEnvironmentVariable("CASHDESK_PRINT_DIR", Folder);
            Environment.SetEnvironmentVariable("CASHDESK_TRACE_FILE", Path.Combine(Folder, "trace.log"));
        }

        public string Folder { get; private set; }

        public string DeviceLog
        {
            get
            {
                string path = Path.Combine(Folder, "devices.log");
                return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
            }
        }

        public void Dispose()
        {
            // As the program's end does: the issuing follow-up of the test's main window polls no more (it would ask
            // the next test's data about this test's sale).
            object desk = typeof(Torvozo.CashDeskApplication.IssuingManager).GetField("_cashDeskWindowManager", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Timer followUp = desk == null ? null : (Timer)desk.GetType().GetField("tmrFollowUp", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(desk);
            if (followUp != null)
            {
                followUp.Stop();
            }
            try
            {
                Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Acts on the program's windows as a user would, while the program runs its own message loops.
    /// </summary>
    public static class Ui
    {
        /// <summary>
        /// Calls act once for every visible open form; act returns true when it has handled it.
        /// </summary>
        public static Timer Answer(Func<Form, bool> act)
        {
            HashSet<Form> handled = new HashSet<Form>();
            Dictionary<Form, int> visibleTicks = new Dictionary<Form, int>();
            Timer timer = new Timer { Interval = 300 };
            timer.Tick += delegate
            {
                foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().ToList())
                {
                    int ticks;
                    visibleTicks.TryGetValue(form, out ticks);
                    visibleTicks[form] = form.Visible ? ticks + 1 : 0;
                    // A window is answered once it has been shown for a while, as a user would,
                    // so that what it loads after showing is there.
                    if (visibleTicks[form] > 2 && !handled.Contains(form))
                    {
                        Form current = form;
                        handled.Add(current);
                        // Acted on after this tick, so that a window the action opens is
                        // answered by the next ticks.
                        current.BeginInvoke((MethodInvoker)delegate
                        {
                            if (!act(current))
                            {
                                handled.Remove(current);
                            }
                        });
                    }
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Fills the login window (the seed's sale profile password, user and password) and confirms it.
        /// </summary>
        public static void LogIn(Form login, string user, string password)
        {
            List<TextBox> boxes = TextBoxes(login);
            boxes[0].Text = "4321";
            boxes[1].Text = user;
            boxes[2].Text = password;
            ((Button)login.AcceptButton).PerformClick();
        }

        /// <summary>
        /// Clicks the visible button of a window that shows this text; false when it has none.
        /// </summary>
        public static bool Click(Control window, string text)
        {
            Button button = All(window).OfType<Button>().FirstOrDefault(b => b.Visible && b.Text == text);
            if (button == null)
            {
                return false;
            }
            button.PerformClick();
            return true;
        }

        /// <summary>
        /// Types text into a window as the keyboard does: a key press of the window for each character.
        /// </summary>
        public static void Type(Form window, string text)
        {
            MethodInfo keyPress = typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (char key in text)
            {
                keyPress.Invoke(window, new object[] { new KeyPressEventArgs(key) });
            }
        }

        /// <summary>
        /// Types text on the keyboard: the X server hands each key press and release to the window, as to the window
        /// under the pointer, and the program passes them on to the control that has its keyboard. Returns once the
        /// program has taken them.
        /// </summary>
        public static void Keys(Form window, string text)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            try
            {
                foreach (char key in text)
                {
                    // A capital is typed with the shift key held.
                    int[] keysyms = char.IsUpper(key) ? new[] { 0xffe1, char.ToLowerInvariant(key), char.ToLowerInvariant(key), 0xffe1 } : new int[] { key, key };
                    for (int i = 0; i < keysyms.Length; i++)
                    {
                        XKeyEvent e = new XKeyEvent { display = display, window = window.Handle, root = XDefaultRootWindow(display), same_screen = 1 };
                        e.keycode = XKeysymToKeycode(display, (IntPtr)keysyms[i]);
                        e.type = i < keysyms.Length / 2 ? 2 : 3;
                        e.state = keysyms.Length > 2 && i > 0 && i < 3 ? 1 : 0;
                        XSendEvent(display, window.Handle, false, IntPtr.Zero, ref e);
                    }
                }
            }
            finally
            {
                XCloseDisplay(display);
            }
            for (int i = 0; i < 20; i++)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(25);
            }
        }

        [StructLayout(LayoutKind.Sequential, Size = 192)]
        private struct XKeyEvent
        {
            public int type;
            public IntPtr serial;
            public int send_event;
            public IntPtr display, window, root, subwindow, time;
            public int x, y, x_root, y_root, state, keycode, same_screen;
        }

        [DllImport("libX11")]
        private static extern IntPtr XOpenDisplay(IntPtr name);

        [DllImport("libX11")]
        private static extern int XCloseDisplay(IntPtr display);

        [DllImport("libX11")]
        private static extern IntPtr XDefaultRootWindow(IntPtr display);

        [DllImport("libX11")]
        private static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);

        [DllImport("libX11")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr eventMask, ref XKeyEvent e);

        /// <summary>
        /// The visible text boxes of a control, from top to bottom.
        /// </summary>
        public static List<TextBox> TextBoxes(Control control)
        {
            return All(control).OfType<TextBox>().Where(t => t.Visible)
                .OrderBy(t => t.PointToScreen(System.Drawing.Point.Empty).Y).ToList();
        }

        /// <summary>
        /// Presses a key in a control as the keyboard does: the control's key-down.
        /// </summary>
        public static void Key(Control control, Keys key)
        {
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { new KeyEventArgs(key) });
        }

        /// <summary>
        /// Clicks a control at a point of its own as the mouse does: button down, then up.
        /// </summary>
        public static void Mouse(Control control, System.Drawing.Point point)
        {
            foreach (string name in new[] { "OnMouseDown", "OnMouseUp" })
            {
                typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0) });
            }
        }

        /// <summary>
        /// Opens a date box's drop-down calendar with a click on its arrow; returns the calendar (Mono's own).
        /// </summary>
        public static MonthCalendar Calendar(DateTimePicker box)
        {
            Mouse(box, new System.Drawing.Point(box.Width - 6, box.Height / 2));
            return (MonthCalendar)typeof(DateTimePicker).GetField("month_calendar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        }

        /// <summary>
        /// Clicks the first place of a calendar that is of area (and shows day, when given).
        /// </summary>
        public static void Click(MonthCalendar calendar, MonthCalendar.HitArea area, DateTime day = default(DateTime))
        {
            for (int y = 0; y < calendar.Height; y++)
            {
                for (int x = 0; x < calendar.Width; x++)
                {
                    MonthCalendar.HitTestInfo hit = calendar.HitTest(x, y);
                    if (hit.HitArea == area && (day == default(DateTime) || hit.Time.Date == day))
                    {
                        Mouse(calendar, new System.Drawing.Point(x, y));
                        return;
                    }
                }
            }
            throw new InvalidOperationException("The calendar shows no " + area + " " + day.ToShortDateString());
        }

        /// <summary>
        /// The black dots that a calendar draws on its days (their numbers).
        /// </summary>
        public static int DayInk(MonthCalendar calendar)
        {
            int ink = 0;
            using (System.Drawing.Bitmap image = new System.Drawing.Bitmap(calendar.Width, calendar.Height))
            {
                calendar.DrawToBitmap(image, new System.Drawing.Rectangle(0, 0, calendar.Width, calendar.Height));
                for (int y = 0; y < calendar.Height; y++)
                {
                    for (int x = 0; x < calendar.Width; x++)
                    {
                        System.Drawing.Color dot = image.GetPixel(x, y);
                        ink += calendar.HitTest(x, y).HitArea == MonthCalendar.HitArea.Date && Math.Max(dot.R, Math.Max(dot.G, dot.B)) < 100 ? 1 : 0;
                    }
                }
            }
            return ink;
        }

        public static IEnumerable<Control> All(Control control)
        {
            foreach (Control child in control.Controls)
            {
                yield return child;
                foreach (Control grandChild in All(child))
                {
                    yield return grandChild;
                }
            }
        }
    }
}
