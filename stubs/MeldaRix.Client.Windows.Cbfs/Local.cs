// Stand-in for the product's local item service: MeldaRix.Client.Windows.Cbfs.Local.
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Local.Items;
using MeldaRix.Client.Windows.Cbfs.Local.ScopedUpdates;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Local
{
    public interface ILocalItemService
    {
        T Get<T>(InternalPath path) where T : class;

        bool TryGetPathSyncRule(InternalPath path, out PathSyncRule syncRule);

        void Update(FavoriteInfoUpdate update);

        Task LoadCacheFromDisk(FileSystemFolder topFolder);

        Task ClearCache();
    }

    /// <summary>
    /// Answers from the local item store, and gives each path the sync rule of the sync root that
    /// rules it.
    /// </summary>
    public class LocalItemService : ILocalItemService, ILockedLocalItemService, ILocalItemEvictionService
    {
        private readonly ILocalItemStore store;
        private readonly ISyncService syncService;

        public LocalItemService(ILocalItemStore store, ISyncService syncService)
        {
            this.store = store;
            this.syncService = syncService;
        }

        public T Get<T>(InternalPath path) where T : class
        {
            return store.Get(path) as T;
        }

        /// <summary>
        /// Every path has a rule: its own root's, its nearest ancestor root's, or else the drive's
        /// default of online only.
        /// </summary>
        public bool TryGetPathSyncRule(InternalPath path, out PathSyncRule syncRule)
        {
            var root = new SyncRootSet(syncService.SyncRoots).GetRulingRoot(path);
            syncRule = root == null
                ? new PathSyncRule(InternalPath.Root, SyncReason.Cloud)
                : new PathSyncRule(root.Path, root.SyncReason);
            return true;
        }

        public void Update(FavoriteInfoUpdate update)
        {
            var storedItem = store.Get(new LocalId(update.LocalId));
            if (storedItem != null)
            {
                update.Apply(storedItem);
            }
        }

        /// <summary>
        /// Starts the drive's cache afresh from the top folder.
        /// </summary>
        public Task LoadCacheFromDisk(FileSystemFolder topFolder)
        {
            store.Clear();
            topFolder.FileName = default(FileName);
            topFolder.ParentPath = InternalPath.Root;
            store.Put(topFolder);
            return Task.CompletedTask;
        }

        public Task ClearCache()
        {
            store.Clear();
            return Task.CompletedTask;
        }
    }

    public interface ILocalPathFinder
    {
    }

    public class LocalPathFinder : ILocalPathFinder
    {
    }
}
