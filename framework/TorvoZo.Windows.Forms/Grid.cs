using DevExpress.XtraGrid;

namespace TorvoZo.Windows.Forms
{
    /// <summary>
    /// The toolkit's grid: the grid control with the placement of the rows' default image.
    /// </summary>
    public class Grid : GridControl
    {
        public enum ImageAlignment
        {
            FlatTop,
            FlatLeft
        }

        public Grid()
        {
            DefaultImageDisplay = true;
            DefaultImageAlignment = ImageAlignment.FlatTop;
        }

        /// <summary>Whether rows without an image of their own show the default one.</summary>
        public bool DefaultImageDisplay { get; set; }

        public ImageAlignment DefaultImageAlignment { get; set; }
    }
}
