/*
 * Link share that opens a window instead of driving the view model without a UI. StartShare is
 * overridden without calling the base version, so sendViewModel is never loaded for this action.
 * CanExecute and the confirmation flow come from ShareLinkActionBase.
 */
using System.Collections.Immutable;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class ShareByLinkWithUIAction : ShareLinkActionBase
    {
        public ShareByLinkWithUIAction(IPermissionService permissionService, IReportingService reportingService, IAppService appService, IIdentityService identityService,
            IUIDispatcherService dispatcherService, Folder parentFolder, ImmutableArray<Item> itemsToShare) : base(permissionService, reportingService,
            appService, identityService, dispatcherService, parentFolder, itemsToShare)
        {
        }

        protected override Task StartShare()
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // WindowManager passes any open ShareLinkWindow to this callback. If there is
                // none, a new window is built; otherwise the open one is reloaded with the same
                // arguments.
                WindowManager.Show((ShareLinkWindow existing) =>
                {
                    return existing == null
                        ? new ShareLinkWindow(SendType.SendFile, ShareActionType.Link, parentFolder, itemsToShare)
                        : existing.Reload(SendType.SendFile, ShareActionType.Link, parentFolder, itemsToShare);
                });
            });

            // Completes at once; the window is created or reloaded later on the UI thread.
            return Task.CompletedTask;
        }
    }
}
