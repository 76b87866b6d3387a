using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    /// <summary>
    /// View model of the window shown while more items are added to a share: it holds what the
    /// share window offers for adding them, and is busy while they upload. The window closes when
    /// UploadWindowClose is raised.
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

        /// <summary>
        /// Adds the files to the share through what the share window offers, then asks the window
        /// to close.
        /// </summary>
        public async Task UploadAsync(IList<string> paths)
        {
            this.IsBusy = true;
            try
            {
                await this.AddMoreItemsActions.AddFilesAsync(paths);
            }
            finally
            {
                this.IsBusy = false;
            }

            this.UploadWindowClose?.Invoke(this, EventArgs.Empty);
        }

        public override void Reset()
        {
            this.AddMoreItemsActions = null;
            base.Reset();
        }
    }
}
