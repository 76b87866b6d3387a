// Stand-in for the product's drive engine databases: MeldaRix.Client.Windows.Cbfs.Database and .Database.Vacuum.
using System;
using System.IO.Abstractions;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services;
using SQLite;

namespace MeldaRix.Client.Windows.Cbfs.Database
{
    /// <summary>
    /// A SQLite database file of the signed-in user, holding the given tables.
    /// </summary>
    public abstract class BaseDatabase : IDatabase
    {
        private readonly IFileSystem fileSystem;
        private readonly Type[] tableTypes;
        private string path;

        protected BaseDatabase(IFileSystem fileSystem, params Type[] tableTypes)
        {
            this.fileSystem = fileSystem;
            this.tableTypes = tableTypes;
        }

        public abstract string Name { get; }

        public bool IsInitialized => path != null;

        /// <summary>
        /// The folder of the file is made when missing.
        /// </summary>
        public void Initialize(string path)
        {
            fileSystem.Directory.CreateDirectory(fileSystem.Path.GetDirectoryName(path));
            this.path = path;
        }

        public void Uninitialize()
        {
            path = null;
        }

        public async Task Create()
        {
            var connection = GetAsyncConnection();
            foreach (var tableType in tableTypes)
            {
                await connection.CreateTableAsync(tableType);
            }
        }

        public virtual Task Delete()
        {
            return DeleteDatabaseFile();
        }

        public virtual Task Flush()
        {
            return Task.CompletedTask;
        }

        public SQLiteAsyncConnection GetAsyncConnection()
        {
            return new SQLiteAsyncConnection(path);
        }

        /// <summary>
        /// A deleted database is no longer initialized: the next Initialize and Create make it anew.
        /// </summary>
        protected Task DeleteDatabaseFile()
        {
            if (path != null && fileSystem.File.Exists(path))
            {
                fileSystem.File.Delete(path);
            }

            path = null;
            return Task.CompletedTask;
        }
    }

    public interface IConflictedFilesDatabase : IDatabase
    {
    }

    public interface IDeltaTokenDatabase : IDatabase
    {
    }

    public interface IDirectoryEntryDatabase : IDatabase
    {
    }

    public interface INonDisposableContentDatabase : IDatabase
    {
    }

    public interface IPendingActionDatabase : IDatabase
    {
    }

    public interface IRemoteItemDatabase : IDatabase
    {
    }

    public class ConflictedFilesDatabase : BaseDatabase, IConflictedFilesDatabase
    {
        public ConflictedFilesDatabase(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string Name => "conflictedfiles.db";
    }

    public class DeltaTokenDatabase : BaseDatabase, IDeltaTokenDatabase
    {
        public DeltaTokenDatabase(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string Name => "deltatokens.db";
    }

    public class DirectoryEntryDatabase : BaseDatabase, IDirectoryEntryDatabase
    {
        public DirectoryEntryDatabase(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string Name => "directoryentries.db";
    }

    /// <summary>
    /// The exceptions already reported, one row each, so that a repeat is not reported again.
    /// </summary>
    public class ExceptionDatabase : BaseDatabase, IExceptionDatabase
    {
        public ExceptionDatabase(IFileSystem fileSystem) : base(fileSystem, typeof(ExceptionRecord))
        {
        }

        public override string Name => "exceptions.db";

        public Task<int> GetCount()
        {
            return GetAsyncConnection().Table<ExceptionRecord>().CountAsync();
        }

        /// <summary>
        /// An exception of the same type, message and stack as a stored one is skipped.
        /// </summary>
        public async Task<DatabaseInsertResult> Insert(Exception exception)
        {
            var connection = GetAsyncConnection();
            var signature = $"{exception.GetType().FullName}|{exception.Message}|{exception.StackTrace}";
            if (await connection.Table<ExceptionRecord>().Where(r => r.Signature == signature).CountAsync() > 0)
            {
                return DatabaseInsertResult.Skipped;
            }

            await connection.InsertAsync(new ExceptionRecord { Signature = signature, Date = DateTime.UtcNow });
            return DatabaseInsertResult.Inserted;
        }

        /// <summary>
        /// Removes the oldest rows.
        /// </summary>
        public async Task DeleteExceptions(int count)
        {
            var connection = GetAsyncConnection();
            var oldest = await connection.Table<ExceptionRecord>().OrderBy(r => r.Id).Take(count).ToListAsync();
            foreach (var record in oldest)
            {
                await connection.DeleteAsync(record);
            }
        }

        public class ExceptionRecord
        {
            [PrimaryKey, AutoIncrement]
            public int Id { get; set; }

            [Indexed]
            public string Signature { get; set; }

            public DateTime Date { get; set; }
        }
    }

    public class NonDisposableContentDatabase : BaseDatabase, INonDisposableContentDatabase
    {
        public NonDisposableContentDatabase(IFileSystem fileSystem) : base(fileSystem)
        {
        }

        public override string Name => "nondisposablecontent.db";
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Database.Vacuum
{
    public interface IDatabaseVacuumHelper
    {
    }

    public class DatabaseVacuumHelper : IDatabaseVacuumHelper
    {
    }

    public interface IDbFragmentationCalculator
    {
    }

    public class DbFragmentationCalculator : IDbFragmentationCalculator
    {
    }

    public class VacuumConfig
    {
    }
}
