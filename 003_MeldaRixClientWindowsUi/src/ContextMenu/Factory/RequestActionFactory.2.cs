/*
 * Builds the three request context-menu actions for a folder (by email, by link and through an
 * email app), each as a new object holding the permission and reporting services captured at
 * construction.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class RequestActionFactory : IRequestActionFactory
    {
        private readonly IPermissionService permissionService;
        private readonly IReportingService reportingService;
        private readonly IUIDispatcherService dispatcherService;

        /// <summary>
        /// The three services are stored without validation and shared by every action this factory
        /// creates.
        /// </summary>
        public RequestActionFactory(IPermissionService permissionService, IReportingService reportingService, IUIDispatcherService dispatcherService)
        {
            this.permissionService = permissionService; 
            this.reportingService = reportingService;
            this.dispatcherService = dispatcherService;
        }

        /// <summary>
        /// Only the email variant also receives the UI dispatcher; the link and email-app variants
        /// are built without it.
        /// </summary>
        public IContextMenuAction GetRequestByEmailAction(Folder folder)
        {
            return new RequestByEmailAction(
                permissionService: this.permissionService,
                reportingService: this.reportingService,
                dispatcherService: this.dispatcherService,
                folder: folder);
        }

        public IContextMenuAction GetRequestByLinkAction(Folder folder)
        {
            return new RequestByLinkAction(
                permissionService: this.permissionService,
                reportingService: this.reportingService,
                folder: folder);
        }

        public IContextMenuAction GetRequestByEmailAppAction(Folder folder)
        {
            return new RequestByEmailAppAction(
                permissionService: this.permissionService,
                reportingService: this.reportingService,
                folder: folder);
        }
    }
}
