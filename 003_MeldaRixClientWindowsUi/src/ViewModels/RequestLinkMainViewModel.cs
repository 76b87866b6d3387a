/*
 * Holds one RequestLinkViewModel at a time and passes it the services given to this constructor,
 * since it keeps them only for that purpose. Each Load replaces the inner view model, then awaits
 * that view model's own load with the send type, share action and folder. The change notice on
 * RequestLinkViewModel lets bound views follow each replacement.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    /// <summary>
    /// Hosts the request-a-link screen. The inner view model is built on each Load call rather
    /// than in the constructor.
    /// </summary>
    public class RequestLinkMainViewModel : SFViewModelBase
    {
        /// <summary>
        /// Null until the first Load.
        /// </summary>
        private RequestLinkViewModel _requestLinkViewModel;

        public RequestLinkViewModel RequestLinkViewModel
        {
            get => _requestLinkViewModel;
            // PropertyChanged is raised only when a different instance is assigned, so bindings
            // move to each fresh inner view model.
            private set
            {
                if (_requestLinkViewModel != value)
                {
                    _requestLinkViewModel = value;
                    OnPropertyChanged(nameof(RequestLinkViewModel));
                }
            }
        }

        /// <summary>
        /// These three services are held only so that each Load can hand them to a new
        /// RequestLinkViewModel.
        /// </summary>
        private readonly IItemShareService itemShareService;
        private readonly IClipboardService clipboardService;
        private readonly ILogger logger;

        public RequestLinkMainViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService, IClipboardService clipboardService, ILogger logger) : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;
            this.clipboardService = clipboardService;
            this.logger = logger;

            // Stays false until Load has finished.
            IsLoaded = false;
        }

        /// <summary>
        /// If the inner load throws, the exception reaches the caller and IsLoaded keeps its
        /// previous value.
        /// </summary>
        public async Task Load(SendType sendType, ShareActionType shareActionType, Folder parentFolder)
        {
            // Assigning through the property raises the change before loading starts, so the view
            // already holds the new inner view model while it loads.
            RequestLinkViewModel = new RequestLinkViewModel(AppService, MessengerInstance, DispatcherService, IdentityService, itemShareService, clipboardService, logger);

            await RequestLinkViewModel.Load(sendType, shareActionType, parentFolder);

            IsLoaded = true;
        }
    }
}
