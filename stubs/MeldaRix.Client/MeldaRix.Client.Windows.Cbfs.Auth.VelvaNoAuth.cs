// Stand-in for the product's sign-in (MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth): the login contracts, here so the client libraries' login window can use them.
using System;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;

namespace MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth
{
    public interface ILoginService
    {
        event EventHandler LogInNewUserStarted;

        event EventHandler<CreateSessionFinishedEventArgs> CreateSessionFinished;

        event EventHandler<bool> DeleteSessionFinished;

        Task<bool> CreateSession(bool silent);

        Task DeleteSession(LogoutReason logoutReason);
    }
}
