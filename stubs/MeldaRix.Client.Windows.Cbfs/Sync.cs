// Stand-in for the product's sync engine (which paths of the drive are kept offline): MeldaRix.Client.Windows.Cbfs.Sync.
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.SyncMigration;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Sync
{
    /// <summary>
    /// A path of the drive with its own sync rule; the rule holds for everything below it that has
    /// no root of its own.
    /// </summary>
    public class SyncRoot
    {
        public SyncRoot(LocalId id, InternalPath path, SyncReason syncReason)
        {
            Id = id;
            Path = path;
            SyncReason = syncReason;
        }

        public LocalId Id { get; }

        public InternalPath Path { get; }

        public SyncReason SyncReason { get; }
    }

    /// <summary>
    /// A set of sync roots. Paths under no root are online only (Cloud).
    /// </summary>
    public class SyncRootSet
    {
        public SyncRootSet(ImmutableArray<SyncRoot> syncRoots)
        {
            Array = syncRoots.IsDefault ? ImmutableArray<SyncRoot>.Empty : syncRoots;
        }

        public ImmutableArray<SyncRoot> Array { get; }

        /// <summary>
        /// The roots after giving the path the reason: roots at or below the path give way to it,
        /// and the path gets a root only where the reason differs from the one it would inherit.
        /// </summary>
        public ImmutableArray<SyncRoot> Recalculate(InternalPath path, LocalId id, SyncReason syncReason)
        {
            var kept = Array.Where(root => root.Path != path && !root.Path.IsDescendantOfExclusive(path)).ToList();
            if (GetReason(kept.ToImmutableArray(), path) != KeptReason(syncReason))
            {
                kept.Add(new SyncRoot(id, path, syncReason));
            }

            return kept.ToImmutableArray();
        }

        /// <summary>
        /// The root that rules the path: the one at the path or its nearest ancestor; null when
        /// there is none.
        /// </summary>
        public SyncRoot GetRulingRoot(InternalPath path)
        {
            return GetRulingRoot(Array, path);
        }

        private static SyncRoot GetRulingRoot(ImmutableArray<SyncRoot> roots, InternalPath path)
        {
            return roots
                .Where(root => root.Path == path || root.Path.IsAncestorOfExclusive(path))
                .OrderByDescending(root => root.Path.Segments.Count())
                .FirstOrDefault();
        }

        private static SyncReason GetReason(ImmutableArray<SyncRoot> roots, InternalPath path)
        {
            var root = GetRulingRoot(roots, path);
            return root == null ? SyncReason.Cloud : KeptReason(root.SyncReason);
        }

        /// <summary>
        /// Taking a path out of sync leaves it online only.
        /// </summary>
        private static SyncReason KeptReason(SyncReason syncReason)
        {
            return syncReason == SyncReason.Unsync ? SyncReason.Cloud : syncReason;
        }
    }

    public interface ISyncService
    {
        ImmutableArray<SyncRoot> SyncRoots { get; }

        void SyncItem(IFileSystemItem item);

        void UnsyncItem(IFileSystemItem item);

        bool TryApplySyncRoots(SyncRootSet syncRootSet);
    }

    /// <summary>
    /// Records which paths of the drive the user keeps offline.
    /// </summary>
    public class SyncService : ISyncService
    {
        private readonly object rootsLock = new object();
        private SyncRootSet syncRootSet = new SyncRootSet(ImmutableArray<SyncRoot>.Empty);

        public ImmutableArray<SyncRoot> SyncRoots
        {
            get
            {
                lock (rootsLock)
                {
                    return syncRootSet.Array;
                }
            }
        }

        public void SyncItem(IFileSystemItem item)
        {
            SetReason(item, SyncReason.Sync);
        }

        public void UnsyncItem(IFileSystemItem item)
        {
            SetReason(item, SyncReason.Cloud);
        }

        public bool TryApplySyncRoots(SyncRootSet syncRootSet)
        {
            if (syncRootSet == null)
            {
                return false;
            }

            lock (rootsLock)
            {
                this.syncRootSet = syncRootSet;
            }

            return true;
        }

        private void SetReason(IFileSystemItem item, SyncReason syncReason)
        {
            lock (rootsLock)
            {
                syncRootSet = new SyncRootSet(syncRootSet.Recalculate(item.LocalPath, item.LocalId, syncReason));
            }
        }
    }

    public interface IForcedOfflineSyncDecider
    {
        void ApplyPolicyToFolders();

        bool IsGpoManagedFolder(string folderId);

        bool IsGpoSyncRule(PathSyncRule rule);
    }

    /// <summary>
    /// Folders an administrator forces offline by policy. The policies this stand-in reads name no
    /// such folders, so no folder or rule is policy-managed and there is nothing to apply.
    /// </summary>
    public class ForcedOfflineSyncDecider : IForcedOfflineSyncDecider
    {
        public void ApplyPolicyToFolders()
        {
        }

        public bool IsGpoManagedFolder(string folderId)
        {
            return false;
        }

        public bool IsGpoSyncRule(PathSyncRule rule)
        {
            return false;
        }
    }

    public interface ISyncBadgeDecider
    {
    }

    public class SyncBadgeDecider : ISyncBadgeDecider
    {
    }

    public interface ISyncReasonDecider
    {
    }

    public class SyncReasonDecider : ISyncReasonDecider
    {
    }

    public interface ISyncStateDecider
    {
    }

    public class SyncStateDecider : ISyncStateDecider
    {
    }

    /// <summary>
    /// The folders the former Sync app kept offline. No Sync app is installed beside this
    /// stand-in, so it has none.
    /// </summary>
    public class SyncRootFolderFetcher : ISyncRootFolderFetcher
    {
        public Task<IEnumerable<Folder>> GetSyncRoots(CancellationToken cancellationToken)
        {
            return Task.FromResult<IEnumerable<Folder>>(new Folder[0]);
        }
    }

    /// <summary>
    /// Builds each sync root folder, with its ancestors, into the drive and answers the folders
    /// it built; the drive here needs no building, so every folder is built as given.
    /// </summary>
    public class AncestorBuilder : IAncestorBuilder
    {
        public Task<IEnumerable<Folder>> BuildInVelvaNo(IEnumerable<Folder> syncRoots, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult<IEnumerable<Folder>>(syncRoots.ToList());
        }
    }

    /// <summary>
    /// Brings the former Sync app's items into the drive. That app kept no folders beside this
    /// stand-in (see SyncRootFolderFetcher), so there is nothing to move or copy.
    /// </summary>
    public class SyncItemsMigrator : ISyncItemsMigrator
    {
        public Task<bool> Migrate(bool copyContent, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Removes the former Sync app; none is installed beside this stand-in, so removal succeeds at
    /// once.
    /// </summary>
    public class SyncUninstaller : ISyncUninstaller
    {
        public Task<bool> Uninstall()
        {
            return Task.FromResult(true);
        }
    }

    public interface ISyncContentCopier
    {
    }

    public class SyncContentCopier : ISyncContentCopier
    {
    }

    public interface ISyncDbWrapper
    {
    }

    public class SyncDbWrapper : ISyncDbWrapper
    {
    }

    public interface ISyncedStateSetter
    {
    }

    public class SyncedStateSetter : ISyncedStateSetter
    {
    }
}
