/*
 * Extends the standard splitter so that, after the base painting, it draws a one-pixel line in
 * ShadowColor along its far edge and an arrow image centred on it. The arrow is chosen by the side
 * the splitter is docked to.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// A splitter drawn with a shadow line and an arrow image that shows the way it can move.
    /// </summary>
    public class Splitter : System.Windows.Forms.Splitter
    {
        private Color _shadowColor = SystemColors.ControlDark;

        public Image ImageHorizontalDown { get; set; }
        public Image ImageHorizontalUp { get; set; }
        public Image ImageVerticalLeft { get; set; }
        public Image ImageVerticalRight { get; set; }

        public Color ShadowColor
        {
            get { return _shadowColor; }
            // Repaints at once with the new colour.
            set { _shadowColor = value; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            bool vertical = Dock == DockStyle.Left || Dock == DockStyle.Right;
            using (Pen pen = new Pen(_shadowColor))
            {
                if (vertical)
                {
                    // Docked left or right, the line runs down the rightmost pixel column;
                    // otherwise it runs along the bottom row.
                    e.Graphics.DrawLine(pen, Width - 1, 0, Width - 1, Height);
                }
                else
                {
                    e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
                }
            }
            // Top picks the up arrow; any other dock that is not left or right, bottom included,
            // picks the down arrow.
            Image arrow = vertical ? (Dock == DockStyle.Left ? ImageVerticalLeft : ImageVerticalRight)
                                   : (Dock == DockStyle.Top ? ImageHorizontalUp : ImageHorizontalDown);
            if (arrow != null)
            {
                // Centred with integer division: a splitter 6 pixels wide and an arrow 4 pixels
                // wide give x = 1.
                e.Graphics.DrawImage(arrow, (Width - arrow.Width) / 2, (Height - arrow.Height) / 2, arrow.Width, arrow.Height);
            }
        }
    }
}
