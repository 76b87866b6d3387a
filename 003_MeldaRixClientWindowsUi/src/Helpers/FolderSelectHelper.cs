/*
 * Lets the user pick a download destination in a folder browser dialog, and reports each failure
 * to the log and as a DownloadFailureMessage on the messenger. TrySelectFolder first asks
 * FindValidSpecialFolder for a special folder it can read and uses it as the dialog root. It then
 * shows the dialog owned by the current foreground window. Cancelling returns false quietly, while
 * a missing root, an empty selection, an over-long path or any other exception each send their own
 * failure reason.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class FolderSelectHelper : IFolderSelectHelper
    {
        /// <summary>
        /// Candidate dialog roots in priority order. FindValidSpecialFolder returns the first entry
        /// that passes its check, so later entries are used only as fallbacks.
        /// </summary>
        private readonly List<Environment.SpecialFolder> folderSearchList = new List<Environment.SpecialFolder>
        {
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.MyComputer,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.CommonOemLinks,
            Environment.SpecialFolder.MyComputer,
            Environment.SpecialFolder.UserProfile
        };
        private readonly ILogger logger;
        private readonly GalaSoft.MvvmLight.Messaging.IMessenger messenger;

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow(); // Required for Anti-screen scraping API.

        public FolderSelectHelper(ILogger logger, GalaSoft.MvvmLight.Messaging.IMessenger messenger)
        {
            this.logger = logger;
            this.messenger = messenger;
        }

        /// <summary>
        /// Returns true with the chosen path only when the dialog ends with OK and SelectedPath is
        /// non-empty; in every other case selectedFolder stays null.
        /// </summary>
        public bool TrySelectFolder(out string selectedFolder)
        {
            selectedFolder = null;

            var specialFolderRoot = FindValidSpecialFolder();
            if (!specialFolderRoot.HasValue)
            {
                this.messenger.Send(new DownloadFailureMessage(DownloadFailureReason.RootFolderNotSelected, null));
                this.logger.Warn("Unable to select accessible root folder for Folder Browser Dialog.");
                return false;
            }

            try
            {
                var folderBrowserDialog = new FolderBrowserDialog()
                {
                    RootFolder = specialFolderRoot.Value,
                    Description = AppResources.Download_ChooseLocationDescription
                };

                this.logger.Info($"Showing Folder Browser Dialog:  RootFolder =  {specialFolderRoot.Value}");

                DialogResult result;
                // If showing the dialog owned by the foreground window throws, the error is logged
                // and the dialog is shown again without an owner, so the user still gets to
                // choose.
                try
                {
                    var foregroundWindow = this.GetCurrentForegroundWindow();
                    result = folderBrowserDialog.ShowDialog(foregroundWindow); // Required for Anti-screen scraping API.
                }
                catch (Exception exception)
                {
                    this.logger.Error(exception.Message);
                    result = folderBrowserDialog.ShowDialog();
                }

                if (result != DialogResult.OK)
                {
                    return false;
                }

                if (string.IsNullOrEmpty(folderBrowserDialog.SelectedPath))
                {
                    this.logger.Info($"Selected path is null or empty.");
                    this.messenger.Send(new DownloadFailureMessage(DownloadFailureReason.NoDestinationSelected, null));
                    return false;
                }

                selectedFolder = folderBrowserDialog.SelectedPath;
                return true;
            }
            catch (PathTooLongException ex)
            {
                // This handler sits ahead of the general one so path-length problems get their own
                // failure reason.
                this.logger.Error(ex, "Path too long.");
                this.messenger.Send(new DownloadFailureMessage(DownloadFailureReason.PathTooLong, ex));
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "Unknown Error");
                this.messenger.Send(new DownloadFailureMessage(DownloadFailureReason.Unknown, ex));
            }

            return false;
        }

        /// <summary>
        /// Returns the first listed folder whose path resolves and passes the access probe. Each
        /// failure is collected, and the collected failures are logged as one error only when no
        /// folder works, in which case null is returned.
        /// </summary>
        private Environment.SpecialFolder? FindValidSpecialFolder()
        {
            StringBuilder errorBuilder = new StringBuilder();
            errorBuilder.AppendLine("FolderSelectHelper.FindValidSpecialFolder - Special Folder Access Errors:");

            var rootFolder = string.Empty;
            foreach (var folder in this.folderSearchList)
            {
                try
                {
                    // DoNotVerify returns the path without checking that it exists. A folder that
                    // maps to an empty path skips the probe below and is accepted as it is.
                    rootFolder = Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);
                    if (rootFolder != string.Empty)
                    {
                        // Used only as a probe: if it throws, the catch records the error and the
                        // loop moves on to the next candidate.
                        Directory.GetAccessControl(rootFolder);
                    }

                    return folder;
                }
                catch (Exception ex)
                {
                    errorBuilder.AppendLine($"  - {folder}: {ex.Message}");
                }
            }

            this.logger.Error(errorBuilder.ToString());
            return null;
        }

        /// <summary>
        /// Wraps the raw foreground window handle in a NativeWindow so it can be passed to
        /// ShowDialog as an IWin32Window owner.
        /// </summary>
        private IWin32Window GetCurrentForegroundWindow()
        {
            var windowHandle = GetForegroundWindow();
            NativeWindow window = new NativeWindow();
            window.AssignHandle(windowHandle);
            return window;
        }
    }
}
