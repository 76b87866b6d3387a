/*
 * Supplies logging settings from app config: the log level, file size and count limits, a log
 * folder, and a fixed file name prefix. The folder is resolved and created in the constructor,
 * while the level and the limits are each read once, on first access, through Lazy. Integer limits
 * fall back to their defaults when they are missing or not positive. The level number from 0 to 6
 * is turned into a set of LogLevel flags.
 */
using System;
using System.IO.Abstractions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    public class LogSettingsProvider : ILogSettingsProvider
    {
        private readonly IAppConfigSettingsProvider appConfigSettingsProvider;

        public const string LogLevelKey = "LogLevel";
        public const string MaxFileLogSizeMBKey = "MaxFileLogSizeMB";
        public const string MaxNumZipFilesKey = "MaxNumZipFiles";
        public const string MaxLogFilesKey = "MaxLogFiles";
        public const string LogFolderKey = "LogFolder";

        private readonly Lazy<LogLevel> logLevel;
        private readonly Lazy<int> maxFileLogSizeMB;
        private readonly Lazy<int> maxNumZipFiles;
        private readonly Lazy<int> maxLogFiles;

        public LogSettingsProvider(IAppConfigSettingsProvider appConfigSettingsProvider, ISettingsProvider settings, IFileSystem fileSystem)
        {
            this.appConfigSettingsProvider = appConfigSettingsProvider;
            maxFileLogSizeMB = new Lazy<int>(this.GetMaxFileLogSizeMB);
            maxNumZipFiles = new Lazy<int>(this.GetMaxNumZipFiles);
            maxLogFiles = new Lazy<int>(this.GetMaxLogFiles);
            logLevel = new Lazy<LogLevel>(this.GetLogLevel);

            // Runs eagerly, unlike the other settings, so Path is set, and the folder created if
            // possible, as soon as the provider is constructed.
            SetLogFolder(settings, fileSystem);
        }

        public LogLevel LogLevel => this.logLevel.Value;
        public int MaxFileLogSizeMB => this.maxFileLogSizeMB.Value;
        public int MaxNumZipFiles => this.maxNumZipFiles.Value;
        public int MaxLogFiles => this.maxLogFiles.Value;

        /// <inheritdoc />
        public string Path { get; private set; }

        /// <inheritdoc />
        public string LogFileNamePrefix => "VelvaNo";

        private void SetLogFolder(ISettingsProvider settings, IFileSystem fileSystem)
        {
            var logPath = this.appConfigSettingsProvider.GetValueOrDefault(LogFolderKey, string.Empty);
            // An empty setting means the Logs folder under local storage; otherwise any
            // environment variables in the configured path are expanded first.
            logPath = string.IsNullOrEmpty(logPath) ? System.IO.Path.Combine(settings.LocalStorageRootDirectoryPath, "Logs") : Environment.ExpandEnvironmentVariables(logPath);

            if (!fileSystem.Directory.Exists(logPath))
            {
                try
                {
                    fileSystem.Directory.CreateDirectory(logPath);
                }
                catch
                {
                    // Any failure to create the folder falls back to the local storage root
                    // itself, which is neither checked nor created here.
                    logPath = settings.LocalStorageRootDirectoryPath;
                }
            }

            Path = logPath;
        }

        private int GetMaxFileLogSizeMB()
        {
            // Defaults are 10 MB per file here, 15 zip files and 8 log files below.
            return GetIntValue(MaxFileLogSizeMBKey, 10);
        }

        private int GetMaxNumZipFiles()
        {
            return GetIntValue(MaxNumZipFilesKey, 15);
        }

        private int GetMaxLogFiles()
        {
            return GetIntValue(MaxLogFilesKey, 8);
        }

        private int GetIntValue(string key, int defaultValue)
        {
            var value = this.appConfigSettingsProvider.GetValueOrDefault(key, defaultValue);
            // Zero or a negative number counts as unset: MaxFileLogSizeMB set to 0 yields 10.
            if (value > 0)
            {
                return value;
            }

            return defaultValue;
        }

        private LogLevel GetLogLevel()
        {
            var level = this.appConfigSettingsProvider.GetValueOrDefault(LogLevelKey, 4);

            // Each higher number adds the next less severe level to those of the numbers below it,
            // so 3 gives Warn, Error and Fatal, and 6 adds Trace and Debug on top of Info.
            switch (level)
            {
                case 0:
                    return LogLevel.None;
                case 1:
                    return LogLevel.Fatal;
                case 2:
                    return LogLevel.Error | LogLevel.Fatal;
                case 3:
                    return LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
                case 4:
                    return LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
                case 5:
                    return LogLevel.Debug | LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
                case 6:
                    return LogLevel.Trace | LogLevel.Debug | LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
            }

            // Numbers outside 0 to 6 get the same set as the default level 4.
            return LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
        }
    }
}
