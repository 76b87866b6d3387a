/*
 * Creates or updates a share link for items in a parent folder and exposes the link URL, any
 * generation error, and an access-level warning. Load stores the request and fetches the current
 * options from the share service. For client send links, it raises the access level to at least
 * RequireLoginEmployeesOnly when the account requires login on download. It then fills the item
 * list and generates the link. The options overlay edits those options, and closing it with
 * changes regenerates the link. The copy command puts the URL on the clipboard and broadcasts a
 * completion message.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class ShareLinkViewModel : SFViewModelBase
    {
        private readonly IItemShareService itemShareService;
        private readonly IClipboardService clipboardService;
        private readonly ILogger logger;

        private static readonly string LogTag = "[ShareLinkViewModel]";

        /// <summary>
        /// Set only by Load. The commands and regeneration read these fields, so they assume Load
        /// has already run.
        /// </summary>
        private Folder parentFolder;
        private IList<Item> itemsToShare;
        private ShareOptions currentShareOptions;
        private SendType sendType;
        private ShareActionType shareActionType;
        private MeldaRix.Api.Client.Models.Share share;

        /// <summary>
        /// The setter notifies ShareLinkUrl, the value the view shows. It has no equality check, so
        /// each generation notifies even when the share is unchanged.
        /// </summary>
        private MeldaRix.Api.Client.Models.Share Share
        {
            get => this.share;

            set
            {
                this.share = value;
                this.OnPropertyChanged(nameof(this.ShareLinkUrl));
            }
        }

        private RelayCommand editLinkOptionsCommand;
        public RelayCommand EditLinkOptionsCommand
        {
            get => this.editLinkOptionsCommand;

            private set
            {
                if (this.editLinkOptionsCommand == value)
                {
                    return;
                }

                this.editLinkOptionsCommand = value;
                this.OnPropertyChanged(nameof(this.EditLinkOptionsCommand));
            }
        }

        /// <summary>
        /// Null while no share exists or the share has no Uri.
        /// </summary>
        public string ShareLinkUrl { get => this.Share?.Uri?.AbsoluteUri; }

        private RelayCommand copyLinkCommand;

        public RelayCommand CopyLinkCommand
        {
            get => this.copyLinkCommand;

            private set
            {
                if (this.copyLinkCommand == value)
                {
                    return;
                }

                this.copyLinkCommand = value;
                this.OnPropertyChanged(nameof(this.CopyLinkCommand));
            }
        }

        private bool showEditLinkOptions;

        public bool ShowEditLinkOptions
        {
            get => this.showEditLinkOptions;

            private set
            {
                if (this.showEditLinkOptions == value)
                {
                    return;
                }

                this.showEditLinkOptions = value;
                this.OnPropertyChanged(nameof(this.ShowEditLinkOptions));
            }
        }

        private ShareOptionsOverlayViewModel shareOptionsOverlayViewModel;

        public ShareOptionsOverlayViewModel ShareOptionsOverlayViewModel
        {
            get => this.shareOptionsOverlayViewModel;

            private set
            {
                if (this.shareOptionsOverlayViewModel == value)
                {
                    return;
                }

                this.shareOptionsOverlayViewModel = value;
                this.OnPropertyChanged(nameof(this.ShareOptionsOverlayViewModel));
            }
        }

        private ShareItemListViewModel shareItemListViewModel;

        public ShareItemListViewModel ShareItemListViewModel
        {
            get => this.shareItemListViewModel;

            private set
            {
                if (this.shareItemListViewModel == value)
                {
                    return;
                }

                this.shareItemListViewModel = value;
                this.OnPropertyChanged(nameof(this.ShareItemListViewModel));
            }
        }

        private bool shareLinkAvailable;
        public bool ShareLinkAvailable
        {
            get => this.shareLinkAvailable;

            private set
            {
                if (this.shareLinkAvailable == value)
                {
                    return;
                }

                this.shareLinkAvailable = value;
                this.OnPropertyChanged(nameof(this.ShareLinkAvailable));
            }
        }

        private string shareLinkError;

        public string ShareLinkError
        {
            get => this.shareLinkError;
            
            private set 
            {
                if (this.shareLinkError != value)
                {
                    this.shareLinkError = value;
                    this.OnPropertyChanged(nameof(this.ShareLinkError));
                }
            }
        }

        private string shareAccessLevelWarning;

        public string ShareAccessLevelWarning
        {
            get => this.shareAccessLevelWarning;

            private set
            {
                if (this.shareAccessLevelWarning != value)
                {
                    this.shareAccessLevelWarning = value;
                    this.OnPropertyChanged(nameof(this.ShareAccessLevelWarning));
                }
            }
        }

        public ShareLinkViewModel(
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

            this.ShowEditLinkOptions = false;
            this.EditLinkOptionsCommand = new RelayCommand(this.ExecuteEditLinkOptionsCommand);
            this.CopyLinkCommand = new RelayCommand(this.ExecuteCopyLinkCommand);

            this.ShareOptionsOverlayViewModel = new ShareOptionsOverlayViewModel(appService, messenger, dispatcherService, identityService, itemShareService);
            // The overlay reports back through this event; the handler decides whether the link
            // must be regenerated.
            this.ShareOptionsOverlayViewModel.CloseRequestRaised += this.ShareOptionsView_CloseRequestRaised;

            this.ShareItemListViewModel = new ShareItemListViewModel(appService, messenger, dispatcherService, identityService);

            // The view appears busy from construction until the first UpdateShareLink completes.
            this.IsBusy = true;
        }

        public async Task Load(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare)
        {
            this.parentFolder = parentFolder;
            this.itemsToShare = itemsToShare;
            this.sendType = sendType;
            this.shareActionType = shareActionType;

            this.currentShareOptions = await this.itemShareService.GetCurrentOptions(shareActionType);

            if(shareActionType == ShareActionType.ClientSendLink)
            {
                // A missing level falls back to the enum's default value.
                var accessLevel = this.currentShareOptions.ShareAccessLevel.GetValueOrDefault();

                if(this.currentShareOptions.UserAccountPreferences.RequireLoginOnDownload.GetValueOrDefault())
                {
                    // Relies on the numeric order of ShareAccessLevel. Any level ordered below
                    // RequireLoginEmployeesOnly is raised to it, and higher levels are kept.
                    this.currentShareOptions.ShareAccessLevel = accessLevel < ShareAccessLevel.RequireLoginEmployeesOnly
                        ? ShareAccessLevel.RequireLoginEmployeesOnly
                        : accessLevel;
                }
                else
                {
                    // Writing the value back turns a null level into an explicit default, so later
                    // code sees a concrete level.
                    this.currentShareOptions.ShareAccessLevel = accessLevel;
                }
            }

            // The item list is filled synchronously, before link generation is awaited.
            this.ShareItemListViewModel.Load(itemsToShare, shareActionType);
            await this.UpdateShareLink();
        }

        private void ExecuteEditLinkOptionsCommand()
        {
            // The overlay edits a copy of the same options that generated the current link. It
            // reports changes back through CloseRequestRaised.
            this.ShareOptionsOverlayViewModel.Load(this.parentFolder, this.itemsToShare, this.sendType, this.shareActionType, this.currentShareOptions);
            this.ShowEditLinkOptions = true;
        }

        private void ExecuteCopyLinkCommand()
        {
            Uri linkUri = null;

            try
            {
                // The constructor throws on a null or malformed URL. When no share exists yet, the
                // copy only logs an error, and neither the clipboard nor the messenger is touched.
                linkUri = new Uri(this.ShareLinkUrl);
            }
            catch (Exception e)
            {
                this.logger.Error(e, $"{LogTag} url format error");
                return;
            }

            this.clipboardService.SetUri(linkUri);
            this.logger.Debug($"{LogTag} Copied link to clipboard");

            // The message carries the copied Uri and a Snapshot() of the shared items.
            this.MessengerInstance.Send(new LinkGenerationCompleteMessage(linkUri, this.itemsToShare.Snapshot()));
        }

        private async Task UpdateShareLink()
        {
            // Set again here because regeneration can also start from the overlay, after the first
            // load cleared it.
            this.IsBusy = true;

            (MeldaRix.Api.Client.Models.Share, ShareGenerationError) response;

            // Update the existing share
            if (this.Share is not null && !parentFolder.IsConnectorItem())
            {
                // Under a connector folder this branch is never taken, even when a share already
                // exists.
                response = await this.itemShareService.UpdateShare(this.Share, parentFolder, this.itemsToShare, this.currentShareOptions, this.sendType);

            }
            // Create a new share
            else
            {
                // Reached on the first generation, when Share is null, and on every regeneration
                // under a connector folder.
                response = await itemShareService.CreateShare(this.parentFolder, this.itemsToShare, this.currentShareOptions, this.sendType);
            }

            // Assigned even when an error is returned, so a null share from the service clears the
            // shown URL.
            this.Share = response.Item1;

            // Only the two listed errors produce text. Any other value maps to an empty string,
            // which counts as success.
            this.ShareLinkError = response.Item2 switch
            {
                ShareGenerationError.UnsupportedFileTypesForViewOnly => AppResources.GetALink_Error_UnsupportedFileTypesForViewOnly,
                ShareGenerationError.Unknown => AppResources.GetALink_Error_Generic,
                _ => string.Empty
            };

            // Availability depends only on the error text, not on whether a share was actually
            // returned.
            this.ShareLinkAvailable = this.ShareLinkError.IsNullOrEmpty();

            this.logger.Debug($"{LogTag} Generated/updated share link : {this.Share?.Uri?.AbsoluteUri}");

            // The warning is based on the options used for this generation.
            this.UpdateAccessLevelWarning();

            this.IsBusy = false;
        }

        private async void ShareOptionsView_CloseRequestRaised(object sender, ShareOptionsUpdateEventArgs updateEventArgs)
        {
            // The overlay is hidden on every close. A close without changes skips regeneration and
            // any call to the share service.
            this.ShowEditLinkOptions = false;

            if (!updateEventArgs.OptionsUpdated)
            {
                return;
            }

            // The overlay's options replace the current set and are used for the new link.
            this.currentShareOptions = updateEventArgs.UpdatedOptions;

            await this.UpdateShareLink();
        }

        private void UpdateAccessLevelWarning()
        {
            // A null level, or any level not listed below, gives an empty warning.
            ShareAccessLevel? accessLevel = this.currentShareOptions.ShareAccessLevel;

            this.ShareAccessLevelWarning = accessLevel switch
            {
                ShareAccessLevel.Anonymous => AppResources.ShareAccessOptionWarning_Anonymous,
                ShareAccessLevel.RequireLoginEmployeesAndClients => AppResources.ShareAccessOptionWarning_RequireLoginEmployeesAndClients,
                ShareAccessLevel.RequireLoginEmployeesOnly => AppResources.ShareAccessOptionWarning_RequireLoginEmployeesOnly,
                ShareAccessLevel.RequireUserInfo => AppResources.ShareAccessOptionWarning_RequireUserInfo,
                _ => string.Empty
            };
        }
    }
}
