/*
 * Builds folder tree view models and caches them by the folder's LocalId, so each folder gets one
 * shared instance for the life of the factory. GetViewModel checks the cache first. Only on a miss
 * does it construct a FolderTreeViewModel, passing every injected service and the factory itself.
 * Entries are only ever added, never removed, so a cached instance keeps the initialSelectedState
 * and IsGpoManaged values from the first request for that folder.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Sync;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Models.Types;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class FolderTreeViewModelFactory : IFolderTreeViewModelFactory
    {
        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IItemService itemService;
        private readonly SyncSelectionViewModel syncSelectionViewModel;
        private readonly IPermissionService permissionService;
        private readonly IModelConverter modelConverter;
        private readonly ILogger logger;
        private readonly IIdentityService identityService;
        private readonly IForcedOfflineSyncDecider forcedSyncDecider;
        /// <summary>
        /// Cache keyed by folder LocalId. It grows by one entry for each distinct folder requested,
        /// and nothing in this class removes entries.
        /// </summary>
        private readonly Dictionary<LocalId, FolderTreeViewModel> vmMap;

        public FolderTreeViewModelFactory(IAppService appService, IMessenger messenger,
            IUIDispatcherService dispatcherService, IItemService itemService, SyncSelectionViewModel syncSelectionViewModel,
            IPermissionService permissionService, IModelConverter modelConverter, ILogger logger, IIdentityService identityService,
            IForcedOfflineSyncDecider forcedSyncDecider)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.itemService = itemService;
            this.syncSelectionViewModel = syncSelectionViewModel;
            this.permissionService = permissionService;
            this.modelConverter = modelConverter;
            this.logger = logger;
            this.identityService = identityService;
            this.forcedSyncDecider = forcedSyncDecider;
            vmMap = new Dictionary<LocalId, FolderTreeViewModel>();
        }

        /// <summary>
        /// On a cache hit, initialSelectedState and IsGpoManaged are ignored. For example,
        /// requesting folder A with true after an earlier request with null returns the first
        /// instance, which was built with null. A null folder throws when LocalId is read.
        /// </summary>
        public FolderTreeViewModel GetViewModel(FileSystemFolder folder, bool? initialSelectedState, bool IsGpoManaged = false)
        {
            if (vmMap.ContainsKey(folder.LocalId))
            {
                return vmMap[folder.LocalId];
            }

            var vm = GetFolderTreeViewModel(folder, initialSelectedState, IsGpoManaged);
            // The new instance is stored before it is returned, so later requests for the same
            // LocalId return it.
            vmMap[folder.LocalId] = vm;
            return vm;
        }

        private FolderTreeViewModel GetFolderTreeViewModel(FileSystemFolder folder, bool? initialSelectedState, bool IsGpoManaged)
        {
            // The factory passes itself into each view model it creates, along with the shared
            // sync selection view model.
            return new FolderTreeViewModel(appService, messenger, dispatcherService, itemService, this,
                logger, identityService, folder, syncSelectionViewModel, permissionService, modelConverter, forcedSyncDecider,
                initialSelectedState, IsGpoManaged);
        }
    }
}
