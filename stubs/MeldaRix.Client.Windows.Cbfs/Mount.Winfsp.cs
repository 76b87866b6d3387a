// Stand-in for the product's WinFsp callback factories: MeldaRix.Client.Windows.Cbfs.Mount.Winfsp.
namespace MeldaRix.Client.Windows.Cbfs.Mount.Winfsp
{
    public interface IWinfspCallbackFactory
    {
    }

    public class WinfspCallbackFactory : IWinfspCallbackFactory
    {
    }

    public interface IWinfspCallbackProviderFactory
    {
    }

    public class WinfspCallbackProviderFactory : IWinfspCallbackProviderFactory
    {
    }
}
