using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Diff;
using MeldaRix.Client.Windows.Cbfs.Explorer;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Converters;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    /// <summary>
    /// Base of the check-in, check-out and discard actions: they run the shared check-in/check-out
    /// view model and then bring the drive's record of the file and Explorer up to date.
    /// </summary>
    public abstract class CheckInCheckoutActionBase : ContextMenuActionBase
    {
        protected readonly CheckInCheckOutViewModel checkInCheckOutViewModel;
        private readonly ILocalItemService localItemService;
        private readonly IFileSystemNotifier fileSystemNotifier;

        protected CheckInCheckoutActionBase(
            IPermissionService permissionService,
            IReportingService reportingService,
            ILocalItemService localItemService,
            ILastKnownRemoteItemService lastKnownRemoteItemService,
            IModelConverter modelConverter,
            CheckInCheckOutViewModel checkInCheckOutViewModel,
            IFileSystemNotifier fileSystemNotifier,
            IRefreshService refreshService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            ILogger logger)
            : base(permissionService, reportingService)
        {
            this.localItemService = localItemService;
            this.checkInCheckOutViewModel = checkInCheckOutViewModel;
            this.fileSystemNotifier = fileSystemNotifier;
            Messenger = messenger;
            Logger = logger;
        }

        protected ILogger Logger { get; }

        protected IMessenger Messenger { get; }

        /// <summary>
        /// Writes who holds the file checked out into the drive's record of it, then has Explorer
        /// redraw the folder so the file's badge follows.
        /// </summary>
        protected void UpdateLocalAndLastKnownState(FileSystemFile file)
        {
            var storedFile = localItemService.Get<FileSystemFile>(file.LocalPath);
            if (storedFile != null && !ReferenceEquals(storedFile, file))
            {
                storedFile.LockedBy = file.LockedBy;
                storedFile.FileLockInfo = file.FileLockInfo;
            }

            fileSystemNotifier.NotifyFolderContentChange(file.ParentPath);
        }

        /// <summary>
        /// Has Explorer list the file's folder again, so it shows the folder as the drive now holds
        /// it.
        /// </summary>
        protected void RefreshParent(FileSystemFile file)
        {
            fileSystemNotifier.NotifyFolderContentChange(file.ParentPath);
        }

        /// <summary>
        /// The server's own message for a refused request; a generic one for any other failure.
        /// </summary>
        protected static string GetActionExecuteExceptionMessage(Exception exception)
        {
            return exception is ODataException && !string.IsNullOrWhiteSpace(exception.Message)
                ? exception.Message
                : AppResources.FailedToExecuteAction;
        }
    }
}
