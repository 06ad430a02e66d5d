/*
 * Gets the desktop's IShellFolder from shell32 as a typed COM wrapper.
 */
namespace ShellLib
{
    using System;
    using System.Runtime.InteropServices;

    public class ShellFunctions
    {
        [DllImport("shell32.dll")]
        private static extern int SHGetDesktopFolder(out IntPtr ppshf);

        /// <summary>
        /// the desktop's shell folder; a failed HRESULT throws.
        /// </summary>
        public static IShellFolder GetDesktopFolder()
        {
            IntPtr ppshf;
            Marshal.ThrowExceptionForHR(SHGetDesktopFolder(out ppshf));
            // The typed wrapper lets callers use the IShellFolder methods directly.
            return (IShellFolder) Marshal.GetTypedObjectForIUnknown(ppshf, typeof(IShellFolder));
        }
    }
}
