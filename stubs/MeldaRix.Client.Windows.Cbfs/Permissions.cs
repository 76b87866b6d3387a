// Stand-in for the product's item permission rules: MeldaRix.Client.Windows.Cbfs.Permissions.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Extensions;

namespace MeldaRix.Client.Windows.Cbfs.Permissions
{
    public interface IPermissionService
    {
        Task<bool> CanShareEmailAsync(IEnumerable<Item> items, Folder parent);

        Task<bool> CanShareLinkAsync(IEnumerable<Item> items, Folder parent);

        Task<bool> CanShareWithEmailAppAsync(IEnumerable<Item> items, Folder parent);

        bool CanDownload(IEnumerable<Item> items, Folder parent);

        bool CanSync(IEnumerable<Item> items, Folder parent);

        bool CanViewDetails(Item item);

        bool CanOpenItemInWeb(Item item);

        Task<bool> CanToggleFavorites(Item item);

        Task<bool> CanEditNotes(Item item);

        Task<bool> GetSupportsFileLock(Item item);

        Task<bool> GetSupportsCheckOut(Item item);

        Task<bool> CanRequestFilesEmailAsync(Folder folder);

        Task<bool> CanRequestFilesLinkAsync(Folder folder);

        Task<bool> CanRequestFilesEmailAppAsync(Folder folder);

        bool CanManageFolderPermissions(Folder folder);

        bool CanAddPeopleToFolder(Folder folder);

        bool CanSignInToConnector(Folder folder);

        bool CanRefreshContent(Folder folder);

        Task<bool> CanUpload(Folder folder);

        Task<bool> CanCheckOutAsync(File file, Folder parent);

        Task<bool> CanCheckInAsync(File file, Folder parent);

        Task<bool> CanDiscardCheckOutAsync(File file);

        Task<bool> CanInitiateWorkflow(File file, Folder parent);

        bool CanDelete(File file, Folder parent);

        bool CanRead(File file, Folder parent);
    }

    /// <summary>
    /// Decides what the user may do with items from the actions the server grants on each item
    /// (its Info), from where the item lives (on the MeldaRix servers or behind a connector) and
    /// from who holds a file checked out.
    /// </summary>
    public class PermissionService : IPermissionService
    {
        private readonly IIdentityService identityService;
        private readonly IMeldaRixClient client;

        public PermissionService(IIdentityService identityService, IMeldaRixClient client)
        {
            this.identityService = identityService;
            this.client = client;
        }

        public Task<bool> CanShareEmailAsync(IEnumerable<Item> items, Folder parent)
        {
            return Task.FromResult(CanShare(items, parent));
        }

        public Task<bool> CanShareLinkAsync(IEnumerable<Item> items, Folder parent)
        {
            return Task.FromResult(CanShare(items, parent));
        }

        public Task<bool> CanShareWithEmailAppAsync(IEnumerable<Item> items, Folder parent)
        {
            return Task.FromResult(CanShare(items, parent));
        }

        public bool CanDownload(IEnumerable<Item> items, Folder parent)
        {
            var list = items?.ToList();
            return list != null && list.Count > 0 && list.All(item => IsOnServer(item) && Allows(item, parent, ItemAction.CanDownload));
        }

        /// <summary>
        /// Items of the drive that the user may download can be kept offline.
        /// </summary>
        public bool CanSync(IEnumerable<Item> items, Folder parent)
        {
            var list = items?.ToList();
            return list != null && list.Count > 0 && list.All(item => item is IFileSystemItem && IsOnServer(item) && Allows(item, parent, ItemAction.CanDownload));
        }

        public bool CanViewDetails(Item item)
        {
            return IsOnServer(item) && Allows(item, null, ItemAction.CanView);
        }

        public bool CanOpenItemInWeb(Item item)
        {
            return item?.url != null && IsOnServer(item) && Allows(item, null, ItemAction.CanView);
        }

        /// <summary>
        /// The drive's own containers (favorites, shared folders, personal folders, connectors) are
        /// not favorites themselves.
        /// </summary>
        public Task<bool> CanToggleFavorites(Item item)
        {
            var isContainer = item.IsTop() || item.IsFavorites() || item.IsAllShared() || item.IsPersonalFolder() || item.IsConnectorGroup();
            return Task.FromResult(!isContainer && IsOnServer(item) && Allows(item, null, ItemAction.CanView));
        }

        public Task<bool> CanEditNotes(Item item)
        {
            return Task.FromResult(IsOnServer(item) && Allows(item, null, ItemAction.CanAddNote));
        }

        /// <summary>
        /// Only files on the MeldaRix servers can be locked; connectors keep no locks.
        /// </summary>
        public Task<bool> GetSupportsFileLock(Item item)
        {
            return Task.FromResult(item is File && IsOnServer(item));
        }

        public Task<bool> GetSupportsCheckOut(Item item)
        {
            return Task.FromResult(item is File && IsOnServer(item));
        }

        public Task<bool> CanRequestFilesEmailAsync(Folder folder)
        {
            return Task.FromResult(CanRequestFiles(folder));
        }

        public Task<bool> CanRequestFilesLinkAsync(Folder folder)
        {
            return Task.FromResult(CanRequestFiles(folder));
        }

        public Task<bool> CanRequestFilesEmailAppAsync(Folder folder)
        {
            return Task.FromResult(CanRequestFiles(folder));
        }

        public bool CanManageFolderPermissions(Folder folder)
        {
            return IsOnServer(folder) && !folder.IsTop() && Allows(folder, null, ItemAction.CanManagePermissions);
        }

        public bool CanAddPeopleToFolder(Folder folder)
        {
            return CanManageFolderPermissions(folder);
        }

        /// <summary>
        /// A connector's root folder sits in its connector group; signing in lists it.
        /// </summary>
        public bool CanSignInToConnector(Folder folder)
        {
            return folder.IsConnectorRoot();
        }

        /// <summary>
        /// Every folder of the drive can be listed again from the server.
        /// </summary>
        public bool CanRefreshContent(Folder folder)
        {
            return folder is IFileSystemItem;
        }

        public Task<bool> CanUpload(Folder folder)
        {
            return Task.FromResult(folder != null && Allows(folder, null, ItemAction.CanUpload));
        }

        /// <summary>
        /// A file no one holds checked out, in a folder the user may upload to.
        /// </summary>
        public async Task<bool> CanCheckOutAsync(File file, Folder parent)
        {
            return await GetSupportsCheckOut(file) && file.FileLockInfo == null && Allows(parent ?? file.Parent, null, ItemAction.CanUpload);
        }

        public async Task<bool> CanCheckInAsync(File file, Folder parent)
        {
            return await GetSupportsCheckOut(file) && IsCheckedOutByCurrentUser(file);
        }

        public async Task<bool> CanDiscardCheckOutAsync(File file)
        {
            return await GetSupportsCheckOut(file) && IsCheckedOutByCurrentUser(file);
        }

        public Task<bool> CanInitiateWorkflow(File file, Folder parent)
        {
            return Task.FromResult(file != null && IsOnServer(file) && Allows(file, parent, ItemAction.CanView | ItemAction.CanSend));
        }

        public bool CanDelete(File file, Folder parent)
        {
            return Allows(parent, null, ItemAction.CanDeleteChildItems) || Allows(file, null, ItemAction.CanDeleteCurrentItem);
        }

        public bool CanRead(File file, Folder parent)
        {
            return Allows(file, parent, ItemAction.CanDownload);
        }

        private bool CanShare(IEnumerable<Item> items, Folder parent)
        {
            var list = items?.ToList();
            return list != null && list.Count > 0 && parent != null
                && list.All(item => IsOnServer(item) && !item.IsTop() && Allows(item, parent, ItemAction.CanView | ItemAction.CanDownload | ItemAction.CanSend));
        }

        private static bool CanRequestFiles(Folder folder)
        {
            return folder != null && IsOnServer(folder) && !folder.IsTop() && Allows(folder, null, ItemAction.CanUpload);
        }

        private bool IsCheckedOutByCurrentUser(File file)
        {
            return CoreUtils.IsCheckedOutByCurrentUser(file, client, identityService.AppUser) == true;
        }

        /// <summary>
        /// Connector items are reached through the server but live elsewhere.
        /// </summary>
        private static bool IsOnServer(Item item)
        {
            return item != null && !CoreUtils.IsConnectorItem(item);
        }

        /// <summary>
        /// The item grants every action asked; an item the server sent without its Info takes the
        /// parent's.
        /// </summary>
        private static bool Allows(Item item, Item parent, ItemAction actions)
        {
            var info = item?.Info ?? parent?.Info;
            return info != null && (info.Actions & actions) == actions;
        }
    }
}
