/*
 * Keeps messages of type T as JSON files in a Logs subfolder of local storage so they can be read
 * back later. Queue writes one file per message, named from the current tick count, and first
 * prunes the oldest file once 20 exist. GetOfflineMessages reads the files oldest first, deletes
 * each one that parses, and returns the parsed messages. If the constructor fails to set up the
 * folder, the directory stays null; Queue then only logs a warning and GetOfflineMessages returns
 * an empty result.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using Newtonsoft.Json;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Services.Reporting;

namespace MeldaRix.Client.Windows.Ui.Services.Logging
{
    /// <summary>
    /// Store's the error messages that were sent when there was no network connection.
    /// </summary>
    public class OfflineErrorLogStore<T> : IOfflineErrorLogStore<T>
    {
        /// <summary>
        /// Cap on stored files: GetFile deletes the single oldest file when this count is already
        /// reached, so a write starting from 20 files leaves 20.
        /// </summary>
        private const int MaxOfflineExceptions = 20;
        private static readonly string LogTag = "[OfflineErrorLogStore]";
        private readonly IDirectoryInfo directory;
        private readonly IFileSystem fileSystem;
        /// <summary>
        /// Set while a read is running; a call arriving during that time gets an empty result
        /// instead of reading the same files again.
        /// </summary>
        private volatile bool isProcessing;
        private readonly ILogger logger;

        public OfflineErrorLogStore(ILogger logger, IFileSystem fileSystem, ISettingsProvider settings, string subFolder)
        {
            this.logger = logger;
            this.fileSystem = fileSystem;

            var directoryPath = System.IO.Path.Combine(settings.LocalStorageRootDirectoryPath, "Logs", subFolder);
            try
            {
                if (!fileSystem.Directory.Exists(directoryPath))
                {
                    this.directory = fileSystem.Directory.CreateDirectory(directoryPath);
                }
                else
                {
                    this.directory = fileSystem.DirectoryInfo.FromDirectoryName(directoryPath);
                }
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so the store is still constructed,
                // just without a directory.
                logger.Error(e, $"{LogTag} Exception caught while initializing OfflineErrorLogStore.");
            }
        }

        public void Queue(T message)
        {
            // Unlike GetOfflineMessages, this also checks that the folder still exists on disk.
            if (this.directory == null || !this.directory.Exists)
            {
                this.logger.Warn($"{LogTag} Directory for storing error messages does not exist.");
                return;
            }

            string data = JsonConvert.SerializeObject(message);

            try
            {
                using (var writer = this.fileSystem.File.CreateText(this.GetFile()))
                {
                    writer.Write(data);
                }
            }
            catch (Exception e)
            {
                // Serialization happens before this try block; a failure while writing is only
                // traced, and the message is lost.
                this.logger.Trace(e, $"{LogTag} Exception caught while writing message to the json log file.");
            }
        }

        public IEnumerable<T> GetOfflineMessages()
        {
            if (this.isProcessing || this.directory == null)
            {
                return Enumerable.Empty<T>();
            }

            this.isProcessing = true;

            var messages = new List<T>();

            // Ordering by CreationTime returns messages oldest first, which matches the order in
            // which they were queued.
            var files = this.directory.EnumerateFiles("*.json").OrderBy(f => f.CreationTime).ToList();
            foreach (var file in files)
            {
                try
                {
                    T deserializedObject;
                    using (var stream = this.fileSystem.File.OpenText(file.FullName))
                    {
                        deserializedObject = JsonConvert.DeserializeObject<T>(stream.ReadToEnd());
                    }

                    // Deleted only after it parsed and was closed; an unreadable file is skipped and
                    // kept for a later read.
                    file.Delete();
                    messages.Add(deserializedObject);
                }
                catch (Exception e)
                {
                    this.logger.Trace(e, $"{LogTag} Exception caught while reading json log files.");
                }
            }

            this.isProcessing = false;

            return messages;
        }

        private string GetFile()
        {
            var files = this.directory.EnumerateFiles("*.json").ToList();

            if (files.Count >= MaxOfflineExceptions)
            {
                files.OrderBy(x => x.CreationTime).First().Delete();
            }

            // Ticks of the local clock give each file a name that increases with the time it was
            // written.
            return System.IO.Path.Combine(this.directory.FullName, $"{DateTime.Now.Ticks}.json");
        }
    }
}
