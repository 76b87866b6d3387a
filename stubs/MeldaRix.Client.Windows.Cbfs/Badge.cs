// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.Badge (which badge Explorer draws on a path).
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Badge
{
    /// <summary>
    /// The overlay Explorer draws on an item; the extension reads it as its integer value.
    /// </summary>
    public enum Badges
    {
        None = 0,
        Synced = 1,
        Syncing = 2,
        CheckedOut = 3,
        Error = 4
    }

    public interface IBadgeService
    {
        Badges GetBadge(MountPointPath path);
    }

    /// <summary>
    /// The badge of an item of the drive: an error while it has a conflict, checked out while a
    /// user holds the file, synced while a sync rule keeps it offline; none for online-only items
    /// and for paths the drive does not hold.
    /// </summary>
    public class BadgeService : IBadgeService
    {
        private readonly IMountPointService mountPointService;
        private readonly ILocalItemService localItemService;
        private readonly IConflictDetectionService conflictDetectionService;

        public BadgeService(IMountPointService mountPointService, ILocalItemService localItemService, IConflictDetectionService conflictDetectionService)
        {
            this.mountPointService = mountPointService;
            this.localItemService = localItemService;
            this.conflictDetectionService = conflictDetectionService;
        }

        public Badges GetBadge(MountPointPath path)
        {
            if (!mountPointService.TryGetInternalPath(path, out var internalPath))
            {
                return Badges.None;
            }

            var item = localItemService.Get<IFileSystemItem>(internalPath);
            if (item == null)
            {
                return Badges.None;
            }

            if (conflictDetectionService.TryGetConflictedAction(item.LocalId, out _))
            {
                return Badges.Error;
            }

            if (item is File file && file.IsCheckedOut())
            {
                return Badges.CheckedOut;
            }

            return localItemService.TryGetPathSyncRule(internalPath, out var syncRule) && syncRule.Reason == SyncReason.Sync
                ? Badges.Synced
                : Badges.None;
        }
    }
}
