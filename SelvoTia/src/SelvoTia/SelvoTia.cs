/*
 * Captures the current desktop into a folder and describes it in XML, and holds the program's
 * entry point, which handles screen-saver command-line switches. Snap creates the folder, then
 * runs icon, window and wallpaper capture in that order. Shell enumeration builds a name-to-icon
 * map that the desktop list view's items are matched against, each visible, on-screen top-level
 * window is drawn with PrintWindow into a PNG, and the registry's wallpaper image is copied as a
 * PNG. WriteXml then reads the lists those steps filled to write objects.xml, so it belongs after
 * Snap. The Abort flag, reset by Snap, is polled between items while message pumping keeps the UI
 * responsive.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Text;
using System.Xml;
using ShellLib;
using Microsoft.Win32;

using Renrevel;
using Renrevel.Lib;

namespace SelvoTia
{
    /// <summary>
    /// captures the desktop.
    /// </summary>
    public partial class SelvoTia : IDisposable
    {
        /// <summary>
        /// Win32 list-view message asking for the item count; sent to the desktop's SysListView32
        /// to bound the icon loop.
        /// </summary>
        private const int LVM_GETITEMCOUNT = 0x1004;
        /// <summary>
        /// Success code compared against IEnumIDList.Next; any other result, including the end of
        /// the enumeration, stops the loop.
        /// </summary>
        private const uint NOERROR = 0;

        /// <summary>
        /// Top-level window classes EnumWin drops, matched exactly and case-sensitively against the
        /// class name.
        /// </summary>
        private readonly string[] IGNORE_CLASSES =
            new string[] { "TSSHELLWND", "WorkerW", "Worker" };

        private bool m_multiMonitor;
        /// <summary>
        /// Offset added to every icon's list-view location; windows and wallpaper are stored
        /// without it.
        /// </summary>
        private Point m_displayGap;
        /// <summary>
        /// Folder that Snap creates and fills, WriteXml writes into, and RemoveData deletes with
        /// everything in it.
        /// </summary>
        private string m_dir;
        private bool m_online;
        /// <summary>
        /// When set and a window has no region of its own, CaptureWindows trims rounded corners
        /// from its image.
        /// </summary>
        private bool m_aero_enabled;
        private ArrayList m_capIcons;
        private ArrayList m_capWindows;
        private CapturedWallpaper m_capWallpaper;
        /// <summary>
        /// Maps a shell display name to an IsolatedIcon; rebuilt by each CaptureIcons, and the
        /// first icon for a name wins.
        /// </summary>
        private Hashtable m_iconMap;
        /// <summary>
        /// Window handles accepted by EnumWin, in the order EnumWindows reports them, consumed by
        /// CaptureWindows.
        /// </summary>
        private ArrayList m_hWnds;

        /// <summary>
        /// Polled between items by the icon, shell-enumeration and window loops; setting it breaks
        /// the current loop, but Snap still runs the later steps, whose loops stop at their first
        /// check, and the wallpaper is copied regardless. Snap clears it on entry.
        /// </summary>
        private bool m_abort;
        public bool Abort
        {
            get
            {
                return m_abort;
            }
            set
            {
                m_abort = value;
            }
        }

        /// <summary>
        /// captured icon list.
        /// </summary>
        public ArrayList CapturedIcons
        {
            // Null until the first Snap; afterwards holds CapturedObjectIcon entries in list-view
            // order.
            get
            {
                return m_capIcons;
            }
        }

        /// <summary>
        /// captured window list.
        /// </summary>
        public ArrayList CapturedWindows
        {
            // Null until the first Snap; holds a CapturedObjectWindow for each window whose
            // capture reached the save.
            get
            {
                return m_capWindows;
            }
        }

        /// <summary>
        /// Only copied into the root element's online attribute by WriteXml, as lowercase true or
        /// false.
        /// </summary>
        public bool Online
        {
            get
            {
                return m_online;
            }
            set
            {
                m_online = value;
            }
        }

        /// <summary>
        /// Decides in WriteXml whether every screen or only the primary one is listed.
        /// </summary>
        public bool MultiMonitor
        {
            get
            {
                return m_multiMonitor;
            }
        }

#region IDisposable インターフェイス メンバ

        /// <summary>
        /// Dispose!!
        /// </summary>
        public void Dispose()
        {
            // Only drops references to the captured data; the image files in the folder remain
            // until RemoveData is called.
            m_capIcons = null;
            m_capWindows = null;
            m_capWallpaper = null;
            m_iconMap = null;
            m_hWnds = null;
        }

#endregion

        /// <summary>
        /// remove captured data.
        /// </summary>
        public bool RemoveData()
        {
            // A missing folder counts as success; a failed recursive delete is logged and reported
            // as false instead of thrown.
            if (Directory.Exists(m_dir)) {
                try {
                    Directory.Delete(m_dir, true);
                } catch (Exception ex) {
                    Logger.Log(ex);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// takes snapshots of the desktop.
        /// </summary>
        public bool Snap()
        {
            m_abort = false;
            // The folder has to exist before any capture step writes a PNG into it.
            if (!Directory.Exists(m_dir)) {
                Directory.CreateDirectory(m_dir);
            }

            // Short-circuits in this order, so a false result would skip the later steps; each of
            // the three returns true, even after Abort, so all of them run.
            return CaptureIcons() && CaptureWindows() && CaptureWallpaper();
        }

        /// <summary>
        /// Matches each desktop list-view item to the icon collected for the same display name,
        /// writes each distinct icon image once and records where it sits.
        /// </summary>
        private bool CaptureIcons()
        {
            Logger.Log("capture icons.");
            m_capIcons = new ArrayList();
            m_iconMap = new Hashtable();

            GetDesktopIcons(); // collect icons first.

            // Walks Progman, then its SHELLDLL_DefView child, then the SysListView32 inside it,
            // the list view that shows the desktop icons.
            IntPtr hWndDesktop =
                Win32.FindWindow("Progman", "Program Manager");
            hWndDesktop =
                Win32.FindWindowEx(hWndDesktop, IntPtr.Zero, "SHELLDLL_DefView", null);
            hWndDesktop =
                Win32.FindWindowEx(hWndDesktop, IntPtr.Zero, "SysListView32", null);
            Logger.Log("desktop hwnd: {0:x8}", hWndDesktop.ToInt32());

            int n =
                Win32.SendMessage(
                    hWndDesktop, LVM_GETITEMCOUNT, IntPtr.Zero, IntPtr.Zero);
            Logger.Log("desktop icons: {0}", n);

            for (int i = 0; i < n; i++) {
                Application.DoEvents();
                if (Abort) {
                    break;
                }

                ListViewItem item = ReadListViewItem(hWndDesktop, i);
                // Items whose name has no map entry are logged and skipped, so they get neither an
                // image nor an entry.
                string key = String.Format("{0}", item.DisplayName);
                IsolatedIcon ii = m_iconMap[key] as IsolatedIcon;

                if (ii == null) {
                    Logger.Log("icon not found: {0}", key);
                    continue;
                }

                #region writes pngs

                // The file is named by the icon's hash and written only when absent, so identical
                // icons, and icons already saved into the same folder by an earlier Snap, share
                // one file.
                string fn = String.Format("icon-{0}.png", ii.Hash);
                string file = Path.Combine(m_dir, fn);
                if (!File.Exists(file)) {
                    FileStream fs =
                        new FileStream(
                            file, FileMode.Create, FileAccess.Write, FileShare.Read);
                    using (fs) {
                        fs.Write(ii.Data, 0, ii.Data.Length);
                    }
                }

                #endregion

                #region stores captured icon information

                CapturedObjectIcon coi = new CapturedObjectIcon();
                coi.DisplayName = item.DisplayName;
                // Example: an item at list-view location (10, 20) with a gap of (1280, 0) is
                // stored at (1290, 20); width and height come from the icon image, not from the
                // item.
                coi.X = item.Location.X + m_displayGap.X;
                coi.Y = item.Location.Y + m_displayGap.Y;
                coi.Width = ii.Size.Width;
                coi.Height = ii.Size.Height;
                coi.ImageFile = file;

                m_capIcons.Add(coi);
                Logger.Log("{0}: {1} {2}", item.Location, item.DisplayName, fn);

                #endregion
            }

            return true;
        }

        /// <summary>
        /// Enumerates the desktop shell folder's files and folders and fills m_iconMap with one
        /// isolated icon per shell display name; errors are logged and swallowed, leaving whatever
        /// was collected up to then.
        /// </summary>
        private void GetDesktopIcons()
        {
            IShellFolder isfDesktop = null;
            IEnumIDList iidl = null;
            IntPtr pIDCurrent = IntPtr.Zero;
            IntPtr pIDLs = IntPtr.Zero;

            try {
                isfDesktop = ShellFunctions.GetDesktopFolder();

                IntPtr enumId;
                isfDesktop.EnumObjects(
                    IntPtr.Zero, (uint) (ShellApi.SHCONTF.SHCONTF_FOLDERS | ShellApi.SHCONTF.SHCONTF_NONFOLDERS), out enumId);

                // Wraps the raw enumerator pointer as the ShellLib interface so Next can be called
                // on it.
                iidl = (IEnumIDList) Marshal.GetTypedObjectForIUnknown(enumId, Type.GetType("ShellLib.IEnumIDList"));

                while (iidl.Next(1, out pIDCurrent, out pIDLs) == NOERROR) {
                    Application.DoEvents();
                    if (Abort) {
                        break;
                    }

                    // Asks for the parsing name first, which for ordinary items is a file-system
                    // path usable below.
                    string displayName = GetDisplayNameOf(isfDesktop, pIDCurrent, true);
                    // On Vista a parsing name of the form ::{...} names a shell object by class id
                    // rather than by path, so the plain display name is used instead.
                    if (Utils.IsVista() && displayName.StartsWith("::{") && displayName.EndsWith("}")) {
                        displayName = GetDisplayNameOf(isfDesktop, pIDCurrent, false);
                    }

                    Win32.SHFILEINFO sfi = new Win32.SHFILEINFO();
                    // Directories are queried through the item ID list; everything else goes by
                    // name with SHGFI_USEFILEATTRIBUTES, which makes the shell derive the info
                    // from the name and given attributes without opening the file.
                    if (Directory.Exists(displayName)) {
                        Win32.SHGetFileInfo(
                            pIDCurrent, 0, ref sfi, (uint) Marshal.SizeOf(sfi),
                            Win32.SHGFI_TYPENAME | Win32.SHGFI_DISPLAYNAME | Win32.SHGFI_ICON | Win32.SHGFI_PIDL);
                    } else {
                        Win32.SHGetFileInfoByPath(
                            displayName, Win32.FILE_ATTRIBUTE_NORMAL, ref sfi,
                            (uint) Marshal.SizeOf(sfi),
                            Win32.SHGFI_TYPENAME | Win32.SHGFI_DISPLAYNAME | Win32.SHGFI_ICON | Win32.SHGFI_USEFILEATTRIBUTES);
                    }

                    // CaptureIcons looks up each list-view item's DisplayName under these keys, so
                    // a name that differs here leaves that item uncaptured.
                    string key = String.Format("{0}", sfi.szDisplayName);
                    // Duplicate names keep the first icon; later ones are only logged.
                    if (!m_iconMap.Contains(key)) {
                        Logger.Log(key);
                        m_iconMap.Add(key, Win32Icon.ToIsolatedIcon(sfi.hIcon));
                    } else {
                        Logger.Log(key + " is already in an icon map.");
                    }

                    // The icon is converted before its handle is destroyed, and the ID list is
                    // freed and zeroed so the finally block does not free it a second time.
                    Win32.DestroyIcon(sfi.hIcon);
                    Marshal.FreeCoTaskMem(pIDCurrent);
                    pIDCurrent = IntPtr.Zero;
                }
            } catch (Exception ex) {
                Logger.Log(ex);
            } finally {
                // Each PIDL is freed at the end of its pass; one left by a break is freed here.
                Marshal.FreeCoTaskMem(pIDCurrent);
                Marshal.FreeCoTaskMem(pIDLs);
                if (iidl != null) {
                    Marshal.ReleaseComObject(iidl);
                }
                if (isfDesktop != null) {
                    Marshal.ReleaseComObject(isfDesktop);
                }
            }
        }

        /// <summary>
        /// Returns the parsing name when path is true, otherwise the normal display name (flags 0),
        /// converting the shell's STRRET result into a string.
        /// </summary>
        private string GetDisplayNameOf(IShellFolder isf, IntPtr pFileIDList, bool path)
        {
            uint uFlags = 0;
            if (path) {
                uFlags |= (uint) ShellLib.ShellApi.SHGDN.SHGDN_FORPARSING;
            }

            ShellApi.STRRET sr;
            isf.GetDisplayNameOf(pFileIDList, uFlags, out sr);
            string s;
            ShellApi.StrRetToBSTR(ref sr, IntPtr.Zero, out s);

            return s;
        }

        /// <summary>
        /// Collects candidate windows through EnumWin, then draws each into an off-screen bitmap,
        /// retries on a largely black result, applies its shape, saves a PNG and records its screen
        /// rectangle.
        /// </summary>
        private bool CaptureWindows()
        {
            Logger.Log("capture windows.");
            m_capWindows = new ArrayList();
            m_hWnds = new ArrayList();

            // The delegate stays referenced by this local for the whole synchronous EnumWindows
            // call, which invokes EnumWin once per top-level window.
            Win32.EnumWindowsProc ewp = new Win32.EnumWindowsProc(EnumWin);
            Win32.EnumWindows(ewp, IntPtr.Zero);

            foreach (IntPtr hWnd in m_hWnds) {
                Application.DoEvents();
                if (Abort) {
                    break;
                }

                StringBuilder title = new StringBuilder(255);
                StringBuilder className = new StringBuilder(255);
                Win32.GetWindowText(hWnd, title, title.Capacity);
                Win32.GetClassName(hWnd, className, className.Capacity);
                Win32.RECT rect = new Win32.RECT();
                // The rectangle is read once, before any retry, and sizes every attempt's bitmap;
                // a window that moves or resizes meanwhile keeps the old size.
                Win32.GetWindowRect(hWnd, ref rect);

                #region adjusts tasktray

                // The taskbar is brought to the foreground and given 500 ms before it is drawn.
                if (className.ToString() == "Shell_TrayWnd") {
                    Win32.SetForegroundWindow(Win32.FindWindow(className.ToString(), null));
                    Thread.Sleep(500);
                }

                #endregion

                // Leaves through the break after a save; retry only decides how many black results
                // trigger another attempt first.
                int retry = 0; // retry capturing.
                for (;;) {
                    Application.DoEvents();

                    #region declares resources	to release

                    IntPtr hdcSrc = IntPtr.Zero;
                    IntPtr hdcTgt = IntPtr.Zero;
                    IntPtr hBitmap = IntPtr.Zero;
                    IntPtr hOrgBmp = IntPtr.Zero;
                    IntPtr rgn = IntPtr.Zero;
                    System.Drawing.Bitmap b = null;
                    // The priority class is read fresh on every attempt, and the finally block
                    // restores it after each one, including attempts that end in continue. A retry
                    // raises it again for its capture.
                    Process cur = Process.GetCurrentProcess();
                    ProcessPriorityClass classOrg = cur.PriorityClass;

                    #endregion

                    try {
                        if (retry > 0) {
                            cur.PriorityClass = ProcessPriorityClass.High;
                        }
                        // Window DC, a compatible memory DC and a bitmap of the window's size; the
                        // bitmap is selected into the memory DC and the previously selected object
                        // kept so it can be put back before deletion.
                        hdcSrc = Win32.GetWindowDC(hWnd);
                        hdcTgt = Win32.CreateCompatibleDC(hdcSrc);
                        hBitmap =
                            Win32.CreateCompatibleBitmap(
                                hdcSrc, rect.Width, rect.Height);
                        hOrgBmp = Win32.SelectObject(hdcTgt, hBitmap);

                        // An empty region serves as the buffer GetWindowRgn fills; hasRgn is true
                        // only for windows that have a shape of their own.
                        rgn = Win32.CreateRectRgn(0, 0, 0, 0);
                        bool hasRgn = Win32.GetWindowRgn(hWnd, rgn);

                        // Flags 0 draw the whole window, frame included, into the memory DC;
                        // FromHbitmap then copies the pixels into a managed Bitmap, so the GDI
                        // bitmap can still be deleted in finally.
                        Win32.PrintWindow(hWnd, hdcTgt, 0);
                        b = Bitmap.FromHbitmap(hBitmap);

                        #region detects black screen (i get it sometimes...)

                        // The second argument is a quarter of the window's pixel count, e.g. 800
                        // by 600 gives 120000; any non-empty result is treated as a black area.
                        Rectangle r =
                            ImageUtils.BlackCheck(b, (rect.Width * rect.Height) / 4);
                        if (r != Rectangle.Empty) {
                            Logger.Log(
                                "detected black rectangle: {0} {1:x8}: {2} - {3}",
                                r, hWnd.ToInt32(), title, className);

                            // retry after increasing process priority.
                            if (retry++ < 5) {
                                // retry is compared before it is incremented, so black results at
                                // retry 0 through 4 wait 500, 1000, 1500, 2000 and 2500 ms; the
                                // sixth black result falls through and is saved as it is.
                                cur.PriorityClass = ProcessPriorityClass.High;
                                Thread.Sleep(500 * retry);
                                // The continue still runs the finally block, which frees the DCs
                                // and the bitmap and resets the priority; the next attempt raises it.
                                continue;
                            }
                        }

                        #endregion

                        // A shaped window is masked with its region; otherwise, with Aero on, its
                        // rounded corners are cut. CutRoundedCorner may hand back the same bitmap,
                        // which then must not be disposed; the result goes into b so finally
                        // disposes it.
                        if (hasRgn) {
                            Region region = Region.FromHrgn(rgn);
                            Bitmap b1 = ImageUtils.ApplyRegion(b, region);
                            region.Dispose();
                            b.Dispose();
                            b = b1;
                        } else if (m_aero_enabled) {
                            Bitmap b1 = ImageUtils.CutRoundedCorner(b);
                            if (b1 != b) {
                                b.Dispose();
                            }
                            b = b1;
                        }

                        #region writes pngs

                        // The name hashes the handle's bytes, so a window keeps the same file name
                        // across snaps and a new capture overwrites the old image.
                        string fn =
                            String.Format(
                                "window-{0}.png",
                                Utils.Hash(BitConverter.GetBytes(hWnd.ToInt32())));
                        string file = Path.Combine(m_dir, fn);
                        b.Save(file);
                        Logger.Log(
                            "{0}: {1:x8}: {2} - {3}",
                            fn, hWnd.ToInt32(), title, className);

                        #endregion

                        #region stores captured window information

                        CapturedObjectWindow cow = new CapturedObjectWindow();
                        cow.DisplayName = title.ToString();
                        cow.ClassName = className.ToString();
                        // Screen coordinates from GetWindowRect, stored without the display gap
                        // that icons get.
                        cow.X = rect.left;
                        cow.Y = rect.top;
                        cow.Width = rect.Width;
                        cow.Height = rect.Height;
                        cow.ImageFile = file;

                        m_capWindows.Add(cow);
                        #endregion

                        break;
                    } finally {
                        // restore process priority.
                        cur.PriorityClass = classOrg;

                        // b is the final bitmap after any region or corner replacement, so each
                        // attempt disposes the one image it still holds.
                        if (b != null) {
                            b.Dispose();
                        }
                        // The original object is selected back before the bitmap is deleted; the
                        // memory DC is deleted while the window DC is released, matching how each
                        // was obtained.
                        Win32.SelectObject(hdcTgt, hOrgBmp);
                        Win32.DeleteObject(hBitmap);
                        Win32.DeleteObject(rgn);
                        Win32.DeleteDC(hdcTgt);
                        Win32.ReleaseDC(hWnd, hdcSrc);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Callback for EnumWindows; it returns true on every path, so enumeration always
        /// continues, and it only appends the handles it accepts.
        /// </summary>
        private bool EnumWin(IntPtr hWnd, IntPtr lParam)
        {
            Application.DoEvents();
            if (Win32.IsWindowVisible(hWnd)) {
                Win32.RECT rect = new Win32.RECT();
                if (!Win32.GetWindowRect(hWnd, ref rect)) {
                    return true;
                }

                // avoid capturing off-screened windows.
                Screen s = Screen.FromHandle(hWnd);
                // Windows must exceed 20 pixels in both width and height, e.g. 21 by 300 passes
                // but 20 by 300 does not, and must overlap the bounds of the screen
                // Screen.FromHandle picks for them.
                if (20 < rect.Width && 20 < rect.Height) {
                    if (s.Bounds.IntersectsWith(
                            new Rectangle(
                                rect.left, rect.top, rect.Width, rect.Height)))
                    {
                        StringBuilder sb = new StringBuilder(255);
                        Win32.GetClassName(hWnd, sb, sb.Capacity);
                        string className = sb.ToString();
                        // The same buffer is reused: the class name is copied out before the title
                        // overwrites it.
                        Win32.GetWindowText(hWnd, sb, sb.Capacity);
                        string displayName = sb.ToString();

                        // ignores specific classes.
                        foreach (string c in IGNORE_CLASSES) {
                            if (c == className) {
                                return true;
                            }
                        }

                        // ignores "Kaze to Desktop".
                        if (displayName == "Kaze to Desktop") {
                            return true;
                        }

                        // Only visible, large enough, on-screen windows whose class and title are
                        // not excluded reach the list, in enumeration order.
                        m_hWnds.Add(hWnd);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Copies the wallpaper named under the user's Control Panel\Desktop key into wallpaper.png
        /// and maps the registry style values onto WallpaperStyle; it returns true in every case,
        /// leaving m_capWallpaper null when there is no file or anything fails.
        /// </summary>
        private bool CaptureWallpaper()
        {
            Logger.Log("capture wallpaper.");
            m_capWallpaper = null;

            RegistryKey rk = null;
            try {
                rk = Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop", false);
                string wallpaperFile = rk.GetValue("Wallpaper") as string;
                // A missing Wallpaper value or a path that no longer exists means no wallpaper,
                // not a failure.
                if (!File.Exists(wallpaperFile)) {
                    return true;
                }

                m_capWallpaper = new CapturedWallpaper();
                // The image is re-encoded as PNG whatever its source format; position is always
                // 0,0 and the size is the image's own pixel size.
                using (Image img = Image.FromFile(wallpaperFile, false)) {
                    string fn = "wallpaper.png";
                    string file = Path.Combine(m_dir, fn);
                    img.Save(file, ImageFormat.Png);

                    m_capWallpaper.ImageFile = file;
                    m_capWallpaper.X = 0;
                    m_capWallpaper.Y = 0;
                    m_capWallpaper.Width = img.Width;
                    m_capWallpaper.Height = img.Height;
                }

                bool tile;
                try {
                    // A missing or non-numeric value makes this throw, which falls back to no
                    // tiling; only the value 1 means tile.
                    tile = int.Parse(rk.GetValue("TileWallpaper").ToString()) == 1;
                } catch {
                    tile = false;
                }

                int style;
                try {
                    style = int.Parse(rk.GetValue("WallpaperStyle").ToString());
                } catch {
                    style = 0;
                }

                // Style 2 means stretched whatever the tile flag; any other style gives Tile when
                // TileWallpaper is 1 and Centered otherwise, e.g. style 0 with tile 1 gives Tile
                // and style 10 with tile 0 gives Centered.
                switch (style) {
                case 2:
                    m_capWallpaper.Style = WallpaperStyle.Stretched;
                    break;
                default:
                    if (tile) {
                        m_capWallpaper.Style = WallpaperStyle.Tile;
                    } else {
                        m_capWallpaper.Style = WallpaperStyle.Centered;
                    }
                    break;
                }
            } catch (Exception ex) {
                // Any failure, including a Desktop key that cannot be opened, discards the partly
                // filled wallpaper record.
                Logger.Log(ex);
                m_capWallpaper = null;
            } finally {
                if (rk != null) {
                    rk.Close();
                }
            }

            return true;
        }

        /// <summary>
        /// Writes objects.xml into the capture folder and returns its path; sections follow in the
        /// order screens, wallpaper, icons, windows, and a section is left out when its data is
        /// null but written empty when a capture found nothing.
        /// </summary>
        public string WriteXml()
        {
            Logger.Log("write xml.");
            string xml = Path.Combine(m_dir, "objects.xml");
            using (StreamWriter sw = new StreamWriter(xml, false, Encoding.UTF8)) {
                XmlTextWriter x = new XmlTextWriter(sw);
                x.Formatting = System.Xml.Formatting.Indented;
                x.WriteStartDocument(true);
                x.WriteStartElement("objects");
                // version comes from the executing assembly, online from the Online flag.
                x.WriteAttributeString(
                    "version",
                    System.Reflection.Assembly.GetExecutingAssembly().GetName()
                        .Version.ToString());
                x.WriteAttributeString(
                    "online", Online.ToString().ToLower(
                                  CultureInfo.InvariantCulture));
                x.WriteStartElement("screens");
                // bgcolor is the system desktop color as converted by Utils.ColorToHex.
                x.WriteAttributeString("bgcolor", Utils.ColorToHex(SystemColors.Desktop));

                Screen[] screens = null;
                // Lists every screen only in multi-monitor mode; otherwise just the primary
                // screen, whose bounds start at 0,0.
                if (m_multiMonitor) {
                    screens = Screen.AllScreens;
                } else {
                    screens = new Screen[] { Screen.PrimaryScreen };
                }

                foreach (Screen s in screens) {
                    x.WriteStartElement("screen");
                    x.WriteAttributeString(
                        "primary",
                        s.Primary.ToString().ToLower(CultureInfo.InvariantCulture));
                    x.WriteAttributeString("x", s.Bounds.X.ToString());
                    x.WriteAttributeString("y", s.Bounds.Y.ToString());
                    x.WriteAttributeString("width", s.Bounds.Width.ToString());
                    x.WriteAttributeString("height", s.Bounds.Height.ToString());
                    x.WriteEndElement();
                }
                x.WriteEndElement();

                if (m_capWallpaper != null) {
                    x.WriteStartElement("wallpaper");
                    WriteCapturedObject(x, m_capWallpaper);
                    // style is the WallpaperStyle name in lowercase, e.g. stretched.
                    x.WriteAttributeString(
                        "style",
                        m_capWallpaper.Style.ToString().ToLower(
                            CultureInfo.InvariantCulture));
                    x.WriteEndElement();
                }

                if (m_capIcons != null) {
                    x.WriteStartElement("icons");
                    foreach (CapturedObjectIcon coi in m_capIcons) {
                        x.WriteStartElement("icon");
                        WriteCapturedObject(x, coi);
                        x.WriteEndElement();
                    }
                    x.WriteEndElement();
                }

                if (m_capWindows != null) {
                    x.WriteStartElement("windows");
                    foreach (CapturedObjectWindow cow in m_capWindows) {
                        x.WriteStartElement("window");
                        WriteCapturedObject(x, cow);
                        // Windows add their class name on top of the shared attributes.
                        x.WriteAttributeString("className", cow.ClassName);
                        x.WriteEndElement();
                    }
                    x.WriteEndElement();
                }

                x.WriteEndElement();
                x.WriteEndDocument();
            }

            return xml;
        }

        /// <summary>
        /// Writes the attributes shared by wallpaper, icons and windows; displayName is skipped
        /// when null, and image paths use forward slashes, e.g. C:\a\b.png becomes C:/a/b.png.
        /// ImageFile must not be null.
        /// </summary>
        private void WriteCapturedObject(System.Xml.XmlWriter x, CapturedObject o)
        {
            if (o.DisplayName != null) {
                x.WriteAttributeString("displayName", o.DisplayName);
            }
            x.WriteAttributeString("x", o.X.ToString());
            x.WriteAttributeString("y", o.Y.ToString());
            x.WriteAttributeString("width", o.Width.ToString());
            x.WriteAttributeString("height", o.Height.ToString());
            x.WriteAttributeString("image", o.ImageFile.Replace('\\', '/'));
        }

        /// <summary>
        /// One desktop list-view row as returned by ReadListViewItem; CaptureIcons uses its
        /// DisplayName as the icon map key and its Location as the icon position.
        /// </summary>
        private struct ListViewItem
        {
            public int Index;
            public string DisplayName;
            public Point Location;
        }
    }

    /// <summary>
    /// SelvoTia.
    /// </summary>
    public class EntryPoint
    {
        /// <summary>
        /// Folder of the running executable, where the presence of SelvoTia.bin is checked.
        /// </summary>
        internal static string AppDirPath =
            Path.GetDirectoryName(Application.ExecutablePath);

        private EntryPoint()
        {}

        /// <summary>
        /// Single-threaded apartment is required by Windows Forms and by the shell COM interfaces
        /// used during capture.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                Application.EnableVisualStyles();
                Run();
            }
            catch (Exception ex)
            {
                // Any exception escaping Run is logged instead of shown, and the log is closed in
                // every case.
                Logger.Log(ex);
            }
            finally
            {
                Logger.Close();
            }
        }

        private static void Run()
        {
            RenrevelProduct product =
                new RenrevelProduct(Application.ProductName, "kazetodesktop");

            // args[0] is the program path, so the first switch sits at index 1; the switches match
            // case-sensitively.
            string[] args = Environment.GetCommandLineArgs();
            if (1 < args.Length) {
                string arg = args[1];
                // IndexOf lets forms carrying a value after /c: match; a bare /c, an upper-case
                // switch or any unknown argument matches no branch and runs like /s.
                if (0 <= arg.IndexOf("/c:")) {
                    // Settings Dialog mode.
                    Configuration(product);
                    return;
                } else if (arg == "/p") {
                    // Preview mode : not supported.
                    return;
                } else if (arg == "/s") {
                    // Screen Saver mode.
                } else if (arg == "/i") {
                    // Changes this RENREVEL to screen saver.
                    Process.Start(
                        "rundll32.exe",
                        "desk.cpl,InstallScreenSaver " + Path.Combine(
                            Environment.GetFolderPath(
                                Environment.SpecialFolder.System), "Kaze to Desktop.renrevel"));
                    // Installing only starts the display control panel's installer on the file in
                    // the system folder; this process then exits without running.
                    return;
                }
            }

            // A named mutex lets only one instance run; a later instance finds it owned, skips
            // everything and exits.
            bool createdNew;
            using (
                Mutex mutex =
                    new Mutex(
                        true, "{DFD9CC73-99B7-4bb9-96A4-FCE43A980E1D}",
                        out createdNew))
            {
                if (createdNew) {
                    // default configuration.
                    if (!File.Exists(Path.Combine(AppDirPath, "SelvoTia.bin"))) {
                        // Without SelvoTia.bin in the program folder, a default version of 0.0 is
                        // written first.
                        product.WriteVersion(new RenrevelVersion(new Version()));
                    }

                    RenrevelManager manager = new RenrevelManager(product);
                    // The manager runs the main form; the mutex stays held until RunApplication
                    // returns and the using block disposes it.
                    manager.RunApplication(new MainForm(manager));
                }
            }
        }

        /// <summary>
        /// Settings mode uses the same manager but passes no main form.
        /// </summary>
        private static void Configuration(RenrevelProduct p)
        {
            RenrevelManager manager = new RenrevelManager(p);
            manager.RunApplication(null);
        }
    }
}
