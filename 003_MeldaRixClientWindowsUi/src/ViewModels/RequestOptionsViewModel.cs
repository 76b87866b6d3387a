/*
 * Edits request-link options, above all the list of access levels a link may use. Load clears
 * earlier state, fixes SendType to RequestItems and loads the options, and this class extends that
 * load to rebuild AccessLevels from the incoming level. It then refreshes every binding.
 * UpdateAccessLevels builds a list of predicates that always excludes RequireLogin and adds either
 * login-required rules or account-preference rules. Every enum value that passes all predicates is
 * listed, and the possibly adjusted current level is selected.
 * UpdateOptionsForShareByLinkIfNecessary writes the selected level back into the options it is
 * given.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class RequestOptionsViewModel : OptionsViewModelBase
    {
        /// <summary>
        /// The list is synced in place rather than replaced, so anything bound to it keeps the same
        /// collection instance.
        /// </summary>
        public ObservableCollection<ShareAccessLevel> AccessLevels { get; } = new ObservableCollection<ShareAccessLevel>();

        public RequestOptionsViewModel(
            IAppService appService,
            IMessenger messenger,
            IUIDispatcherService dispatcherService,
            IIdentityService identityService,
            IItemShareService itemShareService)
            : base(appService, messenger, dispatcherService, identityService, itemShareService)
        {
        }

        /// <summary>
        /// IsLoaded is set only after the options are loaded and the bindings refreshed.
        /// </summary>
        public void Load(ShareActionType shareActionType, ShareOptions shareOptions)
        {
            IsBusy = true;
            UnloadOptions();

            SendType = SendType.RequestItems;
            ShareActionType = shareActionType;
            LoadOptions(shareOptions);

            UpdateViewBinding();
            IsBusy = false;
            IsLoaded = true;
        }

        public bool ShowWhoCanAccessLinkOption => ShareActionType == ShareActionType.Link;

        private ShareAccessLevel selectedAccessLevel;

        public override ShareAccessLevel SelectedAccessLevel
        {
            get => selectedAccessLevel;
            set
            {
                if (!selectedAccessLevel.Equals(value))
                {
                    selectedAccessLevel = value;
                    OnPropertyChanged(nameof(SelectedAccessLevel));
                }
            }
        }

        /// <summary>
        /// Request options need no share-specific adjustment, so they are returned unchanged.
        /// </summary>
        protected override ShareOptions UpdateOptionsForShareIfNecessary(ShareOptions shareOptions)
        {
            return shareOptions;
        }

        private ShareAccessRight selectedAccessRight;
        public override ShareAccessRight SelectedAccessRight
        {
            get => selectedAccessRight;
            set
            {
                if (selectedAccessRight != value)
                {
                    selectedAccessRight = value;
                    OnPropertyChanged(nameof(SelectedAccessRight));
                }
            }
        }

        /// <summary>
        /// Login-required rules take precedence. Account-preference rules are added only when
        /// RequireLoginOnUpload is false, since that is the one case where the first call returns
        /// false.
        /// </summary>
        protected void AddAccessLevelConditions(ref ShareAccessLevel accessLevel, System.Collections.Generic.List<Func<ShareAccessLevel, bool>> conditions)
        {
            bool useRequireLogin = TryAddConditionsForRequireLogin(ref accessLevel, conditions, RequireLoginOnUpload);
            if (!useRequireLogin)
            {
                TryAddConditionsForAccountPreferences(ref accessLevel, conditions);
            }
        }

        /// <summary>
        /// Does nothing unless the action is Link, so AccessLevels stays empty after UnloadOptions.
        /// A null current level becomes the enum's default value before the rules adjust it.
        /// </summary>
        protected override void UpdateAccessLevels(ShareAccessLevel? currentAccessLevel)
        {
            if (ShowWhoCanAccessLinkOption)
            {
                var conditions = new System.Collections.Generic.List<Func<ShareAccessLevel, bool>>
                {
                    (accessLevel) => accessLevel != ShareAccessLevel.RequireLogin,
                };
                var updatedAccessLevel = currentAccessLevel ?? default;
                AddAccessLevelConditions(ref updatedAccessLevel, conditions);

                // Example: with RequireLoginOnUpload false, employee login disabled and
                // employee-and-client login enabled, the predicates exclude RequireLogin and
                // RequireLoginEmployeesOnly, and every other enum value stays in the list.
                var availableAccessLevels = Enum.GetValues(typeof(ShareAccessLevel))
                    .Cast<ShareAccessLevel>()
                    .Where((accessLevel) =>
                    {
                        foreach (Func<ShareAccessLevel, bool> condition in conditions)
                        {
                            if (!condition(accessLevel))
                            {
                                return false;
                            }
                        }

                        return true;
                    })
                    .ToList();

                AccessLevels.SyncWith(availableAccessLevels);
                // The selection is set after the list is synced, so the adjusted level is already
                // among the listed values when it is selected.
                SelectedAccessLevel = updatedAccessLevel;
            }
        }

        /// <summary>
        /// Throws when neither login kind is enabled in the loaded account preferences. Levels
        /// below RequireLoginEmployeesAndClients in the enum's underlying order are moved up. For
        /// example, Anonymous becomes RequireLoginEmployeesOnly when employee login is enabled, and
        /// otherwise RequireLoginEmployeesAndClients. Returns true whenever requireLogin is set.
        /// </summary>
        protected bool TryAddConditionsForRequireLogin(ref ShareAccessLevel accessLevel, System.Collections.Generic.List<Func<ShareAccessLevel, bool>> conditions, bool requireLogin)
        {
            if (!requireLogin)
            {
                return false;
            }

            bool employeeLogin = LoadedShareOptions.UserAccountPreferences
                .EnableEmployeeLoginShareLinks
                .GetValueOrDefault();
            bool employeeAndClientLogin = LoadedShareOptions.UserAccountPreferences
                .EnableEmployeeAndClientLoginShareLinks
                .GetValueOrDefault();

            if (!employeeLogin && !employeeAndClientLogin)
            {
                throw new InvalidOperationException("Get/Request a link feature is disabled for this account. No access levels available.");
            }

            // if the current access level doesn't make sense with the account preference, adjust the access level
            if (accessLevel < ShareAccessLevel.RequireLoginEmployeesAndClients)
            {
                // we want the more restricted option if account preferences doesn't match 
                accessLevel = employeeLogin
                    ? ShareAccessLevel.RequireLoginEmployeesOnly
                    : ShareAccessLevel.RequireLoginEmployeesAndClients;
            }

            // Keeps only values at or above RequireLoginEmployeesAndClients in enum order; the
            // next two checks then drop any login kind the account has disabled.
            conditions.Add((accessLevel) => accessLevel >= ShareAccessLevel.RequireLoginEmployeesAndClients);

            if (employeeLogin == false)
            {
                conditions.Add((accessLevel) => accessLevel != ShareAccessLevel.RequireLoginEmployeesOnly);
            }

            if (employeeAndClientLogin == false)
            {
                conditions.Add((accessLevel) => accessLevel != ShareAccessLevel.RequireLoginEmployeesAndClients);
            }

            return true;
        }

        /// <summary>
        /// A current level naming a disabled login kind falls back to Anonymous. For example,
        /// RequireLoginEmployeesOnly with employee login off becomes Anonymous. The result is true
        /// when any exclusion was added, although the caller ignores it.
        /// </summary>
        protected bool TryAddConditionsForAccountPreferences(ref ShareAccessLevel accessLevel, System.Collections.Generic.List<Func<ShareAccessLevel, bool>> conditions)
        {
            bool employeeLogin = LoadedShareOptions.UserAccountPreferences
                .EnableEmployeeLoginShareLinks
                .GetValueOrDefault();
            bool employeeAndClientLogin = LoadedShareOptions.UserAccountPreferences
                .EnableEmployeeAndClientLoginShareLinks
                .GetValueOrDefault();

            bool addConditions = false;
            // if the current access level doesn't make sense with the account preference, adjust the access level
            accessLevel = accessLevel switch
            {
                ShareAccessLevel.RequireLoginEmployeesAndClients when employeeAndClientLogin == false => ShareAccessLevel.Anonymous,
                ShareAccessLevel.RequireLoginEmployeesOnly when employeeLogin == false => ShareAccessLevel.Anonymous,
                _ => accessLevel,
            };

            if (employeeLogin == false)
            {
                conditions.Add((accessLevel) => accessLevel != ShareAccessLevel.RequireLoginEmployeesOnly);
                addConditions = true;
            }

            if (employeeAndClientLogin == false)
            {
                conditions.Add((accessLevel) => accessLevel != ShareAccessLevel.RequireLoginEmployeesAndClients);
                addConditions = true;
            }

            return addConditions;
        }

        /// <summary>
        /// The access level is overwritten only for link actions; for other actions it is left as
        /// given.
        /// </summary>
        protected override ShareOptions UpdateOptionsForShareByLinkIfNecessary(ShareOptions shareOptions)
        {
            if (ShowWhoCanAccessLinkOption)
            {
                shareOptions.ShareAccessLevel = SelectedAccessLevel;
            }

            return shareOptions;
        }

        /// <summary>
        /// Clears the base state first and then the access level list, so a reload starts from an
        /// empty list.
        /// </summary>
        protected override void UnloadOptions()
        {
            base.UnloadOptions();
            AccessLevels.Clear();
        }

        /// <summary>
        /// The base load runs first, and then the access levels are rebuilt from the incoming
        /// options' own level.
        /// </summary>
        protected override void LoadOptions(ShareOptions shareOptions)
        {
            base.LoadOptions(shareOptions);
            UpdateAccessLevels(shareOptions.ShareAccessLevel);
        }

        /// <summary>
        /// An empty property name signals that all properties changed, so every binding re-reads
        /// its value.
        /// </summary>
        protected void UpdateViewBinding()
        {
            OnPropertyChanged(string.Empty);
        }
    }
}
