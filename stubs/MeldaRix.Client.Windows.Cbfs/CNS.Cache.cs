// Stand-in for the product's change-notification client: MeldaRix.Client.Windows.Cbfs.CNS.Cache.
namespace MeldaRix.Client.Windows.Cbfs.CNS.Cache
{
    public interface ICnsClientFactory
    {
    }

    public class CnsClientFactory : ICnsClientFactory
    {
    }

    public interface ICnsEventPublisher
    {
    }

    public interface ICnsEventReceiver
    {
    }

    public class CnsEventReceiver : ICnsEventReceiver
    {
    }

    public interface ICnsSubscriber
    {
    }

    /// <summary>
    /// The enabled subscriber also publishes the events it receives.
    /// </summary>
    public class CnsSubscriber : ICnsSubscriber, ICnsEventPublisher
    {
    }

    public class CnsSubscriberDisabled : ICnsSubscriber
    {
    }

    public interface IDeltaTokenStore
    {
    }

    public class DeltaTokenStore : IDeltaTokenStore
    {
    }

    public class DeltaTokenStoreDisabled : IDeltaTokenStore
    {
    }
}
