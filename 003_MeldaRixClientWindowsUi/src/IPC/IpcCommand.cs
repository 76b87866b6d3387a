/*
 * Command name strings for the IPC channel. Most of them line up with IContextMenuActionService
 * methods of the same name, and they are the kind of string command that
 * IContextMenuActionHandler.ExecuteCommand takes along with its local paths.
 */
namespace MeldaRix.Client.Windows.Ui.IPC
{
    public static class IpcCommand
    {
        public const string GetAllowedActions = "GetAllowedActions";

        public const string RefreshContent = "RefreshContent";

        public const string OpenInMeldaRix = "OpenInMeldaRix";

        public const string ShareEmail = "ShareEmail";
        public const string ShareLink = "ShareLink";
        /// <summary>
        /// Command text can differ from method names: ShareEmailApp matches ShareWithEmailApp, and
        /// RequestEmailApp matches RequestWithEmailApp in IContextMenuActionService.
        /// </summary>
        public const string ShareEmailApp = "ShareEmailApp";

        public const string InitiateWorkflow = "InitiateWorkflow";

        public const string RequestEmail = "RequestEmail";
        public const string RequestLink = "RequestLink";
        public const string RequestEmailApp = "RequestEmailApp";

        public const string AddPeopleToFolder = "AddPeopleToFolder";
        public const string ManageFolderPermissions = "ManageFolderPermissions";

        public const string ViewDetails = "ViewDetails";

        public const string AddFavorite = "AddFavorite";

        public const string RemoveFavorite = "RemoveFavorite";

        /// <summary>
        /// GetBadge, GetMountPoints, SimulateOfflineMode and SetAutoConflictResolutionType have no
        /// matching member in IContextMenuActionService.
        /// </summary>
        public const string GetBadge = "GetBadge";

        public const string CheckOut = "CheckOut";

        public const string CheckIn = "CheckIn";

        public const string ConnectorSignIn = "ConnectorSignIn";

        public const string Download = "Download";

        public const string Upload = "Upload";

        public const string DiscardCheckOut = "DiscardCheckOut";

        public const string ResolvePath = "ResolvePath";

        public const string Sync = "Sync";

        public const string Unsync = "Unsync";

        public const string OpenOriginalLocation = "OpenOriginalLocation";

        public const string GetMountPoints = "GetMountPoints";

        public const string Resolve = "Resolve";

        /// <summary>
        /// SimulateOfflineMode and SetAutoConflictResolutionType each have their own failure code
        /// in SfResult.
        /// </summary>
        public const string SimulateOfflineMode = "SimulateOfflineMode";

        public const string SetAutoConflictResolutionType = "SetAutoConflictResolutionType";
    }
}
