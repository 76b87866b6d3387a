/*
 * Checks whether an installed WebView2 runtime is new enough for the referenced SDK, and manages
 * the folder WebView2 keeps its data in. The data path is the settings provider's local storage
 * root plus a fixed subfolder; it is built and logged on first use and reused afterwards.
 * ClearData deletes that folder recursively when it exists. Both methods log and swallow failures,
 * so IsInstalled answers false on any error and ClearData leaves the folder in place.
 */
using System;
using System.IO.Abstractions;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.WebView2
{
    public class WebView2Service : IWebView2Service
    {
        private static readonly string LogTag = "[WebView2Service]";
        private const string DataFolderName = "WebView2";

        private readonly ISettingsProvider settingsProvider;
        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;
        
        private readonly Lazy<string> dataPathLazy;

        public string DataPath => this.dataPathLazy.Value;

        public WebView2Service(ISettingsProvider settingsProvider, IFileSystem fileSystem, ILogger logger)
        {
            this.settingsProvider = settingsProvider;
            this.fileSystem = fileSystem;
            this.logger = logger;
            // Deferred so the settings provider is not read until DataPath is first needed.
            this.dataPathLazy = new Lazy<string>(this.GetDataPath);
        }
        
        public bool IsInstalled()
        {
            try
            {
                // WV2 runtime may be installed while the loaders are not found because of the complex way of finding them (see CoreWebView2Environment.GetLoaderPath)
                // Let CoreWebView2Environment.GetLoaderPath do its work, but give it a little help by telling it where to search for the WebView2 loader DLLs.
                //
                // We tell it to first look in the application's output directory.
                this.logger.Info($"{LogTag} Setting WebView2 loader dll path to {AppContext.BaseDirectory}");
                CoreWebView2Environment.SetLoaderDllFolderPath(AppContext.BaseDirectory);
                
                // Passing null queries the installed runtime rather than a fixed browser folder;
                // when none is found this throws WebView2RuntimeNotFoundException, which is caught
                // below.
                string installedVersion = CoreWebView2Environment.GetAvailableBrowserVersionString(null);
                var currentVersion = new Version(installedVersion);
                
                var minRequiredCoreWebView2Environment = typeof(CoreWebView2Environment).Assembly.GetName().Version;
                // Only the third version component is compared: the runtime's build number must be
                // at least the build number of the loaded SDK assembly, and major, minor and
                // revision are ignored.
                bool isVersionSufficient = currentVersion.Build >= minRequiredCoreWebView2Environment.Build;
                this.logger.Info($"{LogTag} WebView2 runtime: {currentVersion} - SDK: {minRequiredCoreWebView2Environment} - Sufficient? {isVersionSufficient}");

                return isVersionSufficient;
            }
            catch (WebView2RuntimeNotFoundException)
            {
                this.logger.Info($"{LogTag} WebView2 runtime is not installed.");
                return false;
            }
            catch (Exception e)
            {
                this.logger.Error(e, $"{LogTag} Unexpected error checking if WebView2 runtime is installed.");
                return false;
            }
            
        }

        public void ClearData()
        {
            var directory = this.fileSystem.DirectoryInfo.FromDirectoryName(this.DataPath);
            // A missing folder means there is nothing to clear, so it returns without logging.
            if (!directory.Exists)
            {
                return;
            }

            try
            {
                // Deletes all contents as well; a failure is only logged, so the caller cannot
                // tell whether the folder is gone.
                directory.Delete(true);
            }
            catch (Exception e)
            {
                this.logger.Error(e, $"{LogTag} error in deleting folder");
            }
        }
        
        private string GetDataPath()
        {
            var path = this.fileSystem.Path.Combine(this.settingsProvider.LocalStorageRootDirectoryPath, DataFolderName);
            this.logger.Info($"{LogTag} Using {path} for WebView2 data/cache");
            return path;
        }
    }
}
