using System;
using System.Drawing;
using System.Windows.Forms;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// The drop-down calendar of a date box. Mono's calendar draws a day's name or number only where a line of
    /// its font fits the day's cell, which is as high as the font's Height; some fonts' lines are higher (DejaVu
    /// Sans at 8.25 pt), and their calendar shows no days.
    /// </summary>
    public static class DateBoxCalendar
    {
        /// <summary>Gives the picker's calendar the picker's font, made smaller until a line fits a day's cell.</summary>
        public static void ShowDays(DateTimePicker picker)
        {
            EventHandler fit = delegate { picker.CalendarFont = Fitting(picker.Font); };
            picker.FontChanged += fit;
            fit(picker, EventArgs.Empty);
        }

        private static Font Fitting(Font font)
        {
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                Font fitting = font;
                while (fitting.Size > 1f && graphics.MeasureString("30", fitting).Height > fitting.Height)
                {
                    Font smaller = new Font(font.FontFamily, fitting.Size - 0.25f, font.Style, font.Unit);
                    if (fitting != font)
                    {
                        fitting.Dispose();
                    }
                    fitting = smaller;
                }
                return fitting;
            }
        }
    }
}
