/*
 * Works out which share access level a link should use, from an optional requested level, an
 * optional login-required flag and the account's preferences. UpdateAccessLevelIfNecessary checks
 * the requested level with IsValidAccessLevel. When that level is not allowed, it falls back to
 * the first enabled login level from GetDefaultShareAccessLevelForLoginRequired if login is
 * required, and to Anonymous if it is not. No state is kept between calls.
 */
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using System;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share
{
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Services;
    using MeldaRix.Client.ViewModels;
    using GalaSoft.MvvmLight.Messaging;

    public abstract class LinkViewModelBase : SFViewModelBase
    {
        protected LinkViewModelBase(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        /// <summary>
        /// A null accessLevel becomes the enum's zero value and a null requireLogin counts as
        /// false. Example: requireLogin false with a login level the account has disabled returns
        /// Anonymous.
        /// </summary>
        protected ShareAccessLevel UpdateAccessLevelIfNecessary(ShareAccessLevel? accessLevel, bool? requireLogin, AccountPreferences accountPreferences)
        {
            if (accountPreferences == null)
            {
                throw new ArgumentNullException("accountPreferences");
            }

            var accessLevelValue = accessLevel.GetValueOrDefault();

            if (requireLogin.GetValueOrDefault())
            {
                // With login required, the level is replaced if it is numerically below
                // RequireLoginEmployeesOnly or the account has disabled it. So non-login levels
                // such as Anonymous are only replaced when they sort below that member in the
                // enum.
                if (accessLevelValue < ShareAccessLevel.RequireLoginEmployeesOnly || !IsValidAccessLevel(accessLevelValue, accountPreferences))
                {
                    accessLevelValue = this.GetDefaultShareAccessLevelForLoginRequired(accountPreferences);
                }
            }
            else if (!IsValidAccessLevel(accessLevelValue, accountPreferences))
            {
                accessLevelValue = ShareAccessLevel.Anonymous;
            }

            return accessLevelValue;
        }

        /// <summary>
        /// Only the two login-required levels are gated by preferences, and a null preference
        /// counts as disabled. Every other level passes.
        /// </summary>
        private bool IsValidAccessLevel(ShareAccessLevel accessLevel, AccountPreferences accountPreferences)
        {
            switch (accessLevel)
            {
                case ShareAccessLevel.RequireLoginEmployeesOnly:    return accountPreferences.EnableEmployeeLoginShareLinks. GetValueOrDefault();
                case ShareAccessLevel.RequireLoginEmployeesAndClients:  return accountPreferences.EnableEmployeeAndClientLoginShareLinks.GetValueOrDefault();
            }

            return true;
        }

        /// <summary>
        /// Employees-only wins when both are enabled. If neither is enabled this throws, so
        /// UpdateAccessLevelIfNecessary can throw whenever login is required for such an account.
        /// </summary>
        private ShareAccessLevel GetDefaultShareAccessLevelForLoginRequired(AccountPreferences accountPreferences)
        {
            if (accountPreferences.EnableEmployeeLoginShareLinks.GetValueOrDefault())
            {
                return ShareAccessLevel.RequireLoginEmployeesOnly;
            }

            if (accountPreferences.EnableEmployeeAndClientLoginShareLinks.GetValueOrDefault())
            {
                return ShareAccessLevel.RequireLoginEmployeesAndClients;
            }

            throw new InvalidOperationException("Request/Share link functionality is disabled for this account");
        }
    }
}
