/*
 * Extends the shared access-control view model with Windows-side selection state, a flag for
 * pending permission changes and a rule deciding whether this entry's permissions may be edited.
 * IsSelected and HasAnyPermissionsChanged raise a change notification only when the assigned value
 * differs from the stored one.
 */
using GalaSoft.MvvmLight.Ioc;
using JetBrains.Annotations;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SfWindowsAccessControlViewModel : AccessControlViewModel
    {
        public SfWindowsAccessControlViewModel([ServiceKey] string key, IAppService appService, GalaSoft.MvvmLight.Messaging.IMessenger messenger, IViewModelService vmService, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(key, appService, messenger, vmService, dispatcherService, identityService)
        {
        }

        private bool _isSelected;
        private bool _hasAnyPermissionsChanged;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected != value)
                {
                    _isSelected = value;
                    OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// Editing is allowed only when all three are false, so it is blocked for the signed-in
        /// user's own entry, for the owner and for super users.
        /// </summary>
        public bool CanEditPermissions => !IsCurrentUser && !IsOwner && !IsSuperUsers;

        public bool HasAnyPermissionsChanged
        {
            get => _hasAnyPermissionsChanged;
            set
            {
                if (_hasAnyPermissionsChanged != value)
                {
                    _hasAnyPermissionsChanged = value;
                    OnPropertyChanged(nameof(HasAnyPermissionsChanged));
                }
            }
        }
        
        /// <summary>
        /// Compares ids with null propagation. If the contact chain and the app user are both
        /// missing, both sides are null, the comparison is true and editing becomes blocked.
        /// </summary>
        public bool IsCurrentUser => ContactViewModel?.Contact?.Id == IdentityService.AppUser?.Id;
    }
}
