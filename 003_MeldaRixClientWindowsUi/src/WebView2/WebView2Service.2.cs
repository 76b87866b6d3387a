/*
 * Checks through the registry whether the WebView2 runtime is present and manages the folder where
 * WebView2 keeps its data. IsInstalled picks the registry path by process bitness and looks for a
 * version value. DataPath is derived once from the settings' local storage root and cached, and
 * ClearData deletes that folder. The registry, file system and settings are all reached through
 * injected abstractions.
 */
using Microsoft.Win32;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using System;
using System.IO.Abstractions;

namespace MeldaRix.Client.Windows.Ui.WebView2
{
	public class WebView2Service : IWebView2Service
	{
		private const string WebView2Key = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
		private const string WebView2Wow64Key = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
		private const string WebView2VersionKey = "pv";
		private const string DataFolderName = "WebView2";

		private static readonly string LogTag = "[WebView2Service]";

		private readonly IRegistryHelper registryHelper;
		private readonly ISettingsProvider settingsProvider;
		private readonly IFileSystem fileSystem;
		private readonly ILogger logger;
		/// <summary>
		/// Evaluated on the first DataPath access only, so the path is logged once and later
		/// changes to the storage root are not picked up.
		/// </summary>
		private readonly Lazy<string> dataPathLazy;

		public string DataPath => this.dataPathLazy.Value;

		public WebView2Service(
			IRegistryHelper registryHelper,
			ISettingsProvider settingsProvider,
			IFileSystem fileSystem,
			ILogger logger)
		{
			this.registryHelper = registryHelper;
			this.settingsProvider = settingsProvider;
			this.fileSystem = fileSystem;
			this.logger = logger;
			this.dataPathLazy = new Lazy<string>(this.GetDataPath);
		}

		public bool IsInstalled()
		{
			using (var regkey = this.registryHelper.OpenSubKey(Registry.LocalMachine, this.GetWebView2Key()))
			{
				if (regkey == null)
				{
					this.logger.Info(LogTag + " WebView2 registry key not found");
					return false;
				}

				// A key that exists but has no version value, or an empty one, counts as not
				// installed.
				if (this.registryHelper.TryGetValue(regkey, WebView2VersionKey, out var version))
				{
					this.logger.Info($"{LogTag} WebView2 is installed. Version: {version}");
					return !string.IsNullOrEmpty((string)version);
				}

				this.logger.Info(LogTag + " WebView2 registry value not found");
				return false;
			}
		}

		public void ClearData()
		{
			// Attempt to clear the WebView2 cache
			var dataFolderInfo = this.fileSystem.DirectoryInfo.FromDirectoryName(this.DataPath);
			if (!dataFolderInfo.Exists)
			{
				return;
			}

			try
			{
				// Deletes recursively; any failure, such as a locked file, is logged and swallowed
				// so callers carry on.
				dataFolderInfo.Delete(true);
			}
			catch (Exception ex)
			{
				this.logger.Error(ex, LogTag + " error in deleting folder");
			}
		}

		private string GetDataPath()
		{
			var dataFolderName = this.fileSystem.Path.Combine(this.settingsProvider.LocalStorageRootDirectoryPath, DataFolderName);
			this.logger.Info(LogTag + " Using " + dataFolderName + " for WebView2 data/cache");

			return dataFolderName;
		}

		private string GetWebView2Key()
		{
			// A 64-bit process sees the native registry view and must name WOW6432Node itself,
			// while a 32-bit process opens the plain path and Windows redirects it to the same
			// 32-bit view.
			if (Environment.Is64BitProcess)
			{
				return WebView2Wow64Key;
			}
			else
			{
				return WebView2Key;
			}
		}
	}
}
