/*
 * Part of SelvoTia that records screen facts when it is built and reads the desktop icons' names
 * and positions. The constructor stores the output folder, whether more than one screen exists,
 * the top-left corner of the virtual screen, and, on Vista or later, whether desktop composition
 * is on. ReadListViewItem writes an LVITEM into memory allocated inside the list view's process,
 * sends it list-view messages there, and reads the answers back.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Renrevel.Lib;

namespace SelvoTia
{
    public partial class SelvoTia
    {
        private const int LVM_GETITEMPOSITION = 0x1010;
        private const int LVM_GETITEMTEXTW = 0x1073;
        /// <summary>
        /// Counted in UTF-16 characters, so the text buffer takes twice as many bytes.
        /// </summary>
        private const int TEXT_LENGTH = 260;

        /// <summary>
        /// dir: where the pngs and objects.xml go.
        /// </summary>
        public SelvoTia(string dir)
        {
            m_dir = dir;
            m_multiMonitor = 1 < Screen.AllScreens.Length;
            m_displayGap = SystemInformation.VirtualScreen.Location;
            if (Utils.IsVista()) {
                bool enabled;
                // Aero counts as on only when the call succeeds and also reports that composition
                // is on.
                m_aero_enabled = Win32.DwmIsCompositionEnabled(out enabled) == 0 && enabled;
            }
        }

        /// <summary>
        /// reads an item of the desktop's list view, which lives in Explorer's process: the
        /// messages go through memory allocated in that process.
        /// </summary>
        private ListViewItem ReadListViewItem(IntPtr hWnd, int index)
        {
            ListViewItem item = new ListViewItem();
            item.Index = index;

            uint pid;
            Win32.GetWindowThreadProcessId(hWnd, out pid);
            IntPtr hProcess = Win32.OpenProcess(
                Win32.PROCESS_VM_OPERATION | Win32.PROCESS_VM_READ | Win32.PROCESS_VM_WRITE, false, pid);

            // one block, here and there: the LVITEM, then its text buffer.
            int itemSize = Marshal.SizeOf(typeof(Win32.LVITEM));
            // With a 40-byte LVITEM in a 32-bit process, the block is 40 + 260 * 2 = 560 bytes.
            uint size = (uint) (itemSize + TEXT_LENGTH * 2);
            IntPtr remote = Win32.VirtualAllocEx(
                hProcess, IntPtr.Zero, size, Win32.MEM_COMMIT, Win32.PAGE_READWRITE);
            IntPtr local = Marshal.AllocHGlobal((int) size);
            IntPtr n;
            try {
                Win32.LVITEM lvi = new Win32.LVITEM();
                lvi.mask = Win32.LVIF_TEXT;
                lvi.iItem = index;
                // pszText holds the address of the text buffer in the other process, just after
                // the remote LVITEM, because that is where the list view writes the text.
                lvi.pszText = new IntPtr(remote.ToInt64() + itemSize);
                lvi.cchTextMax = TEXT_LENGTH;
                Marshal.StructureToPtr(lvi, local, false);
                // The whole block is copied over, although only the LVITEM part matters going in.
                Win32.WriteProcessMemory(hProcess, remote, local, size, out n);
                // LVM_GETITEMTEXTW is the Unicode message, which matches PtrToStringUni on the way
                // back.
                Win32.SendMessage(hWnd, LVM_GETITEMTEXTW, (IntPtr) index, remote);
                Win32.ReadProcessMemory(hProcess, remote, local, size, out n);
                item.DisplayName = Marshal.PtrToStringUni(new IntPtr(local.ToInt64() + itemSize));

                // LVM_GETITEMPOSITION writes a POINT (two ints, 8 bytes) over the start of the
                // remote block, so only those 8 bytes are read back; the point is in the list
                // view's client coordinates.
                Win32.SendMessage(hWnd, LVM_GETITEMPOSITION, (IntPtr) index, remote);
                Win32.ReadProcessMemory(hProcess, remote, local, 8, out n);
                item.Location = new Point(Marshal.ReadInt32(local), Marshal.ReadInt32(local, 4));
            } finally {
                // The local block, the remote block and the process handle are freed even when a
                // step throws.
                Marshal.FreeHGlobal(local);
                Win32.VirtualFreeEx(hProcess, remote, 0, Win32.MEM_RELEASE);
                Win32.CloseHandle(hProcess);
            }

            return item;
        }
    }
}
