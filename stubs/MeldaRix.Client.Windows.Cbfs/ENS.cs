// Stand-in for the product's event-notification client: MeldaRix.Client.Windows.Cbfs.ENS and .V2.
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services.Connection;

namespace MeldaRix.Client.Windows.Cbfs.ENS
{
    public class EnsEventReceiver
    {
    }

    public interface IEnsEventPublisher
    {
    }

    public interface IEnsSubscriber
    {
        Task Reset();
    }

    public interface IEnsFspSubscriber
    {
    }

    public interface IEnsUserActivitySubscriber
    {
    }

    /// <summary>
    /// One connection to the notification service, seen through each of its roles.
    /// </summary>
    public interface IEnsService : IEnsEventPublisher, IEnsSubscriber, IEnsFspSubscriber, IEnsUserActivitySubscriber, IEnsConnectionService
    {
    }

    /// <summary>
    /// No notification server is reached here, so there are no subscriptions to reset.
    /// </summary>
    public class EnsService : IEnsService
    {
        public Task Reset()
        {
            return Task.CompletedTask;
        }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.ENS.V2
{
    public interface IEnsConnectionBackoffDecider
    {
    }

    public class EnsConnectionBackoffDecider : IEnsConnectionBackoffDecider
    {
    }

    public interface IEnsClientConfigProvider
    {
    }

    public class EnsClientConfigProvider : IEnsClientConfigProvider
    {
    }

    public interface ISubscriptionClient
    {
    }

    public class SubscriptionClient : ISubscriptionClient
    {
    }

    public interface ISubscriptionClientManager
    {
    }

    public class SubscriptionClientManager : ISubscriptionClientManager
    {
    }

    /// <summary>
    /// The second protocol version; like the first, it reaches no server here.
    /// </summary>
    public class EnsService : IEnsService
    {
        public Task Reset()
        {
            return Task.CompletedTask;
        }
    }
}
