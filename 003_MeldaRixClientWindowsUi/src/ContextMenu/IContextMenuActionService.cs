using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    /// <summary>
    /// Responsible for executing context menu commands.
    /// </summary>
    public interface IContextMenuActionService
    {
        /// <summary>
        /// Gets the initial set of allowed actions for the provided file paths.
        /// Must be called after mount points.
        /// </summary>
        /// <returns>The set of allowed actions.</returns>
        Task<ContextMenuAction> GetAllowedActions(IEnumerable<MountPointPath> filePaths);

        /// <summary>
        /// Starts the refresh content action.
        /// </summary>
        /// <param name="localPaths">The local paths to refresh.</param>
        Task RefreshContent(IEnumerable<MountPointPath> localPaths);

        /// <summary>
        /// Opens the provided local path in MeldaRix.
        /// </summary>
        /// <param name="localPath">The path to open.</param>
        Task OpenInMeldaRix(MountPointPath localPath);
        
        /// <summary>
        /// Creates a new email share with the provided local paths.
        /// </summary>
        /// <param name="localPaths">The paths to share.</param>
        Task ShareEmail(IEnumerable<MountPointPath> localPaths);

        /// <summary>
        /// Creates a new share link with the provided local paths.
        /// </summary>
        /// <param name="localPaths">The paths to share.</param>
        Task ShareLink(IEnumerable<MountPointPath> localPaths);

        /// <summary>
        /// Creates a new share using the email app with the provided local paths.
        /// </summary>
        /// <param name="localPaths">The paths to share.</param>
        Task ShareWithEmailApp(IEnumerable<MountPointPath> localPaths);

        /// <summary>
        /// Initiates a new workflow for the provided local path.
        /// </summary>
        /// <param name="localPath">The path to start a workflow for.</param>
        Task InitiateWorkflow(MountPointPath localPath);

        /// <summary>
        /// Requests a file via email for the given folder. Assumes only one path is received.
        /// </summary>
        /// <param name="folderPath">The folder to request a file for.</param>
        Task RequestEmail(MountPointPath folderPath);

        /// <summary>
        /// Requests a file via a link for the given folder. Assumes only one path is received.
        /// </summary>
        /// <param name="folderPath">The folder to request a file for.</param>
        Task RequestLink(MountPointPath folderPath);

        /// <summary>
        /// Requests a file via the email app for the given folder. Assumes only one path is received.
        /// </summary>
        /// <param name="folderPath">The folder to request a file for.</param>
        Task RequestWithEmailApp(MountPointPath folderPath);

        /// <summary>
        /// Opens the add people selection dialog.
        /// </summary>
        Task AddPeopleToFolder(MountPointPath folderPath);

        /// <summary>
        /// Opens the permissions dialog for the given folder.
        /// </summary>
        Task ManageFolderPermissions(MountPointPath folderPath);

        /// <summary>
        /// Opens the item details within MeldaRix for the given file.
        /// </summary>
        /// <param name="localPath">The file path to view.</param>
        Task ViewDetails(MountPointPath localPath);

        /// <summary>
        /// Favorites the given selection.
        /// </summary>
        /// <param name="localPath">The file path to favorite.</param>
        Task AddFavorite(MountPointPath localPath);

        /// <summary>
        /// Removes the given file or folder from favorites if it currently is favorited.
        /// </summary>
        /// <param name="localPath">The file path to remove from favorites.</param>
        Task RemoveFavorite(MountPointPath localPath);

        /// <summary>
        /// Checks out a given file.
        /// </summary>
        /// <param name="localPath">The file to check out.</param>
        Task CheckOut(MountPointPath localPath);

        /// <summary>
        /// Checks in a given file.
        /// </summary>
        /// <param name="localPath">The file to check in.</param>
        Task CheckIn(MountPointPath localPath);

        /// <summary>
        /// Sends an IPC signal to the connector to be picked up for login
        /// </summary>
        void ConnectorSignIn(MountPointPath folderPath);

        /// <summary>
        /// Downloads the given paths
        /// </summary>
        /// <param name="localPaths">The paths to download</param>
        Task Download(IEnumerable<MountPointPath> localPaths);

        /// <summary>
        /// Uploads files to the selected folder
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        Task Upload(MountPointPath folderPath);

        /// <summary>
        /// Discards check out for the given file.
        /// </summary>
        /// <param name="localPath">The file to discard.</param>
        /// <returns></returns>
        Task DiscardCheckOut(MountPointPath localPath);

        /// <summary>
        /// Syncs the given paths.
        /// </summary>
        /// <param name="localPaths">The paths to sync.</param>
        /// <returns></returns>
        Task Sync(IEnumerable<MountPointPath> localPaths);

        /// <summary>
        /// Un-syncs the given paths.
        /// </summary>
        /// <param name="localPaths">The paths to un-sync.</param>
        /// <returns></returns>
        Task Unsync(IEnumerable<MountPointPath> localPaths);

        /// <summary>
        /// Opens the original location of a given item.
        /// </summary>
        /// <param name="localPath">The path to open the original location of.</param>
        /// <returns></returns>
        Task OpenOriginalLocation(MountPointPath localPath);

        /// <summary>
        /// Resolves conflicts for a given item.
        /// </summary>
        /// <param name="localPaths">The paths to resolve.</param>
        /// <returns></returns>
        Task Resolve(IEnumerable<MountPointPath> localPaths);

        /// <summary>
        /// Resolves a given remote URI back to a local path.
        /// </summary>
        /// <param name="uri">The URIs to resolve.</param>
        /// <returns></returns>
        string ResolvePath(System.Uri uri);
    }
}
