/*
 * P/Invoke declarations and flag constants for listing top-level windows, copying their pixels
 * through GDI device contexts, reading the desktop list view across processes, getting shell icons
 * and names, and checking desktop composition. The structs use sequential layout, so their fields
 * line up with the native structs in declaration order. Handles from GetWindowDC,
 * CreateCompatibleDC, CreateCompatibleBitmap, CreateRectRgn and OpenProcess, memory from
 * VirtualAllocEx and icons from SHGetFileInfo belong to the caller, who releases each with its
 * matching call.
 */
namespace Renrevel.Lib
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// the user32, gdi32, shell32, kernel32 and dwmapi declarations that the capture uses.
    /// </summary>
    public class Win32
    {
        /// <summary>
        /// Flags for the uFlags argument of SHGetFileInfo, combined with |. SHGFI_PIDL makes the
        /// first argument an item ID list, and SHGFI_USEFILEATTRIBUTES lets the path name a file
        /// that does not exist, using dwFileAttributes in its place.
        /// </summary>
        public const uint SHGFI_ICON = 0x00000100;
        public const uint SHGFI_DISPLAYNAME = 0x00000200;
        public const uint SHGFI_TYPENAME = 0x00000400;
        public const uint SHGFI_PIDL = 0x00000008;
        public const uint SHGFI_USEFILEATTRIBUTES = 0x00000010;
        /// <summary>
        /// FILE_ATTRIBUTE_NORMAL is passed as dwFileAttributes together with
        /// SHGFI_USEFILEATTRIBUTES.
        /// </summary>
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        /// <summary>
        /// Access rights requested from OpenProcess. VirtualAllocEx and VirtualFreeEx need
        /// VM_OPERATION, WriteProcessMemory needs VM_WRITE, and ReadProcessMemory needs VM_READ.
        /// </summary>
        public const uint PROCESS_VM_OPERATION = 0x0008;
        public const uint PROCESS_VM_READ = 0x0010;
        public const uint PROCESS_VM_WRITE = 0x0020;
        /// <summary>
        /// MEM_COMMIT is passed to VirtualAllocEx; MEM_RELEASE is passed to VirtualFreeEx, which
        /// then requires a size of 0.
        /// </summary>
        public const uint MEM_COMMIT = 0x1000;
        public const uint MEM_RELEASE = 0x8000;
        public const uint PAGE_READWRITE = 0x04;

        public const uint LVIF_TEXT = 0x0001;

        /// <summary>
        /// Edges as GetWindowRect fills them. Right and bottom lie just past the window, so Width
        /// is right - left with no +1: left 10 and right 110 give 100.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;

            public int Width
            {
                get { return right - left; }
            }

            public int Height
            {
                get { return bottom - top; }
            }
        }

        /// <summary>
        /// CharSet.Auto makes these strings Unicode on NT, which matches the wide entry point that
        /// the Auto imports of SHGetFileInfo bind to there.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Mirrors the native LVITEM up to iIndent. pszText and lParam are IntPtr, so the layout
        /// follows the pointer size, and pszText holds an address in whichever process reads the
        /// structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct LVITEM
        {
            public uint mask;
            public int iItem;
            public int iSubItem;
            public uint state;
            public uint stateMask;
            public IntPtr pszText;
            public int cchTextMax;
            public int iImage;
            public IntPtr lParam;
            public int iIndent;
        }

        /// <summary>
        /// Returning true keeps EnumWindows going and false stops it; the delegate has to stay
        /// referenced until EnumWindows returns.
        /// </summary>
        public delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

        /// <summary>
        /// SendMessage blocks until the target window's thread has handled the message, so anything
        /// the window wrote into a buffer can be read as soon as it returns.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern int SendMessage(IntPtr hWnd, int Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        /// <summary>
        /// nFlags 0 draws the whole window, frame included, into hdcBlt.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);

        /// <summary>
        /// true for every answer but ERROR (a simple, complex or null region).
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetWindowRgn(IntPtr hWnd, IntPtr hRgn);

        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// GetWindowRgn copies into a region that already exists, so one has to be made with this
        /// call first; the caller deletes it with DeleteObject.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect);

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        /// <summary>
        /// The same native function, declared with the path form of the first argument; EntryPoint
        /// keeps the native name so both declarations can exist side by side.
        /// </summary>
        [DllImport("shell32.dll", EntryPoint = "SHGetFileInfo", CharSet = CharSet.Auto)]
        public static extern IntPtr SHGetFileInfoByPath(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("kernel32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("kernel32.dll")]
        public static extern IntPtr OpenProcess(uint dwDesiredAccess, bool bInheritHandle, uint dwProcessId);

        /// <summary>
        /// The returned address is valid only inside the target process and can be reached only
        /// through Read/WriteProcessMemory.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern IntPtr VirtualAllocEx(IntPtr hProcess, IntPtr lpAddress, uint dwSize, uint flAllocationType, uint flProtect);

        [DllImport("kernel32.dll")]
        public static extern bool VirtualFreeEx(IntPtr hProcess, IntPtr lpAddress, uint dwSize, uint dwFreeType);

        [DllImport("kernel32.dll")]
        public static extern bool WriteProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, IntPtr lpBuffer, uint nSize, out IntPtr lpNumberOfBytesWritten);

        [DllImport("kernel32.dll")]
        public static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, IntPtr lpBuffer, uint nSize, out IntPtr lpNumberOfBytesRead);

        [DllImport("kernel32.dll")]
        public static extern bool CloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns an HRESULT, where 0 means pfEnabled was set. dwmapi.dll exists only from Vista
        /// on, so SelvoTia's constructor checks IsVista before making this call.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmIsCompositionEnabled(out bool pfEnabled);
    }
}
