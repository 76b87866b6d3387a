// Stand-in for the product's sign-in: MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop.
namespace MeldaRix.Client.Windows.Cbfs.Auth.VelvaNoAuth.WebPop
{
    public interface IWebPopAuthTokenProvider
    {
    }

    public class WebPopAuthTokenProvider : IWebPopAuthTokenProvider
    {
    }
}
