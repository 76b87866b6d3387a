// Stand-in for the workspace app SDK: Obrotro.Workspace.Client.SDK.
namespace Obrotro.Workspace.Client.SDK
{
    public interface ICWAWorkspaceApp
    {
    }

    public class CWAWorkspaceApp : ICWAWorkspaceApp
    {
    }
}
