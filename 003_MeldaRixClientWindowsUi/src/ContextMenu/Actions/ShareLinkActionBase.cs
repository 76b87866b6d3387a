/*
 * Base for link shares. CanExecute adds a link-share permission check on top of the base checks.
 * StartShare fetches a send view model from the service locator, loads it for the parent folder in
 * link mode, and fills it with the selection. Derived classes await this and then run a command on
 * sendViewModel. The confirmation prompt works the same way as in the email share: the wording is
 * built first, and StartShare runs only after the user agrees.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using ServiceLocator = GalaSoft.MvvmLight.Ioc.ServiceLocator;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public abstract class ShareLinkActionBase : ShareActionBase
    {
        /// <summary>
        /// Stays null until StartShare runs, and each call to StartShare assigns it again.
        /// </summary>
        protected WindowsSendItemsViewModel sendViewModel;

        protected ShareLinkActionBase(IPermissionService permissionService, IReportingService reportingService, IAppService appService, IIdentityService identityService, IUIDispatcherService dispatcherService,
            Folder parentFolder, ImmutableArray<Item> itemsToShare) : base(permissionService, reportingService, appService, identityService, dispatcherService,
            parentFolder, itemsToShare)
        {
        }

        protected override async Task StartShare()
        {
            // The instance is looked up by a fixed key each time StartShare runs.
            sendViewModel = ServiceLocator.GetInstance<WindowsSendItemsViewModel>("DummySendModel");
            await sendViewModel.LoadAsync(parentFolder, ShareActionType.Link);

            // The list is cleared before adding, so the model holds exactly the selected items and
            // nothing left over from loading or from an earlier share.
            sendViewModel.Items.Clear();
            sendViewModel.Items.AddRange(itemsToShare);
        }

        protected override async Task ShowConfirmationWindow()
        {
            var message = await GetConfirmationMessageWording(itemsToShare);

            dispatcherService.CheckBeginInvokeOnUI(async () =>
            {
                var confirmationWindow = new ShareActionConfirmationWindow(message);
                var userConfirmed = await confirmationWindow.GetUserConfirmation();

                if (userConfirmed)
                {
                    // This is a virtual call, so a derived override runs here, such as one that
                    // executes a link command after base setup.
                    StartShare().Forget();
                }
            });
        }

        /// <summary>
        /// The base check runs first, so the permission service is never asked about a missing
        /// folder or an empty list.
        /// </summary>
        protected override async Task<bool> CanExecute()
        {
            if (!await base.CanExecute())
            {
                return false;
            }

            return await permissionService.CanShareLinkAsync(itemsToShare, parentFolder);
        }
    }
}
