// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.Diff and .Diff.RemoteItems.
using System.IO.Abstractions;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Diff
{
    public interface ILastKnownRemoteItemService
    {
        Task LoadCacheFromDisk();

        Task ClearCache();
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Diff.RemoteItems
{
    public interface IRemoteItemStore
    {
    }

    /// <summary>
    /// The last known remote items, kept in their own database.
    /// </summary>
    public class DbRemoteItemStore : Database.BaseDatabase, Database.IRemoteItemDatabase, IRemoteItemStore
    {
        public DbRemoteItemStore(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string Name => "remoteitems.db";
    }
}
