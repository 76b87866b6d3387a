// Stand-in for the product's sign-in: MeldaRix.Client.Windows.Cbfs.Auth.Logout.
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Auth.Logout
{
    public interface ILogoutAction
    {
        Task ExecuteAsync();
    }

    public interface ILogoutActionFactory
    {
        ILogoutAction GetLogoutAction(LogoutReason logoutReason);
    }
}
