/*
 * Pairs a shift history filter's id and FilterView with the text and image shown for it.
 */
using System.Drawing;
using Torvozo.CashDeskServices;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>A filter of the shift history as its window lists it.</summary>
    public class Filter
    {
        public Filter(string id, string text, Image image, FilterView filterView)
        {
            Id = id;
            Text = text;
            Image = image;
            FilterView = filterView;
        }

        public string Id { get; private set; }

        public string Text { get; private set; }

        public Image Image { get; private set; }

        public FilterView FilterView { get; private set; }

        public override string ToString()
        {
            // List controls show this: the text, else the id, else an empty string when both are
            // null.
            return Text ?? Id ?? string.Empty;
        }
    }
}
