// Stand-in for the product's share window view models: MeldaRixUI.
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRixUI
{
    /// <summary>
    /// The window that lists every item of a share.
    /// </summary>
    public class ViewAllItemsWindowViewModel : SFViewModelBase
    {
        public ViewAllItemsWindowViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }
    }
}
