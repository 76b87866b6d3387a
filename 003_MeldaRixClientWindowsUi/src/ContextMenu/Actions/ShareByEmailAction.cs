/*
 * Shares the selection by email. On top of the base checks, CanExecute requires email-share
 * permission for the items in the parent folder. The confirmation text comes from the base wording
 * and is shown on the UI thread. Sharing either reuses an open share window, replacing its items,
 * or opens a new one in email mode.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class ShareByEmailAction : ShareActionBase
    {
        public ShareByEmailAction(IPermissionService permissionService, IReportingService reportingService, IAppService appService, IIdentityService identityService, 
            IUIDispatcherService dispatcherService, Folder parentFolder, ImmutableArray<Item> itemsToShare) : base(permissionService, reportingService, appService, identityService, dispatcherService,
            parentFolder, itemsToShare)
        {
        }

        protected override async Task ShowConfirmationWindow()
        {
            // The wording is built before dispatching, since building it awaits permission and
            // server calls.
            var message = await GetConfirmationMessageWording(itemsToShare);

            // The window is scheduled on the UI thread. This method returns once it is scheduled,
            // not once the user has answered.
            dispatcherService.CheckBeginInvokeOnUI(async () =>
            {
                var confirmationWindow = new ShareActionConfirmationWindow(message);
                var userConfirmed = await confirmationWindow.GetUserConfirmation();

                if (userConfirmed)
                {
                    // StartShare is started without being awaited, and only on confirmation;
                    // declining does nothing.
                    StartShare().Forget();
                }
            });
        }

        protected override Task StartShare()
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // At most one share window is used. An existing one is shown again with its items
                // replaced, rather than opening a second window.
                var currentWindow = WindowManager.GetExisting<ShareWindow>();
                if (currentWindow != null)
                {
                    currentWindow.Show();
                    ((ShareWindow)currentWindow).ReplaceExistingItems(itemsToShare);
                    return;
                }

                WindowManager.Show(() => new ShareWindow(itemsToShare, ShareActionType.Email));
            });

            // Completes at once; the window appears later, when the dispatcher runs the callback.
            return Task.CompletedTask;
        }

        protected override async Task<bool> CanExecute()
        {
            if (!await base.CanExecute())
            {
                return false;
            }

            return await permissionService.CanShareEmailAsync(itemsToShare, parentFolder);
        }
    }
}
