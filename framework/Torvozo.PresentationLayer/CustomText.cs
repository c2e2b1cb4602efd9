using System.Drawing;

namespace Torvozo.PresentationLayer
{
    /// <summary>
    /// A text with the font and colour it is shown in.
    /// </summary>
    public class CustomText
    {
        private Font _font;
        private string _text;
        private Color _color;

        public CustomText(Font font, string text, Color color)
        {
            _font = font ?? SystemFonts.DefaultFont;
            _text = text;
            _color = color;
        }

        /// <summary>
        /// A new empty text in the default font and colour.
        /// </summary>
        public static CustomText DefaultCustomText
        {
            get { return new CustomText(SystemFonts.DefaultFont, string.Empty, SystemColors.ControlText); }
        }

        public Font Font
        {
            get { return _font; }
            set { _font = value ?? SystemFonts.DefaultFont; }
        }

        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        public Color Color
        {
            get { return _color; }
            set { _color = value; }
        }

        public override string ToString()
        {
            return _text ?? string.Empty;
        }
    }
}
