// Stand-in for the product's cache eviction: MeldaRix.Client.Windows.Cbfs.Eviction and .Actions.
namespace MeldaRix.Client.Windows.Cbfs.Eviction
{
    public class EvictionConfig
    {
        public static EvictionConfig Default { get; } = new EvictionConfig();
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Eviction.Actions
{
    public interface IEvictionActionFactory
    {
    }

    public class EvictionActionFactory : IEvictionActionFactory
    {
    }
}
