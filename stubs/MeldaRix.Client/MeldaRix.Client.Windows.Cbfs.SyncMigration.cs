// Stand-in for the product's migration from the former Sync app (MeldaRix.Client.Windows.Cbfs.SyncMigration): the sync root contract, here so the client libraries can implement it.
namespace MeldaRix.Client.Windows.Cbfs.SyncMigration
{
    public interface ISyncRootManager
    {
        string GetSyncRoot();

        bool TryMoveSyncRoot();
    }
}
