/*
 * App-level lifecycle: login at startup or on demand, optionally silent; logout with a reason;
 * drive remount; auth-failure handling; restart with arguments; and exit. LoginFinished carries a
 * bool.
 */
using System;
using System.Threading.Tasks;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;

namespace MeldaRix.Client.Windows.Ui
{
    public interface ISfWindowsApp
    {
        event EventHandler<bool> LoginFinished;

        event EventHandler LogoutFinished;

        event EventHandler DriveMountStarted;

        Task LoginAtAppStartup(bool silent);

        Task Login(bool silent = false);

        Task Logout(LogoutReason logoutReason);

        Task RemountFuse();

        Task HandleAuthFailure();

        Task RestartApp(params string[] arguments);

        Task ExitApp();
    }
}
