/*
 * Builds the share actions for a set of items inside a parent folder. Every getter creates a new
 * action per call. Each action gets the same five services plus the folder and the items, in the
 * same order. The link and unified getters are virtual, and all fields are protected, so a derived
 * factory can swap those two actions using the same dependencies.
 */
using System.Collections.Immutable;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Authentication;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    public class ShareActionFactory : IShareActionFactory
    {
        /// <summary>
        /// The protected fields let a subclass build its own share actions with the services this
        /// factory was given.
        /// </summary>
        protected readonly IPermissionService permissionService;
        protected readonly IAppService appService;
        protected readonly IReportingService reportingService;
        protected readonly IUIDispatcherService dispatcherService;
        protected readonly IIdentityService identityService;
        protected readonly IReadOnlyFlagRegistry<string> flagRegistry;
        public ShareActionFactory(IPermissionService permissionService, IAppService appService, IReportingService reportingService, IUIDispatcherService dispatcherService, IIdentityService identityService, IReadOnlyFlagRegistry<string> flagRegistry)
        {
            this.permissionService = permissionService;
            this.appService = appService;
            this.reportingService = reportingService;
            this.dispatcherService = dispatcherService;
            this.identityService = identityService;
            this.flagRegistry = flagRegistry;
        }

        /// <summary>
        /// The argument order is the same in all four constructions: services first, then
        /// dispatcher, parent folder and items.
        /// </summary>
        public IContextMenuAction GetShareByEmailAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return new ShareByEmailAction(permissionService, reportingService, appService, identityService, dispatcherService, parentFolder, itemsToShare);
        }

        public IContextMenuAction GetShareByEmailAppAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return new ShareByEmailAppAction(permissionService, reportingService, appService, identityService, dispatcherService, parentFolder, itemsToShare);
        }

        /// <summary>
        /// Virtual. By default it returns the link-sharing action that has its own UI.
        /// </summary>
        public virtual IContextMenuAction GetShareByLinkAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return new ShareByLinkWithUIAction(permissionService, reportingService, appService, identityService, dispatcherService, parentFolder, itemsToShare);
        }

        /// <summary>
        /// Virtual, like the link getter. Overriding it changes only the unified share entry.
        /// </summary>
        public virtual IContextMenuAction GetUnifiedShareAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return new UnifiedShareAction(permissionService, reportingService, appService, identityService, dispatcherService, parentFolder, itemsToShare);
        }
    }
}
