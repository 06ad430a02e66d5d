/*
 * Checks the desktop capture end to end, and the image helpers it relies on. The first test sets a
 * tiled wallpaper in the per-user registry and shows a solid-coloured window. It then has SelvoTia
 * snap the desktop into a fresh temp folder and reads back the objects XML and the window's PNG
 * before removing the data. Its finally block deletes the registry values so that later tests see
 * no wallpaper. The other tests pass solid bitmaps from Filled to BlackCheck, ApplyRegion,
 * CutRoundedCorner and the icon conversion, and check their pixels, alpha and sizes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using Renrevel.Lib;
using Xunit;

namespace Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// Every pixel, alpha included, has a known value, so later GetPixel comparisons can use
        /// exact ARGB equality.
        /// </summary>
        private static Bitmap Filled(int width, int height, Color color)
        {
            Bitmap b = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b)) {
                g.Clear(color);
            }
            return b;
        }

        [Fact]
        public void DesktopIsCapturedToPngsAndObjectsXml()
        {
            // The GUID keeps each run's capture folder apart, and the folder must be gone once
            // RemoveData succeeds.
            string dir = Path.Combine(Path.GetTempPath(), "selvotia-capture-" + Guid.NewGuid().ToString("N"));
            string wallpaper = Path.Combine(Path.GetTempPath(), "selvotia-wallpaper.png");
            using (Bitmap b = Filled(64, 48, Color.SeaGreen)) {
                b.Save(wallpaper, ImageFormat.Png);
            }
            RegistryKey desktop = Registry.CurrentUser.CreateSubKey(@"Control Panel\Desktop");
            desktop.SetValue("Wallpaper", wallpaper);
            // A TileWallpaper of "1" is what should come back as style "tile", with the saved
            // image's width of 64.
            desktop.SetValue("TileWallpaper", "1");
            try {
                using (Form window = Programs.ShowWindow("capture me", Color.FromArgb(200, 30, 40))) {
                    SelvoTia.SelvoTia selvoTia = new SelvoTia.SelvoTia(dir);
                    Assert.True(selvoTia.Snap());
                    XmlDocument doc = new XmlDocument();
                    doc.Load(selvoTia.WriteXml());

                    Assert.Equal("true", ((XmlElement) doc.SelectSingleNode("/objects/screens/screen")).GetAttribute("primary"));
                    XmlElement wp = (XmlElement) doc.SelectSingleNode("/objects/wallpaper");
                    Assert.Equal("tile", wp.GetAttribute("style"));
                    Assert.Equal("64", wp.GetAttribute("width"));

                    XmlElement w = (XmlElement) doc.SelectSingleNode("/objects/windows/window[@displayName='capture me']");
                    Assert.NotNull(w);
                    // with no window manager, the X window is the form's client area.
                    Rectangle r = new Rectangle(window.Location, window.ClientSize);
                    // The rectangle is built from Location and ClientSize, not the form's full
                    // Bounds, and is compared with the window element's x, y, width and height
                    // attributes.
                    Assert.Equal(r, new Rectangle(
                        int.Parse(w.GetAttribute("x")), int.Parse(w.GetAttribute("y")),
                        int.Parse(w.GetAttribute("width")), int.Parse(w.GetAttribute("height"))));
                    using (Bitmap png = new Bitmap(w.GetAttribute("image"))) {
                        // The centre of the captured image must be the form's own background (200,
                        // 30, 40), not the sea-green wallpaper behind it.
                        Assert.Equal(Color.FromArgb(200, 30, 40).ToArgb(), png.GetPixel(r.Width / 2, r.Height / 2).ToArgb());
                    }

                    Assert.True(selvoTia.RemoveData());
                    Assert.False(Directory.Exists(dir));
                }
            } finally {
                desktop.DeleteValue("Wallpaper");
                desktop.DeleteValue("TileWallpaper");
                desktop.Close();
            }
        }

        [Fact]
        public void BlackCheckFindsMostlyBlackCaptures()
        {
            using (Bitmap black = Filled(10, 10, Color.Black))
            using (Bitmap mixed = Filled(10, 10, Color.White)) {
                // An all-black 10x10 image with 25 as the second argument yields the whole image
                // as its rectangle.
                Assert.Equal(new Rectangle(0, 0, 10, 10), ImageUtils.BlackCheck(black, 25));
                using (Graphics g = Graphics.FromImage(mixed)) {
                    g.FillRectangle(Brushes.Black, 2, 3, 3, 2);
                }
                // The black patch covers 3x2 = 6 of the 100 pixels, at (2,3). With 5 the bounds of
                // the patch come back; with 6 the result is Rectangle.Empty.
                Assert.Equal(new Rectangle(2, 3, 3, 2), ImageUtils.BlackCheck(mixed, 5));
                Assert.Equal(Rectangle.Empty, ImageUtils.BlackCheck(mixed, 6));
            }
        }

        [Fact]
        public void RegionsAndRoundedCornersBecomeTransparent()
        {
            using (Bitmap b = Filled(40, 30, Color.Red))
            using (Region region = new Region(new Rectangle(0, 0, 20, 30)))
            using (Bitmap shaped = ImageUtils.ApplyRegion(b, region))
            using (Bitmap rounded = ImageUtils.CutRoundedCorner(b))
            using (Bitmap small = Filled(10, 10, Color.Red)) {
                // The region covers only x 0 to 19, so (10,15) stays opaque and (30,15), outside
                // it, becomes fully transparent.
                Assert.Equal(255, shaped.GetPixel(10, 15).A);
                Assert.Equal(0, shaped.GetPixel(30, 15).A);
                // Both top corners are cleared while the bottom-left corner and the middle stay
                // opaque, so only the top corners are rounded off.
                Assert.Equal(0, rounded.GetPixel(0, 0).A);
                Assert.Equal(0, rounded.GetPixel(39, 0).A);
                Assert.Equal(255, rounded.GetPixel(0, 29).A);
                Assert.Equal(255, rounded.GetPixel(20, 15).A);
                // A 10x10 bitmap comes back as the very same object, with no copy and no cut.
                Assert.Same(small, ImageUtils.CutRoundedCorner(small));
            }
        }

        [Fact]
        public void IconIsCopiedOutOfItsHandle()
        {
            using (Bitmap b = Filled(16, 16, Color.Blue)) {
                IntPtr hIcon = b.GetHicon();
                IsolatedIcon ii = Win32Icon.ToIsolatedIcon(hIcon);
                Assert.Equal(new Size(16, 16), ii.Size);
                // The stored Hash is exactly Utils.Hash of the Data bytes.
                Assert.Equal(Utils.Hash(ii.Data), ii.Hash);
                // Data must decode as an image whose middle pixel is the icon's blue.
                using (Bitmap png = new Bitmap(new MemoryStream(ii.Data))) {
                    Assert.Equal(Color.Blue.ToArgb(), png.GetPixel(8, 8).ToArgb());
                }
            }
        }
    }
}
