// Stand-in for the scene renderer, which is not rebuilt here: it reads the objects.xml that
// SelvoTia writes and draws, without animation, the screens' background colour, the wallpaper
// (centered, tiled or stretched) and each icon and window image at its place.
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace Scene
{
    public class SceneControl : Control
    {
        private Bitmap m_frame;
        private Point m_origin;

        public SceneControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        public void Play(string xmlFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(xmlFile);
            XmlElement screens = (XmlElement) doc.SelectSingleNode("/objects/screens");
            Rectangle bounds = Rectangle.Empty;
            foreach (XmlElement s in screens.SelectNodes("screen")) {
                bounds = bounds.IsEmpty ? Place(s) : Rectangle.Union(bounds, Place(s));
            }

            Bitmap frame = new Bitmap(bounds.Width, bounds.Height);
            using (Graphics g = Graphics.FromImage(frame)) {
                g.TranslateTransform(-bounds.X, -bounds.Y);
                g.Clear(ColorTranslator.FromHtml(screens.GetAttribute("bgcolor")));
                XmlElement wallpaper = (XmlElement) doc.SelectSingleNode("/objects/wallpaper");
                if (wallpaper != null) {
                    using (Image img = Load(wallpaper)) {
                        foreach (XmlElement s in screens.SelectNodes("screen")) {
                            DrawWallpaper(g, img, wallpaper.GetAttribute("style"), Place(s));
                        }
                    }
                }
                foreach (XmlElement icon in doc.SelectNodes("/objects/icons/icon")) {
                    Draw(g, icon);
                }
                // windows are listed from the top: the lowest is drawn first.
                XmlNodeList windows = doc.SelectNodes("/objects/windows/window");
                for (int i = windows.Count - 1; 0 <= i; i--) {
                    Draw(g, (XmlElement) windows[i]);
                }
            }

            if (m_frame != null) {
                m_frame.Dispose();
            }
            m_frame = frame;
            m_origin = bounds.Location;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (m_frame != null) {
                Point p = PointToScreen(Point.Empty);
                e.Graphics.DrawImageUnscaled(m_frame, m_origin.X - p.X, m_origin.Y - p.Y);
            }
        }

        private static void DrawWallpaper(Graphics g, Image img, string style, Rectangle screen)
        {
            if (style == "stretched") {
                g.DrawImage(img, screen);
            } else if (style == "tile") {
                using (TextureBrush brush = new TextureBrush(img)) {
                    brush.TranslateTransform(screen.X, screen.Y);
                    g.FillRectangle(brush, screen);
                }
            } else {
                g.DrawImage(img, screen.X + (screen.Width - img.Width) / 2, screen.Y + (screen.Height - img.Height) / 2, img.Width, img.Height);
            }
        }

        private static void Draw(Graphics g, XmlElement o)
        {
            using (Image img = Load(o)) {
                g.DrawImage(img, Place(o));
            }
        }

        // read through a copy in memory, so that the file stays free to be removed.
        private static Image Load(XmlElement o)
        {
            return Image.FromStream(new MemoryStream(File.ReadAllBytes(o.GetAttribute("image"))));
        }

        private static Rectangle Place(XmlElement o)
        {
            return new Rectangle(
                int.Parse(o.GetAttribute("x")), int.Parse(o.GetAttribute("y")),
                int.Parse(o.GetAttribute("width")), int.Parse(o.GetAttribute("height")));
        }
    }
}
