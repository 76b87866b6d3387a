/*
 * Gives one process at a time a lock by creating a .lck file next to the given file with
 * CreateNew. The file's existence is the lock, and Dispose deletes it. The constructor blocks
 * until it creates the file. When the file already exists, it waits for a delete event, and after
 * the wait period it deletes the file itself and tries again. Errors other than "file exists" are
 * wrapped in RoamingFileLockException.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using MeldaRix.Client.Windows.Ui.Exceptions;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Used to ensure that only a single local separated process
    /// can obtain a lock to resources that are stored
    /// in a roaming directory.  The current application scenario is
    /// the MSI and the user profile directory.  This class is using
    /// the "file existance" method to ensure the lock.  This will serialize
    /// unrelated processes as well and is not suitable for high
    /// contention resources.
    /// </summary>
    public class RoamingFileLock : IDisposable
    {
        /// <summary>
        /// HResult of the IOException thrown when CreateNew finds the file already there.
        /// </summary>
        private const uint FileExists = 0x80070050;
        /// <summary>
        /// Wait period used by Acquire.
        /// </summary>
        private static TimeSpan defaultWaitOnLockFile = TimeSpan.FromSeconds(10);

        private readonly string lockFileName;
        private readonly IFileSystem fileSystem;
        private readonly TimeSpan lockFileDeleteEventWaitPeriod;
        /// <summary>
        /// True only once this instance created the lock file, so Dispose never deletes a lock held
        /// by another process.
        /// </summary>
        private bool createdLock;

        private RoamingFileLock(string fileName, IFileSystem fileSystem, TimeSpan lockFileDeleteEventWaitPeriod)
        {
            this.fileSystem = fileSystem;
            this.lockFileDeleteEventWaitPeriod = lockFileDeleteEventWaitPeriod;
            // The lock sits beside the guarded file, with its extension replaced by lck.
            lockFileName = fileSystem.Path.ChangeExtension(fileName, "lck");
            CreateLockFile();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (createdLock)
            {
                fileSystem.File.Delete(lockFileName);
            }
        }

        /// <summary>
        /// Loops until Open succeeds. Each failure caused by an existing file waits and retries;
        /// any other failure ends the loop by throwing.
        /// </summary>
        private void CreateLockFile()
        {
            Stream stream = null;
            while (stream == null)
            {
                try
                {
                    // CreateNew fails if the file exists, so only one creator can succeed.
                    stream = fileSystem.File.Open(lockFileName, FileMode.CreateNew);
                    createdLock = true;
                }
                catch (IOException ex) when (ex.HResult == unchecked((int)FileExists))
                {
                    WaitForLockFileDeleted();
                }
                catch (Exception ex)
                {
                    throw new RoamingFileLockException("Error while trying to create roaming file lock", ex);
                }
            }

            // The stream is closed at once; holding it open isn't needed because the file stays
            // until Dispose.
            stream?.Dispose();
        }

        /// <summary>
        /// Watches only the lock file name in its directory. If no Deleted event arrives within the
        /// wait period, the lock is taken as stale and deleted, so the next try in CreateLockFile
        /// can succeed.
        /// </summary>
        private void WaitForLockFileDeleted()
        {
            var dir = fileSystem.Path.GetDirectoryName(lockFileName);
            using (var deleteEventHappened = new ManualResetEventSlim())
            using (var watcher = fileSystem.FileSystemWatcher.CreateNew(dir))
            {
                watcher.Filter = fileSystem.Path.GetFileName(lockFileName);
                watcher.EnableRaisingEvents = true;
                watcher.Deleted += (sender, e) => deleteEventHappened.Set();
                if (!deleteEventHappened.Wait(lockFileDeleteEventWaitPeriod))
                {
                    fileSystem.File.Delete(lockFileName);
                }
            }
        }

        /// <summary>
        /// Blocks until the lock is held. The caller must Dispose the result to release it.
        /// </summary>
        public static RoamingFileLock Acquire(string fileName, IFileSystem fileSystem)
        {
            return new RoamingFileLock(fileName, fileSystem, defaultWaitOnLockFile);
        }

        /// <summary>
        /// Like Acquire, but with the caller's wait before a lock file is taken as stale.
        /// </summary>
        public static RoamingFileLock AcquireWithTimeout(string fileName, IFileSystem fileSystem, TimeSpan lockFileDeleteEventWaitPeriod)
        {
            return new RoamingFileLock(fileName, fileSystem, lockFileDeleteEventWaitPeriod);
        }
    }
}
