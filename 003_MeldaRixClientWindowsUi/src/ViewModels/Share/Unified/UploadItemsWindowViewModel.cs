using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// View model of the window shown while more items are added to a share: it holds what the
    /// share window offers for adding them. The window closes when UploadWindowClose is raised.
    /// </summary>
    public class UploadItemsWindowViewModel : SFViewModelBase
    {
        public UploadItemsWindowViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        public event EventHandler UploadWindowClose;

        public IAddMoreItemsActions AddMoreItemsActions { get; private set; }

        public void Load(IAddMoreItemsActions addMoreItemsActions)
        {
            this.AddMoreItemsActions = addMoreItemsActions;
            this.IsLoaded = true;
        }

        public override void Reset()
        {
            this.AddMoreItemsActions = null;
            base.Reset();
        }
    }
}
