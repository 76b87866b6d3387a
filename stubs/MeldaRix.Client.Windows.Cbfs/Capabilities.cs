// Stand-in for the product's drive engine: MeldaRix.Client.Windows.Cbfs.Capabilities.
using System.IO.Abstractions;
using MeldaRix.Client.Windows.Cbfs.Database;

namespace MeldaRix.Client.Windows.Cbfs.Capabilities
{
    public interface ICapabilityStore
    {
    }

    public class CapabilityStore : ICapabilityStore
    {
    }

    public interface ICapabilityDatabase : IDatabase
    {
    }

    public class CapabilityDatabase : BaseDatabase, ICapabilityDatabase
    {
        public CapabilityDatabase(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string Name => "capabilities.db";
    }
}
