// Stand-in for the product's database library: MeldaRix.Client.SQLite.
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
