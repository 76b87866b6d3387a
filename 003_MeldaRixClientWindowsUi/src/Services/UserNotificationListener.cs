/*
 * Turns file-conflict events from the conflict detection service into user notifications once
 * RegisterListeners has attached the handler. Every conflict type handled here produces a system
 * tray message through the messenger, built from localized resources with the file name and the
 * creator's short name. A content conflict also sends a ConflictMessage over the IPC connection
 * with two choices. Conflict types without a case are ignored.
 */
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Models;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Manager;
using MeldaRix.Client.Windows.Ui.IPC.Addin.Sender;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using System.Collections.Generic;
using MeldaRix.Client.Core;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class UserNotificationListener
    {
        private readonly IMessenger messenger;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IIpcConnectionManager connectionManager;

        public UserNotificationListener(IMessenger messenger, IConflictDetectionService conflictDetectionService, IIpcConnectionManager connectionManager)
        {
            this.messenger = messenger;
            this.conflictDetectionService = conflictDetectionService;
            this.connectionManager = connectionManager;
        }

        public void RegisterListeners()
        {
            // Each call adds another handler, so calling this twice would show every notification
            // twice.
            this.conflictDetectionService.FileConflictDetected += NotifyUserForConflicts;
        }

        private void NotifyUserForConflicts(object sender, ConflictDetectionEventArgs eventArgs)
        {
            switch (eventArgs.ConflictType)
            {
                // Only content changes get the IPC message, which carries the full file path, the
                // conflict type name and the option labels "Load new version" and "Continue", in
                // that order.
                case FileConflictType.Content:
                    messenger.Send(new ShowSystemTrayMessage(string.Format(AppResources.Notification_RemoteUpdate_Message,
                       eventArgs.FilePath.GetFileName(),
                       eventArgs.CreatorShortName),
                       AppResources.Notification_RemoteUpdate_Title));

                    // show the custom notification version
                    connectionManager.Send(new ConflictMessage("A new version of " + eventArgs.FilePath.GetFileName().ToString() + " has been created remotely by " + eventArgs.CreatorShortName +". Please choose an option:" , eventArgs.FilePath.ToString(), FileConflictType.Content.ToString(), new List<string> { "Load new version", "Continue"}));
                    break;
                // A rename shows only the tray message. No IPC message is sent for it.
                case FileConflictType.Renamed:
                    messenger.Send(new ShowSystemTrayMessage(string.Format(AppResources.Notification_RemoteRename_Message,
                        eventArgs.FilePath.GetFileName(),
                        eventArgs.CreatorShortName),
                        AppResources.Notification_RemoteRename_Title));
                    break;
                // A move or delete also shows only the tray message, using the remote-delete
                // resource strings.
                case FileConflictType.MovedOrDeleted:
                    messenger.Send(new ShowSystemTrayMessage(string.Format(AppResources.Notification_RemoteDelete_Message,
                        eventArgs.FilePath.GetFileName(),
                        eventArgs.CreatorShortName),
                        AppResources.Notification_RemoteDelete_Title));
                    break;
            }
        }
    }
}
