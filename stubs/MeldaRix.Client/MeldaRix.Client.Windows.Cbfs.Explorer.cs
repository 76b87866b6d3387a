// Stand-in for the product's drive engine (MeldaRix.Client.Windows.Cbfs.Explorer): the file-system notifier contract, here so the client libraries can implement it.
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Explorer
{
    public interface IFileSystemNotifier
    {
        void NotifyFolderContentChange(InternalPath path);
    }
}
