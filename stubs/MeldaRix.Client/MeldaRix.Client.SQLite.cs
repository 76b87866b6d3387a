// Stand-in for the product's database library: MeldaRix.Client.SQLite and the parts of it the app imports without using a member (DatabaseModel, Databases, Services).
using SQLite;

namespace MeldaRix.Client.SQLite.Extensions
{
    public static class SQLiteAsyncConnectionExtensions
    {
        /// <summary>
        /// Closes the connection and waits until it is closed.
        /// </summary>
        public static void CloseConnection(this SQLiteAsyncConnection connection)
        {
            connection.CloseAsync().GetAwaiter().GetResult();
        }
    }
}

namespace MeldaRix.Client.SQLite.DatabaseModel
{
}

namespace MeldaRix.Client.SQLite.Databases
{
}

namespace MeldaRix.Client.SQLite.Services
{
}
