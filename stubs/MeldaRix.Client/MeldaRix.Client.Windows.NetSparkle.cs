// Stand-in for the product's updater: MeldaRix.Client.Windows.NetSparkle.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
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

        public string DownloadLink { get; set; }

        public string DSASignature { get; set; }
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
    /// Reads the app cast at AppCastUrl (Sparkle's RSS: each item's enclosure carries its
    /// version, installer link and DSA signature) and offers the newest item above the installed
    /// version and not above the canary ceiling; the installer it downloads must carry a signature
    /// the public key verifies while the check is required.
    /// </summary>
    public class NetSparkle : IDisposable
    {
        private static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private readonly NetSparkleConfiguration configuration;
        private Timer loop;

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
        /// Checks the app cast every frequency, the first time at once when asked to.
        /// </summary>
        public void StartLoop(bool startImmediately, TimeSpan frequency)
        {
            ThrowIfDisposed();
            loop?.Dispose();
            loop = new Timer(_ => CheckForUpdate(), null, startImmediately ? TimeSpan.Zero : frequency, frequency);
            NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Debug, $"Update loop started every {frequency} on {configuration.AppCastUrl}");
        }

        public void StopLoop()
        {
            if (loop != null)
            {
                loop.Dispose();
                loop = null;
                NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Debug, "Update loop stopped");
            }
        }

        /// <summary>
        /// Fetches the item's installer into InstallerDirectory in the background and reports it;
        /// one whose signature is not verified while the check is required is deleted and
        /// reported as a failure.
        /// </summary>
        public void DownloadInstaller(NetSparkleAppCastItem item)
        {
            ThrowIfDisposed();
            var link = new Uri(item.DownloadLink);
            var installerPath = Path.Combine(configuration.InstallerDirectory, Path.GetFileName(link.LocalPath));
            Task.Run(async () =>
            {
                try
                {
                    using (var client = new WebClient { Proxy = configuration.WebProxy })
                    {
                        client.DownloadProgressChanged += (sender, args) => DownloadProgressChangedEvent?.Invoke(this, args);
                        await client.DownloadFileTaskAsync(link, installerPath);
                    }

                    if (configuration.RequireDsaSignatureCheck && !IsSignatureVerified(installerPath, item.DSASignature))
                    {
                        File.Delete(installerPath);
                        throw new CryptographicException($"The signature of the installer for version {item.Version} can't be verified against {configuration.DsaPublicKeyPath}");
                    }

                    DownloadCompletedEvent?.Invoke(this, new DownloadCompletedEventArgs(true, installerPath));
                }
                catch (Exception exception)
                {
                    NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Error, exception.Message, exception);
                    DownloadCompletedEvent?.Invoke(this, new DownloadCompletedEventArgs(false, null, exception));
                }
            });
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

        private void CheckForUpdate()
        {
            try
            {
                var item = FindUpdate();
                NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Info, item == null ? "No update available" : $"Update available: {item.Version}");
                if (item != null)
                {
                    UpdateAvailableEvent?.Invoke(this, new UpdateAvailableEventArgs(item));
                }
            }
            catch (Exception exception)
            {
                NetSparkleLogging.Log(NetSparkleLogging.LogLevel.Error, $"Update check of {configuration.AppCastUrl} failed", exception);
            }
        }

        private NetSparkleAppCastItem FindUpdate()
        {
            var installed = (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version;
            string appCast;
            using (var client = new WebClient { Proxy = configuration.WebProxy })
            {
                appCast = client.DownloadString(configuration.AppCastUrl);
            }

            return XDocument.Parse(appCast).Descendants("item")
                .Select(item => new NetSparkleAppCastItem
                {
                    AppVersionInstalled = installed.ToString(),
                    Version = (string)item.Element("enclosure")?.Attribute(Sparkle + "version"),
                    ReleaseNotesLink = (string)item.Element(Sparkle + "releaseNotesLink"),
                    DownloadLink = (string)item.Element("enclosure")?.Attribute("url"),
                    DSASignature = (string)item.Element("enclosure")?.Attribute(Sparkle + "dsaSignature")
                })
                .Where(item => Version.TryParse(item.Version, out var version) && version > installed
                    && (configuration.CanaryMaxVersion == null || version <= configuration.CanaryMaxVersion))
                .OrderByDescending(item => Version.Parse(item.Version))
                .FirstOrDefault();
        }

        /// <summary>
        /// The public key is the app's resource of that name, in the XML form DSA keys are saved in.
        /// </summary>
        private bool IsSignatureVerified(string installerPath, string signature)
        {
            using (var key = Assembly.GetEntryAssembly()?.GetManifestResourceStream(configuration.DsaPublicKeyPath))
            {
                if (key == null || string.IsNullOrEmpty(signature))
                {
                    return false;
                }

                using (var reader = new StreamReader(key))
                using (var dsa = new DSACryptoServiceProvider())
                {
                    dsa.FromXmlString(reader.ReadToEnd());
                    return dsa.VerifyData(File.ReadAllBytes(installerPath), Convert.FromBase64String(signature));
                }
            }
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
