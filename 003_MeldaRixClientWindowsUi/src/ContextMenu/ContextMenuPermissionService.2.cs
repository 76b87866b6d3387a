/*
 * Works out which context-menu actions to offer for a selection of items and returns them as one
 * combined ContextMenuAction flag set. GetAllowedActions first turns away empty selections, a
 * disconnected user, conflicted items and items missing remotely. It then finds a common parent
 * and branches on whether the selection is all folders, all files or mixed. Each branch ORs in
 * flags from permission checks, sync-rule actions and, for a single item, per-item checks. The
 * blacklist is masked out last. The awaited checks run one after another, so the result reflects
 * each service's state at the moment of the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public class ContextMenuPermissionService : IContextMenuPermissionService
    {
        /// <summary>
        /// Answers most of the yes/no questions; nearly every flag below is added only when one of
        /// its checks returns true.
        /// </summary>
        private readonly IPermissionService permissionService;
        private readonly IPathHelper pathHelper;
        private readonly ISyncActions syncActions;
        private readonly ILocalItemService localItemService;
        private readonly IContextMenuActionBlacklist actionBlacklist;
        private readonly IUserConnectionService userConnectionService;
        private readonly IConflictDetectionService conflictDetectionService;

        public ContextMenuPermissionService(
            IPermissionService permissionService,
            IPathHelper pathHelper,
            ISyncActions syncActions,
            ILocalItemService localItemService,
            IContextMenuActionBlacklist actionBlacklist,
            IUserConnectionService userConnectionService,
            IConflictDetectionService conflictDetectionService)
        {
            this.permissionService = permissionService;
            this.pathHelper = pathHelper;
            this.syncActions = syncActions;
            this.localItemService = localItemService;
            this.actionBlacklist = actionBlacklist;
            this.userConnectionService = userConnectionService;
            this.conflictDetectionService = conflictDetectionService;
        }

        /// <summary>
        /// Returns Unspecified when the list is null or empty (via IsNullOrEmpty) or when no user
        /// is connected, so callers get an empty flag set rather than an exception.
        /// </summary>
        public async Task<ContextMenuAction> GetAllowedActions(List<Item> items)
        {
            if (items.IsNullOrEmpty() || !userConnectionService.IsUserConnected)
            {
                return ContextMenuAction.Unspecified;
            }

            // The conflict check runs before the remote-existence check, so a lone conflicted item
            // gets Resolve even if it is missing remotely. A multi-item selection with any
            // conflict gets nothing at all.
            if (IsAnyItemInErrorState(items))
            {
                // If only one item is in error state we allow it to be resolved
                if (items.Count == 1)
                {
                    return ContextMenuAction.Resolve;
                }
                else
                {
                    return ContextMenuAction.Unspecified;
                }
            }

            // Doesn't allow the Context-Menu When any of the selected item doesn't exist in Remote
            if (items.Any(item => !(item as IFileSystemItem).ExistsInRemote))
            {
                return ContextMenuAction.Unspecified;
            }

            ContextMenuAction allowedActions;
            // The parent is computed once and shared by every branch. It is null when the items
            // have different parents or one has Id "top", and a null parent makes the file and
            // mixed branches return Unspecified.
            var parent = GetParentForItems(items);
            if (items.All(i => i is FileSystemFolder))
            {
                allowedActions = await GetActionsForFolders(items, parent);
            }
            else if (items.All(i => i is FileSystemFile))
            {
                allowedActions = await GetActionsForFiles(items, parent);
            }
            else
            {
                allowedActions = await GetActionsForFilesAndFolders(items, parent);
            }

            // Blacklisted actions are removed after all action-querying so that we can make more educated decisions
            allowedActions &= ~actionBlacklist.GetBlacklistedActions(items.Cast<IFileSystemItem>().ToList());
            return allowedActions;
        }

        /// <summary>
        /// Wraps the single item in a list, so one item follows exactly the same rules as a
        /// selection, including the single-item Resolve case.
        /// </summary>
        public Task<ContextMenuAction> GetAllowedActions(Item item)
        {
            return GetAllowedActions(new List<Item> { item });
        }

        /// <summary>
        /// Returns the shared parent only when every item reports the same parent Id. The
        /// comparison ignores case, so parent Ids "A" and "a" count as one parent and the first
        /// item's Parent is returned.
        /// </summary>
        private Folder GetParentForItems(List<Item> items)
        {
            if (items.Any(i => i.Id == "top"))
            {
                return null;
            }

            // When every item has no parent, all Ids compare equal as null and the method returns
            // items[0].Parent, which is null.
            var parentId = items[0].Parent?.Id;

            if (!items.All(i => string.Equals(i.Parent?.Id, parentId, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }

            return (Folder)items[0].Parent;
        }

        private async Task<ContextMenuAction> GetActionsForFolders(List<Item> items, Folder parent)
        {
            var actions = ContextMenuAction.Unspecified;
            // This check comes before the parent check, so a selection with a top item still gets
            // RefreshContent even though GetParentForItems returned null for it.
            if (items.Any(i => i.IsTop()))
            {
                return ContextMenuAction.RefreshContent;
            }

            // Requires a parent with a non-empty Id. A parent whose Id is "top" still passes; it
            // only suppresses the share actions below.
            if (parent != null && !string.IsNullOrEmpty(parent.Id) && items.Count > 0)
            {
                var parentIsRoot = parent.Id == "top";
                if (!parentIsRoot)
                {
                    if (await permissionService.CanShareEmailAsync(items, parent))
                    {
                        actions |= ContextMenuAction.ShareEmail;
                    }

                    if (await permissionService.CanShareLinkAsync(items, parent))
                    {
                        actions |= ContextMenuAction.ShareGetLink;
                    }

                    // Email App share
                    if (await permissionService.CanShareWithEmailAppAsync(items, parent))
                    {
                        actions |= ContextMenuAction.ShareEmailApp;
                    }
                }

                if (permissionService.CanDownload(items, parent))
                {
                    actions |= ContextMenuAction.Download;
                }

                // Sync actions are the union of the sync rules of the selected items; see
                // GetSyncActions.
                actions |= GetSyncActions(items, parent);

                // Details, requests, favorites and similar actions apply only when exactly one
                // folder is selected.
                if (items.Count == 1)
                {
                    var innerActions = await GetActionsForFolder(items[0] as Folder, parentIsRoot);
                    actions |= innerActions;
                }
            }

            return actions;
        }

        /// <summary>
        /// The checks fall into three groups. Under a root parent, the details and request group is
        /// allowed only for personal folders. Favorites, permission management, original location
        /// and crawl-sync actions need a non-root parent. Web, connector sign-in, refresh and
        /// upload apply in every case.
        /// </summary>
        private async Task<ContextMenuAction> GetActionsForFolder(Folder folder, bool isParentRoot)
        {
            var actions = ContextMenuAction.Unspecified;
            var isPersonalFolder = folder.IsPersonalFolder();

            if (!isParentRoot || isPersonalFolder)
            {
                if (permissionService.CanViewDetails(folder))
                {
                    actions |= ContextMenuAction.ViewDetails;
                }

                if (await permissionService.CanRequestFilesEmailAsync(folder))
                {
                    actions |= ContextMenuAction.RequestEmail;
                }

                if (await permissionService.CanRequestFilesLinkAsync(folder))
                {
                    actions |= ContextMenuAction.RequestCopyLink;
                }

                // Email App request
                if (await permissionService.CanRequestFilesEmailAppAsync(folder))
                {
                    actions |= ContextMenuAction.RequestEmailApp;
                }
            }

            if (!isParentRoot)
            {
                if (permissionService.CanManageFolderPermissions(folder))
                {
                    actions |= ContextMenuAction.ManageFolderPermissions;
                }

                if (CanRemoveFavorite(folder))
                {
                    actions |= ContextMenuAction.RemoveFavorite;
                }

                if (await CanAddFavorite(folder))
                {
                    actions |= ContextMenuAction.Favorite;
                }

                if (await CanOpenOriginalLocation(folder))
                {
                    actions |= ContextMenuAction.OpenOriginalLocation;
                }

                // Adds the actions allowed by the folder's last crawl sync state; the folder is
                // cast to FileSystemFolder to read it.
                actions |= syncActions.GetAllowedActions(((FileSystemFolder)folder).LastCrawlSyncState);
            }

            if (permissionService.CanOpenItemInWeb(folder))
            {
                actions |= ContextMenuAction.OpenInWebsite;
            }

            if (permissionService.CanSignInToConnector(folder))
            {
                actions |= ContextMenuAction.ConnectorSignIn;
            }

            if (permissionService.CanRefreshContent(folder))
            {
                actions |= ContextMenuAction.RefreshContent;
            }

            if (await permissionService.CanUpload(folder))
            {
                actions |= ContextMenuAction.Upload;
            }

            return actions;
        }

        /// <summary>
        /// Unlike the folder branch, this needs only a non-null parent. There is no check on the
        /// parent's Id and no root exclusion for sharing.
        /// </summary>
        private async Task<ContextMenuAction> GetActionsForFiles(List<Item> items, Folder parent)
        {
            var actions = ContextMenuAction.Unspecified;

            if (parent != null && items.Count > 0)
            {
                if (await permissionService.CanShareEmailAsync(items, parent))
                {
                    actions |= ContextMenuAction.ShareEmail;
                }

                if (await permissionService.CanShareLinkAsync(items, parent))
                {
                    actions |= ContextMenuAction.ShareGetLink;
                }

                // Email App share
                if (await permissionService.CanShareWithEmailAppAsync(items, parent))
                {
                    actions |= ContextMenuAction.ShareEmailApp;
                }

                if (permissionService.CanDownload(items, parent))
                {
                    actions |= ContextMenuAction.Download;
                }

                actions |= GetSyncActions(items, parent);

                // Single-file extras such as check-in/out and workflow are added only when one
                // file is selected.
                if (items.Count == 1)
                {
                    var fileActions = await GetActionsForFile(items[0] as File, parent);
                    actions |= fileActions;
                }
            }

            return actions;
        }

        /// <summary>
        /// The order matters: CanDiscardCheckOut reads the flags gathered so far, so the CheckIn
        /// check must run before it.
        /// </summary>
        private async Task<ContextMenuAction> GetActionsForFile(File file, Folder parent)
        {
            var actions = ContextMenuAction.Unspecified;

            if (permissionService.CanViewDetails(file))
            {
                actions |= ContextMenuAction.ViewDetails;
            }

            if (permissionService.CanOpenItemInWeb(file))
            {
                actions |= ContextMenuAction.OpenInWebsite;
            }

            if (await permissionService.CanCheckOutAsync(file, parent))
            {
                actions |= ContextMenuAction.CheckOut;
            }

            if (await permissionService.CanCheckInAsync(file, parent))
            {
                actions |= ContextMenuAction.CheckIn;
            }

            if (CanRemoveFavorite(file))
            {
                actions |= ContextMenuAction.RemoveFavorite;
            }

            if (await CanAddFavorite(file))
            {
                actions |= ContextMenuAction.Favorite;
            }

            if (await permissionService.CanInitiateWorkflow(file, parent))
            {
                actions |= ContextMenuAction.InitiateWorkflow;
            }

            // Passes the current flags so that DiscardCheckOut is withheld whenever CheckIn was
            // just granted.
            if (await CanDiscardCheckOut(actions, file))
            {
                actions |= ContextMenuAction.DiscardCheckOut;
            }

            if (await CanOpenOriginalLocation(file))
            {
                actions |= ContextMenuAction.OpenOriginalLocation;
            }

            return actions;
        }

        /// <summary>
        /// A mixed selection gets only the shared group (share, download, sync) and never any
        /// per-item actions.
        /// </summary>
        private async Task<ContextMenuAction> GetActionsForFilesAndFolders(List<Item> items, Folder parent)
        {
            var actions = ContextMenuAction.Unspecified;

            if (parent != null && items.Count > 0)
            {
                if (await permissionService.CanShareEmailAsync(items, parent))
                {
                    actions |= ContextMenuAction.ShareEmail;
                }

                if (await permissionService.CanShareLinkAsync(items, parent))
                {
                    actions |= ContextMenuAction.ShareGetLink;
                }

                // Email App share
                if (await permissionService.CanShareWithEmailAppAsync(items, parent))
                {
                    actions |= ContextMenuAction.ShareEmailApp;
                }

                if (permissionService.CanDownload(items, parent))
                {
                    actions |= ContextMenuAction.Download;
                }

                actions |= GetSyncActions(items, parent);
            }

            return actions;
        }

        private bool CanRemoveFavorite(Item item)
        {
            // An item counts as a favorite exactly when Favorite is non-null. Together with
            // CanAddFavorite, this means RemoveFavorite and Favorite are never both offered.
            return item.Favorite != null;
        }

        /// <summary>
        /// Connector-root folders and items that are already favorites are ruled out without
        /// calling the permission service. Only the remaining items are passed to
        /// CanToggleFavorites.
        /// </summary>
        private Task<bool> CanAddFavorite(Item item)
        {
            if (item is Folder folder && folder.IsConnectorRoot())
            {
                return Task.FromResult(false);
            }

            if (item.Favorite != null)
            {
                return Task.FromResult(false);
            }

            return permissionService.CanToggleFavorites(item);
        }

        private async Task<bool> CanDiscardCheckOut(ContextMenuAction currentAllowedActions, File file)
        {
            // Example: if the flags already contain CheckIn, this returns false without querying
            // the service.
            if ((currentAllowedActions & ContextMenuAction.CheckIn) != 0)
            {
                return false;
            }

            return await permissionService.CanDiscardCheckOutAsync(file);
        }

        /// <summary>
        /// Returns Unspecified when CanSync refuses. Otherwise it combines the allowed actions of
        /// each item's path sync rule. Items with no rule add nothing, so when no item has a rule
        /// the result is Unspecified even though syncing is permitted.
        /// </summary>
        private ContextMenuAction GetSyncActions(List<Item> items, Folder parent)
        {
            if (items.IsNullOrEmpty() || !permissionService.CanSync(items, parent))
            {
                return ContextMenuAction.Unspecified;
            }

            var actions = ContextMenuAction.Unspecified;
            foreach (var item in items)
            {
                if (item is IFileSystemItem fsNode && localItemService.TryGetPathSyncRule(fsNode.LocalPath, out var syncRule))
                {
                    actions |= syncActions.GetAllowedActions(syncRule);
                }
            }

            return actions;
        }

        private async Task<bool> CanOpenOriginalLocation(Item item)
        {
            // Files qualify when their local path is rooted in favorites. Folders must also not be
            // connector items, and any other item type never qualifies.
            return item switch
            {
                FileSystemFile file => await pathHelper.IsPathRootedInFavorites(file.LocalPath),
                FileSystemFolder folder => !CoreUtils.IsConnectorItem(folder) && await pathHelper.IsPathRootedInFavorites(folder.LocalPath),
                _ => false,
            };
        }

        private bool IsAnyItemInErrorState(IEnumerable<Item> items)
        {
            return items.Any(item => IsItemInErrorState(item));
        }

        private bool IsItemInErrorState(Item item)
        {
            var fsItem = item as IFileSystemItem;
            // Only whether a conflicted action exists for the LocalId matters; the action itself
            // is discarded.
            return conflictDetectionService.TryGetConflictedAction(fsItem.LocalId, out _);
        }
    }
}
