/*
 * Extends the shared access-control view model for Windows with a selection flag, a
 * permissions-changed flag and an edit rule. The edit rule combines a current-user check with the
 * base's owner and super-user flags. The current-user check compares the shown contact's id with
 * the signed-in app user's id from the identity service.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    using GalaSoft.MvvmLight.Ioc;
    using GalaSoft.MvvmLight.Messaging;
    using MeldaRix.Client.ViewModels;
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Services;

    public class SfWindowsAccessControlViewModel : AccessControlViewModel
    {
        public SfWindowsAccessControlViewModel([ServiceKey] string key, IAppService appService, IMessenger messenger, IViewModelService vmService, IUIDispatcherService dispatcherService, IIdentityService identityService)
              : base(key, appService, messenger, vmService, dispatcherService, identityService)
        {
        }

        private bool isSelected;
        public bool IsSelected
        {
            get => this.isSelected;
            set
            {
                // The property-changed notification is raised only on a real change, so bound
                // views are not refreshed when the same value is set again.
                if (this.isSelected != value)
                {
                    this.isSelected = value;
                    this.OnPropertyChanged(nameof(this.IsSelected));
                }
            }
        }

        /// <summary>
        /// Editing is blocked when any one of the three flags holds. For example, an owner who is
        /// not the current user still gets false.
        /// </summary>
        public bool CanEditPermissions => !this.IsCurrentUser && !this.IsOwner && !this.IsSuperUsers;

        private bool hasAnyPermissionsChanged;
        public bool HasAnyPermissionsChanged
        {
            get => this.hasAnyPermissionsChanged;
            set
            {
                if (this.hasAnyPermissionsChanged != value)
                {
                    this.hasAnyPermissionsChanged = value;
                    this.OnPropertyChanged(nameof(this.HasAnyPermissionsChanged));
                }
            }
        }

        /// <summary>
        /// With the null-conditional chain, a missing contact id and a missing app user both give
        /// null, which compare equal. In that case the entry counts as the current user and cannot
        /// be edited.
        /// </summary>
        public bool IsCurrentUser => this.ContactViewModel?.Contact?.Id == this.IdentityService.AppUser?.Id;
    }
}
