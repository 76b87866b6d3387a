// Stand-in for the product's pending upload database: MeldaRix.Client.Windows.Cbfs.Transfer.Database.
using System.IO.Abstractions;
using MeldaRix.Client.Windows.Cbfs.Database;

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Database
{
    public interface IPendingUploadStateDatabase : IDatabase
    {
    }

    public class PendingUploadStateDatabase : BaseDatabase, IPendingUploadStateDatabase
    {
        public PendingUploadStateDatabase(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string Name => "pendinguploadstate.db";
    }
}
