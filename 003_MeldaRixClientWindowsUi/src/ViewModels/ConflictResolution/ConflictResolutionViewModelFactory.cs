/*
 * Builds the conflict resolution view model that matches the concrete type of a conflicted remote
 * action. The factory holds every service any of those view models needs, injected once, and hands
 * each constructor only the subset it takes. Only the upload view model receives the conflict
 * detection service and the running-files tracker.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Cbfs.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    /// <summary>
    /// Callers get back a ConflictResolutionViewModelBase through the interface, so they need not
    /// know which subclass was chosen.
    /// </summary>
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

        public ConflictResolutionViewModelFactory(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IConflictResolutionService conflictResolutionService,
            IConflictDetectionService conflictDetectionService,
            IRunningFiles runningFiles,
            ILogger logger,
            IIdentityService identityService)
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
        /// Dispatches on the runtime type with type patterns, and each case passes the already-cast
        /// action, so every view model gets the specific action type its constructor requires.
        /// </summary>
        public ConflictResolutionViewModelBase GetViewModel(IRemoteAction conflictedAction)
        {
            switch (conflictedAction)
            {
                case UploadFile uploadFile:
                    return new UploadConflictResolutionViewModel(
                        appService,
                        messenger,
                        dispatcherService,
                        conflictResolutionService,
                        conflictDetectionService,
                        uploadFile,
                        runningFiles, 
                        logger,
                        identityService);

                case RenameItem renameItem:
                    return new RenameConflictResolutionViewModel(
                        appService,
                        messenger,
                        dispatcherService,
                        conflictResolutionService,
                        renameItem,
                        logger,
                        identityService);

                // Folder creation conflicts take the same arguments as renames, in the same order,
                // with the CreateFolder action in the action slot.
                case CreateFolder createFolder:
                    return new FolderCreateConflictResolutionViewModel(appService, messenger, dispatcherService, conflictResolutionService, createFolder, logger, identityService);

                // Any other action type lands here. A null action also lands here, because null
                // matches no type pattern, and GetType then throws NullReferenceException before
                // the ArgumentException is built.
                default:
                    throw new ArgumentException("Invalid type of remote action passed: " + conflictedAction.GetType().Name);
            }
        }
    }
}
