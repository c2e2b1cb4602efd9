// Stand-in for DevExpress' shared types (DevExpress.Utils, DevExpress.Data, DevExpress.XtraEditors): cell
// appearances, alignments, summary and sort kinds, the border styles and the grid's navigator. Built on plain
// System.Drawing / WinForms values.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public enum HorzAlignment
    {
        Default,
        Near,
        Center,
        Far
    }

    public enum VertAlignment
    {
        Default,
        Top,
        Center,
        Bottom
    }

    public class TextOptions
    {
        public HorzAlignment HAlignment { get; set; }
        public VertAlignment VAlignment { get; set; }
    }

    public class AppearanceOptions
    {
        public bool UseBackColor { get; set; }
        public bool UseBorderColor { get; set; }
    }

    /// <summary>
    /// Colours, font and alignment used to draw a grid part; unset colours are Color.Empty, the font defaults
    /// to the WinForms default font.
    /// </summary>
    public class AppearanceObject
    {
        private readonly AppearanceOptions _options = new AppearanceOptions();
        private readonly TextOptions _textOptions = new TextOptions();
        private Font _font;

        public Color BackColor { get; set; }
        public Color ForeColor { get; set; }
        public Color BorderColor { get; set; }

        public Font Font
        {
            get { return _font ?? Control.DefaultFont; }
            set { _font = value; }
        }

        public AppearanceOptions Options
        {
            get { return _options; }
        }

        public TextOptions TextOptions
        {
            get { return _textOptions; }
        }

        // Changes are applied when the cell is drawn, so there is nothing to hold back between these calls.
        public void BeginUpdate()
        {
        }

        public void EndUpdate()
        {
        }

        internal AppearanceObject CopyFor(AppearanceObject cell)
        {
            AppearanceObject copy = new AppearanceObject();
            copy.BackColor = BackColor;
            copy.ForeColor = cell.ForeColor.IsEmpty ? ForeColor : cell.ForeColor;
            copy.BorderColor = BorderColor;
            copy.Font = cell._font ?? Font;
            copy.TextOptions.HAlignment = cell.TextOptions.HAlignment;
            copy.TextOptions.VAlignment = cell.TextOptions.VAlignment;
            return copy;
        }
    }
}

namespace DevExpress.Data
{
    public enum SummaryItemType
    {
        None,
        Count,
        Max
    }

    public enum ColumnSortOrder
    {
        None,
        Ascending
    }
}

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// The grid's record navigator; the stand-in grid shows none.
    /// </summary>
    public class ControlNavigator
    {
        public string Name { get; set; }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles
    {
        Default,
        NoBorder
    }
}

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>
    /// Editor settings a grid column can carry. The files only import this namespace.
    /// </summary>
    public class RepositoryItem : Component
    {
    }
}
