// Stand-in for the product's directory entry store: MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries.
namespace MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries
{
    public interface IDirectoryEntryStore
    {
    }

    public class DirectoryEntryStore : IDirectoryEntryStore
    {
    }

    public interface IDirectoryEntryStoreFactory
    {
        IDirectoryEntryStore GetDirectoryEntryStore();
    }

    public class DirectoryEntryStoreFactory : IDirectoryEntryStoreFactory
    {
        private readonly IDirectoryEntryStore directoryEntryStore = new DirectoryEntryStore();

        public IDirectoryEntryStore GetDirectoryEntryStore()
        {
            return directoryEntryStore;
        }
    }
}
