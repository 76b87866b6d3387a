/*
 * Load clears any earlier link and error. For a non-empty list it then reads the current link
 * options, lets the share service adjust them for the folder, items and send type, adjusts the
 * access level through the base class, and asks the service to create the share. A successful
 * result stores the share, which exposes ShareLinkUrl and enables CopyLinkCommand; a failure sets
 * the generic error text instead. Copying puts the link on the clipboard and sends a
 * LinkGenerationCompleteMessage with the link and a copy of the items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    /// <summary>
    /// One link for all the items of a bundle, made with the user's share options, and the command
    /// that copies it.
    /// </summary>
    public class BundleLinkControlViewModel : LinkViewModelBase
    {
        /// <summary>
        /// Prefix for this class's debug log lines.
        /// </summary>
        private static readonly string LogTag = "[BundleLinkControlViewModel]";

        private readonly IItemShareService itemShareService;
        private readonly IClipboardService clipboardService;
        private readonly ILogger logger;
        /// <summary>
        /// The parent's busy callback: set to true while the share is created, and back to false in
        /// the finally block.
        /// </summary>
        private readonly Action<bool> setBusy;

        private IList<Item> itemsToShare;
        /// <summary>
        /// Null means there is no link; ShareLinkUrl and the copy command's availability both
        /// depend on it.
        /// </summary>
        private Api.Client.Models.Share share;
        private string shareLinkError;

        public BundleLinkControlViewModel(IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IItemShareService itemShareService,
            IClipboardService clipboardService,
            IVelvaNoRegistryWrapper registryHelper,
            ILogger logger,
            Action<bool> setBusy)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.itemShareService = itemShareService;
            this.clipboardService = clipboardService;
            this.logger = logger;
            this.setBusy = setBusy;

            // Because copying is enabled only while ShareLinkUrl is not null, a run through the
            // command always finds a share when it reads share.Uri.
            this.CopyLinkCommand = new RelayCommand(this.ExecuteCopyLinkCommand, () => this.ShareLinkUrl != null);
        }

        public RelayCommand CopyLinkCommand { get; }

        /// <summary>
        /// Null while there is no link.
        /// </summary>
        public string ShareLinkUrl => this.share?.Uri?.AbsoluteUri;

        public string ShareLinkError
        {
            get { return this.shareLinkError; }
            private set
            {
                if (this.shareLinkError == value)
                {
                    return;
                }

                this.shareLinkError = value;
                this.OnPropertyChanged(nameof(ShareLinkError));
            }
        }

        /// <summary>
        /// Makes a new link for the items; with no items there is no link.
        /// </summary>
        public async Task Load(IList<Item> itemsToShare, Folder parentFolder, SendType sendType)
        {
            this.itemsToShare = itemsToShare;
            // The link is cleared before the empty check, so reloading with no items also drops
            // the previous link and disables copying.
            this.SetShare(null);
            // The error is reset to an empty string, not to null.
            this.ShareLinkError = string.Empty;

            // A null or empty list returns here without ever calling setBusy.
            if (itemsToShare == null || itemsToShare.Any() == false)
            {
                return;
            }

            this.setBusy(true);
            try
            {
                var shareOptions = await this.itemShareService.GetCurrentOptions(ShareActionType.Link);
                this.itemShareService.OverrideShareOptionsIfNeeded(shareOptions, parentFolder, itemsToShare, sendType);
                // The base class may change the access level from the option to require login on
                // download, together with the user's account preferences.
                shareOptions.ShareAccessLevel = this.UpdateAccessLevelIfNecessary(shareOptions.ShareAccessLevel, shareOptions.UserAccountPreferences.RequireLoginOnDownload, shareOptions.UserAccountPreferences);

                // The service returns the created share together with a result flag; only the flag
                // decides success.
                var (createdShare, shareResult) = await this.itemShareService.CreateShare(parentFolder, itemsToShare, shareOptions, sendType);
                if (shareResult.IsSuccess)
                {
                    this.SetShare(createdShare);
                }
                else
                {
                    // On failure the returned share is not stored, so the link stays null and
                    // copying stays disabled.
                    this.ShareLinkError = AppResources.GetALink_Error_Generic;
                }

                // This line runs after both outcomes; on failure the URL is null and the
                // interpolation writes nothing for it.
                this.logger.Debug($"{LogTag} Generated bundle link : {this.ShareLinkUrl}");
            }
            finally
            {
                // If the service throws, busy is still cleared, but ShareLinkError stays empty and
                // the exception reaches the caller.
                this.setBusy(false);
            }
        }

        /// <summary>
        /// ShareLinkUrl is computed from the share, so its change notice and the command's
        /// availability must be refreshed by hand here.
        /// </summary>
        private void SetShare(Api.Client.Models.Share value)
        {
            this.share = value;
            this.OnPropertyChanged(nameof(ShareLinkUrl));
            this.CopyLinkCommand.RaiseCanExecuteChanged();
        }

        private void ExecuteCopyLinkCommand()
        {
            var link = this.share.Uri;
            this.clipboardService.SetUri(link);

            this.logger.Debug($"{LogTag} Copied link to clipboard");

            // ToList sends a copy, so listeners are not affected if the stored list changes later.
            this.MessengerInstance.Send(new LinkGenerationCompleteMessage(link, this.itemsToShare.ToList()));
        }
    }
}
