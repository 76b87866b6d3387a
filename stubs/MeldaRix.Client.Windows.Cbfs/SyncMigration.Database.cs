// Stand-in for the product's sync migration database: MeldaRix.Client.Windows.Cbfs.SyncMigration.Database.
using System.IO.Abstractions;
using MeldaRix.Client.Windows.Cbfs.Database;

namespace MeldaRix.Client.Windows.Cbfs.SyncMigration.Database
{
    public interface ISyncMigrationDatabase : IDatabase
    {
    }

    public class SyncMigrationDatabase : BaseDatabase, ISyncMigrationDatabase
    {
        public SyncMigrationDatabase(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string Name => "syncmigration.db";
    }
}
