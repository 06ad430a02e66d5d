/*
 * COM enumerator of item ID lists. Next returns its HRESULT as it is, and 1 (S_FALSE) means fewer
 * items were left than asked for.
 */
namespace ShellLib
{
    using System;
    using System.Runtime.InteropServices;

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("000214F2-0000-0000-C000-000000000046")]
    public interface IEnumIDList
    {
        [PreserveSig]
        uint Next(uint celt, out IntPtr rgelt, out IntPtr pceltFetched);
    }
}
