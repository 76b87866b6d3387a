using GalaSoft.MvvmLight.Ioc;

namespace MeldaRix.Client.Windows.Ui
{
    /// <summary>
    /// The application's container, as set as the locator by Ioc.Setup, for the code that reaches
    /// it statically.
    /// </summary>
    public static class ServiceLocator
    {
        public static ISimpleIoc Current => (ISimpleIoc)CommonServiceLocator.ServiceLocator.Current;

        public static TService GetInstance<TService>()
        {
            return Current.GetInstance<TService>();
        }

        public static TService GetInstance<TService>(string key)
        {
            return Current.GetInstance<TService>(key);
        }
    }
}
