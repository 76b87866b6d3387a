using System;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Exceptions;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Finds where a server item shows in the drive as mounted on this machine.
    /// </summary>
    public class PathResolver : IPathResolver
    {
        private readonly IItemService itemService;
        private readonly IRemoteItemService remoteItemService;
        private readonly IInternalActionService internalActionService;
        private readonly IMountPointService mountPointService;
        private readonly IPathHelper pathHelper;

        public PathResolver(
            IItemService itemService,
            IRemoteItemService remoteItemService,
            IInternalActionService internalActionService,
            IMountPointService mountPointService,
            IPathHelper pathHelper)
        {
            this.itemService = itemService;
            this.remoteItemService = remoteItemService;
            this.internalActionService = internalActionService;
            this.mountPointService = mountPointService;
            this.pathHelper = pathHelper;
        }

        /// <summary>
        /// The server gives the item's place in the drive (its semantic path); the folder it sits
        /// in is listed again before the item is looked up there. Throws PathResolutionException
        /// when the drive is mounted nowhere.
        /// </summary>
        public async Task<string> ResolveAndRefresh(Uri fileUri)
        {
            var item = await remoteItemService.GetItemWithSemanticPath(fileUri);
            if (string.IsNullOrEmpty(item?.SemanticPath))
            {
                return null;
            }

            var internalPath = SemanticPathHelper.GetInternalPath(item.SemanticPath);
            if (!mountPointService.TryGetMountPointPath(internalPath, out var mountPointPath)
                || !mountPointService.TryGetMountPointPath(GetParentPath(internalPath), out var parentMountPointPath))
            {
                throw new PathResolutionException($"The drive is not mounted to show {fileUri}");
            }

            await internalActionService.RefreshFolderByPath(parentMountPointPath);
            return await itemService.GetAsync(internalPath) != null ? mountPointPath.ToString() : null;
        }

        /// <summary>
        /// The first place the drive holds the file outside favorites, which only link to it.
        /// </summary>
        public async Task<MountPointPath> Resolve(File file)
        {
            foreach (var path in itemService.GetLocalPaths(file.Id))
            {
                if (!await pathHelper.IsPathRootedInFavorites(path) && mountPointService.TryGetMountPointPath(path, out var mountPointPath))
                {
                    return mountPointPath;
                }
            }

            return default(MountPointPath);
        }

        private static InternalPath GetParentPath(InternalPath path)
        {
            return path.Segments.Reverse().Skip(1).Reverse().Aggregate(InternalPath.Root, (parent, name) => parent.GetChildPath(name));
        }
    }
}
