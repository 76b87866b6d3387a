// Stand-in for the product's shared view-model bases: MeldaRix.Client.Models.
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Models
{
    /// <summary>
    /// The base of view models shown in a scrolling list.
    /// </summary>
    public abstract class ScrollingViewModelBase : SFViewModelBase
    {
        protected ScrollingViewModelBase(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }
    }
}
