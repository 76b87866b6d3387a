/*
 * Opens Windows Explorer at an item's location outside the favorites area. It first looks through
 * the item's known local paths and takes the first one not rooted in favorites. Failing that, it
 * asks the remote service for the item's semantic path and converts it. The path is then mapped
 * through each mount point in turn, and the first one that can be selected in Explorer wins. Every
 * failure is only traced to the log, so the user sees nothing.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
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

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class OpenOriginalLocationAction : ContextMenuActionBase
    {
        private readonly Item item;
        
        private readonly ILogger logger;

        private const string LogTag = "OpenOriginalLocationAction";
        
        private readonly IMountPointService mountPointService;
        
        private readonly IItemService itemService;
        
        private readonly IPathHelper pathHelper;
        
        private readonly IRemoteItemService remoteItemService;
        
        private readonly IProcessHelper processHelper;

        public OpenOriginalLocationAction(IPermissionService permissionService,
            IReportingService reportingService, ILogger logger, 
            IMountPointService mountPointService, IItemService itemService,
            IPathHelper pathHelper, IRemoteItemService remoteItemService, 
            Item item, IProcessHelper processHelper)
            : base(permissionService, reportingService)
        {
            this.item = item;
            
            this.logger = logger;
            
            this.mountPointService = mountPointService;
            
            this.itemService = itemService;
            
            this.pathHelper = pathHelper;
            
            this.remoteItemService = remoteItemService;
            
            this.processHelper = processHelper;
        }

        private async Task<(bool, InternalPath)> TryGetPathToOpen()
        {
            var (nonFavoritePathFoundFromGhosts, nonFavPathFromGhosts) = await TryGetNonFavoritePath(item);
            if (nonFavoritePathFoundFromGhosts)
            {
                return (true, nonFavPathFromGhosts);
            }
            
            // get path from remote
            return await TryGetNonFavoritePathFromRemote(item);
        }

        public override async Task Execute()
        {
            var (clickedItemLocalPathFound, path) = await TryGetPathToOpen();
            if (!clickedItemLocalPathFound)
            {
                logger.Trace($"{LogTag} Couldn't find original location of \'{item.Name}\'");
                    
                return;
            }

            foreach (var mountPoint in mountPointService.GetMountPoints())
            {
                    
                // A mount point that cannot express the path, or whose Explorer launch throws, is
                // skipped and the next one is tried.
                if (mountPoint.TryGetMountPointPath(path, out var mountPointPath) &&
                    TryOpenInExplorer(mountPointPath.ToString()))
                {
                    return;
                }

            }
                
            // Reached when no mount point maps the path or every Explorer attempt failed.
            logger.Trace($"{LogTag} Couldn't open original location \'{path.ToString()}\' of \'{item.Name}\'");
        }

        private bool TryOpenInExplorer(string filePath)
        {
            // Any exception from launching Explorer becomes false, so Execute can move on to the
            // next mount point.
            try
            {
                processHelper.SelectFileInExplorer(filePath);
                return true;
            }
            catch (Exception)
            {
                logger.Trace($"{LogTag} Couldn't open location \'{filePath}\' in explorer");
                    
                return false;
            }
        }
        
        private async Task<(bool, InternalPath)> TryGetNonFavoritePath(Item favoritedItem)
        {
            var localPaths = itemService.GetLocalPaths(favoritedItem.Id);

            // No known local paths yields default, that is (false, default path), which sends the
            // caller on to the remote lookup.
            if (localPaths.Count == 0)
            {
                return default;
            }

            foreach (var path in localPaths)
            {
                // Paths are checked in the order returned; the first one not under favorites is
                // used, even if later ones also qualify.
                if (!await pathHelper.IsPathRootedInFavorites(path))
                {
                    return (true, path);
                }
            }
            return default;
        }
        
        private async Task<(bool,InternalPath)> TryGetNonFavoritePathFromRemote(Item favoritedItem)
        {
            Uri url = null;
            
            // Files carry their URL directly and folders derive it through GetUrl; any other item
            // type counts as not found.
            switch (favoritedItem)
            {
                case FileSystemFile ghostFile:
                    url = ghostFile.url;
                    break;
                case FileSystemFolder folder:
                    url = folder.GetUrl();
                    break;
                default:
                    return default;
            }

            if (url == null)
            {
                return default; 
            }
            
            var item = await remoteItemService.GetItemWithSemanticPath(url);
            // A returned item without a semantic path means the location cannot be resolved.
            if (item.SemanticPath == null)
            {
                return default;
            }
            
            // The converted path is not checked against favorites, unlike the paths from the local
            // lookup.
            var path = SemanticPathHelper.GetInternalPath(item.SemanticPath);
            return (true, path);
        }
    }
}
