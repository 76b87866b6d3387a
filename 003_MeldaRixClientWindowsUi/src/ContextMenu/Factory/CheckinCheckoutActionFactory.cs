/*
 * Builds the check-in, check-out and discard-check-out context-menu actions for one file. The
 * constructor captures fourteen injected services, and each Get method passes a chosen subset of
 * them, together with the file it receives, into a new action object. Every method also constructs
 * its own CheckInCheckOutViewModel from the app, messenger, dispatcher, capability and identity
 * services. No view model is shared between two actions, even two built for the same file.
 */
using System.Windows;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Refresh;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class CheckinCheckoutActionFactory : ICheckinCheckoutActionFactory
    {
        /// <summary>
        /// These services are shared by every action this factory builds; being readonly, they keep
        /// the instances given at construction for the factory's whole lifetime.
        /// </summary>
        private readonly IPermissionService permissionService;
        private readonly IAppService appService;
        private readonly ILocalItemService localItemService;
        private readonly ILastKnownRemoteItemService lastKnownRemoteItemService;
        private readonly IReportingService reportingService;
        private readonly IModelConverter modelConverter;
        private readonly IMessenger messenger;
        /// <summary>
        /// The dispatcher reaches actions in two ways: through each new view model, and, for
        /// check-in only, as a direct constructor argument.
        /// </summary>
        private readonly IUIDispatcherService dispatcherService;
        private readonly IFileSystemNotifier fileSystemNotifier;
        private readonly ILogger logger;
        private readonly ICapabilityService capabilityService;
        private readonly IIdentityService identityService;
        /// <summary>
        /// Only the two check-out variants use this; discard and check-in actions are built without
        /// it.
        /// </summary>
        private readonly IRunningFiles runningFiles;
        private readonly IRefreshService refreshService;

        /// <summary>
        /// Parameter order differs from field order (the notifier comes before the messenger here),
        /// but each value is assigned by name, so the mapping is unaffected; nothing is
        /// null-checked, so a null argument is passed on into every action built later.
        /// </summary>
        public CheckinCheckoutActionFactory(
            IPermissionService permissionService,
            IAppService appService,
            ILocalItemService localItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            IReportingService reportingService,
            IModelConverter modelConverter,
            IFileSystemNotifier fileSystemNotifier,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            ILogger logger,
            ICapabilityService capabilityService,
            IIdentityService identityService,
            IRunningFiles runningFiles,
            IRefreshService refreshService)
        {
            this.permissionService = permissionService;
            this.appService = appService;
            this.localItemService = localItemService;
            this.lastKnownRemoteItemService = lastKnownRemoteItemService;
            this.reportingService = reportingService;
            this.modelConverter = modelConverter;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.fileSystemNotifier = fileSystemNotifier;
            this.logger = logger;
            this.capabilityService = capabilityService;
            this.identityService = identityService;
            this.runningFiles = runningFiles;
            this.refreshService = refreshService;
        }

        /// <summary>
        /// Unlike check-out, discard gets no running-files service, and unlike check-in, no direct
        /// dispatcher; the messenger reaches the action both inside its view model and as a
        /// separate argument.
        /// </summary>
        public IContextMenuAction GetDiscardCheckOut(FileSystemFile fileToDiscard)
        {
            return new DiscardCheckOutAction(
                this.permissionService,
                this.reportingService,
                this.localItemService,
                this.lastKnownRemoteItemService,
                this.modelConverter,
                new CheckInCheckOutViewModel(this.appService, this.messenger, this.dispatcherService, this.capabilityService, this.identityService),
                fileToDiscard,
                this.fileSystemNotifier,
                this.messenger,
                this.refreshService,
                this.logger);
        }

        /// <summary>
        /// The only difference from GetSilentCheckOut is the silent flag, passed by name; keep the
        /// two argument lists aligned whenever the CheckOutAction constructor changes.
        /// </summary>
        public IContextMenuAction GetCheckOutWithPrompt(FileSystemFile fileToCheckOut)
        {
            return new CheckOutAction(
                this.permissionService,
                this.reportingService,
                this.localItemService,
                this.lastKnownRemoteItemService,
                this.modelConverter,
                new CheckInCheckOutViewModel(this.appService, this.messenger, this.dispatcherService, this.capabilityService, this.identityService),
                fileToCheckOut,
                this.fileSystemNotifier,
                this.messenger,
                this.runningFiles,
                this.refreshService,
                this.logger,
                silent: false);
        }

        /// <summary>
        /// This is the same construction as GetCheckOutWithPrompt with silent set to true; how that
        /// flag changes behaviour is decided inside CheckOutAction, not here.
        /// </summary>
        public IContextMenuAction GetSilentCheckOut(FileSystemFile fileToCheckOut)
        {
            return new CheckOutAction(
                this.permissionService,
                this.reportingService,
                this.localItemService,
                this.lastKnownRemoteItemService,
                this.modelConverter,
                new CheckInCheckOutViewModel(this.appService, this.messenger, this.dispatcherService, this.capabilityService, this.identityService),
                fileToCheckOut,
                this.fileSystemNotifier,
                this.messenger,
                this.runningFiles,
                this.refreshService,
                this.logger,
                silent: true);
        }

        /// <summary>
        /// Check-in receives the same services as discard plus the dispatcher, with a fresh view
        /// model per call.
        /// </summary>
        public IContextMenuAction GetCheckIn(FileSystemFile fileToCheckIn)
        {
            // The dispatcher appears twice: once inside the view model, and once directly after
            // the refresh service and before the logger.
            return new CheckInAction(
                this.permissionService,
                this.reportingService,
                this.localItemService,
                this.lastKnownRemoteItemService,
                this.modelConverter,
                new CheckInCheckOutViewModel(this.appService, this.messenger, this.dispatcherService, this.capabilityService, this.identityService),
                fileToCheckIn,
                this.fileSystemNotifier,
                this.messenger,
                this.refreshService,
                this.dispatcherService,
                this.logger);
        }
    }
}
