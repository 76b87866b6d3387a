/*
 * Opens Explorer at the place where an item lives in the drive, rather than under favorites.
 * TryGetPathToOpen first looks through the item's locally cached paths for one not rooted in
 * favorites. Failing that, it asks the server for the item's semantic path and turns it into an
 * internal path. Execute then tries each mount point in turn, maps the internal path onto it and
 * asks Explorer to select it, stopping at the first that succeeds; failures are only traced.
 */
using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Helpers;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class OpenOriginalLocationAction : ContextMenuActionBase
    {
        readonly Item item;
        private readonly ILogger logger;
        private const string LogTag = "OpenOriginalLocationAction";
        private readonly IMountPointService mountPointService;
        private readonly IItemService itemService;
        private readonly IPathHelper pathHelper;
        private readonly IRemoteItemService remoteItemService;
        private readonly IProcessHelper processHelper;

        public OpenOriginalLocationAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            ILogger logger,
            IMountPointService mountPointService,
            IItemService itemService,
            IPathHelper pathHelper,
            IRemoteItemService remoteItemService,
            Item item,
            IProcessHelper processHelper) : base(permissionService, reportingService)
        {
            this.item = item;
            this.logger = logger;
            this.mountPointService = mountPointService;
            this.itemService = itemService;
            this.pathHelper = pathHelper;
            this.remoteItemService = remoteItemService;
            this.processHelper = processHelper;
        }

        private async Task<(bool found, InternalPath originalPath)> TryGetPathToOpen()
        {
            var (found, internalPath) = await TryGetNonFavoritePath(item);
            if(found)
            {
                return (true, internalPath);
            }

            // Can't find anytihng in local cache, let's try get the semantic path
            return await TryGetNonFavoritePathFromRemote(item);
        }

        /// <summary>
        /// Always offered; an item whose location cannot be found simply does nothing when run.
        /// </summary>
        protected override Task<bool> CanExecute() => Task.FromResult(true);

        public override async Task Execute()
        {
            var (found, internalPath) = await TryGetPathToOpen();

            if(!found)
            {
                logger.Trace($"{LogTag} Couldn't find original location of '{item.Name}'");
                return;
            }

            var mountPoints = mountPointService.GetMountPoints();
            // For example, with two mount points where the path maps only under the second, the
            // first is skipped by TryGetMountPointPath and the second is opened. A mapping that
            // Explorer fails to open also moves on to the next mount point.
            foreach(var mountPoint in mountPoints)
            {
                if(mountPoint.TryGetMountPointPath(internalPath, out var mountPointPath) && TryOpenInExplorer(mountPointPath.ToString()))
                {
                    return;
                }
            }

            logger.Trace($"{LogTag} Couldn't open original location '{internalPath}' of '{item.Name}'");
        }

        /// <summary>
        /// Returns false instead of throwing, so Execute can go on to the next mount point.
        /// </summary>
        private bool TryOpenInExplorer(string filePath)
        {
            try
            {
                // We try to open file in explorer under mount path
                processHelper.SelectFileInExplorer(filePath);
                return true;
            }
            catch(Exception)
            {
                logger.Trace($"{LogTag} Couldn't open location '{filePath}' in explorer");
                return false;
            }
        }

        private async Task<(bool found, InternalPath originalPath)> TryGetNonFavoritePath(Item favoritedItem)
        {
            // All local paths cached for the item id; an empty list means the item is not known
            // locally.
            var allPaths = itemService.GetLocalPaths(favoritedItem.Id);
            if(allPaths.Count == 0)
            {
                return (false, default);
            }

            // The first path outside favorites wins. If every path is under favorites, the result
            // is not found and TryGetPathToOpen falls back to the server.
            foreach(var path in allPaths)
            {
                if(!await pathHelper.IsPathRootedInFavorites(path))
                {
                    return (true, path);
                }
            }

            return (false, default);
        }

        private async Task<(bool found, InternalPath originalPath)> TryGetNonFavoritePathFromRemote(Item favoritedItem)
        {
            Uri uri = null;

            // Files supply their url field and folders their GetUrl value; any other Item type
            // cannot be looked up remotely.
            switch(favoritedItem)
            {
                case FileSystemFile ffile:
                    uri = ffile.url;
                    break;
                case FileSystemFolder ffolder:
                    uri = ffolder.GetUrl();
                    break;
                default:
                    return (false, default);
            }

            if(uri is null)
            {
                return (false, default);
            }

            var itemWithSemanticPath = await remoteItemService.GetItemWithSemanticPath(uri);
            // The item can exist remotely without a semantic path, and in that case no location is
            // reported.
            if(itemWithSemanticPath.SemanticPath == null)
            {
                return (false, default);
            }

            // The semantic path is converted to the drive's internal form so that Execute can map
            // it onto mount points.
            var internalPath = SemanticPathHelper.GetInternalPath(itemWithSemanticPath.SemanticPath);
            return (true, internalPath);
        }
    }
}
