/*
 * Shell enum flags, a STRRET layout for display names, and the shlwapi call that turns a STRRET
 * into a managed string.
 */
namespace ShellLib
{
    using System;
    using System.Runtime.InteropServices;

    public class ShellApi
    {
        [Flags]
        public enum SHCONTF : uint
        {
            SHCONTF_FOLDERS = 0x0020,
            SHCONTF_NONFOLDERS = 0x0040,
        }

        [Flags]
        public enum SHGDN : uint
        {
            SHGDN_NORMAL = 0x0000,
            /// <summary>
            /// FORPARSING asks for the parsing name, such as a full file-system path, instead of
            /// the name shown to the user.
            /// </summary>
            SHGDN_FORPARSING = 0x8000,
        }

        /// <summary>
        /// uType, then the union of pOleStr, uOffset and cStr[260], aligned for a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 272)]
        public struct STRRET
        {
            [FieldOffset(0)]
            public uint uType;
        }

        /// <summary>
        /// pidl has to be the item that produced the STRRET, because one STRRET form stores an
        /// offset into it.
        /// </summary>
        [DllImport("shlwapi.dll")]
        public static extern int StrRetToBSTR(ref STRRET pstr, IntPtr pidl, [MarshalAs(UnmanagedType.BStr)] out string pbstr);
    }
}
