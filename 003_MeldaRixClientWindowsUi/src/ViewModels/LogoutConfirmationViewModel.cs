/*
 * Prepares the wording and cache option for a logout confirmation from a three-state
 * cache-clearing policy read from the GPO service. A null policy lets the user choose. True or
 * false fixes the outcome and selects a matching message. Whether any files are open is checked
 * once, at construction.
 */
using System.Linq;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.ViewModels;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Services;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class LogoutConfirmationViewModel
    {
        public bool ShowClearCacheOptions { get; private set; }

        public string ConfirmationText { get; private set; }

        public bool FilesOpen { get; private set; }

        public bool ShouldClearCacheOnLogout { get; set; }

        public LogoutConfirmationViewModel(IGpoService gpoService, IIdentityService identityService, IRunningFiles runningFiles, IFuseSettingsViewModel fuseSettingsViewModel)
        {
            this.Initialiaze(gpoService.ClearCacheOnLogout, identityService.AppUser, fuseSettingsViewModel.CurrentMountPoint);

            this.FilesOpen = runningFiles.GetCurrentOpenFiles().Any();
        }

        private void Initialiaze(bool? clearCacheOnLogout, User appUser, string currentMountPoint)
        {
            // The choice is offered only when no policy value is set.
            this.ShowClearCacheOptions = !clearCacheOnLogout.HasValue;

            // A null policy maps to false, so the user's choice starts unchecked.
            this.ShouldClearCacheOnLogout = clearCacheOnLogout.GetValueOrDefault();

            if (!clearCacheOnLogout.HasValue)
            {
                this.ConfirmationText = string.Format(AppResources.LogoutConfirmation_GetUserPreference, appUser.FullName);
            }
            else if (!clearCacheOnLogout.GetValueOrDefault())
            {
                this.ConfirmationText = string.Format(AppResources.LogoutConfirmation_PolicySetToPreserveCache, appUser.FullName);
            }
            else
            {
                // The cache-clearing message takes three format arguments: the user's full name, a
                // fixed string, and the current mount point.
                this.ConfirmationText = string.Format(AppResources.LogoutConfirmation, appUser.FullName, "VelvaNo", currentMountPoint);
            }
        }
    }
}
