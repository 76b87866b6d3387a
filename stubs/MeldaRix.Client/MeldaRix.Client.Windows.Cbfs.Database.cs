// Stand-in for the product's drive engine (MeldaRix.Client.Windows.Cbfs.Database): the database contract, here so the client libraries' databases can share it.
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
}
