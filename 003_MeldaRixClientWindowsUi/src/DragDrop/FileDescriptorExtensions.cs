using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace MeldaRix.Client.Windows.Ui.DragDrop
{
    /// <summary>
    /// Reads the file descriptors of a virtual-file drop from its FileGroupDescriptorW data: a
    /// FILEGROUPDESCRIPTOR count followed by that many FILEDESCRIPTOR structures.
    /// </summary>
    public static class FileDescriptorExtensions
    {
        public static IList<FILEDESCRIPTOR> LoadFileDescriptors(MemoryStream stream)
        {
            var bytes = stream.ToArray();
            var descriptors = new List<FILEDESCRIPTOR>();
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                var pointer = handle.AddrOfPinnedObject();
                var groupDescriptor = Marshal.PtrToStructure<FILEGROUPDESCRIPTOR>(pointer);
                var descriptorSize = Marshal.SizeOf<FILEDESCRIPTOR>();
                var offset = Marshal.SizeOf<FILEGROUPDESCRIPTOR>();

                // A count larger than the data holds stops at the last whole descriptor.
                for (var i = 0; i < groupDescriptor.cItems && offset + descriptorSize <= bytes.Length; i++)
                {
                    descriptors.Add(Marshal.PtrToStructure<FILEDESCRIPTOR>(pointer + offset));
                    offset += descriptorSize;
                }
            }
            finally
            {
                handle.Free();
            }

            return descriptors;
        }
    }
}
