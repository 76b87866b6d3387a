/*
 * Creates and shows a request-items link for one folder. Load checks the send and action types,
 * fetches the current share options, passes the access level through UpdateAccessLevelIfNecessary
 * and then creates the request through the share service. The returned share supplies
 * RequestLinkUrl. The result's error type sets RequestLinkError and RequestLinkAvailable, and the
 * options' access level picks a warning text. The edit command opens a nested options overlay
 * seeded with the same folder, types and options; when it closes with saved options, those replace
 * currentShareOptions and the existing request is updated rather than recreated. Load has to
 * finish before either command runs, since both read fields that Load assigns.
 */
using System;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class RequestLinkViewModel : LinkViewModelBase
    {
        /// <summary>
        /// Prefix put in front of every log message from this class.
        /// </summary>
        private static readonly string LogTag = "[RequestLinkViewModel]";
        private readonly IItemShareService itemShareService;
        private readonly IClipboardService clipboardService;
        private readonly ILogger logger;
        private Folder parentFolder;

        /// <summary>
        /// Options passed to every create or update call and handed to the overlay as its starting
        /// point; replaced as a whole when the overlay closes with saved options.
        /// </summary>
        private ShareOptions currentShareOptions;
        private SendType sendType;
        private ShareActionType shareActionType;

        private MeldaRix.Api.Client.Models.Share request;
        /// <summary>
        /// The setter raises a change for RequestLinkUrl rather than for Request, because the URL
        /// is the value derived from it; assigning null clears the shown link.
        /// </summary>
        private MeldaRix.Api.Client.Models.Share Request
        {
            get { return request; }
            set
            {
                request = value;
                OnPropertyChanged(nameof(RequestLinkUrl));
            }
        }

        private RelayCommand editLinkOptionsCommand;
        public RelayCommand EditLinkOptionsCommand
        {
            get { return editLinkOptionsCommand; }
            private set
            {
                if (editLinkOptionsCommand != value)
                {
                    editLinkOptionsCommand = value;
                    OnPropertyChanged(nameof(EditLinkOptionsCommand));
                }
            }
        }

        /// <summary>
        /// Null when there is no request yet or the request has no Uri.
        /// </summary>
        public string RequestLinkUrl => Request?.Uri?.AbsoluteUri;

        private RelayCommand copyLinkCommand;
        public RelayCommand CopyLinkCommand
        {
            get => copyLinkCommand;
            private set
            {
                if (copyLinkCommand != value)
                {
                    copyLinkCommand = value;
                    OnPropertyChanged(nameof(CopyLinkCommand));
                }
            }
        }

        private bool showEditLinkOptions;
        public bool ShowEditLinkOptions
        {
            get => showEditLinkOptions;
            private set
            {
                if (showEditLinkOptions != value)
                {
                    showEditLinkOptions = value;
                    OnPropertyChanged(nameof(ShowEditLinkOptions));
                }
            }
        }

        private RequestOptionsOverlayViewModel requestOptionsOverlayViewModel;
        public RequestOptionsOverlayViewModel RequestOptionsOverlayViewModel
        {
            get => requestOptionsOverlayViewModel;
            private set
            {
                if (requestOptionsOverlayViewModel != value)
                {
                    requestOptionsOverlayViewModel = value;
                    OnPropertyChanged(nameof(RequestOptionsOverlayViewModel));
                }
            }
        }

        private bool requestLinkAvailable;
        public bool RequestLinkAvailable
        {
            get => requestLinkAvailable;
            private set
            {
                if (requestLinkAvailable != value)
                {
                    requestLinkAvailable = value;
                    OnPropertyChanged(nameof(RequestLinkAvailable));
                }
            }
        }

        private string requestLinkError;
        public string RequestLinkError
        {
            get => requestLinkError;
            private set
            {
                if (requestLinkError != value)
                {
                    requestLinkError = value;
                    OnPropertyChanged(nameof(RequestLinkError));
                }
            }
        }

        private string requestAccessLevelWarning;
        public string RequestAccessLevelWarning
        {
            get => requestAccessLevelWarning;
            private set
            {
                if (requestAccessLevelWarning != value)
                {
                    requestAccessLevelWarning = value;
                    OnPropertyChanged(nameof(RequestAccessLevelWarning));
                }
            }
        }

        /// <summary>
        /// Commands and the overlay are built once and the close handler stays subscribed for the
        /// object's lifetime. IsBusy starts true and is only cleared at the end of
        /// UpdateRequestLink, so the busy state covers the time between construction and the first
        /// link.
        /// </summary>
        public RequestLinkViewModel(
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

            ShowEditLinkOptions = false;
            EditLinkOptionsCommand = new RelayCommand(ExecuteEditLinkOptionsCommand);
            CopyLinkCommand = new RelayCommand(ExecuteCopyLinkCommand);
            RequestOptionsOverlayViewModel = new RequestOptionsOverlayViewModel(appService, messenger, dispatcherService, identityService, itemShareService);
            RequestOptionsOverlayViewModel.CloseRequestRaised += RequestOptionsView_CloseRequestRaised;

            IsBusy = true;
        }

        /// <summary>
        /// Rejects any other send or action type with ArgumentException before assigning a field.
        /// On the first call Request is still null, so the awaited UpdateRequestLink creates a new
        /// request rather than updating one.
        /// </summary>
        public async Task Load(SendType sendType, ShareActionType shareActionType, Folder parentFolder)
        {
            if (sendType != SendType.RequestItems)
            {
                throw new ArgumentException("Only RequestItems is a supported SendType", nameof(sendType));
            }

            if (shareActionType != ShareActionType.Link)
            {
                throw new ArgumentException("Only Link is a supported ShareActionType", nameof(shareActionType));
            }

            this.parentFolder = parentFolder;
            this.sendType = sendType;
            this.shareActionType = shareActionType;

            currentShareOptions = await itemShareService.GetCurrentOptions(shareActionType, false);
            // The access level is reconciled with the account's RequireLoginOnUpload preference
            // and written back into the options. Both the created request and the later overlay
            // therefore start from the adjusted level.
            currentShareOptions.ShareAccessLevel = UpdateAccessLevelIfNecessary(
                currentShareOptions.ShareAccessLevel,
                currentShareOptions.UserAccountPreferences.RequireLoginOnUpload,
                currentShareOptions.UserAccountPreferences);
            await UpdateRequestLink();
        }

        private void ExecuteEditLinkOptionsCommand()
        {
            RequestOptionsOverlayViewModel.Load(parentFolder, sendType, shareActionType, currentShareOptions);
            ShowEditLinkOptions = true;
        }

        /// <summary>
        /// If RequestLinkUrl is null or malformed, the Uri constructor throws. The error is logged
        /// and the method returns without touching the clipboard or sending the completion message.
        /// </summary>
        private void ExecuteCopyLinkCommand()
        {
            Uri uri = null;
            try
            {
                uri = new Uri(RequestLinkUrl);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} url format error");
                return;
            }
            
            clipboardService.SetUri(uri);
            logger.Debug($"{LogTag} Copied link to clipboard");
            
            // Tells other listeners that a link is ready, passing the URI and a one-element array
            // holding the parent folder.
            MessengerInstance.Send(new LinkGenerationCompleteMessage(uri, new Folder[] { parentFolder }));
        }

        /// <summary>
        /// Whether Request is null decides between create and update. The first call creates the
        /// share, and every later call updates that same share with the current options. Both
        /// service calls return the share together with a result, which is deconstructed here.
        /// </summary>
        private async Task UpdateRequestLink()
        {
            IsBusy = true;

            (var areaRequest, var shareResult) =
                await (Request == null
                    ? itemShareService.CreateRequest(parentFolder, currentShareOptions, sendType)
                    : itemShareService.UpdateRequest(Request, parentFolder, currentShareOptions, sendType));
            // Request takes whatever the service returned, even when the result reports an error.
            Request = areaRequest;

            // Only three error types map to messages, and every other value gives an empty string,
            // which makes the link available on the next line. For example,
            // UnsupportedFileTypesForEdit shows its message and sets RequestLinkAvailable to
            // false.
            RequestLinkError = shareResult.ErrorType switch
            {
                ShareErrorType.UnsupportedFileTypesForViewOnly => AppResources.GetALink_Error_UnsupportedFileTypesForViewOnly,
                ShareErrorType.UnsupportedFileTypesForEdit => AppResources.GetALink_Error_UnsupportedFileTypesForEdit,
                ShareErrorType.Unknown => AppResources.GetALink_Error_Generic,
                _ => string.Empty,
            };
            RequestLinkAvailable = RequestLinkError.IsNullOrEmpty();
            logger.Debug($"{LogTag} Generated/updated request link : {Request?.Uri?.AbsoluteUri}");
            UpdateAccessLevelWarning();
            IsBusy = false;
        }

        /// <summary>
        /// The overlay is hidden first whichever way it closed. Only a save brings new options, and
        /// those trigger an update of the existing request.
        /// </summary>
        private async void RequestOptionsView_CloseRequestRaised(object sender, RequestOptionsUpdateEventArgs updateEventArgs)
        {
            ShowEditLinkOptions = false;
            if (updateEventArgs.OptionsUpdated)
            {
                currentShareOptions = updateEventArgs.UpdatedOptions;
                await UpdateRequestLink();
            }
        }

        /// <summary>
        /// The warning follows currentShareOptions, not the returned share. Any level not listed
        /// here, such as RequireLogin, clears the warning to an empty string.
        /// </summary>
        private void UpdateAccessLevelWarning()
        {
            string warning;
            switch (currentShareOptions.ShareAccessLevel)
            {
                case ShareAccessLevel.Anonymous:
                    warning = AppResources.ShareAccessOptionWarning_Anonymous;
                    break;
                case ShareAccessLevel.RequireLoginEmployeesOnly:
                    warning = AppResources.ShareAccessOptionWarning_RequireLoginEmployeesOnly;
                    break;
                case ShareAccessLevel.RequireLoginEmployeesAndClients:
                    warning = AppResources.ShareAccessOptionWarning_RequireLoginEmployeesAndClients;
                    break;
                case ShareAccessLevel.RequireUserInfo:
                    warning = AppResources.ShareAccessOptionWarning_RequireUserInfo;
                    break;
                default:
                    warning = string.Empty;
                    break;
            }

            RequestAccessLevelWarning = warning;
        }
    }
}
