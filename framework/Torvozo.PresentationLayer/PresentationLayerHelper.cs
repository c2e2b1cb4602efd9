using System;
using System.Drawing;
using System.Windows.Forms;
using TorvoZo.Windows.Forms;

namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// Window sizes and fonts shared by the windows, and the ways to show a secondary window or a
    /// message box for a manager that has no host form at hand.
    /// </summary>
    public static class PresentationLayerHelper
    {
        public static readonly Size cStandardWindowSize = new Size(800, 600);
        public static readonly Size cSecondaryWindowBigSize = new Size(640, 480);
        public static readonly Size cSecondaryWindowSmallSize = new Size(400, 300);

        /// <summary>
        /// The keys of the touch pad that goes with a grid (TouchScreenExtension.Add(grid, GridPad)):
        /// first, page up, up, down, page down, last.
        /// </summary>
        public static readonly Keys[] GridPad = { Keys.Home, Keys.PageUp, Keys.Up, Keys.Down, Keys.PageDown, Keys.End };

        public static readonly Font cFont_Family8ItalicUnderline = new Font(FontFamily.GenericSansSerif, 8f, FontStyle.Italic | FontStyle.Underline);
        public static readonly Font cFont_Family10ItalicUnderline = new Font(FontFamily.GenericSansSerif, 10f, FontStyle.Italic | FontStyle.Underline);

        /// <summary>
        /// Shows the secondary window of e modally over the active form; the answer is in the
        /// manager's DialogResult.
        /// </summary>
        public static void ShowSecondaryWindow(IWindowManager owner, SecondaryWindowEventArgs e)
        {
            OnSecondaryWindowRequired(null, e);
        }

        /// <summary>
        /// Shows the secondary window of e modally over owner (the active form when null).
        /// </summary>
        public static void OnSecondaryWindowRequired(IWin32Window owner, SecondaryWindowEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            Cursor previous = Cursor.Current;
            Cursor.Current = Cursors.Default;
            try
            {
                SecondaryWindowForm.ShowModal(owner, e);
            }
            finally
            {
                Cursor.Current = previous;
            }
        }

        /// <summary>
        /// Shows the message box of e over the active form and writes the answer into e.Result.
        /// </summary>
        public static void ShowStandardMessageBox(IWindowManager owner, StandardMessageBoxEventArgs e)
        {
            if (e == null)
            {
                return;
            }
            Cursor previous = Cursor.Current;
            Cursor.Current = Cursors.Default;
            try
            {
                StandardMessageBox.Show(Form.ActiveForm, e);
            }
            finally
            {
                Cursor.Current = previous;
            }
        }

        /// <summary>
        /// Writes an exception that was caught and shown to the trace.
        /// </summary>
        public static void WriteException(Exception exception)
        {
            if (exception != null)
            {
                System.Diagnostics.Trace.WriteLine(DateTime.Now.ToString("s") + " " + exception);
            }
        }
    }
}
