using System;
using System.IO.Abstractions;
using System.Text;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Helpers;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class PathLengthUtils : IPathLengthUtils
    {
        // Max path length of files and folders. This is a fixed length that can only be increased
        // on newer versions of OS and on a per application basis.
        private const int LegacyMaxPath = 248;

        // KB for testing path length for some newer versions of OS. This value must be
        // at least 2 less KB than the system's maximum
        private const int MaxCheckLength = 31;

        // To be safe, subtract a couple characters for the '/'
        // and the terminator on the directory.
        private const int FolderAdjustment = 12;

        // Max length of a component name
        private const int MaxComponentNameLength = 255;

        public int MaxFolderLength { get; private set; }

        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;
        private readonly string tempDir;
        private readonly char[] directorySeparator;

        public PathLengthUtils(IFileSystem fileSystem, ILogger logger)
        {
            this.fileSystem = fileSystem;
            this.logger = logger;
            this.directorySeparator = new[] { fileSystem.Path.DirectorySeparatorChar };

            this.tempDir = fileSystem.Path.GetTempPath();
            // Trimmed so GetBasePath can skip exactly one separator after tempDir.
            if (this.tempDir.EndsWith($"{fileSystem.Path.DirectorySeparatorChar}"))
            {
                this.tempDir = this.tempDir.TrimEnd(this.directorySeparator);
            }

            // Creates and deletes real directories under the temp folder during construction.
            PopulateWinMaxFolderLength();
        }

        /// <summary>
        /// Empty input throws. A last component of 255 characters or more also counts as too long.
        /// </summary>
        public bool IsDirectoryPathTooLong(string fullDirPath)
        {
            if (string.IsNullOrEmpty(fullDirPath))
            {
                throw new ArgumentException(nameof(fullDirPath));
            }

            // Leave an extra character for when adding a file to this directory
            if (fullDirPath.Length >= this.MaxFolderLength)
            {
                return true;
            }

            var folder = fileSystem.Path.GetFileName(fullDirPath);
            return folder?.Length >= MaxComponentNameLength;
        }

        public bool IsFilePathTooLong(string fullFilePath)
        {
            if (string.IsNullOrEmpty(fullFilePath))
            {
                throw new ArgumentException(nameof(fullFilePath));
            }

            // Files get FolderAdjustment extra: with the legacy 248 limit, paths of 260 characters
            // or more are too long.
            if (fullFilePath.Length >= this.MaxFolderLength + FolderAdjustment) // We need at least one character to add a file
            {
                return true;
            }

            var folder = fileSystem.Path.GetFileName(fullFilePath);
            return folder?.Length >= MaxComponentNameLength;
        }

        private void PopulateWinMaxFolderLength()
        {
            // With a 1024-byte KB this is 31744 - 12 = 31732. If a directory that long cannot be
            // created, 248 is used instead.
            var maxCheck = (int)Bytes.FromKB(MaxCheckLength) - FolderAdjustment; // Max folder size, from Windows 10.
            var result = VerifyLength(maxCheck);
            this.MaxFolderLength = result ? maxCheck : LegacyMaxPath;
            this.logger.Trace($"GetWinMaxFolderLength: Maximum directory length is {this.MaxFolderLength}");
        }

        private bool VerifyLength(int length)
        {
            var path = GenerateDirectoryPath(length);
            var result = CreateDirectory(path);
            if (result)
            {
                // Cleanup, just delete the directory we added.
                CleanupDirectory(GetBasePath(path));
            }

            return result;
        }

        /// <summary>
        /// Returns the first folder under tempDir, e.g. tempDir\aaa\bbb gives tempDir\aaa, so one
        /// recursive delete removes the whole probe chain.
        /// </summary>
        private string GetBasePath(string path)
        {
            var builder = new StringBuilder(this.tempDir);
            builder.Append(fileSystem.Path.DirectorySeparatorChar);
            var bits = path.Substring(this.tempDir.Length + 1).Split(this.directorySeparator, StringSplitOptions.RemoveEmptyEntries);
            builder.Append(bits[0]);

            return builder.ToString();
        }

        /// <summary>
        /// Builds tempDir plus segments of 248 'a's, each under the 255 component limit. Separators
        /// are not counted: a tempDir of 20 and a length of 600 give segments of 248, 248 and 84, a
        /// 603-character path. Returns null when tempDir alone reaches length.
        /// </summary>
        private string GenerateDirectoryPath(int length)
        {
            var remainingLength = length - this.tempDir.Length;
            if (remainingLength <= 0)
            {
                return null;
            }

            var builder = new StringBuilder(this.tempDir);
            const char LETTERTOFILL = 'a';
            // Add a subfolder that is full length.
            while (remainingLength > LegacyMaxPath)
            {
                builder.Append(fileSystem.Path.DirectorySeparatorChar);
                builder.Append(LETTERTOFILL, LegacyMaxPath);
                remainingLength -= LegacyMaxPath;
            }

            // And filler folder to make the remainder
            if (remainingLength > 0)
            {
                builder.Append(fileSystem.Path.DirectorySeparatorChar);
                builder.Append(LETTERTOFILL, remainingLength);
            }

            return builder.ToString();
        }

        private bool CreateDirectory(string path)
        {
            try
            {
                fileSystem.Directory.CreateDirectory(path);
                return true;
            }
            catch (Exception exception)
            {
                this.logger.Trace("CreateDirectory " + path + ": Exception: " + exception.Message);
            }

            return false;
        }

        private void CleanupDirectory(string path)
        {
            try
            {
                fileSystem.Directory.Delete(path, true);
            }
            catch (Exception exception)
            {
                this.logger.Trace("CleanupDirectory " + path + ": Exception: " + exception.Message);
            }
        }
    }
}
