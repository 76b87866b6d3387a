/*
 * Builds the error view model for an action that failed: the constructor copies the item type,
 * name and description from the FailedAction and picks a localized error message from its action
 * type.
 */
using MeldaRix.Api.Client.Logging;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class UnrecoverableErrorViewModel : ErrorViewModel
    {
        public UnrecoverableErrorViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IPathResolver pathResolver, ILogger logger, FailedAction failedAction, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, pathResolver, logger, identityService)
        {
            ItemType = failedAction.ItemType;
            ItemName = failedAction.ItemName;
            // Must run after ItemType is assigned, because GetErrorMessage reads ItemType to
            // choose between folder and file wording.
            ErrorMessage = GetErrorMessage(failedAction.ActionType);
            ActionDescription = failedAction.ActionDescription;
        }

        /// <summary>
        /// Delete, Move and Rename pick folder or file wording from ItemType; CreateFolder, Upload
        /// and Download always use one fixed message.
        /// </summary>
        private string GetErrorMessage(FailedActionType failedActionType)
        {
            switch (failedActionType)
            {
                case FailedActionType.CreateFolder:
                    return AppResources.Message_FolderUploadFailed;
                case FailedActionType.Delete:
                    if (ItemType == ItemType.Folder)
                    {
                        return AppResources.Message_FolderDeleteFailed;
                    }
                    else
                    {
                        return AppResources.Message_FileDeleteFailed;
                    }
                case FailedActionType.Move:
                    if (ItemType == ItemType.Folder)
                    {
                        return AppResources.Message_FolderMoveFailed;
                    }
                    else
                    {
                        return AppResources.Message_FileMoveFailed;
                    }
                case FailedActionType.Rename:
                    if (ItemType == ItemType.Folder)
                    {
                        return AppResources.Message_FolderRenameFailed;
                    }
                    else
                    {
                        return AppResources.Message_FileRenameFailed;
                    }
                case FailedActionType.Upload:
                    return AppResources.Message_FileUploadFailed;
                case FailedActionType.Download:
                    return AppResources.Message_FileDownloadFailed;
                default:
                    // Any other action type leaves ErrorMessage null.
                    return null;
            }
        }
    }
}
