// Stand-in for the product's drive app model: MeldaRix.Client.Windows.Models.App.
using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.Workspace;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using Microsoft.Win32;

namespace MeldaRix.Client.Windows.Models.App
{
    public enum AutoCheckOutMode
    {
        Prompt,
        Silent
    }

    /// <summary>
    /// An item of the drive as the drive keeps it: where it sits and which local record it is.
    /// </summary>
    public interface IFileSystemItem
    {
        LocalId LocalId { get; }

        FileName Name { get; }

        FileName FileName { get; }

        InternalPath ParentPath { get; }

        InternalPath LocalPath { get; }

        bool ExistsInRemote { get; }
    }

    public class FileSystemFile : File, IFileSystemItem
    {
        public LocalId LocalId { get; set; }

        public InternalPath ParentPath { get; set; }

        public new FileName Name
        {
            get => new FileName(base.Name);
            set => base.Name = value.ToString();
        }

        public new FileName FileName
        {
            get => new FileName(base.FileName);
            set => base.FileName = value.ToString();
        }

        public InternalPath LocalPath => FileSystemItemPaths.Combine(ParentPath, FileName);

        public bool ExistsInRemote => !string.IsNullOrEmpty(Id);

        /// <summary>
        /// Forgets who holds the file checked out, as after a check-in.
        /// </summary>
        public void ClearCheckOutInfo()
        {
            FileLockInfo = null;
            LockedBy = null;
        }
    }

    public class FileSystemFolder : Folder, IFileSystemItem
    {
        public LocalId LocalId { get; set; }

        public InternalPath ParentPath { get; set; }

        public new FileName Name
        {
            get => new FileName(base.Name);
            set => base.Name = value.ToString();
        }

        public new FileName FileName
        {
            get => new FileName(base.FileName);
            set => base.FileName = value.ToString();
        }

        public InternalPath LocalPath => FileSystemItemPaths.Combine(ParentPath, FileName);

        public bool ExistsInRemote => !string.IsNullOrEmpty(Id);

        public SyncState LastCrawlSyncState { get; set; }

        /// <summary>
        /// The address of the folder on the server.
        /// </summary>
        public Uri GetUrl()
        {
            return url;
        }
    }

    internal static class FileSystemItemPaths
    {
        /// <summary>
        /// An item without a name (the drive's root) stands at its parent path.
        /// </summary>
        public static InternalPath Combine(InternalPath parentPath, FileName name)
        {
            return string.IsNullOrEmpty(name.ToString()) ? parentPath : parentPath.GetChildPath(name);
        }
    }

    /// <summary>
    /// The connector providers, by the provider code of an item's address ("cifs", "sp", ...).
    /// </summary>
    public static class Providers
    {
        public static bool IsNetworkShareConnector(string provider)
        {
            return Is(provider, "cifs");
        }

        public static bool IsSharePointConnector(string provider)
        {
            return Is(provider, "sp");
        }

        public static bool IsSharePointOnlineConnector(string provider)
        {
            return Is(provider, "sp365");
        }

        public static bool IsOneDriveForBusinessConnector(string provider)
        {
            return Is(provider, "odb365");
        }

        public static bool IsOffice365Connector(string provider)
        {
            return Is(provider, "o365");
        }

        public static bool IsPersonalCloudConnector(string provider)
        {
            return Is(provider, "pcc") || Is(provider, "box") || Is(provider, "dropbox") || Is(provider, "onedrive") || IsGoogleDriveConnector(provider);
        }

        public static bool IsGoogleDriveConnector(string provider)
        {
            return Is(provider, "googledrive");
        }

        private static bool Is(string provider, string code)
        {
            return string.Equals(provider, code, StringComparison.OrdinalIgnoreCase);
        }
    }

    public interface ICnsClientsWrapper
    {
    }

    public class CnsClientsWrapper : ICnsClientsWrapper
    {
    }

    public interface IDbRowSizeApproximation
    {
    }

    public class DbRowSizeApproximation : IDbRowSizeApproximation
    {
    }

    public interface IDriveRegistryWrapper
    {
    }

    public class DriveRegistryWrapper : IDriveRegistryWrapper
    {
    }

    public interface IExplorerRegistryWrapper
    {
    }

    public class ExplorerRegistryWrapper : IExplorerRegistryWrapper
    {
    }

    public interface IVisualBasicFileSystemWrapper
    {
    }

    public class VisualBasicFileSystemWrapper : IVisualBasicFileSystemWrapper
    {
    }

    /// <summary>
    /// Reads from the registry whether the user signs in through the Workspace app.
    /// </summary>
    public class WorkspaceRegistryWrapper : IWorkspaceRegistryWrapper
    {
        private const string AppKey = @"SOFTWARE\Obrotro\VelvaNo";
        private const string WorkspaceSsoLoginValue = "WorkspaceSsoLogin";

        public bool IsWorkspaceSsoLogin()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(AppKey))
            {
                return key?.GetValue(WorkspaceSsoLoginValue) is int value && value != 0;
            }
        }
    }

    /// <summary>
    /// Reads from the registry which other tools of the product are installed.
    /// </summary>
    public class SfToolsInstallationRegistryWrapper : ISfToolsInstallationRegistryWrapper
    {
        private const string VersionsKey = @"SOFTWARE\Obrotro\Versions\";

        public bool IsDriveMapperInstalled()
        {
            return IsInstalled("VelvaNo Drive Mapper");
        }

        public bool IsSyncInstalled()
        {
            return IsInstalled("VelvaNo Sync");
        }

        private static bool IsInstalled(string product)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(VersionsKey + product))
            {
                return key != null;
            }
        }
    }

    /// <summary>
    /// The Workspace app's session. No Workspace app runs beside this stand-in, so no user is
    /// signed in through it and it never reports a log-off.
    /// </summary>
    public class WorkspaceApp : IWorkspaceApp
    {
        public event EventHandler WorkspaceLoggedOff;

        public void RegisterListeners()
        {
        }

        public Task NotifyLogoff()
        {
            return Task.CompletedTask;
        }

        public Task<(WorkspaceUser user, bool isSuccess)> TryGetLoggedInUser()
        {
            return Task.FromResult<(WorkspaceUser, bool)>((null, false));
        }
    }
}
