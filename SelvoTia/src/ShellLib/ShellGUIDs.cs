/*
 * Holds the COM interface ids for the shell allocator, shell folder and folder filter interfaces,
 * for use in interop calls.
 */
namespace ShellLib
{
    using System;

    public class ShellGUIDs
    {
        public static Guid IID_IMalloc = new Guid("{00000002-0000-0000-C000-000000000046}");
        public static Guid IID_IShellFolder = new Guid("{000214E6-0000-0000-C000-000000000046}");
        public static Guid IID_IFolderFilterSite = new Guid("{c0a651f5-b48b-11d2-b5ed-006097c686f6}");
        public static Guid IID_IFolderFilter = new Guid("{9cc22886-dc8e-11d2-b1d0-00c04f8eeb3e}");
    }
}
