/*
 * Builds the three kinds of request action for one folder. Each call returns a new action made
 * from the same permission, reporting and dispatcher services. Only the link variant is virtual,
 * so a derived factory can return a different link action while the email variants stay fixed.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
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
        /// Protected, unlike the other fields, so derived factories can reach it. None of the
        /// methods shown read it.
        /// </summary>
        protected readonly IReadOnlyFlagRegistry<string> flagRegistry;
        public RequestActionFactory(IPermissionService permissionService, IReportingService reportingService, IUIDispatcherService dispatcherService, IReadOnlyFlagRegistry<string> flagRegistry)
        {
            this.permissionService = permissionService;
            this.reportingService = reportingService;
            this.dispatcherService = dispatcherService;
            this.flagRegistry = flagRegistry;
        }

        public IContextMenuAction GetRequestByEmailAction(Folder folder)
        {
            return new RequestByEmailAction(permissionService, reportingService, dispatcherService, folder);
        }

        public IContextMenuAction GetRequestByEmailAppAction(Folder folder)
        {
            return new RequestByEmailAppAction(permissionService, reportingService, dispatcherService, folder);
        }

        /// <summary>
        /// The base version returns the variant with UI. An override replaces only this choice.
        /// </summary>
        public virtual IContextMenuAction GetRequestByLinkAction(Folder folder)
        {
            return new RequestByLinkWithUIAction(permissionService, reportingService, dispatcherService, folder);
        }
    }
}
