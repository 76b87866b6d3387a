/*
 * Creates and maintains one share link for a set of items and exposes its URL, error text and
 * access-level warning for binding. Load accepts only SendFile and Link. It fetches the options,
 * applies overrides and the access-level adjustment, fills the item list, then creates the share.
 * The edit command opens ShareOptionsOverlayViewModel with the current options. When the overlay
 * closes with new options, they replace currentShareOptions and the link is updated again. The
 * copy command puts the URL on the clipboard and broadcasts a LinkGenerationCompleteMessage. Both
 * commands read fields that Load sets, so Load must run first.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Models.Extensions;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ShareLinkViewModel : LinkViewModelBase
    {
        private static readonly string LogTag = "[ShareLinkViewModel]";

        /// <summary>
        /// Warning text keyed first by access level, then by access-right type. Only the two
        /// login-required levels have an EditOnline entry. Any level and right pair not listed,
        /// such as Anonymous with EditOnline, produces an empty warning in
        /// UpdateAccessLevelWarning.
        /// </summary>
        private static readonly Dictionary<ShareAccessLevel?, Dictionary<ShareAccessRightType?, string>> AccessLevelWarnings = new Dictionary<ShareAccessLevel?, Dictionary<ShareAccessRightType?, string>>()
        {
            { ShareAccessLevel.Anonymous, new Dictionary<ShareAccessRightType?, string>()
                {
                    { ShareAccessRightType.ViewOnline, Resources.AppResources.ShareAccessOptionWarning_Anonymous_View },
                    { ShareAccessRightType.ViewWatermarked, Resources.AppResources.ShareAccessOptionWarning_Anonymous_ViewWatermark },
                    { ShareAccessRightType.DownloadWatermarked, Resources.AppResources.ShareAccessOptionWarning_Anonymous_DownloadWatermark },
                    { ShareAccessRightType.FullControl, Resources.AppResources.ShareAccessOptionWarning_Anonymous_Download }
                }
            },

            { ShareAccessLevel.RequireUserInfo, new Dictionary<ShareAccessRightType?, string>()
                {
                    { ShareAccessRightType.ViewOnline, Resources.AppResources.ShareAccessOptionWarning_RequireUserInfo_View },
                    { ShareAccessRightType.ViewWatermarked, Resources.AppResources.ShareAccessOptionWarning_RequireUserInfo_ViewWatermark },
                    { ShareAccessRightType.DownloadWatermarked, Resources.AppResources.ShareAccessOptionWarning_RequireUserInfo_DownloadWatermark },
                    { ShareAccessRightType.FullControl, Resources.AppResources.ShareAccessOptionWarning_RequireUserInfo_Download }
                }
            },

            { ShareAccessLevel.RequireLoginEmployeesAndClients, new Dictionary<ShareAccessRightType?, string>()
                {
                    { ShareAccessRightType.ViewOnline, Resources.AppResources.ShareAccessOptionWarning_RequireLoginEmployeesAndClients_View },
                    { ShareAccessRightType.ViewWatermarked, Resources.AppResources.ShareAccessOptionWarning_RequireLoginEmployeesAndClients_ViewWatermark },
                    { ShareAccessRightType.DownloadWatermarked, Resources.AppResources.ShareAccessOptionWarning_RequireLoginEmployeesAndClients_DownloadWatermark },
                    { ShareAccessRightType.FullControl, Resources.AppResources.ShareAccessOptionWarning_RequireLoginEmployeesAndClients_Download },
                    { ShareAccessRightType.EditOnline, Resources.AppResources.ShareAccessOptionWarning_RequireLoginEmployeesAndClients_Edit }
                }
            },

            { ShareAccessLevel.RequireLoginEmployeesOnly, new Dictionary<ShareAccessRightType?, string>()
                {
                    { ShareAccessRightType.ViewOnline, Resources.AppResources.ShareAccessOptionWarning_RequireLoginEmployeesOnly_View },
                    { ShareAccessRightType.ViewWatermarked, Resources.AppResources.ShareAccessOptionWarning_RequireLoginEmployeesOnly_ViewWatermark },
                    { ShareAccessRightType.DownloadWatermarked, Resources.AppResources.ShareAccessOptionWarning_RequireLoginEmployeesOnly_DownloadWatermark },
                    { ShareAccessRightType.FullControl, Resources.AppResources.ShareAccessOptionWarning_RequireLoginEmployeesOnly_Download },
                    { ShareAccessRightType.EditOnline, Resources.AppResources.ShareAccessOptionWarning_RequireLoginEmployeesOnly_Edit }
                }
            }
        };

        private readonly IItemShareService itemShareService;
        private readonly IClipboardService clipboardService;
        private readonly ILogger logger;

        private Folder parentFolder;
        private IList<Item> itemsToShare;
        private ShareOptions currentShareOptions;
        private SendType sendType;
        private ShareActionType shareActionType;
        /// <summary>
        /// Null until the first UpdateShareLink stores what the share service returned.
        /// </summary>
        private MeldaRix.Api.Client.Models.Share share;
        private RelayCommand _editLinkOptionsCommand;
        private RelayCommand _copyLinkCommand;
        private bool _showEditLinkOptions;
        private ShareOptionsOverlayViewModel _shareOptionsOverlayViewModel;
        private ShareItemListViewModel _shareItemListViewModel;
        private bool _shareLinkAvailable;
        private string _shareLinkError;
        private string _shareAccessLevelWarning;

        /// <summary>
        /// The setter has no equality check and announces a change to ShareLinkUrl rather than
        /// Share, because the URL is the bound value derived from it.
        /// </summary>
        private MeldaRix.Api.Client.Models.Share Share
        {
            get => share;
            set
            {
                share = value;
                OnPropertyChanged(nameof(ShareLinkUrl));
            }
        }

        public RelayCommand EditLinkOptionsCommand
        {
            get => _editLinkOptionsCommand;
            private set
            {
                if (_editLinkOptionsCommand != value)
                {
                    _editLinkOptionsCommand = value;
                    OnPropertyChanged(nameof(EditLinkOptionsCommand));
                }
            }
        }

        /// <summary>
        /// Null when there is no share yet or the share has no Uri.
        /// </summary>
        public string ShareLinkUrl => Share?.Uri?.AbsoluteUri;

        public RelayCommand CopyLinkCommand
        {
            get => _copyLinkCommand;
            private set
            {
                if (_copyLinkCommand != value)
                {
                    _copyLinkCommand = value;
                    OnPropertyChanged(nameof(CopyLinkCommand));
                }
            }
        }

        public bool ShowEditLinkOptions
        {
            get => _showEditLinkOptions;
            private set
            {
                if (_showEditLinkOptions != value)
                {
                    _showEditLinkOptions = value;
                    OnPropertyChanged(nameof(ShowEditLinkOptions));
                }
            }
        }

        public ShareOptionsOverlayViewModel ShareOptionsOverlayViewModel
        {
            get => _shareOptionsOverlayViewModel;
            private set
            {
                if (_shareOptionsOverlayViewModel != value)
                {
                    _shareOptionsOverlayViewModel = value;
                    OnPropertyChanged(nameof(ShareOptionsOverlayViewModel));
                }
            }
        }

        public ShareItemListViewModel ShareItemListViewModel
        {
            get => _shareItemListViewModel;
            private set
            {
                if (_shareItemListViewModel != value)
                {
                    _shareItemListViewModel = value;
                    OnPropertyChanged(nameof(ShareItemListViewModel));
                }
            }
        }

        public bool ShareLinkAvailable
        {
            get => _shareLinkAvailable;
            private set
            {
                if (_shareLinkAvailable != value)
                {
                    _shareLinkAvailable = value;
                    OnPropertyChanged(nameof(ShareLinkAvailable));
                }
            }
        }

        public string ShareLinkError
        {
            get => _shareLinkError;
            private set
            {
                if (_shareLinkError != value)
                {
                    _shareLinkError = value;
                    OnPropertyChanged(nameof(ShareLinkError));
                }
            }
        }

        public string ShareAccessLevelWarning
        {
            get => _shareAccessLevelWarning;
            private set
            {
                if (_shareAccessLevelWarning != value)
                {
                    _shareAccessLevelWarning = value;
                    OnPropertyChanged(nameof(ShareAccessLevelWarning));
                }
            }
        }

        /// <summary>
        /// The overlay and item list are created once here and reused for every edit and load.
        /// </summary>
        public ShareLinkViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService, IClipboardService clipboardService, ILogger logger) : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;
            this.clipboardService = clipboardService;
            this.logger = logger;

            // Initialize our Share Link UI
            ShowEditLinkOptions = false;

            EditLinkOptionsCommand = new RelayCommand(ExecuteEditLinkOptionsCommand);
            CopyLinkCommand = new RelayCommand(ExecuteCopyLinkCommand);

            // Create our overlay view model
            ShareOptionsOverlayViewModel = new ShareOptionsOverlayViewModel(appService, messenger, dispatcherService, identityService, itemShareService);
            // This subscription is the only path by which edited options come back and trigger a
            // link update.
            ShareOptionsOverlayViewModel.CloseRequestRaised += ShareOptionsView_CloseRequestRaised;

            // Create our items listing
            ShareItemListViewModel = new ShareItemListViewModel(appService, messenger, dispatcherService, identityService);
            // Stays busy from construction until the first UpdateShareLink completes.
            IsBusy = true;
        }

        public async Task Load(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare)
        {
            // Only SendFile and Link are supported. Any other value throws before any field is
            // set, so a rejected call leaves the view model unchanged.
            if (sendType != SendType.SendFile)
                throw new ArgumentException($"Only {SendType.SendFile} is a supported {nameof(SendType)}", nameof(sendType));

            if (shareActionType != ShareActionType.Link)
                throw new ArgumentException($"Only {ShareActionType.Link} is a supported {nameof(ShareActionType)}", nameof(shareActionType));

            this.parentFolder = parentFolder;
            this.itemsToShare = itemsToShare;
            this.sendType = sendType;
            this.shareActionType = shareActionType;

            // Options are requested with the access-right cache turned off, so this load gets a
            // freshly fetched set rather than a cached one.
            currentShareOptions = await itemShareService.GetCurrentOptions(shareActionType, useAccessRightCache: false);

            // Overrides run before the access-level step, so that step sees the options after any
            // override has been applied.
            itemShareService.OverrideShareOptionsIfNeeded(currentShareOptions, parentFolder, itemsToShare, sendType, false);

            // For links, the access level is recomputed from the RequireLoginOnDownload preference
            // and written back into the same options object before the share is created.
            if (shareActionType == ShareActionType.Link)
                currentShareOptions.ShareAccessLevel = UpdateAccessLevelIfNecessary(currentShareOptions.ShareAccessLevel, currentShareOptions.UserAccountPreferences.RequireLoginOnDownload, currentShareOptions.UserAccountPreferences);

            // The item listing is filled before the awaited share request, so items show while the
            // view is still busy.
            ShareItemListViewModel.Load(itemsToShare, shareActionType);

            // Share is still null on the first call, so this creates a new share rather than
            // updating one.
            await UpdateShareLink();
        }

        private void ExecuteEditLinkOptionsCommand()
        {
            // The overlay receives the same currentShareOptions object that the link was built
            // from, so editing starts from the current state.
            ShareOptionsOverlayViewModel.Load(parentFolder, itemsToShare, sendType, shareActionType, currentShareOptions);

            ShowEditLinkOptions = true;
        }

        private void ExecuteCopyLinkCommand()
        {
            Uri link = null;

            // When no link exists yet, ShareLinkUrl is null and new Uri(null) throws
            // ArgumentNullException. A malformed URL throws UriFormatException. Either case is
            // logged and the copy is skipped.
            try
            {
                link = new Uri(ShareLinkUrl);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $@"{LogTag} url format error");
                return;
            }

            clipboardService.SetUri(link);

            logger.Debug($@"{LogTag} Copied link to clipboard");

            // The message is only sent after the clipboard has been set.
            MessengerInstance.Send(new LinkGenerationCompleteMessage(link, itemsToShare.Snapshot()));
        }

        /// <summary>
        /// Creates a share when none exists yet or when the parent folder is a connector item, so
        /// connector shares are created anew on every call. Otherwise the existing share is
        /// updated. Both branches store whatever share the service returns, even when an error is
        /// reported.
        /// </summary>
        private async Task UpdateShareLink()
        {
            IsBusy = true;

            if (Share == null || parentFolder.IsConnectorItem())
            {
                var (createdShare, shareResult) = await itemShareService.CreateShare(parentFolder, itemsToShare, currentShareOptions, sendType);
                Share = createdShare;
                // Three error types map to user text. Any other ErrorType maps to an empty string.
                // For example, Unknown gives the generic message and leaves ShareLinkAvailable
                // false, while an unlisted type gives an empty string and sets it true.
                ShareLinkError = shareResult.ErrorType switch
                {
                    ShareErrorType.UnsupportedFileTypesForViewOnly => Resources.AppResources.GetALink_Error_UnsupportedFileTypesForViewOnly,
                    ShareErrorType.UnsupportedFileTypesForEdit => Resources.AppResources.GetALink_Error_UnsupportedFileTypesForEdit,
                    ShareErrorType.Unknown => Resources.AppResources.GetALink_Error_Generic,
                    _ => string.Empty
                };

                ShareLinkAvailable = ShareLinkError.IsNullOrEmpty();
            }
            else
            {
                var (updatedShare, shareResult) = await itemShareService.UpdateShare(Share, parentFolder, itemsToShare, currentShareOptions, sendType);
                Share = updatedShare;
                ShareLinkError = shareResult.ErrorType switch
                {
                    ShareErrorType.UnsupportedFileTypesForViewOnly => Resources.AppResources.GetALink_Error_UnsupportedFileTypesForViewOnly,
                    ShareErrorType.UnsupportedFileTypesForEdit => Resources.AppResources.GetALink_Error_UnsupportedFileTypesForEdit,
                    ShareErrorType.Unknown => Resources.AppResources.GetALink_Error_Generic,
                    _ => string.Empty
                };
                ShareLinkAvailable = ShareLinkError.IsNullOrEmpty();
            }

            logger.Debug($"{LogTag} Generated/updated share link : {Share?.Uri?.AbsoluteUri}");

            // Recomputed after every create or update, because edited options may have changed the
            // level or the access right.
            UpdateAccessLevelWarning();

            IsBusy = false;
        }

        /// <summary>
        /// The method is async void because it is an event handler. The overlay's Invoke returns as
        /// soon as UpdateShareLink first awaits, not when the update finishes.
        /// </summary>
        private async void ShareOptionsView_CloseRequestRaised(object sender, ShareOptionsUpdateEventArgs updateEventArgs)
        {
            // The overlay is hidden on both Save and Cancel. The link is only refreshed when
            // options were actually returned.
            ShowEditLinkOptions = false;
            if (updateEventArgs.OptionsUpdated)
            {
                currentShareOptions = updateEventArgs.UpdatedOptions;
                await UpdateShareLink();
            }
        }

        /// <summary>
        /// A warning is produced only when an access right is set and its level appears in
        /// AccessLevelWarnings. The lookup then uses the right's AccessRightType.Enum. Every miss
        /// ends as an empty string rather than null.
        /// </summary>
        private void UpdateAccessLevelWarning()
        {
            string warning = null;

            if (currentShareOptions.ShareAccessRight != null && AccessLevelWarnings.TryGetValue(currentShareOptions.ShareAccessLevel, out var warnings))
                warnings.TryGetValue(currentShareOptions.ShareAccessRight.AccessRightType.Enum, out warning);

            ShareAccessLevelWarning = warning ?? string.Empty;
        }
    }
}
