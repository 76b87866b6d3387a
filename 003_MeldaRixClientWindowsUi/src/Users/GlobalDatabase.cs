/*
 * Reads the locally cached users from a single SQLite database file and exposes that file through
 * the BaseDatabase lifecycle. GetAllAsync opens a connection, loads every GlobalDbUser row,
 * converts each row into an ILocalUser using the injected logger and hash helper, and closes the
 * connection. Delete removes the file, and Flush does nothing.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.SQLite.Extensions;
using MeldaRix.Client.SQLite.Helpers;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Cbfs.Database;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Users
{
    /// <summary>
    /// Used to access a single db file named
    /// global.db that holds all local users.
    /// </summary>
    internal class GlobalDatabase : BaseDatabase, IGlobalDatabase
    {
        private readonly ILogger logger;
        private readonly IHashHelper hashHelper;

        /// <summary>
        /// Passes GlobalDbUser to the base as the row type, which is the same type GetAllAsync
        /// queries.
        /// </summary>
        public GlobalDatabase(IFileSystem fileSystem, ILogger logger, IHashHelper hashHelper) : base(fileSystem, typeof(GlobalDbUser))
        {
            this.logger = logger;
            this.hashHelper = hashHelper;
        }

        public override string Name => "global.db";

        public override async Task Delete()
        {
            await DeleteDatabaseFile();
        }

        public override Task Flush()
        {
            // Nothing to flush
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets all local users cached in this globabl db file.
        /// </summary>
        public async Task<List<ILocalUser>> GetAllAsync()
        {
            // The connection is closed in the finally block, so it is released even when the query
            // or a row conversion throws. The inner ToList finishes every conversion before that
            // close runs.
            var dbConnection = GetAsyncConnection();
            try
            {
                return (await dbConnection.Table<GlobalDbUser>().ToListAsync())
                    .Select(i => i.ToLocalUser(logger, hashHelper))
                    .ToList();
            }
            finally
            {
                dbConnection.CloseConnection();
            }
        }
    }
}
