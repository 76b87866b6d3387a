/*
 * Hosts a ShareLinkViewModel and creates a fresh one on every Load. The new instance receives the
 * base class services plus the share, clipboard and logger services this class keeps. IsLoaded
 * starts false and becomes true only after the inner Load completes. If that call throws, the line
 * that sets it is never reached. IsLoaded is not cleared at the start of a later Load.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ShareLinkMainViewModel : SFViewModelBase
    {
        private ShareLinkViewModel shareLinkViewModel;
        private readonly IItemShareService itemShareService;
        private readonly IClipboardService clipboardService;
        private readonly ILogger logger;

        public ShareLinkViewModel ShareLinkViewModel
        {
            get => this.shareLinkViewModel;

            private set
            {
                if (this.shareLinkViewModel == value)
                {
                    return;
                }

                this.shareLinkViewModel = value;
                this.OnPropertyChanged(nameof(this.ShareLinkViewModel));
            }
        }

        public ShareLinkMainViewModel(
            IAppService appService, 
            IMessenger messenger, 
            IUIDispatcherService dispatcherService,
            IIdentityService identityService, 
            IItemShareService itemShareService,
            IClipboardService clipboardService,
            ILogger logger) 
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;
            this.clipboardService = clipboardService;
            this.logger = logger;

            // Kept false until Load finishes, so the view can show a loading state first.
            this.IsLoaded = false;
        }

        public async Task Load(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare)
        {
            // Replacing the instance raises a change notification, so the view binds to the new
            // one before it loads.
            this.ShareLinkViewModel = new ShareLinkViewModel(this.AppService, this.MessengerInstance, this.DispatcherService, this.IdentityService, itemShareService, clipboardService, logger);
            // The child sets its own IsBusy in its constructor, so its busy state is visible
            // during this await.
            await this.ShareLinkViewModel.Load(sendType, shareActionType, parentFolder, itemsToShare);
            this.IsLoaded = true;
        }
    }
}
