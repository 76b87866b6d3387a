using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using ComDataObject = System.Runtime.InteropServices.ComTypes.IDataObject;
using IDataObject = System.Windows.IDataObject;

namespace MeldaRix.Client.Windows.Ui.DragDrop
{
    /// <summary>
    /// Writes the virtual files of a drop (for example attachments dragged out of a mail client)
    /// into a folder on disk, so they can be handled like dropped files.
    /// </summary>
    public static class DataObjectExtensions
    {
        private const string FileGroupDescriptorFormat = "FileGroupDescriptorW";
        private const string FileContentsFormat = "FileContents";
        private const uint FileAttributeDirectory = 0x10;

        /// <summary>
        /// Creates each described folder and file under targetPath, and returns the paths of the
        /// top-level ones; the files inside a dropped folder come with that folder.
        /// </summary>
        public static IEnumerable<string> CreateTempFilesFromDescriptors(IDataObject dataObject, string targetPath)
        {
            var topLevelPaths = new List<string>();
            if (!(dataObject.GetData(FileGroupDescriptorFormat) is MemoryStream descriptorStream))
            {
                return topLevelPaths;
            }

            IList<FILEDESCRIPTOR> descriptors;
            using (descriptorStream)
            {
                descriptors = FileDescriptorExtensions.LoadFileDescriptors(descriptorStream);
            }

            for (var index = 0; index < descriptors.Count; index++)
            {
                var descriptor = descriptors[index];
                var path = Path.Combine(targetPath, descriptor.cFileName);
                if ((descriptor.dwFileAttributes & FileAttributeDirectory) != 0)
                {
                    Directory.CreateDirectory(path);
                }
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    WriteFileContents((ComDataObject)dataObject, index, path);
                }

                if (descriptor.cFileName.IndexOfAny(new[] { '\\', '/' }) < 0)
                {
                    topLevelPaths.Add(path);
                }
            }

            return topLevelPaths;
        }

        /// <summary>
        /// The contents of the file at index come as a stream or as global memory, whichever the
        /// source offers.
        /// </summary>
        private static void WriteFileContents(ComDataObject dataObject, int index, string path)
        {
            var format = new FORMATETC
            {
                cfFormat = (short)DataFormats.GetDataFormat(FileContentsFormat).Id,
                dwAspect = DVASPECT.DVASPECT_CONTENT,
                lindex = index,
                ptd = IntPtr.Zero,
                tymed = TYMED.TYMED_ISTREAM | TYMED.TYMED_HGLOBAL
            };

            dataObject.GetData(ref format, out var medium);
            try
            {
                using (var file = File.Create(path))
                {
                    if (medium.tymed == TYMED.TYMED_ISTREAM)
                    {
                        CopyStream((IStream)Marshal.GetObjectForIUnknown(medium.unionmember), file);
                    }
                    else
                    {
                        CopyGlobalMemory(medium.unionmember, file);
                    }
                }
            }
            finally
            {
                ReleaseStgMedium(ref medium);
            }
        }

        private static void CopyStream(IStream source, Stream target)
        {
            var buffer = new byte[81920];
            var readPointer = Marshal.AllocCoTaskMem(sizeof(int));
            try
            {
                while (true)
                {
                    source.Read(buffer, buffer.Length, readPointer);
                    var read = Marshal.ReadInt32(readPointer);
                    if (read == 0)
                    {
                        break;
                    }

                    target.Write(buffer, 0, read);
                }
            }
            finally
            {
                Marshal.FreeCoTaskMem(readPointer);
                Marshal.ReleaseComObject(source);
            }
        }

        private static void CopyGlobalMemory(IntPtr global, Stream target)
        {
            var size = GlobalSize(global).ToInt32();
            var pointer = GlobalLock(global);
            try
            {
                var bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                target.Write(bytes, 0, size);
            }
            finally
            {
                GlobalUnlock(global);
            }
        }

        [DllImport("ole32.dll")]
        private static extern void ReleaseStgMedium(ref STGMEDIUM medium);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalLock(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalSize(IntPtr handle);
    }
}
