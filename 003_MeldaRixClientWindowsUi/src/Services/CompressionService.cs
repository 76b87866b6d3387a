/*
 * Keeps the log folder within count and size limits, and packages the logs into one archive on
 * request. A file system watcher on the log folder calls OnFileCreated for each new entry. A new
 * .log file makes CompressLogs move every older .log into a TempLogFiles folder and zip it under a
 * timestamped name, and a new .zip makes DeleteZipFiles trim the oldest archives. Every event then
 * totals the folder size and deletes the oldest archives beyond the limit. GetCompressedLogs
 * copies all top-level files into the same temporary folder, zips them into compressed_logs.zip
 * and returns a read stream, and all these paths hold compressLock.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Ui.Settings;
using System;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class CompressionService : ICompressionService
    {
        private readonly IDirectoryInfo logFolder;
        private readonly IFileSystem fileSystem;
        private readonly ILogSettingsProvider logSettings;
        /// <summary>
        /// Fixed archive path inside the log folder; because it ends in .zip, the "*.zip" scans in
        /// DeleteZipFiles and DeleteOldestZipFiles count it and may delete it.
        /// </summary>
        private readonly string compressedAllLogsFilePath;
        private readonly object compressLock = new object();
        /// <summary>
        /// Byte limit for the whole folder, fixed at construction; LimitLogsFolderSize compares the
        /// summed file sizes against it.
        /// </summary>
        private readonly long maxLogsFolderSizeInBytes;
        private readonly ILogger logger;
        private IFileSystemWatcher logFolderWatcher;

        public CompressionService(IFileSystem fileSystem, ILogSettingsProvider logSettings, ILogger logger, IGpoService gpoService)
        {
            this.logSettings = logSettings;
            this.logger = logger;
            this.fileSystem = fileSystem;

            logFolder = fileSystem.DirectoryInfo.FromDirectoryName(logSettings.Path);
            compressedAllLogsFilePath = fileSystem.Path.Combine(logFolder.FullName, "compressed_logs.zip");
            // converting max logs folder size from MB to Bytes and then subtracting a MaxLogFilesize as 
            // we will generate only 'MaxLogFiles' number of zip files and 1 .log file.
            maxLogsFolderSizeInBytes = (gpoService.LogsFolderSizeInMB - logSettings.MaxFileLogSizeMB) * 1024L * 1024L;
            // The watcher is live from construction on, and setting its Path throws if the log
            // folder does not exist.
            CreateFileSystemWatcher();
        }

        public virtual Task<Stream> GetCompressedLogs()
        {
            try
            {
                lock (compressLock)
                {
                    // The previous archive is removed so it is not copied into the new one and so
                    // ZipFile.CreateFromDirectory, which throws if the target exists, can write it
                    // again.
                    if (fileSystem.File.Exists(compressedAllLogsFilePath))
                    {
                        fileSystem.File.Delete(compressedAllLogsFilePath);
                    }

                    if (!logFolder.Exists)
                    {
                        throw new Exception("No Logs directory found while attempting to send logs");
                    }

                    // Same temporary folder CompressLogs uses; the lock keeps the two from filling
                    // it at once, and CreateTempFolder empties leftover files first.
                    var tempSourceFolderInfo = GetTempFolderInfo();
                    var tempFolderPath = tempSourceFolderInfo.FullName;
                    CreateTempFolder(tempFolderPath);

                    // GetFiles with no pattern returns only top-level files of every extension,
                    // copied rather than moved so the folder stays intact; renamed failed temp
                    // folders are not included.
                    CopyFiles(logFolder.GetFiles(), tempFolderPath);
                    // Writing compressed_logs.zip into the watched folder raises a Created event
                    // too; its handler waits on compressLock until this method leaves the lock.
                    CreateZipFile(tempSourceFolderInfo, compressedAllLogsFilePath);

                    return Task.FromResult(fileSystem.File.Open(compressedAllLogsFilePath, FileMode.Open, FileAccess.Read));
                }
            }
            catch (Exception ex)
            {
                // Every failure, including the missing log folder, reaches the caller wrapped
                // here, whereas the other public method and the watcher paths only log.
                throw new Exception("Error in getting compressed logs while attempting to send logs", ex);
            }
        }

        public void DeleteCompressedFile()
        {
            try
            {
                lock (compressLock)
                {
                    if (compressedAllLogsFilePath != null)
                    {
                        fileSystem.File.Delete(compressedAllLogsFilePath);
                    }
                }
            }
            catch(Exception ex)
            {
                // Errors are logged and swallowed, so the caller cannot tell whether the file was
                // removed.
                logger.Error(ex, ex.Message);
            }
        }

        private void CompressLogs()
        {
            try
            {
                var files = logFolder.GetFiles("*.log");
                int numLogs = files.Length;

                // Example: with MaxLogFiles 3, three .log files return here and a fourth triggers
                // compression.
                if (numLogs <= logSettings.MaxLogFiles)
                {
                    // we can keep adding stuff to the log.
                    return;
                }

                // Oldest first by creation time, so dropping the last element below keeps the
                // newest .log out of the move.
                Array.Sort(files, (file1, file2) => (file1.CreationTime.CompareTo(file2.CreationTime)));
                // Example: four .log files sorted oldest first, resized to 3, so the three oldest
                // are archived and the newest stays in the folder.
                Array.Resize(ref files, numLogs - 1);

                var tempSourceFolderInfo = GetTempFolderInfo();
                var tempFolderPath = tempSourceFolderInfo.FullName;
                CreateTempFolder(tempFolderPath);

                // Moving takes the files out of the log folder, so afterwards only the newest .log
                // remains there.
                MoveFiles(files, tempFolderPath);
                // The archive lands in the watched folder, so its Created event later runs
                // DeleteZipFiles once the lock is free.
                CreateZipFile(tempSourceFolderInfo, GetZipFileName());
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }
        }

        private void CreateFileSystemWatcher()
        {
            logFolderWatcher = fileSystem.FileSystemWatcher.CreateNew();
            logFolderWatcher.Path = logFolder.FullName;
            logFolderWatcher.Created += OnFileCreated;
            logFolderWatcher.EnableRaisingEvents = true;
        }

        private void OnFileCreated(object sender, FileSystemEventArgs e)
        {
            try
            {
                lock (compressLock)
                {
                    string extn = fileSystem.Path.GetExtension(e.FullPath);
                    // string.Equals is ordinal and case-sensitive, so ".LOG" or ".ZIP" skip both
                    // branches and reach only the size check.
                    if (extn.Equals(".log"))
                    {
                        CompressLogs();
                    }
                    else if (extn.Equals(".zip"))
                    {
                        DeleteZipFiles();
                    }
                    // Runs for every created entry, including the TempLogFiles folder and files of
                    // other extensions.
                    LimitLogsFolderSize();
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }
        }

        private IDirectoryInfo GetTempFolderInfo()
        {
            // Always the same subfolder of the log folder, so every compression reuses one path.
            string path = Path.Combine(logFolder.FullName, "TempLogFiles");
            var info = fileSystem.DirectoryInfo.FromDirectoryName(path);
            return info;
        }

        private void MoveFiles(IFileInfo[] files, string destinationDirectoryPath)
        {
            foreach (var file in files)
            {
                var destinationFilePath = Path.Combine(destinationDirectoryPath, file.Name);
                // MoveTo throws if the temp folder already holds a file with that name, which
                // CreateTempFolder prevents by emptying it first.
                file.MoveTo(destinationFilePath);
            }
        }

        private void DeleteZipFiles()
        {
            try
            {
                var zipFileList = logFolder.GetFiles("*.zip");
                int numOflogZipFiles = zipFileList.Length;

                // Example: MaxNumZipFiles 5 and seven archives, compressed_logs.zip counted if
                // present, give a resize to 7 - 5 = 2, so the two oldest are deleted.
                if(numOflogZipFiles <= logSettings.MaxNumZipFiles)
                {
                    return;
                }

                Array.Sort(zipFileList, (file1, file2) => (file1.CreationTime.CompareTo(file2.CreationTime)));
                Array.Resize(ref zipFileList, numOflogZipFiles - logSettings.MaxNumZipFiles);

                foreach (var file in zipFileList)
                {
                    // Path.Combine returns its second argument when that is rooted, so this
                    // deletes file.FullName itself.
                    fileSystem.File.Delete(Path.Combine(logFolder.FullName, file.FullName));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }
        }

        private void CreateZipFile(IDirectoryInfo sourceDirName, string zipFileName)
        {
            try
            {
                // Throws if the zip path already exists or the source folder cannot be read; both
                // cases go to the catch below.
                ZipFile.CreateFromDirectory(sourceDirName.FullName, zipFileName);

                foreach (var file in sourceDirName.GetFiles())
                {
                    file.Delete();
                }

                // Removing the folder means the next CreateTempFolder call creates it fresh.
                sourceDirName.Delete(true);
            }
            catch (Exception ex)
            {
                // This is done for the cases where the Temp folder creation has been corrupted by external factors
                logger.Error(ex, $"Creation of zip failed with {ex.Message}. Moving them to temp folder");
                DateTime dateTime = DateTime.Now;
                // Renaming with an HHmmss_yyyyMMdd suffix frees the TempLogFiles name for the next
                // run while keeping the unzipped files; the size check reads top-level files only,
                // so these folders never count toward it.
                var failedSourceFolderName = sourceDirName.FullName + '_' + dateTime.ToString("HHmmss") + '_' + dateTime.ToString("yyyyMMdd");
                fileSystem.Directory.Move(sourceDirName.FullName, failedSourceFolderName);
            }
        }

        private string GetZipFileName()
        {
            DateTime dateTime = DateTime.Now;
            // Local-time name prefix_HHmmss_yyyyMMdd.zip; two compressions in the same second give
            // the same name.
            return (Path.Combine(logFolder.FullName, logSettings.LogFileNamePrefix + '_' + dateTime.ToString("HHmmss") + '_' + dateTime.ToString("yyyyMMdd") + ".zip"));
        }

        private void CopyFiles(IFileInfo[] files, string destinationDirectoryPath)
        {
            foreach (var file in files)
            {
                var destinationFilePath = Path.Combine(destinationDirectoryPath, file.Name);
                // overwrite false throws on an existing name, so the destination must be emptied
                // beforehand.
                file.CopyTo(destinationFilePath, false);
            }
        }

        private void CreateTempFolder(string destinationDirectoryPath)
        {
            // Only top-level files are removed from an existing folder; subfolders inside it stay.
            if (!fileSystem.Directory.Exists(destinationDirectoryPath))
            {
                fileSystem.Directory.CreateDirectory(destinationDirectoryPath);
            }
            else
            {
                // delete previously copied files copied into this folder
                string[] files = fileSystem.Directory.GetFiles(destinationDirectoryPath);
                foreach (string file in files)
                {
                    fileSystem.File.Delete(file);
                }
            }
        }

        private void DeleteOldestZipFiles(long execessLogsSizeInBytes)
        {
            try
            {
                var zipFileList = logFolder.GetFiles("*.zip");
                Array.Sort(zipFileList, (file1, file2) => (file1.CreationTime.CompareTo(file2.CreationTime)));

                int i = 0;
                long size = 0;
                // Example: excess 5 MB and oldest archives of 3, 3 and 4 MB; the sum reaches 6 MB
                // after two, i is 2 and two files go. With zero excess the loop never runs and
                // nothing is deleted.
                for (; i < zipFileList.Length && size < execessLogsSizeInBytes; ++i)
                {
                    size += zipFileList[i].Length;
                }

                Array.Resize(ref zipFileList, i);
                foreach (var file in zipFileList)
                {
                    fileSystem.File.Delete(Path.Combine(logFolder.FullName, file.FullName));
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, ex.Message);
            }
        }

        private void LimitLogsFolderSize()
        {
            // Top-level files of every extension, so the active .log counts toward the total but
            // subfolders do not.
            var files = fileSystem.Directory.GetFiles(logFolder.FullName);

            // Get the total length of all the files
            long length = 0;
            if (files == null || files.Length == 0)
            {
                return;
            }

            foreach (var file in files)
            {
                length += GetFileLength(file);
            }

            // Also true at exactly the limit, which passes an excess of 0 and so deletes nothing.
            if (length >= maxLogsFolderSizeInBytes)
            {
                DeleteOldestZipFiles(length - maxLogsFolderSizeInBytes);
            }
        }

        private long GetFileLength(string fileName)
        {
            try
            {
                // Length throws for a file that vanished after the listing; returning 0 lets the
                // total be computed anyway.
                return fileSystem.FileInfo.FromFileName(fileName).Length;
            }
            catch (Exception)
            {
                logger.Warn("Unable to determine the length for file " + fileName);
                return 0;
            }
        }
    }
}
