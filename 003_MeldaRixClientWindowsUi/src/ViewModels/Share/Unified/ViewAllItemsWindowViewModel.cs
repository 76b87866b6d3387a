using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// The window that lists every item of a share. It shows the item list of the share window
    /// itself, so items removed here leave the share too.
    /// </summary>
    public class ViewAllItemsWindowViewModel : SFViewModelBase
    {
        public ViewAllItemsWindowViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService,
            ViewItemsControlViewModel viewItemsControlViewModel)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.ViewItemsControlViewModel = viewItemsControlViewModel;
        }

        public ViewItemsControlViewModel ViewItemsControlViewModel { get; }
    }
}
