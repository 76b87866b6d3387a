/*
 * Abstract base for context-menu actions that share a selection of items from a parent folder.
 * Execute first calls CanExecute, which here only requires a parent folder and at least one item;
 * derived classes add permission checks on top. If any selected item is checked out, Execute calls
 * ShowConfirmationWindow, and otherwise it calls StartShare; derived classes supply both.
 * GetConfirmationMessageWording builds the warning text a derived class shows in its confirmation
 * window. For one file it prefers a file-lock message, then a check-out message, and uses those
 * through the permission service, the API client and the current identity.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public abstract class ShareActionBase : ContextMenuActionBase
    {
        private readonly IAppService appService;
        private readonly IIdentityService identityService;
        protected readonly IUIDispatcherService dispatcherService;
        protected readonly Folder parentFolder;
        protected readonly List<Item> itemsToShare;

        protected abstract Task ShowConfirmationWindow();
        protected abstract Task StartShare();

        protected ShareActionBase(IPermissionService permissionService, IReportingService reportingService, IAppService appService, IIdentityService identityService, IUIDispatcherService dispatcherService,
            Folder parentFolder, ImmutableArray<Item> itemsToShare) : base(permissionService, reportingService)
        {
            this.appService = appService;
            this.identityService = identityService;
            this.dispatcherService = dispatcherService;
            this.parentFolder = parentFolder;
            // The immutable selection is turned into a List here, and derived classes pass that
            // list on to share windows and view models.
            this.itemsToShare = itemsToShare.ToList();
        }

        public override async Task Execute()
        {
            if (!await CanExecute())
            {
                return;
            }

            // Only one checked-out item is needed to route the whole selection through
            // confirmation. The derived confirmation calls StartShare itself, and only after the
            // user agrees.
            if (itemsToShare.Any(v => (v as File).IsCheckedOut()))
            {
                await ShowConfirmationWindow();
            }
            else
            {
                await StartShare();
            }
        }

        /// <summary>
        /// Derived overrides call this first, so their permission checks never see a missing folder
        /// or an empty list.
        /// </summary>
        protected override Task<bool> CanExecute()
        {
            if (parentFolder == default || itemsToShare.IsNullOrEmpty())
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// With two or more items, the generic multiple-items text is used, and it does not say
        /// which items are checked out. With one item, the lock message wins if there is one; the
        /// check-out message is used next; if neither applies, the result is an empty string.
        /// </summary>
        protected async Task<string> GetConfirmationMessageWording(List<Item> items)
        {
            string message = null;

            if (items.Count > 1)
            {
                message = string.Format(AppResources.Confirmation_Action_CheckedOutMultiples, AppResources.Share);
            }
            else 
            {
                var file = (File)items[0];
                message = await GetFileLockedMessage(file);
                if (message == null)
                {
                    // The null-coalescing makes sure the single-item path never returns null, even
                    // when neither lock nor check-out applies.
                    message = await GetFileCheckedOutMessage(file) ?? string.Empty;
                }
            }

            return message;
        }

        private async Task<string> GetFileLockedMessage(File file)
        {
            string message = null;
            bool isFileLockSupported = await permissionService.GetSupportsFileLock(file);
            // Whose lock this is gets decided by the same check-out-by-current-user test that the
            // check-out message uses.
            bool isCurrentUserFileOwner = IsFileCheckedOutByCurrentUser(file);
            if (isFileLockSupported && file.FileLockInfo != null)
            {
                // An explicit ExpirationDate wins. Otherwise expiry is now plus
                // ExpirationTimeInMinutes, with a missing value counting as 0. For example, 30
                // minutes asked at 14:00 gives 14:30, and a null value gives the current time.
                var lockExpiration = file.FileLockInfo.ExpirationDate ?? DateTime.Now.AddMinutes((double)file.FileLockInfo.ExpirationTimeInMinutes.GetValueOrDefault());
                // The expiry is turned to local time and then split into separate date and time
                // strings, which fill separate placeholders in the message.
                var expirationDate = lockExpiration.ToLocalTime().GetConvertedDateTime("date");
                var expirationTime = lockExpiration.ToLocalTime().GetConvertedDateTime("time");

                if(isCurrentUserFileOwner)
                {
                    message = string.Format(AppResources.Confirmation_Action_FileLockedCurrentUser, AppResources.Share, file.FileName, expirationDate, expirationTime);
                }
                else
                {
                    // When another user holds the lock, their full name is fetched from the
                    // server, selecting only FullName, so this branch costs one API call.
                    var fileOwner = await appService.MeldaRixClient.Users.Get(file.FileLockInfo.Owner.Id).Select("FullName").ExecuteAsync();
                    message = string.Format(AppResources.Confirmation_Action_FileLockedByOther, AppResources.Share, file.FileName, fileOwner.FullName, expirationDate, expirationTime);
                }
            }

            return message;
        }

        private async Task<string> GetFileCheckedOutMessage(File file)
        {
            string message = null;

            bool isCheckOutSupported = await permissionService.GetSupportsCheckOut(file);
            bool isCurrentUserCheckedOutFileOwner = IsFileCheckedOutByCurrentUser(file);

            // Both conditions must hold: check-out must be supported for this file, and LockedBy
            // must be set. Otherwise null is returned.
            if (isCheckOutSupported && file.LockedBy != null)
            {
                if (isCurrentUserCheckedOutFileOwner)
                {
                    message = string.Format(AppResources.Confirmation_Action_CheckedOutCurrentUser, AppResources.Share, file.FileName);
                }
                else
                {
                    message = string.Format(AppResources.Confirmation_Action_CheckedOutByOther, AppResources.Share, file.FileName, file.LockedBy.Username);
                }
            }

            return message;
        }

        private bool IsFileCheckedOutByCurrentUser(File file)
        {
            // The helper gives a nullable result, and GetValueOrDefault turns a null there into
            // false, meaning not checked out by the current user.
            return CoreUtils.IsCheckedOutByCurrentUser(Constraint.NotNull(file, nameof(file)), appService.MeldaRixClient, identityService.AppUser).GetValueOrDefault();
        }
    }
}
