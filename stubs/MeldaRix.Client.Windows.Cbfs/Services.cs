// Stand-in for the product's drive services (items of the drive, server lookups, open files, app state): MeldaRix.Client.Windows.Cbfs.Services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Enums;
using MeldaRix.Client.Windows.Cbfs.Local.Items;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Services
{
    /// <summary>
    /// The items of the drive by path; a path not listed yet is listed from the server on the way
    /// down, as the drive does when Explorer opens a folder.
    /// </summary>
    public interface IItemService
    {
        Task<Item> GetAsync(InternalPath path);

        Task<T> GetAsync<T>(InternalPath path) where T : Item;

        Task<(bool success, IEnumerable<IFileSystemItem> children)> TryGetChildren(InternalPath folderPath);

        List<InternalPath> GetLocalPaths(string id);

        Folder GetLocalFolderWithoutNameOrPath(MeldaRixId id);
    }

    public class ItemService : IItemService
    {
        private readonly ILocalItemStore store;
        private readonly IFolderRefresher folderRefresher;

        public ItemService(ILocalItemStore store, IFolderRefresher folderRefresher)
        {
            this.store = store;
            this.folderRefresher = folderRefresher;
        }

        /// <summary>
        /// Null when nothing stands at the path.
        /// </summary>
        public async Task<Item> GetAsync(InternalPath path)
        {
            var item = store.Get(path);
            if (item != null)
            {
                return item;
            }

            if (!await folderRefresher.EnsureRootAsync())
            {
                return null;
            }

            var current = InternalPath.Root;
            foreach (var name in path.Segments)
            {
                if (store.GetChildren(current) == null && !await folderRefresher.RefreshAsync(current))
                {
                    return null;
                }

                current = current.GetChildPath(name);
                if (store.Get(current) == null)
                {
                    return null;
                }
            }

            return store.Get(path);
        }

        public async Task<T> GetAsync<T>(InternalPath path) where T : Item
        {
            return await GetAsync(path) as T;
        }

        public async Task<(bool success, IEnumerable<IFileSystemItem> children)> TryGetChildren(InternalPath folderPath)
        {
            if (!(await GetAsync(folderPath) is FileSystemFolder))
            {
                return (false, null);
            }

            var children = store.GetChildren(folderPath);
            if (children == null && await folderRefresher.RefreshAsync(folderPath))
            {
                children = store.GetChildren(folderPath);
            }

            return children == null ? (false, null) : (true, children.Cast<IFileSystemItem>().ToList());
        }

        /// <summary>
        /// Every path of the drive where the server item shows: an item may show in its own folder
        /// and under favorites.
        /// </summary>
        public List<InternalPath> GetLocalPaths(string id)
        {
            return store.GetAll()
                .Where(item => string.Equals(item.Id, id, StringComparison.OrdinalIgnoreCase))
                .Select(item => ((IFileSystemItem)item).LocalPath)
                .ToList();
        }

        /// <summary>
        /// A folder the drive holds, with its id, address and permissions only. Throws when the
        /// drive holds no folder with the id.
        /// </summary>
        public Folder GetLocalFolderWithoutNameOrPath(MeldaRixId id)
        {
            string folderId = id;
            var folder = store.GetAll().OfType<FileSystemFolder>()
                .FirstOrDefault(item => string.Equals(item.Id, folderId, StringComparison.OrdinalIgnoreCase));
            if (folder == null)
            {
                throw new KeyNotFoundException($"No local folder with id {folderId}");
            }

            return new Folder { Id = folder.Id, url = folder.url, Info = folder.Info };
        }
    }

    public interface IInternalActionService
    {
        Task RefreshFolderByPath(MountPointPath path);

        Task RefreshFolderById(string id);

        Task LoadConnectorRootFolder(string connectorFolderId, Uri hostUri);

        Task<(bool success, T item)> TryGetItem<T>(MountPointPath path) where T : Item;
    }

    /// <summary>
    /// The drive's own actions on its items, by the paths Explorer shows or by server id.
    /// </summary>
    public class InternalActionService : IInternalActionService
    {
        private readonly ILocalItemStore store;
        private readonly IFolderRefresher folderRefresher;
        private readonly IItemService itemService;
        private readonly IMountPointService mountPointService;

        public InternalActionService(ILocalItemStore store, IFolderRefresher folderRefresher, IItemService itemService, IMountPointService mountPointService)
        {
            this.store = store;
            this.folderRefresher = folderRefresher;
            this.itemService = itemService;
            this.mountPointService = mountPointService;
        }

        public async Task RefreshFolderByPath(MountPointPath path)
        {
            if (mountPointService.TryGetInternalPath(path, out var internalPath) && await itemService.GetAsync(internalPath) is FileSystemFolder)
            {
                await folderRefresher.RefreshAsync(internalPath);
            }
        }

        /// <summary>
        /// Lists again every folder of the drive that shows the server folder.
        /// </summary>
        public async Task RefreshFolderById(string id)
        {
            var paths = store.GetAll().OfType<FileSystemFolder>()
                .Where(folder => string.Equals(folder.Id, id, StringComparison.OrdinalIgnoreCase))
                .Select(folder => folder.LocalPath)
                .ToList();
            foreach (var path in paths)
            {
                await folderRefresher.RefreshAsync(path);
            }
        }

        /// <summary>
        /// Once the user has signed in to a connector, its root folder can be listed.
        /// </summary>
        public Task LoadConnectorRootFolder(string connectorFolderId, Uri hostUri)
        {
            return RefreshFolderById(connectorFolderId);
        }

        public async Task<(bool success, T item)> TryGetItem<T>(MountPointPath path) where T : Item
        {
            if (!mountPointService.TryGetInternalPath(path, out var internalPath))
            {
                return (false, null);
            }

            var item = await itemService.GetAsync(internalPath) as T;
            return (item != null, item);
        }
    }

    /// <summary>
    /// Looks items up on the server.
    /// </summary>
    public interface IRemoteItemService
    {
        Folder GetTop();

        Task<Item> GetParent(Uri url);

        Task<IEnumerable<Item>> GetBreadcrumbs(Item item);

        Task<User> GetFolderOwner(Folder folder);

        Task<Item> GetForViewDetails(Item item, IDictionary<CapabilityName, Capability> capabilities, CancellationToken cancellationToken);

        Task<Item> GetItemWithSemanticPath(Uri url);
    }

    public class RemoteItemService : IRemoteItemService
    {
        private readonly IMeldaRixClient client;

        public RemoteItemService(IMeldaRixClient client)
        {
            this.client = client;
        }

        public Folder GetTop()
        {
            return client.Items.Get(client.Items.GetEntityUriFromId("top")).Execute() as Folder;
        }

        /// <summary>
        /// Null for an item without a parent, or whose parent the server does not know.
        /// </summary>
        public async Task<Item> GetParent(Uri url)
        {
            var item = await client.Items.Get(url).Expand("Parent").ExecuteAsync();
            if (item?.Parent == null)
            {
                return null;
            }

            try
            {
                return await client.Items.Get(item.Parent.url ?? client.Items.GetEntityUriFromId(item.Parent.Id)).ExecuteAsync();
            }
            catch (ODataException)
            {
                return null;
            }
        }

        /// <summary>
        /// The item's ancestors, the outermost first.
        /// </summary>
        public async Task<IEnumerable<Item>> GetBreadcrumbs(Item item)
        {
            var breadcrumbs = new List<Item>();
            var parent = await GetParent(item.url ?? client.Items.GetEntityUriFromId(item.Id));
            while (parent?.Id != null)
            {
                breadcrumbs.Insert(0, parent);
                parent = await GetParent(parent.url ?? client.Items.GetEntityUriFromId(parent.Id));
            }

            return breadcrumbs;
        }

        public async Task<User> GetFolderOwner(Folder folder)
        {
            var remoteFolder = await client.Items.Get(folder.url ?? client.Items.GetEntityUriFromId(folder.Id)).Expand("Owner").ExecuteAsync();
            return remoteFolder?.Owner;
        }

        public Task<Item> GetForViewDetails(Item item, IDictionary<CapabilityName, Capability> capabilities, CancellationToken cancellationToken)
        {
            return client.Items.Get(item.url ?? client.Items.GetEntityUriFromId(item.Id)).ExecuteAsync(cancellationToken);
        }

        public Task<Item> GetItemWithSemanticPath(Uri url)
        {
            return client.Items.Get(url).Select("SemanticPath").ExecuteAsync();
        }
    }

    /// <summary>
    /// The files of the drive open in other programs.
    /// </summary>
    public interface IRunningFiles
    {
        event EventHandler<MountPointPath> FileOpen;

        event EventHandler<MountPointPath> FileClosed;

        IReadOnlyList<MountPointPath> GetCurrentOpenFiles();

        bool IsFileOpenLocally(LocalId localId);
    }

    /// <summary>
    /// No program opens files through the drive here, so no file is open.
    /// </summary>
    public class RunningFiles : IRunningFiles
    {
        public event EventHandler<MountPointPath> FileOpen;

        public event EventHandler<MountPointPath> FileClosed;

        public IReadOnlyList<MountPointPath> GetCurrentOpenFiles()
        {
            return new MountPointPath[0];
        }

        public bool IsFileOpenLocally(LocalId localId)
        {
            return false;
        }
    }

    public interface IItemSearcher
    {
        Task<(bool success, IFileSystemItem foundItem)> TryGetItemStartingWithId(string idPrefix);

        Task<(bool success, IFileSystemItem foundItem)> TryGetConnectorGroup(string provider);

        Task<(bool success, IFileSystemItem foundItem)> TryGetConnectorById(string provider, MeldaRixId id);

        Task<(bool success, IFileSystemItem foundItem)> TryGetConnectorByConnectorChildId(string provider, MeldaRixId childId);
    }

    public interface IDummyItemsService
    {
    }

    public interface ISyncMigrationModeServiceManager
    {
        Task StartServices();
    }

    public class AppStatesEventArgs : EventArgs
    {
        public AppStatesEventArgs(AppState previousAppState, AppState currentAppState)
        {
            PreviousAppState = previousAppState;
            CurrentAppState = currentAppState;
        }

        public AppState PreviousAppState { get; }

        public AppState CurrentAppState { get; }
    }

    public interface IAppStateMaintainer
    {
        event EventHandler<AppStatesEventArgs> AppStateChanged;

        void Start();

        AppState GetAppState();
    }

    /// <summary>
    /// The app's state from who is signed in, the connection, the drive and the remote action
    /// queue; tells listeners each time it changes.
    /// </summary>
    public class AppStateMaintainer : IAppStateMaintainer
    {
        private readonly IIdentityService identityService;
        private readonly IConnectionService connectionService;
        private readonly IFilesystemProvider filesystemProvider;
        private readonly IRemoteActionQueue remoteActionQueue;
        private readonly object stateLock = new object();
        private AppState appState;

        public AppStateMaintainer(IIdentityService identityService, IConnectionService connectionService, IFilesystemProvider filesystemProvider, IRemoteActionQueue remoteActionQueue)
        {
            this.identityService = identityService;
            this.connectionService = connectionService;
            this.filesystemProvider = filesystemProvider;
            this.remoteActionQueue = remoteActionQueue;
        }

        public event EventHandler<AppStatesEventArgs> AppStateChanged;

        public void Start()
        {
            connectionService.ConnectionChanged -= OnStateSourceChanged;
            connectionService.ConnectionChanged += OnStateSourceChanged;
            remoteActionQueue.StateChanged -= OnStateSourceChanged;
            remoteActionQueue.StateChanged += OnStateSourceChanged;
            GetAppState();
        }

        public AppState GetAppState()
        {
            var current = default(AppState);
            // The app's user stays set after sign-out until the next sign-in; the session's local
            // user does not.
            if (identityService.LocalUser != null)
            {
                current |= AppState.UserAuthenticated;
            }

            if (connectionService.IsConnected())
            {
                current |= AppState.NetworkAvailable;
            }

            if (filesystemProvider.IsMounted())
            {
                current |= AppState.DriveMounted;
            }

            if ((remoteActionQueue.State & QueueState.HasRunnableActions) != 0)
            {
                current |= AppState.HasPendingActions;
            }

            AppState previous;
            lock (stateLock)
            {
                previous = appState;
                appState = current;
            }

            if (previous != current)
            {
                AppStateChanged?.Invoke(this, new AppStatesEventArgs(previous, current));
            }

            return current;
        }

        private void OnStateSourceChanged<TArgs>(object sender, TArgs args)
        {
            GetAppState();
        }
    }
}
