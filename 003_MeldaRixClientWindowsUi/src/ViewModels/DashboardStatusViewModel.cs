using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// View model of the dashboard's status bar; it is loaded while the bar is shown.
    /// </summary>
    public class DashboardStatusViewModel : SFViewModelBase
    {
        public DashboardStatusViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        public void Load()
        {
            IsLoaded = true;
        }

        public override void Reset()
        {
            base.Reset();
            IsLoaded = false;
        }
    }
}
