/*
 * Works out how long a directory or file path may be on this machine by trying to create a deep
 * test directory under the temp folder at construction, then judges given paths against that
 * limit. The constructor trims the temp path and calls PopulateWinMaxFolderLength. That method
 * runs VerifyLength, which builds a path with GenerateDirectoryPath, creates it, and if creation
 * works removes the top folder found by GetBasePath. Building an instance therefore touches the
 * real file system. If creation fails, the limit falls back to 248.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Util;
using System;
using System.IO;
using System.IO.Abstractions;
using System.Text;

namespace MeldaRix.Client.Windows.Ui.Helpers {
    public class PathLengthUtils : IPathLengthUtils {
        /// <summary>
        /// Fallback directory length, and also the longest single segment GenerateDirectoryPath
        /// writes.
        /// </summary>
        private const int LegacyMaxPath = 248;
        private const int MaxCheckLength = 31;
        /// <summary>
        /// Taken off the probed length, and added back as extra room for file paths over directory
        /// paths.
        /// </summary>
        private const int FolderAdjustment = 12;
        private const int MaxComponentNameLength = 255;

        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;
        private readonly string tempDir;
        private readonly char[] directorySeparator;

        /// <summary>
        /// Set once in the constructor; it is either the probed length or LegacyMaxPath.
        /// </summary>
        public int MaxFolderLength { get; private set; }

        public PathLengthUtils(IFileSystem fileSystem, ILogger logger)
        {
            this.fileSystem = fileSystem;
            this.logger = logger;
            this.directorySeparator = new [] { fileSystem.Path.DirectorySeparatorChar };

            tempDir = fileSystem.Path.GetTempPath();
            // A trailing separator is removed so appended segments don't double it, and so
            // GetBasePath can skip exactly one separator after tempDir.
            if (tempDir.EndsWith($"{fileSystem.Path.DirectorySeparatorChar}")) {
                tempDir = tempDir.TrimEnd(directorySeparator);
            }
            PopulateWinMaxFolderLength();
        }

        /// <summary>
        /// A path is too long when it has at least MaxFolderLength characters, or when its last
        /// component has 255 or more. Null or empty input throws.
        /// </summary>
        public bool IsDirectoryPathTooLong(string fullDirPath) {
            if (string.IsNullOrEmpty(fullDirPath)) {
                throw new ArgumentException(nameof(fullDirPath));
            }

            if (fullDirPath.Length >= MaxFolderLength) {
                return true;
            }

            return fileSystem.Path.GetFileName(fullDirPath)?.Length >= MaxComponentNameLength;
        }

        public bool IsFilePathTooLong(string fullFilePath)
        {
            if (string.IsNullOrEmpty(fullFilePath))
            {
                throw new ArgumentException(nameof(fullFilePath));
            }

            // Files get FolderAdjustment more characters than directories: with a limit of 248, a
            // 259-character file path passes and a 260-character one fails.
            if (fullFilePath.Length >= MaxFolderLength + FolderAdjustment)
            {
                return true;
            }

            return fileSystem.Path.GetFileName(fullFilePath)?.Length >= MaxComponentNameLength;
        }

        private void PopulateWinMaxFolderLength() {
            // The candidate is Bytes.FromKB(MaxCheckLength) minus FolderAdjustment; it is kept
            // only if a directory of that length can really be made.
            var length = (int) Bytes.FromKB(MaxCheckLength) - FolderAdjustment;
            var verified = VerifyLength(length);
            MaxFolderLength = verified ? length : LegacyMaxPath;
            logger.Trace($"GetWinMaxFolderLength: Maximum directory length is {MaxFolderLength}");
        }

        /// <summary>
        /// Cleanup runs only after a successful create, and removes the whole generated tree from
        /// its first folder down.
        /// </summary>
        private bool VerifyLength(int length) {
            var path = GenerateDirectoryPath(length);
            var result = CreateDirectory(path);
            if (result) {
                CleanupDirectory(GetBasePath(path));
            }
            return result;
        }

        /// <summary>
        /// Drops tempDir and its separator and keeps the first generated component. For example,
        /// with tempDir C:\Temp, C:\Temp\aaa\aa becomes C:\Temp\aaa.
        /// </summary>
        private string GetBasePath(string path) {
            var basePath = new StringBuilder(tempDir);
            basePath.Append(fileSystem.Path.DirectorySeparatorChar);
            var components = path.Substring(tempDir.Length + 1).Split(directorySeparator, StringSplitOptions.RemoveEmptyEntries);
            basePath.Append(components[0]);
            return basePath.ToString();
        }

        /// <summary>
        /// Fills the length left after tempDir with segments of at most 248 'a' characters, each
        /// after a separator. With a 20-character tempDir and length 600, 580 remain, giving
        /// segments of 248, 248 and 84. Returns null when tempDir alone already reaches the length.
        /// </summary>
        private string GenerateDirectoryPath(int length) {
            var remaining = length - tempDir.Length;
            if (remaining <= 0) {
                return null;
            }
            var sb = new StringBuilder(tempDir);

            var c = 'a';
            while (remaining > LegacyMaxPath) {
                sb.Append(fileSystem.Path.DirectorySeparatorChar);
                sb.Append(c, LegacyMaxPath);
                remaining -= LegacyMaxPath;
            }
            if (remaining > 0) {
                sb.Append(fileSystem.Path.DirectorySeparatorChar);
                sb.Append(c, remaining);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Any exception counts as "this length is not supported" and is only traced.
        /// </summary>
        private bool CreateDirectory(string path) {
            try {
                fileSystem.Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception e) {
                logger.Trace("CreateDirectory " + path + ": Exception: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the whole tree; failures are only traced, so a leftover folder does not stop
        /// startup.
        /// </summary>
        private void CleanupDirectory(string path) {
            try {
                fileSystem.Directory.Delete(path, true);
            }
            catch (Exception e) {
                logger.Trace("CleanupDirectory " + path + ": Exception: " + e.Message);
            }
        }
    }

}
