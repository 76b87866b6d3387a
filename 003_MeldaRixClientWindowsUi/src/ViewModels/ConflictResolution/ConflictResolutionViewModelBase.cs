/*
 * Base view model for one conflicted remote action: it keeps the action, the conflict resolution
 * service and a logger for subclasses, and exposes the item's name and type for binding.
 * Subclasses resolve the conflict through the service and then call OnConflictResolved, which
 * raises ConflictResolved so listeners learn the conflict is handled.
 */
using System;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    public abstract class ConflictResolutionViewModelBase : SFViewModelBase
    {
        protected readonly ILogger logger;
        protected readonly IConflictResolutionService conflictResolutionService;
        public FileName ItemName { get; }

        protected ConflictResolutionViewModelBase(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IRemoteAction conflictedAction,
            IConflictResolutionService conflictResolutionService,
            ILogger logger,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.ConflictedAction = conflictedAction;
            this.conflictResolutionService = conflictResolutionService;
            // The name is read once here, so ItemName stays fixed even if the action later reports
            // another name. ItemType, by contrast, asks the action again on each read.
            this.ItemName = conflictedAction.GetNewItemName();
            this.logger = logger;
        }

        public ItemType ItemType => this.ConflictedAction.GetItemType();

        public event EventHandler ConflictResolved;

        public IRemoteAction ConflictedAction { get; }

        protected void OnConflictResolved()
        {
            this.ConflictResolved?.Invoke(this, EventArgs.Empty);
        }
    }
}
