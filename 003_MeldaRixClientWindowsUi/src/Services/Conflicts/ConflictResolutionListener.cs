/*
 * Reacts to changes in the conflict detection service's set of conflicted remote actions once
 * Start has subscribed. For each change it first posts a tray notification about the added
 * conflicts. It then tries automatic resolution of added uploads, opens a resolution window for
 * the first conflict still left, and closes the windows of removed actions. Tray notifications go
 * out as ShowSystemTrayMessage through the MVVM Light messenger. Stop unsubscribes.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

using GalaSoft.MvvmLight.Messaging;

using MeldaRix.Api.Client.Logging;

using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Ui.Messages;

namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    public class ConflictResolutionListener : IConflictResolutionListener
    {
        private static readonly string LogTag = "[ConflictResolutionListener]";

        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IConflictResolutionWindowManager conflictResolutionWindowManager;
        private readonly IConflictMessageDecider conflictMessageDecider;
        private readonly IAutoConflictResolutionService autoConflictResolutionService;
        private readonly IMessenger messenger;
        private readonly ILogger logger;

        public ConflictResolutionListener(
            IConflictDetectionService conflictDetectionService,
            IConflictResolutionWindowManager conflictResolutionWindowManager,
            IConflictMessageDecider conflictMessageDecider,
            IAutoConflictResolutionService autoConflictResolutionService,
            IMessenger messenger,
            ILogger logger)
        {
            this.conflictDetectionService = conflictDetectionService;
            this.conflictResolutionWindowManager = conflictResolutionWindowManager;
            this.conflictMessageDecider = conflictMessageDecider;
            this.autoConflictResolutionService = autoConflictResolutionService;
            this.messenger = messenger;
            this.logger = logger;
        }

        public void Start()
        {
            // Removing the handler before adding it means that calling Start again does not attach
            // it twice and deliver each change twice.
            this.conflictDetectionService.ConflictedActionCollectionChanged -= this.ConflictedActionCollectionChanged;
            this.conflictDetectionService.ConflictedActionCollectionChanged += this.ConflictedActionCollectionChanged;
            this.logger.Info($"{LogTag} Started listening for conflict resolutions.");
        }

        /// <summary>
        /// The notification runs before auto-resolution, so conflicts that are then resolved
        /// automatically are still announced. Windows for removed actions are closed last.
        /// </summary>
        private void ConflictedActionCollectionChanged(object sender, ConflictedActionCollectionChangedEventArgs args)
        {
            this.ShowTrayNotification(args.Added);
            this.StartConflictResolution(args.Added);
            this.CloseResolutionWindow(args.Removed);
        }

        public void Stop()
        {
            this.conflictDetectionService.ConflictedActionCollectionChanged -= this.ConflictedActionCollectionChanged;
            this.logger.Info($"{LogTag} Stopped listening for conflict resolutions.");
        }

        private void StartConflictResolution(ImmutableArray<IRemoteAction> newConflicts)
        {
            this.logger.Info($"{LogTag} Conflicted remote actions changed.");
            var resolvedConflicts = new System.Collections.Generic.List<IRemoteAction>();

            // A configured type of None skips auto-resolution, so every added conflict goes on to
            // the window step.
            var autoResolutionType = this.autoConflictResolutionService.ConfliguredResolutionType;
            this.logger.Info($"{LogTag} Default conflict resolution type for files is {autoResolutionType}");

            if (autoResolutionType != Models.Enums.FileConflictResolutionType.None)
            {
                foreach (var conflict in newConflicts)
                {
                    // Only UploadFile conflicts are attempted. CreateFolder and RenameItem
                    // conflicts, and uploads whose TryResolve returns false, stay in the list.
                    var uploadFile = conflict as UploadFile;
                    if (uploadFile != null && this.autoConflictResolutionService.TryResolve(uploadFile))
                    {
                        this.logger.Info($"{LogTag} Applied {autoResolutionType} for {uploadFile.Id}");
                        resolvedConflicts.Add(conflict);
                    }
                }
            }

            // RemoveRange returns a new immutable array, so the result must be assigned back for
            // resolved conflicts to drop out.
            newConflicts = newConflicts.RemoveRange(resolvedConflicts);
            if (!newConflicts.Any())
            {
                return;
            }

            // Only the first remaining conflict is handed to the window manager here. For example,
            // with three unresolved conflicts only the first one is passed.
            IRemoteAction firstNewConflict = newConflicts.FirstOrDefault();
            if (firstNewConflict == null)
            {
                return;
            }

            this.logger.Info($"{LogTag} Prompting user to resolve conflicts for {firstNewConflict}.");
            this.conflictResolutionWindowManager.ShowResolutionWindowIfNotPresent(firstNewConflict);
        }

        private void ShowTrayNotification(ImmutableArray<IRemoteAction> newConflicts)
        {
            // An empty Added array means no notification at all.
            int newConflictsCount = newConflicts.Count();

            if (newConflictsCount == 0)
            {
                return;
            }

            string title;
            string message;
            // Two or more new conflicts get one generic title and message, formatted with the app
            // name resource. A single conflict gets text from the decider, which throws for action
            // types it does not handle, and this method does not catch that.
            if (newConflictsCount > 1)
            {
                title = Resources.AppResources.Notification_MultiRemoteActions_Error_Title;
                message = string.Format(Resources.AppResources.Notification_MultiRemoteActions_Error_Message, Resources.AppResources.VelvaNoAppName);
            }
            else
            {
                var singleNewConflict = newConflicts.First();
                title = this.conflictMessageDecider.GetTitle(singleNewConflict);
                message = this.conflictMessageDecider.GetMessage(singleNewConflict);
            }

            this.ShowTrayNotification(title, message);
        }

        private void ShowTrayNotification(string title, string message)
        {
            this.messenger.Send(new ShowSystemTrayMessage(message, title));
        }

        private void CloseResolutionWindow(ImmutableArray<IRemoteAction> removedActions)
        {
            // CloseResolutionWindow is called once for each removed action; an empty array makes
            // no calls.
            removedActions.ToList().ForEach(remoteAction =>
            {
                this.conflictResolutionWindowManager.CloseResolutionWindow(remoteAction);
            });
        }
    }
}
