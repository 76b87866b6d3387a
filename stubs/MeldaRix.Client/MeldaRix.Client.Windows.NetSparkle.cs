// Stand-in for the product's updater: MeldaRix.Client.Windows.NetSparkle.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.NetSparkle
{
    public class NetSparkleConfiguration
    {
        public NetSparkleConfiguration(string appCastUrl)
        {
            AppCastUrl = appCastUrl;
        }

        public string AppCastUrl { get; }

        public Version CanaryMaxVersion { get; set; }

        public bool RestartAppAfterUpdate { get; set; }

        public bool RequireDsaSignatureCheck { get; set; }

        public string DsaPublicKeyPath { get; set; }

        public string InstallerMsiCommandLineArgs { get; set; }

        public string InstallerDirectory { get; set; }

        public string InstallerExeCommandLineArgs { get; set; }

        public bool EnableSilentMode { get; set; }

        public IWebProxy WebProxy { get; set; }

        public string DotNetVersion { get; set; }
    }

    public class NetSparkleAppCastItem
    {
        public string AppVersionInstalled { get; set; }

        public string Version { get; set; }

        public string ReleaseNotesLink { get; set; }
    }

    public class NetSparkleLoggingEventArgs : EventArgs
    {
        public NetSparkleLoggingEventArgs(NetSparkleLogging.LogLevel level, string message, Exception exception)
        {
            Level = level;
            Message = message;
            Exception = exception;
        }

        public NetSparkleLogging.LogLevel Level { get; }

        public string Message { get; }

        public Exception Exception { get; }
    }

    public static class NetSparkleLogging
    {
        public enum LogLevel
        {
            Trace,
            Debug,
            Info,
            Warn,
            Error,
            Fatal
        }

        public static event EventHandler<NetSparkleLoggingEventArgs> LogEvent;

        internal static void Log(LogLevel level, string message, Exception exception = null)
        {
            LogEvent?.Invoke(null, new NetSparkleLoggingEventArgs(level, message, exception));
        }
    }

    /// <summary>
    /// Reads no app cast and downloads nothing: no update is ever found, and a download fails.
    /// </summary>
    public class NetSparkle : IDisposable
    {
        private readonly NetSparkleConfiguration configuration;
        private bool looping;

        public NetSparkle(NetSparkleConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public event EventHandler<UpdateAvailableEventArgs> UpdateAvailableEvent;

        public event EventHandler<ProgressChangedEventArgs> DownloadProgressChangedEvent;

        public event EventHandler<DownloadCompletedEventArgs> DownloadCompletedEvent;

        public bool AlreadyDisposed { get; private set; }

        public void SetCanaryMaxVersion(Version version)
        {
            configuration.CanaryMaxVersion = version;
        }

        /// <summary>
        /// The check loop reads no app cast here, so it never finds an update.
        /// </summary>
        public void StartLoop(bool startImmediately, TimeSpan frequency)
        {
            ThrowIfDisposed();
            looping = true;
            NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Debug, $"Update loop started every {frequency}; no app cast is read from {configuration.AppCastUrl}");
        }

        public void StopLoop()
        {
            if (looping)
            {
                looping = false;
                NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Debug, "Update loop stopped");
            }
        }

        /// <summary>
        /// Nothing is downloaded here, so the download reports failure.
        /// </summary>
        public void DownloadInstaller(NetSparkleAppCastItem item)
        {
            ThrowIfDisposed();
            var exception = new WebException($"No installer can be downloaded for version {item?.Version}");
            NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Error, exception.Message, exception);
            DownloadCompletedEvent?.Invoke(this, new DownloadCompletedEventArgs(false, null, exception));
        }

        /// <summary>
        /// Starts the installer with the arguments configured for its kind.
        /// </summary>
        public void InstallNewVersion(string installerPath)
        {
            var isMsi = string.Equals(Path.GetExtension(installerPath), ".msi", StringComparison.OrdinalIgnoreCase);
            var startInfo = isMsi
                ? new ProcessStartInfo("msiexec.exe", $"/i \"{installerPath}\" {configuration.InstallerMsiCommandLineArgs}")
                : new ProcessStartInfo(installerPath, configuration.InstallerExeCommandLineArgs ?? string.Empty);
            startInfo.UseShellExecute = false;
            NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Info, $"Starting installer {installerPath}");
            Process.Start(startInfo);
        }

        public void Dispose()
        {
            StopLoop();
            AlreadyDisposed = true;
        }

        private void ThrowIfDisposed()
        {
            if (AlreadyDisposed)
            {
                throw new ObjectDisposedException(nameof(NetSparkle));
            }
        }
    }
}
