/*
 * Shared base for the view models that resolve one conflicted remote action. It keeps that action,
 * reads the item's new name once at construction, reads the item type afresh on every access, and
 * lets subclasses raise ConflictResolved through OnConflictResolved.
 */
using System;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.RemoteAction.Actions;
using MeldaRix.Client.Windows.Models.Types;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.ConflictResolution
{
    public abstract class ConflictResolutionViewModelBase : SFViewModelBase
    {
        protected readonly ILogger logger;
        protected readonly IConflictResolutionService conflictResolutionService;
        protected ConflictResolutionViewModelBase(IAppService appService, IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IRemoteAction conflictedAction,
            IConflictResolutionService conflictResolutionService, ILogger logger,
            IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            ConflictedAction = conflictedAction;
            this.conflictResolutionService = conflictResolutionService;
            // Read once here, so ItemName stays fixed for this view model's life even if the
            // action would report another name later.
            ItemName = conflictedAction.GetNewItemName();
            this.logger = logger;
        }

        public FileName ItemName { get; }

        public ItemType ItemType => ConflictedAction.GetItemType();

        public event EventHandler ConflictResolved;

        public IRemoteAction ConflictedAction { get; }

        protected void OnConflictResolved()
        {
            // With no subscribers the null-conditional call does nothing, so subclasses may call
            // this at any point.
            ConflictResolved?.Invoke(this, EventArgs.Empty);
        }
    }
}
