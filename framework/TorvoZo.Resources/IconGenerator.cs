/*
 * Builds a 48x48 icon by drawing a base image and, optionally, a half-size overlay in one quarter,
 * then encodes the bitmap itself as a one-image .ico in a memory stream. Both images come from
 * ResourceAccessorNew.MyInstance.GetBitmap, while the two marker classes and CombinationRule only
 * name libraries and overlay placement.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace TorvoZo.Resources
{
    /// <summary>
    /// Marks the library of the object art ("TorvoZo.Resources.Objects...").
    /// </summary>
    public static class Object
    {
    }

    /// <summary>
    /// Marks the library of the action art ("TorvoZo.Resources.Actions...").
    /// </summary>
    public static class Action
    {
    }

    public enum CombinationRule
    {
        /// <summary>The overlay covers the lower right quarter of the base.</summary>
        Combine,
        /// <summary>The overlay covers the upper right quarter of the base.</summary>
        SecondUp
    }

    /// <summary>
    /// Draws an overlay icon over a base icon (both by name, from the placeholder art) and gives the
    /// result as a 48x48 .ico stream.
    /// </summary>
    public static class IconGenerator
    {
        /// <summary>
        /// Edge of the result; the overlay and its quarter are half of it, 24 pixels.
        /// </summary>
        private const int _cSize = 48;

        /// <summary>
        /// The assembly name arguments are not read; an empty icon name skips that layer, so two
        /// empty names give a fully transparent icon. The caller owns the returned stream.
        /// </summary>
        public static Stream CombineIcons(string assemblyNameBase, string iconBase, string assemblyNameOverlay, string iconOverlay, CombinationRule combinationRule)
        {
            using (Bitmap result = new Bitmap(_cSize, _cSize, PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(result))
                {
                    // Clearing to transparent keeps uncovered pixels at alpha 0 in the written
                    // icon.
                    graphics.Clear(Color.Transparent);
                    if (!string.IsNullOrEmpty(iconBase))
                    {
                        using (Bitmap baseImage = ResourceAccessorNew.MyInstance.GetBitmap(iconBase, _cSize, _cSize))
                        {
                            graphics.DrawImage(baseImage, 0, 0, _cSize, _cSize);
                        }
                    }
                    if (!string.IsNullOrEmpty(iconOverlay))
                    {
                        int half = _cSize / 2;
                        // With 48, SecondUp gives the rectangle (24,0,24,24); any other rule gives
                        // (24,24,24,24).
                        Rectangle place = combinationRule == CombinationRule.SecondUp
                            ? new Rectangle(half, 0, half, half)
                            : new Rectangle(half, half, half, half);
                        using (Bitmap overlay = ResourceAccessorNew.MyInstance.GetBitmap(iconOverlay, half, half))
                        {
                            graphics.DrawImage(overlay, place);
                        }
                        // Width and height minus one keep the gray frame's right and bottom edges
                        // inside the quarter.
                        graphics.DrawRectangle(Pens.Gray, place.X, place.Y, place.Width - 1, place.Height - 1);
                    }
                }
                MemoryStream stream = new MemoryStream();
                WriteIcon(result, stream);
                // Rewound so the caller reads the icon from its first byte.
                stream.Position = 0;
                return stream;
            }
        }

        /// <summary>Writes a one-image 32-bit .ico (BMP form, which every platform reads).</summary>
        private static void WriteIcon(Bitmap bitmap, Stream stream)
        {
            int width = bitmap.Width;
            int height = bitmap.Height;
            // Mask rows are padded to 32-bit units: for 48 pixels, (48+31)/32*4 = 8 bytes per row.
            int maskStride = ((width + 31) / 32) * 4;
            // Size of the image data: 40-byte bitmap header, 4 bytes per pixel and the mask, so
            // 40+9216+384 = 9640 for 48x48.
            int imageSize = 40 + width * height * 4 + maskStride * height;
            BinaryWriter writer = new BinaryWriter(stream);
            writer.Write((short)0);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write((byte)width);
            writer.Write((byte)height);
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(imageSize);
            // Image data starts after the 6-byte icon header and the single 16-byte directory
            // entry.
            writer.Write(6 + 16);
            writer.Write(40);
            writer.Write(width);
            // The .ico bitmap header counts color and mask rows together, hence twice the height.
            writer.Write(height * 2);
            writer.Write((short)1);
            writer.Write((short)32);
            writer.Write(0);
            writer.Write(width * height * 4 + maskStride * height);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            // Rows go bottom-up, as BMP data is stored, with bytes in B, G, R, A order.
            for (int y = height - 1; y >= 0; y--)
            {
                for (int x = 0; x < width; x++)
                {
                    Color color = bitmap.GetPixel(x, y);
                    writer.Write(color.B);
                    writer.Write(color.G);
                    writer.Write(color.R);
                    writer.Write(color.A);
                }
            }
            // An all-zero mask leaves transparency to the alpha channel.
            writer.Write(new byte[maskStride * height]);
            writer.Flush();
        }
    }
}
