// Stand-in for the product's client core: MeldaRix.Client.Core.Ioc (static access to the service locator).
namespace MeldaRix.Client.Core.Ioc
{
    public static class ServiceLocator
    {
        public static TService GetInstance<TService>()
        {
            return CommonServiceLocator.ServiceLocator.Current.GetInstance<TService>();
        }
    }
}
