/*
 * Wraps a ShareLinkViewModel so that each load starts from a fresh inner view model. Load builds
 * the inner model with this model's own services plus the share, clipboard and logger services,
 * awaits its Load, and only then sets IsLoaded. If the inner load throws, for example for a send
 * type other than SendFile, IsLoaded stays false.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ShareLinkMainViewModel : SFViewModelBase
    {
        private ShareLinkViewModel _shareLinkViewModel;

        public ShareLinkViewModel ShareLinkViewModel
        {
            get => _shareLinkViewModel;
            private set
            {
                // Raising the change only when the reference differs means a view bound to
                // ShareLinkViewModel rebinds once for each new instance created by Load.
                if (_shareLinkViewModel != value)
                {
                    _shareLinkViewModel = value;
                    OnPropertyChanged(nameof(ShareLinkViewModel));
                }
            }
        }

        private readonly IItemShareService itemShareService;
        private readonly IClipboardService clipboardService;
        private readonly ILogger logger;

        public ShareLinkMainViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService, IClipboardService clipboardService, ILogger logger) : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;
            this.clipboardService = clipboardService;
            this.logger = logger;

            // Stays false until an inner load has completed successfully.
            IsLoaded = false;
        }

        public async Task Load(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare)
        {
            // Each call replaces any earlier inner model, so no share state carries over from a
            // previous load.
            ShareLinkViewModel = new ShareLinkViewModel(AppService, MessengerInstance, DispatcherService, IdentityService, itemShareService, clipboardService, logger);

            await ShareLinkViewModel.Load(sendType, shareActionType, parentFolder, itemsToShare);

            // Set only after the awaited load returns, which includes creating the share link.
            IsLoaded = true;
        }
    }
}
