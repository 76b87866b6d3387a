using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace MeldaRix.Client.Windows.Ui.DragDrop
{
    /// <summary>
    /// On Windows, to accept a virtual file the Shell first sets a CFSTR_FILEDESCRIPTORA clipboard format.
    /// This data says what it should have in its FILEGROUPDESCRIPTORA structure (dwFileAttributes etc),
    /// but DOESN'T yet contain a list of file names! Assumes Unicode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FILEDESCRIPTOR
    {
        /// <summary>
        /// Sequential layout marshals fields in declaration order, so order and types must match
        /// the native structure.
        /// </summary>
        public uint dwFlags;
        public Guid clsid;
        public int sizelcx;
        public int sizelcy;
        public int pointlx;
        public int pointly;
        public uint dwFileAttributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftCreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME ftLastWriteTime;
        /// <summary>
        /// The size is split into 32-bit halves: (high &lt;&lt; 32) | low, e.g. high 1, low 0 gives
        /// 4,294,967,296 bytes.
        /// </summary>
        public uint nFileSizeHigh;
        public uint nFileSizeLow;
        /// <summary>
        /// An inline buffer of 260 UTF-16 characters (520 bytes); longer names are truncated when
        /// marshalled.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string cFileName;
    }
}
