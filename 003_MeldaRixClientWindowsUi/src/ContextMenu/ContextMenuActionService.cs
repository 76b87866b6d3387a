/*
 * Turns shell context-menu requests on mounted paths into client actions. Each public method maps
 * its MountPointPath values to internal paths through the registered mount points and loads the
 * items from itemService. It then checks that the items exist remotely and either runs a command
 * on the item's view model or starts an action from contextMenuActionFactory without awaiting it.
 * Most failed lookups end in an error window sent through the messenger, while a path outside
 * every mount point throws. Batch loading in GetItemsFromPaths replaces the Parent of the loaded
 * items when they share one, and the check-out, share and download paths read that rewritten
 * Parent later.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.ConnectorAuth;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Local.ScopedUpdates;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.ContextMenu.Factory;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Util.Extensions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    /// <summary>
    /// Holds only the injected service references, all readonly, so calls for different paths share
    /// no data inside this class.
    /// </summary>
    public class ContextMenuActionService : IContextMenuActionService
    {
        /// <summary>
        /// Put in front of each trace message from this class, and also into the exception text
        /// thrown by GetFileSystemItemsFromPaths.
        /// </summary>
        private static readonly string LogTag = "[ContextMenuActionService]";

        private readonly IAppService appService;
        private readonly ILocalItemService localItemService;
        private readonly IActionService actionService;
        private readonly IContextMenuPermissionService contextMenuPermissionService;
        private readonly IItemService itemService;
        private readonly ILogger logger;
        private readonly IMountPointService mountPointService;
        private readonly IInternalActionService internalActionService;
        private readonly IModelConverter modelConverter;
        private readonly ISfWindowsItemViewModelFactory sfWindowsItemViewModelFactory;
        private readonly IPathResolver pathResolver;
        private readonly IContextMenuActionFactory contextMenuActionFactory;
        private readonly IMessenger messenger;
        private readonly IConnectorAuthInitiator connectorAuthInitiator;

        /// <summary>
        /// Stores each dependency as given, with no null checks, so a missing service only shows up
        /// when a method first uses it.
        /// </summary>
        public ContextMenuActionService(IAppService appService,
                                        IItemService itemService,
                                        IInternalActionService internalActionService,
                                        IMountPointService mountPointService,
                                        ILocalItemService localItemService,
                                        IActionService actionService,
                                        IContextMenuPermissionService contextMenuPermissionService,
                                        ILogger logger,
                                        IModelConverter modelConverter,
                                        ISfWindowsItemViewModelFactory sfWindowsItemViewModelFactory,
                                        IContextMenuActionFactory contextMenuActionFactory,
                                        IPathResolver pathResolver,
                                        IMessenger messenger,
                                        IConnectorAuthInitiator connectorAuthInitiator)
        {
            this.appService = appService;
            this.itemService = itemService;
            this.logger = logger;
            this.mountPointService = mountPointService;
            this.internalActionService = internalActionService;
            this.localItemService = localItemService;
            this.actionService = actionService;
            this.contextMenuPermissionService = contextMenuPermissionService;
            this.modelConverter = modelConverter;
            this.sfWindowsItemViewModelFactory = sfWindowsItemViewModelFactory;
            this.contextMenuActionFactory = contextMenuActionFactory;
            this.pathResolver = pathResolver;
            this.messenger = messenger;
            this.connectorAuthInitiator = connectorAuthInitiator;
        }

        /// <summary>
        /// Counts only items found in the database, whether remote or not. For example, three paths
        /// with one unknown give 2 items against 3 paths, so the result is Unspecified and the
        /// permission service is never asked. filePaths is enumerated more than once, so it should
        /// be a stable collection.
        /// </summary>
        public async Task<ContextMenuAction> GetAllowedActions(IEnumerable<MountPointPath> filePaths)
        {
            logger.Trace($"{LogTag} GetAllowedActions: Called.");

            var items = await GetItemsFromPaths(filePaths);
            if (items.Count == filePaths.Count())
            {
                return await contextMenuPermissionService.GetAllowedActions(items);
            }

            // Also reached for an empty selection only if items.Count differs. With zero paths
            // both counts are 0, so the permission service is asked with an empty list.
            logger.Trace($"{LogTag} GetAllowedActions: Some file paths could not be found in the database.");
            return ContextMenuAction.Unspecified;
        }

        /// <summary>
        /// The analytics event is sent before the empty check, so even an empty selection is
        /// reported.
        /// </summary>
        public async Task RefreshContent(IEnumerable<MountPointPath> localPaths)
        {
            appService.ReportingService.SendEvent(SFWindowsEventAction.GetRefreshContent());

            if (localPaths.IsEmpty())
            {
                return;
            }

            // Folders are refreshed one after another, each awaited before the next path is looked
            // up.
            foreach (var path in localPaths)
            {
                await internalActionService.RefreshFolderByPath(path);
            }
        }

        /// <summary>
        /// Works for files and folders alike. The lookup goes straight to itemService, so Parent is
        /// not rewritten here as it is in GetItemsFromPaths.
        /// </summary>
        public async Task OpenInMeldaRix(MountPointPath localPath)
        {
            appService.ReportingService.SendEvent(SFWindowsEventAction.GetOpenInWeb_ContextMenu());

            var item = await itemService.GetAsync(ToInternalPath(localPath));
            if (ExistsInRemote<IFileSystemItem>(item))
            {
                GetViewModel(item).GenerateOpenInWebLinkCommand.Execute();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// GetRemoteItemsFromPaths drops both unknown and local-only items, so comparing counts
        /// catches either case. For example, two paths where one item exists only locally give 1
        /// against 2 and show the error window.
        /// </summary>
        public async Task ShareEmail(IEnumerable<MountPointPath> localPaths)
        {
            var localPathsCount = localPaths.Count();
            if (localPathsCount == 0)
            {
                return;
            }

            var filesAndFolders = await GetRemoteItemsFromPaths(localPaths);

            if (filesAndFolders.Count != localPathsCount)
            {
                logger.Trace($"{LogTag} ShareEmail: Some file paths could not be found in the database.");
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
            else
            {
                // Returns at once; the share action itself runs unawaited inside the helper.
                ShareEmailForFilesFolders(filesAndFolders);
            }
        }

        /// <summary>
        /// Follows the same steps as ShareEmail, differing only in the factory action the helper
        /// picks.
        /// </summary>
        public async Task ShareLink(IEnumerable<MountPointPath> localPaths)
        {
            var localPathsCount = localPaths.Count();
            if (localPathsCount == 0)
            {
                return;
            }

            var filesAndFolders = await GetRemoteItemsFromPaths(localPaths);

            if (filesAndFolders.Count != localPathsCount)
            {
                logger.Trace($"{LogTag} ShareEmail: Some file paths could not be found in the database.");
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
            else
            {
                ShareLinkForFilesFolders(filesAndFolders);
            }
        }

        /// <summary>
        /// Follows the same steps as ShareEmail but hands the items to the email-app share action.
        /// </summary>
        public async Task ShareWithEmailApp(IEnumerable<MountPointPath> localPaths)
        {
            var localPathsCount = localPaths.Count();
            if (localPathsCount == 0)
            {
                return;
            }

            var filesAndFolders = await GetRemoteItemsFromPaths(localPaths);

            if (filesAndFolders.Count != localPathsCount)
            {
                logger.Trace($"{LogTag} ShareWithEmailApp: Some file paths could not be found in the database.");
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
            else
            {
                MeldaRixsFoldersWithEmailApp(filesAndFolders);
            }
        }

        /// <summary>
        /// Only files pass the check. The cast then assumes the same object is also a File, and the
        /// action is started without awaiting it.
        /// </summary>
        public async Task InitiateWorkflow(MountPointPath localPath)
        {
            var item = await GetItemFromPath(localPath);
            if (ExistsInRemote<FileSystemFile>(item))
            {
                contextMenuActionFactory.GetInitiateWorkflow((File)item).Execute().Forget(appService.ReportingService);
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// Only remote folders pass. A file or a local-only folder gets the generic error window
        /// instead.
        /// </summary>
        public async Task RequestEmail(MountPointPath folderPath)
        {
            var item = await itemService.GetAsync(ToInternalPath(folderPath));
            
            if (ExistsInRemote<FileSystemFolder>(item))
            {
                contextMenuActionFactory.GetRequestByEmailAction((Folder)item).Execute().Forget();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// Same checks as RequestEmail, ending in the link request action.
        /// </summary>
        public async Task RequestLink(MountPointPath folderPath)
        {
            var item = await itemService.GetAsync(ToInternalPath(folderPath));

            if (ExistsInRemote<FileSystemFolder>(item))
            {
                contextMenuActionFactory.GetRequestByLinkAction((Folder)item).Execute().Forget();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// Same checks as RequestEmail, ending in the email-app request action.
        /// </summary>
        public async Task RequestWithEmailApp(MountPointPath folderPath)
        {
            var item = await itemService.GetAsync(ToInternalPath(folderPath));

            if (ExistsInRemote<FileSystemFolder>(item))
            {
                contextMenuActionFactory.GetRequestByEmailAppAction((Folder)item).Execute().Forget();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// Runs the view model command synchronously after the remote-folder check. The item comes
        /// from a direct lookup, so its Parent is left as loaded.
        /// </summary>
        public async Task AddPeopleToFolder(MountPointPath folderPath)
        {
            var item = await itemService.GetAsync(ToInternalPath(folderPath));

            if (ExistsInRemote<FileSystemFolder>(item))
            {
                GetViewModel(item).AddPeopleToFolderCommand.Execute();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// Same flow as AddPeopleToFolder, ending in the permissions command.
        /// </summary>
        public async Task ManageFolderPermissions(MountPointPath folderPath)
        {
            var item = await itemService.GetAsync(ToInternalPath(folderPath));

            if (ExistsInRemote<FileSystemFolder>(item))
            {
                GetViewModel(item).ManageFolderPermissionsCommand.Execute();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// Unlike the folder-only commands above, any remote file-system item, file or folder, is
        /// accepted.
        /// </summary>
        public async Task ViewDetails(MountPointPath localPath)
        {
            var item = await GetItemFromPath(localPath);
            if (ExistsInRemote<IFileSystemItem>(item))
            {
                GetViewModel(item).ViewDetailsCommand.Execute();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// For a single path AllParentsMatch is trivially true, so GetItemsFromPaths always
        /// replaces Parent with GetParent's result. That result is null when the item has no
        /// LocalId, and then Parent?.url is null and the error window is shown instead of the
        /// prompt.
        /// </summary>
        public async Task CheckOut(MountPointPath localPath)
        {
            var item = await GetItemFromPath(localPath);
            if (ExistsInRemote(item, out FileSystemFile file) && item.Parent?.url != null)
            {
                contextMenuActionFactory.GetCheckOutWithPrompt(file).Execute().Forget();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// Uses the same remote-file and parent-url test as CheckOut before starting check-in
        /// unawaited.
        /// </summary>
        public async Task CheckIn(MountPointPath localPath)
        {
            var item = await GetItemFromPath(localPath);
            if (ExistsInRemote(item, out FileSystemFile file) && item.Parent?.url != null)
            {
                contextMenuActionFactory.GetCheckIn(file).Execute().Forget();
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// The predicate lets the toggle run only when the item is not yet a favorite. A second Add
        /// on an existing favorite therefore does nothing and shows no error.
        /// </summary>
        public async Task AddFavorite(MountPointPath localPath)
        {
            await ToggleFavorite(localPath, item => item?.Favorite == null);
        }

        /// <summary>
        /// Mirror of AddFavorite: only an item that already has a Favorite is toggled.
        /// </summary>
        public async Task RemoveFavorite(MountPointPath localPath)
        {
            await ToggleFavorite(localPath, item => item?.Favorite != null);
        }

        /// <summary>
        /// Synchronous. ToInternalPath can throw here before any sign-in starts, and the sign-in
        /// task itself is not awaited.
        /// </summary>
        public void ConnectorSignIn(MountPointPath folderPath)
        {
            connectorAuthInitiator.InitiateConnectorAuth(ToInternalPath(folderPath)).Forget();
        }

        /// <summary>
        /// Fails with an error window on unknown or local-only items. A root item or mixed parents,
        /// however, make it return silently.
        /// </summary>
        public async Task Download(IEnumerable<MountPointPath> localPaths)
        {
            var localPathsCount = localPaths.Count();
            if (localPathsCount == 0)
            {
                return;
            }

            var filesAndFolders = await GetRemoteItemsFromPaths(localPaths);

            if (filesAndFolders.Count != localPathsCount)
            {
                logger.Trace($"{LogTag} Download: Some file paths could not be found in the database.");
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
                return;
            }

            // Any selected item with id "top" cancels the whole download, not just that item.
            if (filesAndFolders.Any(i => i.Id == "top"))
            {
                return;
            }

            // Parent here is the one GetItemsFromPaths may have replaced. For example, files under
            // A and A/B have different parent paths, so parentFolder is null and nothing is
            // downloaded.
            var parentPath = filesAndFolders[0].Parent?.Path;
            var parentFolder = filesAndFolders.All(i => i.Parent?.Path == parentPath) ? (Folder)filesAndFolders[0].Parent : null;
            if (parentFolder == null)
            {
                return;
            }

            contextMenuActionFactory.GetDownload(parentFolder, filesAndFolders.Cast<IFileSystemItem>().ToImmutableArray()).Execute().Forget(appService.ReportingService);
        }

        /// <summary>
        /// No existence check is made; the looked-up item is cast to a folder and the upload is
        /// started unawaited.
        /// </summary>
        public async Task Upload(MountPointPath folderPath)
        {
            var folder = (FileSystemFolder)await itemService.GetAsync(ToInternalPath(folderPath));
            contextMenuActionFactory.GetUpload(folder).Execute().Forget(appService.ReportingService);
        }

        /// <summary>
        /// Same guard as CheckOut and CheckIn: a remote file with a parent url.
        /// </summary>
        public async Task DiscardCheckOut(MountPointPath localPath)
        {
            var item = await GetItemFromPath(localPath);
            if (ExistsInRemote(item, out FileSystemFile file) && item.Parent?.url != null)
            {
                contextMenuActionFactory.GetDiscardCheckOut(file).Execute().Forget(appService.ReportingService);
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// Unknown and local-only paths are dropped without notice, so the sync action can receive
        /// fewer items than paths, even none.
        /// </summary>
        public async Task Sync(IEnumerable<MountPointPath> localPaths)
        {
            var fileSystemItems = await GetFileSystemItemsFromPaths(localPaths);
            contextMenuActionFactory.GetSyncAction(fileSystemItems.ToImmutableArray()).Execute().Forget();
        }

        /// <summary>
        /// Same item filtering as Sync, handed to the unsync action.
        /// </summary>
        public async Task Unsync(IEnumerable<MountPointPath> localPaths)
        {
            var fileSystemItems = await GetFileSystemItemsFromPaths(localPaths);
            contextMenuActionFactory.GetUnsyncAction(fileSystemItems.ToImmutableArray()).Execute().Forget();
        }

        /// <summary>
        /// Exactly one path is accepted; any other count throws before a lookup. A missing item, or
        /// one that is not an IFileSystemItem, reaches the factory as null through the as cast.
        /// </summary>
        public async Task Resolve(IEnumerable<MountPointPath> localPaths)
        {
            if (localPaths.Count() != 1)
            {
                throw new ArgumentException($"{nameof(localPaths)} has invalid number of items: {localPaths.Count()}");
            }

            var localPath = localPaths.First();
            var item = (await GetItemFromPath(localPath)) as IFileSystemItem;
            contextMenuActionFactory.GetResolveAction(item).Execute().Forget();
        }

        /// <summary>
        /// Blocks the calling thread until the async resolve-and-refresh finishes and returns its
        /// string.
        /// </summary>
        public string ResolvePath(Uri uri)
        {
            return pathResolver.ResolveAndRefresh(uri).GetAwaiter().GetResult();
        }

        /// <summary>
        /// No existence or type check: whatever GetItemFromPath returns, null included, is passed
        /// to the factory.
        /// </summary>
        public async Task OpenOriginalLocation(MountPointPath localPath)
        {
            var item = await GetItemFromPath(localPath);
            contextMenuActionFactory.GetOpenOriginalLocationAction(item).Execute().Forget(appService.ReportingService);
        }

        /// <summary>
        /// Convenience overload for callers that need only the yes/no answer.
        /// </summary>
        private static bool ExistsInRemote<T>(Item item) where T : class, IFileSystemItem
        {
            return ExistsInRemote<T>(item, out _);
        }

        /// <summary>
        /// A null item or one of another type fails the as cast and gives false. Otherwise the
        /// item's own ExistsInRemote flag decides.
        /// </summary>
        private static bool ExistsInRemote<T>(Item item, out T fsItem) where T : class, IFileSystemItem
        {
            fsItem = item as T;
            return fsItem != null && fsItem.ExistsInRemote;
        }

        /// <summary>
        /// Items come pre-filtered through ExistsInRemote&lt;IFileSystemItem&gt;, so each one
        /// already passed the IFileSystemItem test before this loop checks it again.
        /// </summary>
        private async Task<List<IFileSystemItem>> GetFileSystemItemsFromPaths(IEnumerable<MountPointPath> localPaths)
        {
            var items = new List<IFileSystemItem>();
            var remoteItems = await GetRemoteItemsFromPaths(localPaths);
            foreach (var item in remoteItems)
            {
                if (item is IFileSystemItem fsItem)
                {
                    items.Add(fsItem);
                }
                else
                {
                    throw new ArgumentException($"{LogTag} Sync - Item must be IFileSystemItem");
                }
            }

            return items;
        }

        /// <summary>
        /// The remote check comes first, so a missing item shows the error window even when the
        /// predicate would have refused. A refused predicate ends silently.
        /// </summary>
        private async Task ToggleFavorite(MountPointPath localPath, Func<Item, bool> shouldToggle)
        {
            var item = await GetItemFromPath(localPath);
            if (ExistsInRemote<IFileSystemItem>(item))
            {
                if (shouldToggle.Invoke(item))
                {
                    ToggleFavorite(item);
                }
            }
            else
            {
                messenger.Send(new ShowErrorMessageWindowMessage(AppResources.Message_ActionNotCompleted));
            }
        }

        /// <summary>
        /// Blocks on the server call through Task.Run. On failure it sends
        /// ToggleFavoriteFailedMessage and leaves the local Favorite unchanged.
        /// </summary>
        private void ToggleFavorite(Item item)
        {
            var actionResult = Task.Run(() => actionService.FolderActions.ToggleFavoriteAsync(item)).Result;

            if (!actionResult.Success)
            {
                messenger.Send(new ToggleFavoriteFailedMessage(item));
                return;
            }

            // The new state comes from the server response. A null favorite url, as after a
            // removal, clears item.Favorite.
            UpdateFavoriteUrl(item, actionResult?.Result?.Favorite?.url);

            // Listeners are told only after the in-memory and local-store updates above.
            messenger.Send(new ToggleFavoriteMessage(item));

            // Don't need to wait for this call to finish.
            Task.Run(() => internalActionService.RefreshFolderById("favorites")).Forget(appService.ReportingService);
        }

        /// <summary>
        /// Changes the item in memory and then writes the same favorite state to the local store,
        /// keyed by the item's LocalId.
        /// </summary>
        private void UpdateFavoriteUrl(Item item, Uri favoriteUrl)
        {
            item.Favorite = favoriteUrl != null ? new Favorite {url = favoriteUrl} : null;
            var update = new FavoriteInfoUpdate(item.Cast<IFileSystemItem>().LocalId.Value, item);
            localItemService.Update(update);
        }

        /// <summary>
        /// Wraps the single path in a list, so the Parent rewriting applies. A path with no item
        /// yields null.
        /// </summary>
        private async Task<Item> GetItemFromPath(MountPointPath localPath)
        {
            return (await GetItemsFromPaths(new List<MountPointPath> { localPath })).SingleOrDefault();
        }

        /// <summary>
        /// Keeps only items that are file-system items existing remotely, in path order.
        /// </summary>
        private async Task<List<Item>> GetRemoteItemsFromPaths(IEnumerable<MountPointPath> filePaths)
        {
            return (await GetItemsFromPaths(filePaths)).Where(item => ExistsInRemote<IFileSystemItem>(item)).ToList();
        }

        /// <summary>
        /// Unknown paths are dropped without error, but a path outside every mount point throws
        /// from ToInternalPath. Order follows filePaths.
        /// </summary>
        private async Task<List<Item>> GetItemsFromPaths(IEnumerable<MountPointPath> filePaths)
        {
            var items = new List<Item>();
            foreach (var path in filePaths)
            {
                var item = await itemService.GetAsync(ToInternalPath(path));
                if (item != null)
                {
                    items.Add(item);
                }
            }

            if (items.Count == 0)
            {
                return items;
            }

            // Example: parents with ids "abc" and "ABC" match case-insensitively, so every item
            // gets GetParent(items[0]), which may be null.
            if (AllParentsMatch(items))
            {
                var parent = GetParent(items[0]);
                foreach (var item in items)
                {
                    item.Parent = parent;
                }
            }

            return items;
        }

        /// <summary>
        /// Compares by id, ignoring case. When every item has no Parent, all ids are null and still
        /// count as a match.
        /// </summary>
        private bool AllParentsMatch(List<Item> items)
        {
            var parentId = items[0].Parent?.Id;
            return items.All(i => string.Equals(i.Parent?.Id, parentId, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Returns null for items without a LocalId. Otherwise it loads the local parent by
        /// ParentPath, blocking on the result. When that parent is the favorites folder, it builds
        /// a Folder from the item's own Parent id and web URI instead.
        /// </summary>
        private Folder GetParent(Item item)
        {
            ItemInfo info = null;
            if (item is IFileSystemItem fileSystemItem && fileSystemItem.LocalId != default)
            {
                var parentFolder = itemService.GetAsync<FileSystemFolder>(fileSystemItem.ParentPath).Result;
                if (parentFolder.IsFavorites() && item.Parent != null)
                {
                    // The web URI comes from the API client for the item's own parent id, not from
                    // the local favorites folder.
                    var webParentUri = appService.MeldaRixClient.Items.GetEntityUriFromId(item.Parent.Id);
                    try
                    {
                        // Permissions come from the locally stored folder when the lookup
                        // succeeds. Any exception falls back to the fixed set below.
                        info = itemService.GetLocalFolderWithoutNameOrPath((MeldaRixId)item.Parent.Id).Info;
                    }
                    catch
                    {
                        // Fallback permission set used when the parent's local info cannot be
                        // read.
                        var constraints = ItemAction.CanAddFolder |
                                          ItemAction.CanAddNote |
                                          ItemAction.CanView |
                                          ItemAction.CanDownload |
                                          ItemAction.CanUpload |
                                          ItemAction.CanSend |
                                          ItemAction.CanDeleteCurrentItem |
                                          ItemAction.CanDeleteChildItems |
                                          ItemAction.CanManagePermissions;

                        info = modelConverter.ToItemInfo(constraints);
                    }

                    return new Folder { Id = item.Parent.Id, Info = info, url = webParentUri };
                }

                return parentFolder;
            }

            return null;
        }

        /// <summary>
        /// Uses the Parent set by GetItemsFromPaths. Paths are compared with ==, so they must match
        /// exactly, unlike the case-insensitive id check in AllParentsMatch.
        /// </summary>
        private Folder GetParentFolderForItems(List<Item> items)
        {
            if (items.Any(i => i.Id == "top"))
            {
                return null;
            }

            var parentPath = items[0].Parent?.Path;
            if (!items.All(i => i.Parent?.Path == parentPath))
            {
                return null;
            }

            return (Folder)items[0].Parent;
        }

        /// <summary>
        /// View models come from the factory for each call; this class keeps none.
        /// </summary>
        private SfWindowsItemViewModel GetViewModel(Item item)
        {
            return sfWindowsItemViewModelFactory.GetInstance(item);
        }

        /// <summary>
        /// A root item or mixed parents end here with only a trace message. The user sees no error
        /// window.
        /// </summary>
        private void ShareEmailForFilesFolders(List<Item> items)
        {
            var parentFolder = GetParentFolderForItems(items);
            if (parentFolder == null)
            {
                logger.Trace($"{LogTag} ShareEmailForFilesFolders: Could not get parent folder for items.");
                return;
            }

            // Don't await this call
            contextMenuActionFactory.GetShareByEmailAction(parentFolder, items.ToImmutableArray()).Execute().Forget();
        }

        /// <summary>
        /// Same parent check as ShareEmailForFilesFolders, then the link share action.
        /// </summary>
        private void ShareLinkForFilesFolders(List<Item> items)
        {
            var parentFolder = GetParentFolderForItems(items);
            if (parentFolder == null)
            {
                logger.Trace($"{LogTag} ShareEmailForFilesFolders: Could not get parent folder for items.");
                return;
            }

            // Don't await this call
            contextMenuActionFactory.GetShareByLinkAction(parentFolder, items.ToImmutableArray()).Execute().Forget();
        }
        /// <summary>
        /// Same parent check, then the email-app share action.
        /// </summary>
        private void MeldaRixsFoldersWithEmailApp(List<Item> items)
        {
            var parentFolder = GetParentFolderForItems(items);
            if (parentFolder == null)
            {
                logger.Trace($"{LogTag} ShareEmailForFilesFolders: Could not get parent folder for items.");
                return;
            }

            // Don't await this call
            contextMenuActionFactory.GetShareByEmailAppAction(parentFolder, items.ToImmutableArray()).Execute().Forget();
        }

        /// <summary>
        /// Mount points are tried in the order GetMountPoints returns, and the first one that can
        /// translate the path wins.
        /// </summary>
        private InternalPath ToInternalPath(MountPointPath mountPointPath)
        {
            foreach (var point in mountPointService.GetMountPoints())
            {
                if (point.TryGetInternalPath(mountPointPath, out InternalPath internalPath))
                {
                    return internalPath;
                }
            }

            throw new ArgumentException($"No matching mount point found for context menu path {mountPointPath}");
        }
    }
}
