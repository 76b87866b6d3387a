/*
 * Holds the link options for sharing items, chiefly which access levels the user may pick. Load
 * clears the previous state, stores the share context and loads the options through the base
 * class. When editing, it also copies values from the existing share, and it then refreshes all
 * bindings. For link shares, UpdateAccessLevels starts from a rule list and lets
 * AddAccessLevelConditions add rules, possibly moving the current level. It then filters every
 * enum value through all the rules into AccessLevels. A change to the selected level raises
 * ShareOptionsChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Services.Share;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class ShareLinkOptionsViewModel : OptionsViewModelBase
    {
        #region Fields
        private UIAction action;
        private bool showPreExistingLinkError;
        private bool isPersistent;
        #endregion

        #region Properties
        public ObservableCollection<ShareAccessLevel> AccessLevels { get; } = new ObservableCollection<ShareAccessLevel>();

        #endregion

        public ShareLinkOptionsViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService, IItemShareService itemShareService)
            : base(appService, messenger, dispatcherService, identityService, itemShareService)
        { }

        #region Methods
        public void Load(
            Folder parent,
            IList<Item> itemsSharing,
            SendType sendType,
            ShareActionType shareActionType,
            UIAction uiAction,
            ShareOptions shareOptions,
            bool isPersistent,
            Api.Client.Models.Share existingShare = null)
        {
            // IsBusy brackets the reload. UnloadOptions runs before the context is stored, so
            // nothing from a previous load survives. Parent, ItemsSharing and ShareActionType must
            // be set before LoadOptions, because UpdateAccessLevels reads them.
            IsBusy = true;
            Action = uiAction;
            UnloadOptions();
            Parent = parent;
            ItemsSharing = itemsSharing;
            IsPersistent = isPersistent;
            SendType = sendType;
            ShareActionType = shareActionType;
            LoadOptions(shareOptions);
            // Values from an existing share are applied only when editing, and after the defaults,
            // so they override them.
            if (uiAction == UIAction.Edit && existingShare != null)
            {
                LoadOptionsFromShare(existingShare);
            }
            UpdateViewBinding();
            IsBusy = false;
            IsLoaded = true;
        }

        public event EventHandler ShareOptionsChanged;

        protected override void OnShareOptionsChanged()
        {
            ShareOptionsChanged?.Invoke(this, EventArgs.Empty);
        }

        public UIAction Action
        {
            get => action;

            set
            {
                if (!action.Equals(value))
                {
                    action = value;
                    OnPropertyChanged(nameof(Action));
                }
            }
        }

        public bool ShowPreExistingLinkError
        {
            get => showPreExistingLinkError;

            set
            {
                if (showPreExistingLinkError != value)
                {
                    showPreExistingLinkError = value;
                    OnPropertyChanged(nameof(ShowPreExistingLinkError));
                }
            }
        }

        public bool IsPersistent
        {
            get => isPersistent;

            private set
            {
                if (isPersistent != value)
                {
                    isPersistent = value;
                    // EffectiveMaxDownloads and ShowMaxDownloadsOption are computed from
                    // IsPersistent, so bindings are told that they changed too.
                    OnPropertyChanged(nameof(EffectiveMaxDownloads));
                    OnPropertyChanged(nameof(ShowMaxDownloadsOption));
                    OnPropertyChanged(nameof(IsPersistent));
                }
            }
        }

        public bool ShowWhoCanAccessLinkOption => ShareActionType == ShareActionType.Link;

        public override ShareAccessLevel SelectedAccessLevel
        {
            get => base.SelectedAccessLevel;
            set
            {
                // The comparison is made before the base setter runs, because afterwards both
                // sides would be equal. ShareOptionsChanged fires only on a real change.
                var notifyUpdated = value != base.SelectedAccessLevel;

                base.SelectedAccessLevel = value;

                if (notifyUpdated)
                {
                    OnShareOptionsChanged();
                }
            }
        }

        /// <summary>
        /// Returns -1 in place of MaxDownloads when the share is persistent or edit permission is
        /// selected. For example, MaxDownloads 5 with neither condition gives 5.
        /// </summary>
        public override int EffectiveMaxDownloads =>
            (IsPersistent || IsEditPermissionSelected) ? -1 : MaxDownloads;

        /// <summary>
        /// Hidden for persistent shares, item requests and edit permission. These are the same
        /// cases, requests aside, in which EffectiveMaxDownloads ignores MaxDownloads.
        /// </summary>
        public override bool ShowMaxDownloadsOption =>
            !IsPersistent && SendType != SendType.RequestItems && !IsEditPermissionSelected;

        /// <summary>
        /// Rules are tried in turn: a non-MeldaRix provider wins first, then a required login, and
        /// only if neither applies are the account preferences used.
        /// </summary>
        protected void AddAccessLevelConditions(
            ref ShareAccessLevel accessLevel,
            List<Func<ShareAccessLevel, bool>> conditions)
        {
            // Both arguments are shared by reference, so each helper may move accessLevel and
            // append filters to the same list.
            if (
                !TryAddConditionsForNonMeldaRixProviders(ref accessLevel, conditions)
                && !TryAddConditionsForRequireLogin(ref accessLevel, conditions, RequireLoginOnDownload))
            {
                TryAddConditionsForAccountPreferences(ref accessLevel, conditions);
            }
        }

        private bool TryAddConditionsForNonMeldaRixProviders(
            ref ShareAccessLevel accessLevel,
            List<Func<ShareAccessLevel, bool>> conditions)
        {
            // The parent of the first shared item is preferred. The code falls back to Parent when
            // there are no items, when the first item's parent is null, or when that parent is not
            // a Folder.
            var parentFolder = ItemsSharing
                ?.FirstOrDefault()
                ?.Parent
                as Folder
                ?? Parent;

            // When the CoreUtils provider check accepts this folder, no rule is added and the next
            // helper gets its turn.
            if (CoreUtils.IsMeldaRixProvider(parentFolder))
            {
                return false;
            }

            // Outside that provider, levels from RequireLoginEmployeesAndClients upward in enum
            // order are not offered. A current level among them falls back to Anonymous, and the
            // filter keeps only the levels below that bound.
            if (accessLevel >= ShareAccessLevel.RequireLoginEmployeesAndClients)
            {
                accessLevel = ShareAccessLevel.Anonymous;
            }
            conditions.Add(b => b < ShareAccessLevel.RequireLoginEmployeesAndClients);
            return true;
        }

        protected override void UpdateAccessLevels(ShareAccessLevel? currentAccessLevel)
        {
            if (ShowWhoCanAccessLinkOption)
            {
                // This first rule stays in every pass, so RequireLogin is never offered whatever
                // the later rules add.
                var conditions = new List<Func<ShareAccessLevel, bool>>
                {
                    accessLevel => accessLevel != ShareAccessLevel.RequireLogin
                };

                // A null current level becomes the enum's default value before the rules adjust
                // it.
                var accessLevel = currentAccessLevel.GetValueOrDefault();

                AddAccessLevelConditions(ref accessLevel, conditions);

                // Each enum value is kept only if it passes all rules, so the result keeps enum
                // order. AccessLevels is then synced to it.
                var effectiveAccessLevels = ((ShareAccessLevel[])Enum.GetValues(typeof(ShareAccessLevel)))
                    .Where(accessLevel => conditions.All(c => c(accessLevel)))
                    .ToList();

                AccessLevels.SyncWith(effectiveAccessLevels);

                // The level is set after the list is rebuilt. Through the override,
                // ShareOptionsChanged fires if the level differs from the previous selection.
                SelectedAccessLevel = accessLevel;
            }
        }

        protected bool TryAddConditionsForRequireLogin(
            ref ShareAccessLevel accessLevel,
            List<Func<ShareAccessLevel, bool>> conditions,
            bool requireLogin)
        {
            if (!requireLogin)
            {
                return false;
            }

            // A missing account preference counts as false.
            var enableEmployeeLoginShareLinks = LoadedShareOptions.UserAccountPreferences.EnableEmployeeLoginShareLinks ?? default(bool);
            var enableEmployeeAndClientLoginShareLinks = LoadedShareOptions.UserAccountPreferences.EnableEmployeeAndClientLoginShareLinks ?? default(bool);
            // With both login link types disabled while login is required, the method throws. The
            // exception leaves UpdateAccessLevels before AccessLevels is synced.
            if (!enableEmployeeLoginShareLinks && !enableEmployeeAndClientLoginShareLinks)
            {
                throw new InvalidOperationException("Get/Request a link feature is disabled for this account. No access levels available.");
            }
            // A level below the login range is lifted into it, preferring employees-only when that
            // type is enabled. For example, with employee-only links disabled and
            // employee-and-client links enabled, such a level becomes
            // RequireLoginEmployeesAndClients.
            if (accessLevel < ShareAccessLevel.RequireLoginEmployeesAndClients)
            {
                accessLevel = enableEmployeeLoginShareLinks
                    ? ShareAccessLevel.RequireLoginEmployeesOnly
                    : ShareAccessLevel.RequireLoginEmployeesAndClients;
            }
            // Only levels in the login range pass, minus each login link type the account has
            // disabled.
            conditions.Add(d => d >= ShareAccessLevel.RequireLoginEmployeesAndClients);
            if (!enableEmployeeLoginShareLinks)
            {
                conditions.Add(e => e != ShareAccessLevel.RequireLoginEmployeesOnly);
            }
            if (!enableEmployeeAndClientLoginShareLinks)
            {
                conditions.Add(f => f != ShareAccessLevel.RequireLoginEmployeesAndClients);
            }

            return true;
        }

        protected bool TryAddConditionsForAccountPreferences(
            ref ShareAccessLevel accessLevel,
            List<Func<ShareAccessLevel, bool>> conditions)
        {
            var enableEmployeeLoginShareLinks = LoadedShareOptions.UserAccountPreferences.EnableEmployeeLoginShareLinks ?? default(bool);
            var enableEmployeeAndClientLoginShareLinks = LoadedShareOptions.UserAccountPreferences.EnableEmployeeAndClientLoginShareLinks ?? default(bool);
            var needUpdateViolatedAccessLevel = false;
            // A selected login level whose link type is disabled falls back to Anonymous, and any
            // other level is kept.
            accessLevel = accessLevel switch
            {
                ShareAccessLevel.RequireLoginEmployeesAndClients
                    when !enableEmployeeAndClientLoginShareLinks => ShareAccessLevel.Anonymous,
                ShareAccessLevel.RequireLoginEmployeesOnly when enableEmployeeLoginShareLinks == false =>
                    ShareAccessLevel.Anonymous,
                _ => accessLevel,
            };
            // Each disabled login link type is filtered out of the list and makes the result true.
            // With both types enabled, no rule is added and the method returns false.
            if (enableEmployeeLoginShareLinks == false)
            {
                conditions.Add(h => h != ShareAccessLevel.RequireLoginEmployeesOnly);
                needUpdateViolatedAccessLevel = true;
            }
            if (enableEmployeeAndClientLoginShareLinks == false)
            {
                conditions.Add(i => i != ShareAccessLevel.RequireLoginEmployeesAndClients);
                needUpdateViolatedAccessLevel = true;
            }

            return needUpdateViolatedAccessLevel;
        }

        protected override ShareOptions UpdateOptionsForShareByLinkIfNecessary(ShareOptions shareOptions)
        {
            if (ShowWhoCanAccessLinkOption)
            {
                // Only link shares carry the selected access level. The options object passed in
                // is changed in place and returned.
                shareOptions.ShareAccessLevel = SelectedAccessLevel;
            }

            return shareOptions;
        }

        protected override void UnloadOptions()
        {
            base.UnloadOptions();
            // The base state is unloaded first and then the offered levels are emptied. For
            // non-link shares they stay empty, because UpdateAccessLevels adds nothing then.
            this.AccessLevels.Clear();
        }

        protected override void LoadOptions(ShareOptions shareOptions)
        {
            base.LoadOptions(shareOptions);
            // A null shareOptions passes a null level, which UpdateAccessLevels turns into the
            // enum default.
            UpdateAccessLevels(shareOptions?.ShareAccessLevel);
        }

        protected void LoadOptionsFromShare(Api.Client.Models.Share share)
        {
            // The service updates LoadedShareOptions from the share first. Each nullable share
            // field is then copied to its property only when it has a value, so absent fields keep
            // the loaded defaults.
            ItemShareService.UpdateOptionsFromShare(share, LoadedShareOptions);

            if (share.Settings?.NotifyOnUse.HasValue ?? false)
            {
                NotifyMe = share.Settings.NotifyOnUse.Value;
            }
            if (share.RequireLogin.HasValue)
            {
                RequireRecipientLogin = share.RequireLogin.Value;
            }
            if (share.MaxDownloads.HasValue)
            {
                MaxDownloads = share.MaxDownloads.Value;
            }
            if (share.UsesStreamIDs.HasValue)
            {
                LinkToLatest = share.UsesStreamIDs.Value;
            }
            if (share.ShareAccessLevel.Enum.HasValue)
            {
                // This goes through the override, so a change here raises ShareOptionsChanged.
                SelectedAccessLevel = share.ShareAccessLevel.Enum.Value;
            }
            if (share.ShareAccessRight.IsWatermarked.HasValue)
            {
                AddWatermarkWithoutUpdateParameters(share.ShareAccessRight.IsWatermarked.Value);
            }
            SelectedAccessRight = share.ShareAccessRight.WithUpdatedDisplayText();
            // The expiration option is derived from the share's expiration date, measured from the
            // current UTC time.
            SelectedExpirationOption = ShareExpiration.FromExpirationDate(DateTime.UtcNow, share.ExpirationDate);
        }

        /// <summary>
        /// An empty property name tells listeners that every property may have changed, which
        /// refreshes computed ones such as EffectiveMaxDownloads after Load.
        /// </summary>
        protected void UpdateViewBinding()
        {
            // Updates all of the view binding properties
            OnPropertyChanged(string.Empty);
        }
        #endregion
    }
}
