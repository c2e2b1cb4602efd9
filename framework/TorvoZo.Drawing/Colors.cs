/*
 * Three named colours of the toolkit, each built once from fixed red, green and blue values and
 * shared read-only.
 */
using System.Drawing;

namespace TorvoZo.Drawing
{
    /// <summary>
    /// The toolkit's named colours.
    /// </summary>
    public static class Colors
    {
        public static readonly Color SilverGrey = Color.FromArgb(0xC0, 0xC0, 0xC8);
        public static readonly Color MelonYellow = Color.FromArgb(0xFD, 0xBC, 0x0F);
        public static readonly Color Anthracite = Color.FromArgb(0x38, 0x3E, 0x42);
    }
}
