// Stand-in for the product's local item store (the drive's record of every item it shows): MeldaRix.Client.Windows.Cbfs.Local.Items.
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Cbfs.Database;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Local.Items
{
    /// <summary>
    /// The items of the drive, each a FileSystemFile or FileSystemFolder, by path and by local id.
    /// A folder's children are known once it has been listed.
    /// </summary>
    public interface ILocalItemStore
    {
        Item Get(InternalPath path);

        Item Get(LocalId localId);

        IReadOnlyList<Item> GetAll();

        /// <summary>
        /// Null when the folder has not been listed yet.
        /// </summary>
        IReadOnlyList<Item> GetChildren(InternalPath folderPath);

        void Put(Item item);

        /// <summary>
        /// Replaces what stood under the folder with the given children.
        /// </summary>
        void SetChildren(InternalPath folderPath, IEnumerable<Item> children);

        void Clear();
    }

    public class LocalItemStore : ILocalItemStore
    {
        private readonly object storeLock = new object();
        private readonly Dictionary<InternalPath, Item> itemsByPath = new Dictionary<InternalPath, Item>();
        private readonly Dictionary<LocalId, Item> itemsById = new Dictionary<LocalId, Item>();
        private readonly HashSet<InternalPath> listedFolders = new HashSet<InternalPath>();
        private uint lastLocalId;

        public Item Get(InternalPath path)
        {
            lock (storeLock)
            {
                return itemsByPath.TryGetValue(path, out var item) ? item : null;
            }
        }

        public Item Get(LocalId localId)
        {
            lock (storeLock)
            {
                return itemsById.TryGetValue(localId, out var item) ? item : null;
            }
        }

        public IReadOnlyList<Item> GetAll()
        {
            lock (storeLock)
            {
                return itemsByPath.Values.ToList();
            }
        }

        public IReadOnlyList<Item> GetChildren(InternalPath folderPath)
        {
            lock (storeLock)
            {
                if (!listedFolders.Contains(folderPath))
                {
                    return null;
                }

                return itemsByPath.Values.Where(item => IsChildOf(item, folderPath)).ToList();
            }
        }

        public void Put(Item item)
        {
            lock (storeLock)
            {
                PutLocked(item);
            }
        }

        public void SetChildren(InternalPath folderPath, IEnumerable<Item> children)
        {
            lock (storeLock)
            {
                var previous = itemsByPath.Values.Where(item => IsChildOf(item, folderPath)).ToList();
                var kept = new HashSet<InternalPath>();
                foreach (var child in children)
                {
                    var fileSystemItem = (IFileSystemItem)child;
                    var old = previous.FirstOrDefault(item => ((IFileSystemItem)item).LocalPath == fileSystemItem.LocalPath);
                    if (old != null && string.Equals(old.Id, child.Id, StringComparison.OrdinalIgnoreCase))
                    {
                        SetLocalId(child, ((IFileSystemItem)old).LocalId);
                    }

                    PutLocked(child);
                    kept.Add(fileSystemItem.LocalPath);
                }

                foreach (var gone in previous.Where(item => !kept.Contains(((IFileSystemItem)item).LocalPath)))
                {
                    RemoveTreeLocked(((IFileSystemItem)gone).LocalPath);
                }

                listedFolders.Add(folderPath);
            }
        }

        public void Clear()
        {
            lock (storeLock)
            {
                itemsByPath.Clear();
                itemsById.Clear();
                listedFolders.Clear();
            }
        }

        private void PutLocked(Item item)
        {
            var fileSystemItem = (IFileSystemItem)item;
            if (fileSystemItem.LocalId == default(LocalId))
            {
                SetLocalId(item, new LocalId(++lastLocalId));
            }

            if (itemsByPath.TryGetValue(fileSystemItem.LocalPath, out var replaced))
            {
                itemsById.Remove(((IFileSystemItem)replaced).LocalId);
            }

            itemsByPath[fileSystemItem.LocalPath] = item;
            itemsById[fileSystemItem.LocalId] = item;
        }

        private void RemoveTreeLocked(InternalPath path)
        {
            var removed = itemsByPath.Keys.Where(key => key == path || key.IsDescendantOfExclusive(path)).ToList();
            foreach (var key in removed)
            {
                itemsById.Remove(((IFileSystemItem)itemsByPath[key]).LocalId);
                itemsByPath.Remove(key);
                listedFolders.Remove(key);
            }
        }

        private static bool IsChildOf(Item item, InternalPath folderPath)
        {
            var fileSystemItem = (IFileSystemItem)item;
            return fileSystemItem.ParentPath == folderPath && fileSystemItem.LocalPath != folderPath;
        }

        private static void SetLocalId(Item item, LocalId localId)
        {
            switch (item)
            {
                case FileSystemFile file:
                    file.LocalId = localId;
                    break;
                case FileSystemFolder folder:
                    folder.LocalId = localId;
                    break;
            }
        }
    }

    /// <summary>
    /// Builds the drive's record of a server item: a copy of it as a FileSystemFile or
    /// FileSystemFolder placed under a path of the drive.
    /// </summary>
    internal static class DriveItems
    {
        /// <summary>
        /// Null for items the drive does not show (notes, links).
        /// </summary>
        public static Item FromRemote(Item item, InternalPath parentPath, Item parent)
        {
            Item driveItem;
            Type copiedType;
            switch (item)
            {
                case Folder _:
                    driveItem = new FileSystemFolder { ParentPath = parentPath };
                    copiedType = typeof(Folder);
                    break;
                case File _:
                    driveItem = new FileSystemFile { ParentPath = parentPath };
                    copiedType = typeof(File);
                    break;
                default:
                    return null;
            }

            for (var type = copiedType; type != null && type != typeof(object); type = type.BaseType)
            {
                foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                {
                    if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
                    {
                        property.SetValue(driveItem, property.GetValue(item));
                    }
                }
            }

            driveItem.FileName = item.FileName ?? item.Name;
            driveItem.Parent = parent;
            return driveItem;
        }

        /// <summary>
        /// The drive's root: the server's top folder standing at the root path.
        /// </summary>
        public static FileSystemFolder RootFromRemote(Folder top)
        {
            var root = (FileSystemFolder)FromRemote(top, InternalPath.Root, null);
            root.FileName = default(FileName);
            return root;
        }
    }

    /// <summary>
    /// Finds items among those the drive holds.
    /// </summary>
    public class ItemSearcher : IItemSearcher
    {
        private readonly ILocalItemStore store;

        public ItemSearcher(ILocalItemStore store)
        {
            this.store = store;
        }

        public Task<(bool success, IFileSystemItem foundItem)> TryGetItemStartingWithId(string idPrefix)
        {
            return Find(item => item.Id != null && item.Id.StartsWith(idPrefix, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The connector group of a provider is the folder "c-{provider}" under the connectors.
        /// </summary>
        public Task<(bool success, IFileSystemItem foundItem)> TryGetConnectorGroup(string provider)
        {
            return Find(item => item is Folder && item.IsConnectorGroup() && string.Equals(item.Id, "c-" + provider, StringComparison.OrdinalIgnoreCase));
        }

        public Task<(bool success, IFileSystemItem foundItem)> TryGetConnectorById(string provider, MeldaRixId id)
        {
            return Find(item => IsOfProvider(item, provider) && string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The connector folder that holds the item with the given id: a connector's items carry
        /// ids that begin with the id of its root folder.
        /// </summary>
        public Task<(bool success, IFileSystemItem foundItem)> TryGetConnectorByConnectorChildId(string provider, MeldaRixId childId)
        {
            string id = childId;
            return Find(item => item is Folder && IsOfProvider(item, provider) && item.Id != null && id != null && id.StartsWith(item.Id, StringComparison.OrdinalIgnoreCase));
        }

        private Task<(bool success, IFileSystemItem foundItem)> Find(Func<Item, bool> predicate)
        {
            var found = store.GetAll()
                .Where(predicate)
                .OrderBy(item => ((IFileSystemItem)item).LocalPath.Segments.Count())
                .FirstOrDefault();
            return Task.FromResult((found != null, (IFileSystemItem)found));
        }

        private static bool IsOfProvider(Item item, string provider)
        {
            return string.Equals(CoreUtils.GetProvider(item), provider, StringComparison.OrdinalIgnoreCase);
        }
    }

    public interface ILocalItemDatabase : IDatabase
    {
    }

    public class LocalItemDatabase : BaseDatabase, ILocalItemDatabase
    {
        public LocalItemDatabase(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string Name => "localitems.db";
    }

    public interface ILockedLocalItemService
    {
    }

    public interface ILocalItemEvictionService
    {
    }

    public interface IItemDbSessionFactory
    {
    }

    public class ItemDbSessionFactory : IItemDbSessionFactory
    {
    }

    public interface IItemRelinker
    {
    }

    public class ItemRelinker : IItemRelinker
    {
    }

    public interface IDbItemsSizeCalculator
    {
    }

    public class DbItemsSizeCalculator : IDbItemsSizeCalculator
    {
    }
}
