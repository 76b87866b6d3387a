// Stand-in for the product's drive engine (MeldaRix.Client.Windows.Cbfs.Database): the database contract and the database folder, here so the client libraries' databases and vacuum can share them.
using System.Threading.Tasks;
using SQLite;

namespace MeldaRix.Client.Windows.Cbfs.Database
{
    public interface IDatabase
    {
        string Name { get; }

        bool IsInitialized { get; }

        void Initialize(string path);

        void Uninitialize();

        Task Create();

        Task Delete();

        Task Flush();

        SQLiteAsyncConnection GetAsyncConnection();
    }

    public interface IDbPathProvider
    {
        string DbFolderPath { get; }
    }
}
