// Stand-in for the product's migration from the former Sync app: MeldaRix.Client.Windows.Cbfs.SyncMigration.
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Cbfs.SyncMigration
{
    public interface ISyncRootFolderFetcher
    {
        Task<IEnumerable<Folder>> GetSyncRoots(CancellationToken cancellationToken);
    }

    public interface IAncestorBuilder
    {
        Task<IEnumerable<Folder>> BuildInVelvaNo(IEnumerable<Folder> syncRoots, CancellationToken cancellationToken);
    }

    public interface ISyncItemsMigrator
    {
        Task<bool> Migrate(bool copyContent, CancellationToken cancellationToken);
    }

    public interface ISyncUninstaller
    {
        Task<bool> Uninstall();
    }

    public interface ISyncMigrationItemStore
    {
    }

    public class SyncMigrationItemStore : ISyncMigrationItemStore
    {
    }
}
