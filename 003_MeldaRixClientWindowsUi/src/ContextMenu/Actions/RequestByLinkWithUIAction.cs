/*
 * Shows the request-link window for a folder: it creates one when none is open, or reloads the
 * open one with the same request settings.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class RequestByLinkWithUIAction : RequestLinkActionBase
    {
        public RequestByLinkWithUIAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            IUIDispatcherService dispatcherService,
            Folder parentFolder)
            : base(permissionService, reportingService, dispatcherService, parentFolder)
        {
        }

        /// <summary>
        /// The base StartRequest is not called, so the request view model is not loaded. The window
        /// lookup is queued on the UI thread and the method returns at once.
        /// </summary>
        protected override Task StartRequest()
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                WindowManager.Show<RequestLinkWindow>(existing => existing == null
                    ? new RequestLinkWindow(SendType.RequestItems, ShareActionType.Link, parentFolder)
                    : existing.Reload(SendType.RequestItems, ShareActionType.Link, parentFolder));
            });

            return Task.CompletedTask;
        }
    }
}
