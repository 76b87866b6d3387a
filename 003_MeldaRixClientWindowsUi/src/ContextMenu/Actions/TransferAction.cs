/*
 * Base for context-menu transfers from source paths to a destination path. TransferItems asks the
 * derived class for both. If both are present, it first tries a copy inside the provider. For
 * that, every source path and the destination must map to internal paths, either given directly or
 * translated from a mount-point path by the mount-point service. ShouldCopy must also approve the
 * destination folder and the first source item. In that case it copies through the action service
 * and broadcasts start and end state messages. Otherwise it falls back to the derived class's
 * Transfer.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Actions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Messages;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public abstract class TransferAction : ContextMenuActionBase
    {
        /// <summary>
        /// Provided for derived classes to fill and read; nothing in this class touches it.
        /// </summary>
        protected readonly List<Item> itemsWithPathLengthViolations = new List<Item>();
        protected readonly ILogger logger;
        protected readonly IMessenger messenger;

        readonly IInternalActionService internalActionService;
        readonly IActionService actionService;
        readonly IMountPointService mountPointService;
        readonly IItemService itemService;

        protected abstract Task<IEnumerable<string>> GetItemsToTransfer();
        protected abstract Task<string> GetDestinationFolder();
        protected abstract Task Transfer();

        private static readonly char PathSeparator = Path.DirectorySeparatorChar;

        protected TransferAction(IPermissionService permissionService, IReportingService reportingService, IMessenger messenger,
            IInternalActionService internalActionService, IActionService actionService,
            IMountPointService mountPointService, IItemService itemService, ILogger logger) : base(permissionService, reportingService)
        {
            this.logger = logger;
            this.messenger = messenger;
            this.actionService = actionService;
            this.internalActionService = internalActionService;
            this.mountPointService = mountPointService;
            this.itemService = itemService;
        }

        /// <summary>
        /// The sources are fetched before the destination. An empty source list or a blank
        /// destination ends the method without copying or calling Transfer.
        /// </summary>
        protected async Task TransferItems()
        {
            var transferItemPaths = await GetItemsToTransfer();
            var destinationPath = await GetDestinationFolder();

            if (!transferItemPaths.Any() || string.IsNullOrWhiteSpace(destinationPath))
            {
                return;
            }

            // Transfer runs only when the copy path was not taken.
            var copied = await MaybeCopy(transferItemPaths, destinationPath);
            if (!copied)
            {
                await Transfer();
            }
        }


        /// <summary>
        /// Returns true once Copy has run, even if the copy then reported failure. In that case
        /// Transfer is not tried.
        /// </summary>
        private async Task<bool> MaybeCopy(IEnumerable<string> transferItemPaths, string destinationPath)
        {
            var sourceInternalPaths = GetSourceInternalPaths(transferItemPaths);
            var destinationInternalPath = default(InternalPath);
            // The result is ignored because a failed lookup leaves the default value, and that is
            // checked below.
            TryGetInternalPath(destinationPath, out destinationInternalPath);

            if (sourceInternalPaths != null && destinationInternalPath != default)
            {
                // Only the first source item decides. For example, if three paths are selected and
                // the first is a provider item, all three are copied.
                var oneSourceItem = await itemService.GetAsync(sourceInternalPaths.First());
                var destinationFolder = await itemService.GetAsync(destinationInternalPath) as Folder;

                if (ShouldCopy(destinationFolder, oneSourceItem))
                {
                    // The items are fetched together with Task.WhenAll, and the results keep the
                    // order of sourceInternalPaths. The first item is fetched again here.
                    var sourceItems = (await Task.WhenAll(sourceInternalPaths.Select((internalPath) => itemService.GetAsync(internalPath)))).ToList();
                    await Copy(destinationFolder, sourceItems);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// All or nothing: one path that cannot be mapped returns null, so a mixed selection falls
        /// back to Transfer.
        /// </summary>
        List<InternalPath> GetSourceInternalPaths(IEnumerable<string> transferItemPaths)
        {
            var sourceInternalPaths = new List<InternalPath>();
            foreach(var path in transferItemPaths)
            {
                InternalPath sourceInternalPath;
                if (!TryGetInternalPath(path, out sourceInternalPath))
                {
                    sourceInternalPaths = null;
                    break;
                }
                sourceInternalPaths.Add(sourceInternalPath);
            }

            return sourceInternalPaths;
        }

        async Task Copy(Folder destinationFolder, List<Item> itemsToCopy)
        {
            logger.Info($"copying {itemsToCopy.Count()} items to {destinationFolder.Name}");
            // The same message instance is sent at the start and at the end, with State and
            // ItemsToCopy changed in between.
            var stateMessage = new MeldaRixCopyStateMessage()
            {
                DestinationFolder = destinationFolder,
                ItemsToCopy = itemsToCopy,
                State = MeldaRixCopyState.Started
            };
            messenger.Send(stateMessage);
            
            var result = await actionService.ItemActions.CopyItemsAsync(itemsToCopy, destinationFolder, true);
            // Success with a non-empty result refreshes the destination and reports the items the
            // server returned. Success on an async operation reports Completed with the original
            // items and does no refresh. Any other case, including a success with an empty result
            // that is not async, is reported as Failed.
            if (result.Success && result.Result?.Count() > 0)
            {
                await internalActionService.RefreshFolderById(destinationFolder.Id);
                stateMessage.State = MeldaRixCopyState.Completed;
                stateMessage.ItemsToCopy = result.Result;
                logger.Info($"Copied {itemsToCopy.Count()} items to {destinationFolder.Name}");
            }
            else if(result.Success && result.IsAsyncOperation)
            {
                stateMessage.State = MeldaRixCopyState.Completed;
                stateMessage.ItemsToCopy = itemsToCopy;
                logger.Info($"Initiated async operation for copy of {itemsToCopy.Count()} items to {destinationFolder.Name}");
            }
            else
            {
                logger.Error($"Error in copying {itemsToCopy.Count()} items to {destinationFolder.Name}. Error: {(result.Exception != null ? result.Exception.Message : "No exception found")}");
                stateMessage.State = MeldaRixCopyState.Failed;
            }

            messenger.Send(stateMessage);
        }

        /// <summary>
        /// Virtual, so derived actions can widen or narrow when the copy path is taken. By default
        /// both the destination and the item must be provider items.
        /// </summary>
        protected virtual bool ShouldCopy(Folder destinationFolder, Item itemToCopy)
        {
            return CoreUtils.IsMeldaRixProvider(destinationFolder) && CoreUtils.IsMeldaRixProvider(itemToCopy);
        }

        /// <summary>
        /// Lets derived classes test whether a local path maps into the drives and get its internal
        /// path.
        /// </summary>
        protected bool PathIsInMeldaRixDrives(string fullPath, out InternalPath internalPath)
        {
            return TryGetInternalPath(fullPath, out internalPath);
        }        

        /// <summary>
        /// Two forms are accepted. A path in internal form is used as it is; a mount-point path is
        /// translated by the mount-point service. Anything else gives false and the default path.
        /// </summary>
        bool TryGetInternalPath(string fullPath, out InternalPath internalPath)
        {
            if (IsValidInternalPath(fullPath))
            {
                internalPath = new InternalPath(fullPath);
                return true;
            }
            else if (MountPointPath.IsValidMountPointPath(fullPath))
            {
                var targetMountPoint = new MountPointPath(fullPath);
                return mountPointService.TryGetInternalPath(targetMountPoint, out internalPath);
            }

            internalPath = default;
            return false;
        }

        /// <summary>
        /// The path must be a lone separator or start with exactly one separator. For example,
        /// "\Docs" passes, while "\\server\share" and "C:\x" fail. path[1] is read only when the
        /// path starts with a separator and is not the single-character case.
        /// </summary>
        private static bool IsValidInternalPath(string path)
        {
            return
                (path.Length == 1 && path[0] == PathSeparator) ||
                (path[0] == PathSeparator && path[1] != PathSeparator);
        }
    }
}
