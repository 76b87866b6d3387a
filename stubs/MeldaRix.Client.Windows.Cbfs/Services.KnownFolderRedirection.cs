// Stand-in for the product's known-folder redirection (Desktop, Documents ... onto the drive): MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection.
using System;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Diff;

namespace MeldaRix.Client.Windows.Cbfs.Services.KnownFolderRedirection
{
    public interface IKnownFolderService
    {
        /// <summary>
        /// Raised with true when a restore of redirected folders starts and with false when it ends.
        /// </summary>
        event EventHandler<bool> RestoreFoldersStateChange;

        Task RedirectConfiguredFolders();

        void RestoreConfiguredFoldersToPreviousPaths();
    }

    /// <summary>
    /// Redirects no Windows known folder here: there is no shell to redirect, so it only reports the
    /// restore as it starts and ends.
    /// </summary>
    public class KnownFolderService : IKnownFolderService
    {
        public event EventHandler<bool> RestoreFoldersStateChange;

        public Task RedirectConfiguredFolders()
        {
            return Task.CompletedTask;
        }

        public void RestoreConfiguredFoldersToPreviousPaths()
        {
            RestoreFoldersStateChange?.Invoke(this, true);
            RestoreFoldersStateChange?.Invoke(this, false);
        }
    }

    public interface IKnownFolderManagerFactory
    {
    }

    public class KnownFolderManagerFactory : IKnownFolderManagerFactory
    {
    }

    public interface IPathCreationService
    {
    }

    public class PathCreationService : IPathCreationService
    {
    }

    public interface IFolderBackupService
    {
    }

    public class FolderBackupService : IFolderBackupService
    {
    }

    public class FolderJpgLoader
    {
    }

    /// <summary>
    /// The server state of the drive's items as last seen, kept to tell local from remote
    /// changes. The drive here lists every folder from the server when asked, so it keeps no such
    /// copy on disk and has none to load or clear.
    /// </summary>
    public class LastKnownRemoteItemService : ILastKnownRemoteItemService
    {
        public Task LoadCacheFromDisk()
        {
            return Task.CompletedTask;
        }

        public Task ClearCache()
        {
            return Task.CompletedTask;
        }
    }
}
