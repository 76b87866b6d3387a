/*
 * Requests files for a folder through the email app: it reports the event, loads the request view
 * model and runs its get-link command.
 */
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public class RequestByEmailAppAction : RequestLinkActionBase
    {
        public RequestByEmailAppAction(
            IPermissionService permissionService,
            IReportingService reportingService,
            IUIDispatcherService dispatcherService,
            Folder folder)
            : base(permissionService, reportingService, dispatcherService, folder)
        {
        }

        protected override async Task StartRequest()
        {
            reportingService.SendEvent(SFWindowsEventAction.GetRequestWithEmailApp());

            // Must come before the command below, since the base assigns and loads
            // requestViewModel.
            await base.StartRequest();

            requestViewModel.GetLinkCommand.Execute();
        }
    }
}
