// Stand-in art: the cash desk's icons and images are not at hand, so every one is a blank placeholder of
// the size asked.
using System.Drawing;

namespace CashDeskStandIns
{
    public static class Placeholders
    {
        public static Bitmap BlankBitmap(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.White);
            }
            return bitmap;
        }

        public static Icon BlankIcon(int size)
        {
            using (Bitmap bitmap = BlankBitmap(size, size))
            {
                return Icon.FromHandle(bitmap.GetHicon());
            }
        }
    }
}
