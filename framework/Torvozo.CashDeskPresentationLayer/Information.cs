using System.Drawing;

namespace Torvozo.CashDeskPresentationLayer
{
    /// <summary>
    /// A status entry of the main window's information area (a server or counter): its image and
    /// its value, with an optional name.
    /// </summary>
    public class Information
    {
        public Information(string identifier, Image image, string value)
            : this(identifier, image, null, value)
        {
        }

        public Information(string identifier, Image image, string text, string value)
        {
            Identifier = identifier;
            Image = image;
            Text = text;
            Value = value;
        }

        public string Identifier { get; private set; }

        public Image Image { get; private set; }

        public string Text { get; private set; }

        public string Value { get; private set; }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(Text))
            {
                return Value ?? string.Empty;
            }
            return string.IsNullOrEmpty(Value) ? Text : Text + ": " + Value;
        }
    }
}
