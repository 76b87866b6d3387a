// Stand-in for the product's single sign-on (SAML, VDA, Workspace): MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.*.
namespace MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.Saml
{
    public interface ISamlAuthentication
    {
    }

    public class SamlAuthentication : ISamlAuthentication
    {
    }

    public interface ISamlAuthTokenProvider
    {
    }

    public class SamlAuthTokenProvider : ISamlAuthTokenProvider
    {
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.Vda
{
    public interface IVdaSsoProvider
    {
    }

    public class VdaSsoProvider : IVdaSsoProvider
    {
    }

    public interface IVdaAuthTokenProvider
    {
    }

    public class VdaAuthTokenProvider : IVdaAuthTokenProvider
    {
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.SSO.Workspace
{
    public interface IWorkspaceAuthTokenProvider
    {
    }

    public class WorkspaceAuthTokenProvider : IWorkspaceAuthTokenProvider
    {
    }
}
