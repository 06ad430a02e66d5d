namespace Renrevel.Lib
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.Runtime.InteropServices;

    public class ImageUtils
    {
        // the radius of an Aero window's rounded top corners.
        private const int CORNER_RADIUS = 8;

        /// <summary>
        /// the bounds of the black pixels when more than threshold of them are black, else Rectangle.Empty.
        /// </summary>
        public static Rectangle BlackCheck(Bitmap b, int threshold)
        {
            BitmapData data = b.LockBits(
                new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int[] pixels = new int[data.Stride / 4 * b.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            b.UnlockBits(data);

            int count = 0;
            int left = b.Width, top = b.Height, right = 0, bottom = 0;
            for (int y = 0; y < b.Height; y++) {
                for (int x = 0; x < b.Width; x++) {
                    if ((pixels[y * data.Stride / 4 + x] & 0xffffff) == 0) {
                        count++;
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                        right = Math.Max(right, x + 1);
                        bottom = Math.Max(bottom, y + 1);
                    }
                }
            }
            return threshold < count ? Rectangle.FromLTRB(left, top, right, bottom) : Rectangle.Empty;
        }

        /// <summary>
        /// a new ARGB bitmap, transparent outside the region.
        /// </summary>
        public static Bitmap ApplyRegion(Bitmap b, Region region)
        {
            Bitmap result = new Bitmap(b.Width, b.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(result)) {
                g.Clip = region;
                g.DrawImage(b, 0, 0, b.Width, b.Height);
            }
            return result;
        }

        /// <summary>
        /// an ARGB copy with the rounded top corners made transparent, or b itself when it is too small to have them.
        /// </summary>
        public static Bitmap CutRoundedCorner(Bitmap b)
        {
            if (b.Width < CORNER_RADIUS * 2 || b.Height < CORNER_RADIUS) {
                return b;
            }
            Bitmap result = b.Clone(new Rectangle(0, 0, b.Width, b.Height), PixelFormat.Format32bppArgb);
            for (int y = 0; y < CORNER_RADIUS; y++) {
                for (int x = 0; x < CORNER_RADIUS; x++) {
                    int dx = CORNER_RADIUS - x;
                    int dy = CORNER_RADIUS - y;
                    if (CORNER_RADIUS * CORNER_RADIUS < dx * dx + dy * dy) {
                        result.SetPixel(x, y, Color.Transparent);
                        result.SetPixel(b.Width - 1 - x, y, Color.Transparent);
                    }
                }
            }
            return result;
        }
    }
}
