/*
 * Creates the share context-menu actions for a set of items under a parent folder. The email,
 * email-app and unified share actions are constructed directly from the stored services. The link
 * action instead comes from looking up a feature flag and executing it with all services and
 * inputs bundled into a ShareLinkRequestParams, so the concrete type returned for link sharing
 * depends on that flag's implementation. The fields are protected and the link and unified methods
 * are virtual, so a subclass can reuse the services and replace those two behaviours.
 */
using System.Collections.Immutable;
using MeldaRix.Api.Client.Models;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Ui.ContextMenu.Actions;
using MeldaRix.Client.Windows.Ui.FeatureFlags.RequestParams;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Factory
{
    /// <summary>
    /// Factory class to create share actions
    /// </summary>
    public class ShareActionFactory : IShareActionFactory
    {
        /// <summary>
        /// These are protected so that derived factories can build their own actions from the same
        /// services.
        /// </summary>
        protected readonly IPermissionService permissionService;
        protected readonly IAppService appService;
        protected readonly IReportingService reportingService;
        protected readonly IUIDispatcherService dispatcherService;
        protected readonly IIdentityService identityService;
        /// <summary>
        /// This registry is keyed by string name and is read here only for the link-sharing flag.
        /// </summary>
        protected readonly IReadOnlyFlagRegistry<string> flagRegistry;

        public ShareActionFactory(
            IPermissionService permissionService,
            IAppService appService,
            IReportingService reportingService,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IReadOnlyFlagRegistry<string> flagRegistry)
        {
            this.permissionService = permissionService;
            this.appService = appService;
            this.reportingService = reportingService;
            this.dispatcherService = dispatcherService;
            this.identityService = identityService;
            this.flagRegistry = flagRegistry;
        }

        /// <summary>
        /// The email and email-app actions take identical arguments in the same order; only the
        /// action type differs.
        /// </summary>
        public IContextMenuAction GetShareByEmailAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return new ShareByEmailAction(
                this.permissionService,
                this.reportingService,
                this.appService,
                this.identityService,
                this.dispatcherService,
                parentFolder,
                itemsToShare);
        }

        public IContextMenuAction GetShareByEmailAppAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return new ShareByEmailAppAction(
                this.permissionService,
                this.reportingService,
                this.appService,
                this.identityService,
                this.dispatcherService,
                parentFolder,
                itemsToShare);
        }

        public virtual IContextMenuAction GetShareByLinkAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            // The flag is looked up by its string key on every call, and whatever Execute returns
            // is passed straight back; any failure in the lookup or in execution propagates to the
            // caller.
            return this.flagRegistry.Get<FeatureFlag<ShareLinkRequestParams, IContextMenuAction>>("share-link-with-ui-action")
                .Execute(new ShareLinkRequestParams(
                    permissionService,
                    appService,
                    reportingService,
                    dispatcherService,
                    identityService,
                    parentFolder,
                    itemsToShare));
        }

        /// <summary>
        /// Unified share takes its services in the order permission, reporting, app, identity,
        /// dispatcher, matching the email actions rather than the order inside
        /// ShareLinkRequestParams.
        /// </summary>
        public virtual IContextMenuAction GetUnifiedShareAction(Folder parentFolder, ImmutableArray<Item> itemsToShare)
        {
            return new UnifiedShareAction(permissionService, reportingService, appService, identityService, dispatcherService, parentFolder, itemsToShare);
        }
    }
}
