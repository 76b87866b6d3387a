/*
 * Manages the lifecycle of a fixed set of per-user SQLite databases. It creates them in a folder
 * named after the current user's database GUID, then flushes, closes and deletes them, and can
 * also delete that folder. Initialize, uninitialize and delete are serialized on one semaphore,
 * while flushing does not take it. A creation failure deletes the database and retries up to a
 * fixed count. Teardown closes connections, resets the connection pool and forces finalizers to
 * run. The constructor also removes a leftover exception-database file from the roaming storage
 * root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.SQLite.Extensions;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Capabilities;
using MeldaRix.Client.Windows.Cbfs.CNS.Cache;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Content.Cache;
using MeldaRix.Client.Windows.Cbfs.Database;
using MeldaRix.Client.Windows.Cbfs.Diff.RemoteItems;
using MeldaRix.Client.Windows.Cbfs.Local.DirectoryEntries;
using MeldaRix.Client.Windows.Cbfs.Local.Items;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Database;
using MeldaRix.Client.Windows.Cbfs.Transfer.Database;
using SQLite;

namespace MeldaRix.Client.Windows.Ui.Services
{
   public class SFWindowsDatabaseManager : ISFWindowsDatabaseManager
   {
      private readonly string LogTag = "[DatabaseManager]";

      private readonly IFileSystem fileSystem;
      private readonly ILogger logger;
      private readonly IReportingService reportingService;
      /// <summary>
      /// Eleven databases. Uninitialization walks them in list order, while initialization and
      /// deletion process them concurrently.
      /// </summary>
      private readonly List<IDatabase> userDatabases;
      private readonly string dbFolderPath;

      /// <summary>
      /// A count of one makes this a mutex across init, uninit and delete. SemaphoreSlim is not
      /// reentrant, so those methods must not call one another while holding it.
      /// </summary>
      private readonly SemaphoreSlim initLock = new(1);

      public SFWindowsDatabaseManager(ILocalItemDatabase localItemDatabase, IPendingActionDatabase pendingActionDatabase,
         IDirectoryEntryDatabase directoryEntryDatabase, IRemoteItemDatabase remoteItemDatabase,
         IExceptionDatabase exceptionDatabase, IPendingUploadStateDatabase pendingUploadStateDatabase,
         INonDisposableContentDatabase nonDisposableContentDatabase, IConflictedFilesDatabase conflictedFilesDatabase,
         ICapabilityDatabase capabilityDatabase, IDeltaTokenDatabase deltaTokenDatabase, ISettingsProvider settings,
         ILogger logger, IReportingService reportingService, IDbPathProvider dbPathProvider,
         ISyncMigrationDatabase syncMigrationDatabase)
      {
         userDatabases =
            new List<IDatabase>
            {
               localItemDatabase, pendingActionDatabase, directoryEntryDatabase, remoteItemDatabase,
               pendingUploadStateDatabase, nonDisposableContentDatabase, exceptionDatabase,
               conflictedFilesDatabase, capabilityDatabase, deltaTokenDatabase, syncMigrationDatabase
            };

         // Uses the real file system directly instead of an injected abstraction.
         fileSystem = new FileSystem();
         this.logger = logger;
         this.reportingService = reportingService;
         dbFolderPath = dbPathProvider.DbFolderPath;

         // Runs synchronously during construction. It uses the exception database's Name to find
         // the old file, and failures are only logged.
         CleanupPreviousDatabase(exceptionDatabase, settings.RoamingStorageRootDirectoryPath);
      }

      private ILocalUser CurrentUser { get; set; }
      public List<IDatabase> UserDatabases => userDatabases;

      public async Task InitializeUserDatabases(ILocalUser user)
      {
         // The user is set before the lock is taken, so it changes even while another operation
         // holds the lock. Both GetUserDatabasePath and DeleteDatabases depend on it.
         CurrentUser = user;
         await initLock.WaitAsync();

         logger.Info($"{LogTag} Initializing user databases");
         var userDatabaseBasePath = GetUserDatabasePath(CurrentUser.UserDBGuid);

         try
         {
            // Every database gets up to three attempts in parallel. WhenAll faults if any of them
            // ends by rethrowing.
            await Task.WhenAll(userDatabases.Select(
                  db => InitializeDatabase(db, 3, userDatabaseBasePath)));
         }
         finally
         {
            initLock.Release();
         }
      }

      public async Task UninitializeCurrentUserDatabases()
      {
         await initLock.WaitAsync();

         try
         {
            // Task.Run moves the sequential flush-and-close work off the calling thread.
            await Task.Run(async () =>
            {
               foreach (var db in userDatabases)
               {
                  await UninitializeDatabase(db);
               }
            });
         }
         finally
         {
            initLock.Release();
         }
      }

      public async Task FlushDatabases()
      {
         // Only initialized databases are flushed, and no lock is taken, so this can overlap with
         // the other operations.
         await Task.WhenAll(
               userDatabases.Where(db => db.IsInitialized).Select(
                  db => db.Flush()));
      }

      public async Task DeleteDatabases()
      {
         await initLock.WaitAsync();
         // Two separate try blocks let the folder deletion run even when deleting the databases
         // fails. Errors from both are logged and not rethrown.
         try
         {
            logger.Info($"{LogTag} Deleting all databases");
            await DeleteUserDatabases(3);
         }
         catch (Exception ex)
         {
            logger.Error(ex,
               $"{LogTag} Unable to delete all the databases");
         }

         try
         {
            logger.Info($"{LogTag} Deleting user database folder");
            // With no current user the path lookup throws, and the catch below logs it.
            await DeleteUserDatabaseFolder(GetUserDatabasePath(CurrentUser.UserDBGuid));
         }
         catch (Exception ex)
         {
            logger.Error(ex, $"{LogTag} Unable to delete user database folder");
         }
         finally
         {
            initLock.Release();
         }
      }

      /// <summary>
      /// numberOfRetries counts total attempts. With 3, the first and second failures delete the
      /// database and loop again, and the third deletes it and rethrows.
      /// </summary>
      private async Task InitializeDatabase(IDatabase database, int numberOfRetries,
         string databasePath)
      {
         while (true)
         {
            try
            {
               // Already-initialized databases are left untouched, so a repeated call only does
               // the work that is still missing.
               if (!database.IsInitialized)
               {
                  database.Initialize(Path.Combine(databasePath, database.Name));
                  await database.Create();
               }

               break;
            }
            catch (SQLiteException ex)
            {
               logger.Error($"{LogTag} SQLiteException caught while initializing database {database.Name}: {ex.Message}");
               // The damaged database is deleted before any retry, and also before the final
               // rethrow.
               await DeleteDatabase(database);
               if (--numberOfRetries == 0)
               {
                  throw;
               }

               // Don't report exceptions thrown by the Exception Database itself
               if (database is not IExceptionDatabase)
               {
                  // Only the failures that lead to a retry are reported here. The last one reaches
                  // the caller through the rethrow.
                  reportingService.HandledException(ex);
               }
            }
         }
      }

      private async Task UninitializeDatabase(IDatabase database)
      {
         /*
			 * Don't try to reduce awaits and run
			 * Database.Flush after uninitializing the database
			 * and awaiting the function result.
			 *
			 * It may cause data loss of log errors in the database.
			 */
         await database.Flush();
         database.Uninitialize();
         // Closes connections and resets the pool only after the database is uninitialized.
         CleanUpDatabase(database);
      }

      /// <summary>
      /// Deletion is retried as a whole batch: all initialized databases are deleted in parallel,
      /// and if any delete fails, the batch runs again after 100 ms. After three failed attempts
      /// the exception is rethrown.
      /// </summary>
      private async Task DeleteUserDatabases(int numberOfRetries)
      {
         while (true)
         {
            try
            {
               await Task.Run(async () =>
               {
                  await Task.WhenAll(userDatabases.Where(db => db.IsInitialized).Select(DeleteDatabase));
               });
               break;
            }
            catch (Exception ex)
            {
               if (--numberOfRetries == 0)
               {
                  throw;
               }

               logger.Error(ex, $"{LogTag} Deleting user databases failed, retry count: {numberOfRetries}");
               await Task.Delay(100);
            }
         }
      }

      private Task DeleteDatabase(IDatabase database)
      {
         // Connections are closed and finalizers run before the delete, so no open handle remains
         // on the file.
         CleanUpDatabase(database);
         return database.Delete();
      }

      private async Task DeleteUserDatabaseFolder(string userDatabaseFolderPath)
      {
         // Three attempts, 100 ms apart. A folder that does not exist counts as success, and the
         // recursive delete also removes any files left inside.
         var retryCount = 3;
         while (true)
         {
            try
            {
               await Task.Run(() =>
               {
                  if (fileSystem.Directory.Exists(userDatabaseFolderPath))
                  {
                     fileSystem.Directory.Delete(userDatabaseFolderPath, true);
                  }
               });
               break;
            }
            catch (Exception ex)
            {
               if (--retryCount == 0)
               {
                  throw;
               }

               logger.Error(ex, $"{LogTag} Deleting database folder failed, retry count: {retryCount}");
               await Task.Delay(100);
            }
         }
      }

      private void CleanUpDatabase(IDatabase database)
      {
         CloseAllConnections(database);
         EnsureConnectionCleanup();
      }

      private void CloseAllConnections(IDatabase database)
      {
         try
         {
            var asyncConnection = database.GetAsyncConnection();
            asyncConnection.CloseConnection();
            // ResetPool is static, so it drops pooled async connections for every database in the
            // process, not only this one.
            SQLiteAsyncConnection.ResetPool();
         }
         catch (Exception ex)
         {
            // Close failures are swallowed so that uninitialization or deletion can still go on.
            logger.Error(ex, $"Failed to close all connections: {ex.Message}");
         }
      }

      private void EnsureConnectionCleanup()
      {
         // Collecting and then waiting for finalizers makes any unreferenced connection objects
         // finalize before this method returns.
         GC.Collect();
         GC.WaitForPendingFinalizers();
      }

      private string GetUserDatabasePath(string userDBGuid)
      {
         // Checks the current user rather than the argument. A set user with a null GUID passes
         // this check, and Path.Combine then throws.
         if (CurrentUser == null)
         {
            throw new InvalidOperationException(
               "Unable to get user database path when user has not yet been set");
         }

         return Path.Combine(dbFolderPath, userDBGuid);
      }

      private void CleanupPreviousDatabase(IDatabase database, string rootPath)
      {
         try
         {
            // Looks for a file with the exception database's name directly under the given root,
            // not under a per-user folder.
            var filePath = Path.Combine(rootPath, database.Name);
            if (fileSystem.File.Exists(filePath))
            {
               fileSystem.File.Delete(filePath);
            }
         }
         catch (Exception ex)
         {
            logger.Error("Unable to remove previous database " + database.Name + " from " + rootPath + ": " +
                         ex.Message);
         }
      }
   }
}
