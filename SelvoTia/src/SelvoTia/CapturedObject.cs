/*
 * Plain data for each captured desktop item: a display name, screen position and size, and the
 * path of its image file. The subclasses add a window's class name or a wallpaper's layout style.
 */
namespace SelvoTia
{
    /// <summary>
    /// something captured from the desktop, with its place and image file.
    /// </summary>
    public class CapturedObject
    {
        public string DisplayName { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string ImageFile { get; set; }
    }

    public class CapturedObjectIcon : CapturedObject
    {
    }

    public class CapturedObjectWindow : CapturedObject
    {
        public string ClassName { get; set; }
    }

    public class CapturedWallpaper : CapturedObject
    {
        public WallpaperStyle Style { get; set; }
    }

    public enum WallpaperStyle
    {
        Centered,
        Tile,
        Stretched
    }
}
