/*
 * Turns a conflicted remote action into the title and message shown to the user. Only three action
 * types are handled: CreateFolder, RenameItem, where files and folders get different texts, and
 * UploadFile. Any other type makes GetTitle and GetMessage throw ArgumentException. For uploads,
 * the conflict detection service is asked for the current conflicted file by the upload's id, and
 * the text depends on its conflict type. When no record is found, the content-update text is used.
 * Messages are format strings filled in with the action's new item name.
 */
using System;

using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Services.Conflicts
{
    public class ConflictMessageDecider : IConflictMessageDecider
    {
        private readonly IConflictDetectionService conflictDetectionService;
        public ConflictMessageDecider(IConflictDetectionService conflictDetectionService)
        {
            this.conflictDetectionService = conflictDetectionService;
        }

        public string GetMessage(IRemoteAction conflictedAction)
        {
            string messageFormat = GetMessageFormat(conflictedAction);
            // GetMessageFormat returns null for unsupported types. An empty resource string is
            // also rejected here.
            if (string.IsNullOrEmpty(messageFormat))
            {
                throw new ArgumentException(
                    "Invalid type of conflicted action passed: " + conflictedAction.GetType().Name);
            }

            // The new item name is argument 0 of string.Format. A format with no placeholder
            // simply leaves the name out.
            return string.Format(messageFormat, conflictedAction.GetNewItemName());
        }

        /// <summary>
        /// Uses the same type checks as GetMessageFormat, but throws directly instead of returning
        /// null.
        /// </summary>
        public string GetTitle(IRemoteAction conflictedAction)
        {
            if (conflictedAction is CreateFolder)
            {
                return AppResources.Message_CreateFolderConflict_Title;
            }

            if (conflictedAction is RenameItem)
            {
                return conflictedAction.GetItemType() == ItemType.File ?
                    AppResources.Message_RenameConflict_File_Title : AppResources.Message_RenameConflict_Folder_Title;
            }

            UploadFile uploadFile = conflictedAction as UploadFile;
            if (uploadFile != null)
            {
                FileConflictType? fileConflictType = this.GetFileConflictType(uploadFile);
                return this.GetTitleForUpload(fileConflictType);
            }

            throw new ArgumentException(
                "Invalid type of conflicted action passed: " + conflictedAction.GetType().Name);
        }

        private string GetMessageFormat(IRemoteAction conflictedAction)
        {
            if (conflictedAction is CreateFolder)
            {
                return AppResources.Notification_CreateFolderConflict_Message;
            }

            if (conflictedAction is RenameItem)
            {
                return conflictedAction.GetItemType() == ItemType.File ?
                    AppResources.Message_RenameConflict_File_Description : AppResources.Message_RenameConflict_Folder_Description;
            }

            UploadFile uploadFile = conflictedAction as UploadFile;
            if (uploadFile != null)
            {
                FileConflictType? fileConflictType = this.GetFileConflictType(uploadFile);
                return this.GetMessageFormatForUpload(fileConflictType);
            }

            return null;
        }

        private FileConflictType? GetFileConflictType(UploadFile uploadFile)
        {
            ConflictedFile conflictedFile;
            // A missing conflict record for this upload id yields null. Both upload helpers map
            // null to the content-update text.
            if (!this.conflictDetectionService.TryGetCurrentConflictedFile(uploadFile.Id, out conflictedFile))
            {
                return null;
            }

            return conflictedFile.ConflictType;
        }

        private string GetMessageFormatForUpload(FileConflictType? fileConflictType)
        {
            // Content, null and any conflict type not listed all end up with the update
            // description.
            if (fileConflictType != null)
            {
                switch (fileConflictType)
                {
                    case FileConflictType.Content:
                    default:
                        return AppResources.Message_FileConflict_UpdateDescription;

                    case FileConflictType.CheckedOut:
                        return AppResources.Message_FileConflict_CheckedOutDescription;

                    case FileConflictType.MovedOrDeleted:
                        return AppResources.Message_FileConflict_MoveOrDeleteDescription;

                    case FileConflictType.Renamed:
                        return AppResources.Message_FileConflict_RenamedDescription;
                }
            }

            return AppResources.Message_FileConflict_UpdateDescription;
        }

        private string GetTitleForUpload(FileConflictType? fileConflictType)
        {
            // HasValue is the same test as the != null check in GetMessageFormatForUpload, so
            // titles and descriptions fall back the same way.
            if (fileConflictType.HasValue)
            {
                switch (fileConflictType)
                {
                    case FileConflictType.Content:
                    default:
                        return AppResources.Message_FileConflict_UpdateTitle;

                    case FileConflictType.CheckedOut:
                        return AppResources.Message_FileConflict_CheckedOutTitle;

                    case FileConflictType.MovedOrDeleted:
                        return AppResources.Message_FileConflict_MoveOrDeleteTitle;

                    case FileConflictType.Renamed:
                        return AppResources.Message_FileConflict_RenamedTitle;
                }
            }

            return AppResources.Message_FileConflict_UpdateTitle;
        }
    }
}
