namespace Renrevel.Lib
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;

    /// <summary>
    /// an icon's image that outlives its handle.
    /// </summary>
    public class IsolatedIcon
    {
        public byte[] Data { get; set; }
        public string Hash { get; set; }
        public Size Size { get; set; }
    }

    public class Win32Icon
    {
        /// <summary>
        /// copies the icon as PNG bytes; the handle stays the caller's to destroy.
        /// </summary>
        public static IsolatedIcon ToIsolatedIcon(IntPtr hIcon)
        {
            IsolatedIcon ii = new IsolatedIcon();
            using (Icon icon = Icon.FromHandle(hIcon))
            using (Bitmap b = icon.ToBitmap())
            using (MemoryStream ms = new MemoryStream())
            {
                b.Save(ms, ImageFormat.Png);
                ii.Data = ms.ToArray();
                ii.Size = b.Size;
            }
            ii.Hash = Utils.Hash(ii.Data);
            return ii;
        }
    }
}
