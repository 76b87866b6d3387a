// Stand-in for the product's sign-in (MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.Workspace): the Workspace contracts, here so the client libraries can implement them.
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.Workspace
{
    public interface IWorkspaceApp
    {
        event EventHandler WorkspaceLoggedOff;

        void RegisterListeners();

        Task NotifyLogoff();

        Task<(WorkspaceUser user, bool isSuccess)> TryGetLoggedInUser();
    }

    public interface IWorkspaceRegistryWrapper
    {
        bool IsWorkspaceSsoLogin();
    }

    public class WorkspaceUser
    {
        public WorkspaceUser(string username, string customerId)
        {
            Username = username;
            CustomerId = customerId;
        }

        public string Username { get; }

        public string CustomerId { get; }
    }
}
