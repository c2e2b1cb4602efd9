using System.Drawing;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// One text cell of a sale line, with the font it is shown in (null = the list's font).
    /// </summary>
    public class OperationCell
    {
        public OperationCell(string text)
        {
            Text = text;
        }

        public string Text { get; set; }

        public Font Font { get; set; }

        public override string ToString()
        {
            return Text ?? string.Empty;
        }
    }
}
