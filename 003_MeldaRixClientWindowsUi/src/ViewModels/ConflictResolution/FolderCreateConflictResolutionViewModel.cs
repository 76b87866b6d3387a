/*
 * Resolves a folder-creation conflict by either renaming the new folder or discarding it, each
 * offered as an asynchronous command. Each command first sends an analytics event tagged with the
 * CreateFolder action name and then calls the conflict resolution service. It logs any exception
 * and finally raises ConflictResolved through the base class, whether or not the service call
 * succeeded. A successful rename also stores the name the service returns in NameAfterResolution,
 * which raises a property change for the view.
 */
using System;
using System.Threading.Tasks;
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    public class FolderCreateConflictResolutionViewModel : ConflictResolutionViewModelBase
    {
        /// <summary>
        /// Prefixes every log message from this class with the class name in brackets.
        /// </summary>
        private static readonly string LogTag = $"[{nameof(FolderCreateConflictResolutionViewModel)}]";

        public FolderCreateConflictResolutionViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            Cbfs.Conflict.IConflictResolutionService conflictResolutionService,
            CreateFolder conflictedFolderCreate,
            ILogger logger,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, conflictedFolderCreate, conflictResolutionService, logger, identityService)
        {
        }

        /// <summary>
        /// The constructor accepts only a CreateFolder, so this as-cast yields the same action,
        /// typed for the service calls.
        /// </summary>
        private CreateFolder ConflictedFolderCreate => this.ConflictedAction as CreateFolder;

        private FileName nameAfterResolution;

        public FileName NameAfterResolution
        {
            get => nameAfterResolution;
            private set
            {
                if (nameAfterResolution != value)
                {
                    nameAfterResolution = value;
                    OnPropertyChanged(nameof(NameAfterResolution));
                }
            }
        }

        private AsyncRelayCommand renameCommand;
        private AsyncRelayCommand discardCommand;

        /// <summary>
        /// Each command is created on its first read and then reused, so bindings always see the
        /// same instance.
        /// </summary>
        [AutoCommand]
        public AsyncRelayCommand RenameCommand => renameCommand ?? (renameCommand = new AsyncRelayCommand(this.ExecuteRenameCommand));

        [AutoCommand]
        public AsyncRelayCommand DiscardCommand => discardCommand ?? (discardCommand = new AsyncRelayCommand(this.ExecuteDiscardCommand));

        private async Task ExecuteRenameCommand()
        {
            this.AppService.ReportingService.SendEvent(SFWindowsEventAction.GetRenameConflictResolutionAction(nameof(CreateFolder)));

            try
            {
                // Assigned only when Rename completes. On an exception, NameAfterResolution keeps
                // its previous value.
                this.NameAfterResolution = await this.conflictResolutionService.Rename(this.ConflictedFolderCreate);
            }
            catch (Exception e)
            {
                this.logger.Error(e, $"{LogTag} Failed to execute rename command.");
            }

            // This call sits outside the try, so listeners hear of resolution after a failed
            // attempt as well.
            this.OnConflictResolved();
        }

        private async Task ExecuteDiscardCommand()
        {
            this.AppService.ReportingService.SendEvent(SFWindowsEventAction.GetDiscardConflictResolutionAction(nameof(CreateFolder)));

            try
            {
                await this.conflictResolutionService.Discard(this.ConflictedFolderCreate);
            }
            catch (Exception e)
            {
                this.logger.Error(e, $"{LogTag} Failed to execute discard command.");
            }

            // Raised after a failed discard too, the same way as after a rename.
            this.OnConflictResolved();
        }
    }
}
