// Stand-in for the product's sign-in (MeldaRix.Client.Windows.Cbfs.Auth.Logout): why a session ends, here so the client libraries' login types can use it.
namespace MeldaRix.Client.Windows.Cbfs.Auth.Logout
{
    public enum LogoutReason
    {
        UserLoggedOut,
        UserLoggedOutWithCacheCleared,
        UserInitiatedResetApp,
        TokenRevoke,
        RemoteWipe,
        WorkspaceSessionChange
    }

    public static class LogoutReasonExtensions
    {
        /// <summary>
        /// A reset or a cleared cache starts the app afresh.
        /// </summary>
        public static bool RequiresAppRestart(this LogoutReason logoutReason)
        {
            return logoutReason == LogoutReason.UserInitiatedResetApp
                || logoutReason == LogoutReason.UserLoggedOutWithCacheCleared;
        }

        /// <summary>
        /// Every other reason asks for a sign-in again.
        /// </summary>
        public static bool ShouldBeFollowedByRelogin(this LogoutReason logoutReason)
        {
            return !logoutReason.RequiresAppRestart();
        }
    }
}
