/*
 * Builds the matching conflict resolution view model for a conflicted remote action, choosing the
 * concrete type from the action's runtime type. The constructor only stores the shared services.
 * GetViewModel then hands each new view model the subset it needs, and only the upload variant
 * also gets the conflict detection service and the running-files tracker.
 */
using System;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    public class ConflictResolutionViewModelFactory : IConflictResolutionViewModelFactory
    {
        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IConflictResolutionService conflictResolutionService;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IRunningFiles runningFiles;
        private readonly ILogger logger;
        private readonly IIdentityService identityService;

        public ConflictResolutionViewModelFactory(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService,
            IConflictResolutionService conflictResolutionService, IConflictDetectionService conflictDetectionService, IRunningFiles runningFiles,
            ILogger logger, IIdentityService identityService)
        {
            this.appService = appService;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.conflictResolutionService = conflictResolutionService;
            this.conflictDetectionService = conflictDetectionService;
            this.runningFiles = runningFiles;
            this.logger = logger;
            this.identityService = identityService;
        }

        /// <summary>
        /// Cases are tested top to bottom and the first matching type pattern wins: an UploadFile
        /// yields an upload view model, a RenameItem a rename one, and a CreateFolder a
        /// folder-create one. A new instance is built on every call, so each caller gets its own
        /// view model.
        /// </summary>
        public ConflictResolutionViewModelBase GetViewModel(IRemoteAction conflictedAction)
        {
            switch (conflictedAction)
            {
                case UploadFile uploadFile:
                    return new UploadConflictResolutionViewModel(appService, messenger, dispatcherService, conflictResolutionService,
                        conflictDetectionService, uploadFile, runningFiles, logger, identityService);
                case RenameItem renameItem:
                    return new RenameConflictResolutionViewModel(appService, messenger, dispatcherService, conflictResolutionService, renameItem,
                        logger, identityService);
                case CreateFolder createFolder:
                    return new FolderCreateConflictResolutionViewModel(appService, messenger, dispatcherService, conflictResolutionService,
                        createFolder, logger, identityService);
                // Any other action type is rejected with an ArgumentException naming that type, so
                // a new action kind needs its own case here.
                default:
                    throw new ArgumentException($"Invalid type of remote action passed: {conflictedAction.GetType().Name}");
            }
        }
    }
}
