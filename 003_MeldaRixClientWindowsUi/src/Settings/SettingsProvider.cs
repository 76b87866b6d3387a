/*
 * Keeps the application's settings as a thread-safe dictionary of dynamic values keyed by string.
 * The dictionary is loaded from a binary-serialized file in a per-user roaming folder and saved
 * back to it. Each constructor fills the dictionary at once: one reads a named file, the other
 * reads the default file and, when that yields nothing, migrates values from older settings
 * locations through the injected migrator. The indexer, typed properties, Add and Remove change
 * only memory until Save, except the first AnalyticsId read. Loads and saves both hold a file lock
 * on the settings file, and bad data or a failed lock leaves empty settings and logs a warning.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services.ErrorReporting;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Exceptions;
using System.IO.Abstractions;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    /// <summary>An ISettingsProvider implementation for the Windows UI.</summary>
    public class SettingsProvider : ISettingsProvider
    {
        private const string LogTag = "[SettingsProvider]";

        private const string DefaultSettingsFile = "settings.cfg";
        private const string AnalyticsIdKey = "AnalyticsClientId";

        /// <summary>
        /// Backing field for UISettings, created on first access and reused after that.
        /// </summary>
        private static SettingsProvider uiSettings;

        /// <summary>
        /// Name of the settings file inside each storage folder; the migrating constructor keeps
        /// this default, the other constructor replaces it.
        /// </summary>
        private readonly string settingsFile = DefaultSettingsFile;
        private readonly IDmSettingsMigrator dmSettingsMigrator;
        private readonly IFileSystem fileSystem;
        /// <summary>
        /// Resolved lazily, so constructing the provider needs no logger until a load or save
        /// actually logs a warning.
        /// </summary>
        private readonly Lazy<ILogger> lazyLogger;

        /// <summary>
        /// Live settings; ResetSettings replaces the whole dictionary, every other member changes
        /// it in place.
        /// </summary>
        private ConcurrentDictionary<string, dynamic> settingsConcurrentDictionary;
        /// <summary>
        /// Both folder paths are computed once and then cached by their properties.
        /// </summary>
        private string localStorageRootDirectoryPath;
        private string roamingStorageRootDirectoryPath;

        private ILogger Logger => lazyLogger.Value;

        [SuppressMessage("reliability", "CA2000", Justification = "Simple container.")]
        [PreferredConstructor]
        public SettingsProvider(IDmSettingsMigrator dmSettingsMigrator, IFileSystem fileSystem, Lazy<ILogger> lazyLogger)
        {
            // Fields must be assigned before loading, because the load reads the roaming path
            // through fileSystem and may log through lazyLogger.
            this.dmSettingsMigrator = dmSettingsMigrator;
            this.fileSystem = fileSystem;
            this.lazyLogger = lazyLogger;
            this.settingsConcurrentDictionary = this.LoadDefault();
        }

        public SettingsProvider(string settingsFile, IFileSystem fileSystem, Lazy<ILogger> lazyLogger)
        {
            this.settingsFile = settingsFile;
            this.fileSystem = fileSystem;
            this.lazyLogger = lazyLogger;
            this.settingsConcurrentDictionary = this.Load();
        }

        /// <summary>
        /// Shared provider for UI-only settings in ui_settings.cfg, built on first access with
        /// services taken from the service locator; its logger is fetched only when first used, and
        /// this constructor never migrates older settings.
        /// </summary>
        public static SettingsProvider UISettings => uiSettings ?? (uiSettings = new SettingsProvider(
            "ui_settings.cfg",
            Ioc.ServiceLocator.GetInstance<IFileSystem>(),
            new Lazy<ILogger>(() => Ioc.ServiceLocator.GetInstance<ILogger>())));

        /// <inheritdoc />
        public IEnumerable<string> Keys => this.settingsConcurrentDictionary.Keys;

        /// <inheritdoc/>
        public string LocalStorageRootDirectoryPath
        {
            get
            {
                // The first read resolves the folder under local application data, creating it if
                // needed, and caches its full path.
                return this.localStorageRootDirectoryPath ?? (this.localStorageRootDirectoryPath =
                    this.GetSettingsDirectory(Environment.SpecialFolder.LocalApplicationData).FullName);
            }
        }

        /// <inheritdoc/>
        public string RoamingStorageRootDirectoryPath
        {
            get
            {
                // Loads and saves go through this folder, so the first load is what creates it.
                return this.roamingStorageRootDirectoryPath ?? (this.roamingStorageRootDirectoryPath =
                    this.GetSettingsDirectory(Environment.SpecialFolder.ApplicationData).FullName);
            }
        }

        /// <inheritdoc />
        public dynamic this[string key]
        {
            get
            {
                // Throws KeyNotFoundException for a missing key; the typed properties below use
                // TryGetValue instead, so a missing key gives null or false.
                return this.settingsConcurrentDictionary[key];
            }

            set
            {
                this.settingsConcurrentDictionary[key] = value;
            }
        }

        /// <inheritdoc />
        public string WorkspaceCustomerId
        {
            get
            {
                // The return value is ignored: an absent key leaves the out value null.
                this.TryGetValue<string>("WorkspaceCustomerId", out var workspaceCustomerId);
                return workspaceCustomerId;
            }

            set
            {
                this["WorkspaceCustomerId"] = value;
            }
        }

        /// <inheritdoc />
        public string SentryUserId
        {
            get
            {
                this.TryGetValue<string>("SentryUserId", out var sentryUserId);
                return sentryUserId;
            }

            set
            {
                this["SentryUserId"] = value;
            }
        }

        /// <inheritdoc />
        public string WorkspaceUsername
        {
            get
            {
                this.TryGetValue<string>("WorkspaceUsername", out var workspaceUsername);
                return workspaceUsername;
            }

            set
            {
                this["WorkspaceUsername"] = value;
            }
        }

        /// <inheritdoc />
        public bool BetaFeaturesEnabledByUser
        {
            get
            {
                // An absent key yields default(bool), so these flags read as off until they are
                // set.
                this.TryGetValue("BetaFeaturesEnabledByUser", out bool enabled);
                return enabled;
            }

            set
            {
                this["BetaFeaturesEnabledByUser"] = value;
            }
        }

        /// <inheritdoc />
        public bool BetaFeaturesEnabledByAdmin
        {
            get
            {
                this.TryGetValue("BetaFeaturesEnabledByAdmin", out bool enabled);
                return enabled;
            }

            set
            {
                this["BetaFeaturesEnabledByAdmin"] = value;
            }
        }

        public bool OfflineBetaBannerDismissed
        {
            get
            {
                this.TryGetValue("OfflineBetaBannerDismissed", out bool enabled);
                return enabled;
            }

            set
            {
                this["OfflineBetaBannerDismissed"] = value;
            }
        }

        /// <inheritdoc />
        public string AnalyticsId
        {
            get
            {
                return this.GetAnalyticsId();
            }
        }

        /// <inheritdoc />
        public bool TryGetValue<T>(string key, out T value)
        {
            // Uses the object overload, since dynamic values are stored as object.
            if (this.settingsConcurrentDictionary.TryGetValue(key, out object dynamicValue))
            {
                // Unboxing cast: the stored value must really be a T, so a stored int read as long
                // throws InvalidCastException.
                value = (T)dynamicValue;
                return true;
            }

            value = default;
            return false;
        }

        /// <inheritdoc />
        public void Add<T>(string key, T value)
        {
            // Insert and update both store the new value, so this acts like the indexer setter.
            this.settingsConcurrentDictionary.AddOrUpdate(key, value, (k, v) => value);
        }

        /// <inheritdoc />
        public bool Remove(string key)
        {
            // Returns false when the key was absent; the removed value is discarded.
            return this.settingsConcurrentDictionary.TryRemove(key, out var outValue);
        }

        /// <inheritdoc />
        public void Save()
        {
            try
            {
                RoamingFileLock roamingFileLock = null;
                var serializer = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // The path is cached, so the folder is checked again here in case it was removed
                // after the first access.
                if (!this.fileSystem.Directory.Exists(this.RoamingStorageRootDirectoryPath))
                {
                    this.fileSystem.Directory.CreateDirectory(this.RoamingStorageRootDirectoryPath);
                }

                var filePath = Path.Combine(this.RoamingStorageRootDirectoryPath, this.settingsFile);

                try
                {
                    // The lock is taken before the file is opened and released in finally, after
                    // the using scope has already closed the stream.
                    roamingFileLock = RoamingFileLock.Acquire(filePath, this.fileSystem);

                    using var file = this.GetSettingsFile(filePath);
                    // Copies to a plain Dictionary because the loader casts the deserialized
                    // object back to Dictionary<string, dynamic>, which is the type the binder
                    // accepts.
                    serializer.Serialize(file, this.settingsConcurrentDictionary.ToDictionary(kvp => kvp.Key, kvp => kvp.Value));
                }
                finally
                {
                    roamingFileLock?.Dispose();
                }
            }
            catch (Exception e) when (e is System.Runtime.Serialization.SerializationException
                || e is System.Security.Cryptography.CryptographicException
                || e is RoamingFileLockException)
            {
                this.Logger.Warn($"{LogTag} Save - {e.GetType()} for settings file {this.settingsFile}: {e.Message}");
            }
        }

        public void ResetSettings()
        {
            // Swaps in a new empty dictionary rather than clearing the old one, then writes the
            // empty set to disk at once.
            this.settingsConcurrentDictionary = new ConcurrentDictionary<string, dynamic>();
            this.Save();
        }

        private IDirectoryInfo GetSettingsDirectory(Environment.SpecialFolder specialFolderRoot)
        {
            // Builds a fixed two-level subfolder under the given special folder.
            var settingsDirectoryPath =
                Path.Combine(Environment.GetFolderPath(specialFolderRoot), "Obrotro", "VelvaNo");

            var directoryInfo = this.fileSystem.DirectoryInfo.FromDirectoryName(settingsDirectoryPath);
            if (directoryInfo.Exists)
            {
                return directoryInfo;
            }

            // Created on demand, so callers always receive a folder that exists.
            directoryInfo.Create();
            return directoryInfo;
        }

        private ConcurrentDictionary<string, dynamic> LoadSettingsFileFromPath(string path)
        {
            ConcurrentDictionary<string, dynamic> settingsConcurrentDictionaryValue;
            try
            {
                // The binder limits which types the file may contain; any other type throws
                // SerializationException, which is caught below.
                var serializer = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new SettingsBinder() };
                var filePath = Path.Combine(path, this.settingsFile);
                RoamingFileLock roamingFileLock = null;

                try
                {
                    roamingFileLock = RoamingFileLock.Acquire(filePath, this.fileSystem);

                    // OpenOrCreate creates a missing file empty, and the length check turns that
                    // into empty settings instead of a deserialization error.
                    using var file = this.GetSettingsFile(filePath);

                    if (file.Length == 0L)
                    {
                        settingsConcurrentDictionaryValue = new ConcurrentDictionary<string, dynamic>();
                    }
                    else
                    {
                        // The cast expects the file to hold exactly the dictionary that Save
                        // writes.
                        settingsConcurrentDictionaryValue = new ConcurrentDictionary<string, dynamic>(
                        (Dictionary<string, dynamic>)serializer.Deserialize(file));
                    }
                }
                finally
                {
                    roamingFileLock?.Dispose();
                }
            }
            catch (Exception e) when (e is System.Runtime.Serialization.SerializationException
                || e is System.Security.Cryptography.CryptographicException
                || e is RoamingFileLockException)
            {
                // Corrupt data, a disallowed type or a failed lock all yield empty settings, so
                // construction does not fail for these reasons.
                settingsConcurrentDictionaryValue = new ConcurrentDictionary<string, dynamic>();
                this.Logger.Warn($"{LogTag} LoadSettingsFileFromPath - {e.GetType()} for settings file {this.settingsFile}: {e.Message}");
            }

            return settingsConcurrentDictionaryValue;
        }

        private ConcurrentDictionary<string, dynamic> LoadDefault()
        {
            // Load never returns null; an empty result means a new, empty or unreadable file.
            var settings = this.Load();

            // Only migrate if the CF settings file path is new
            if (settings.IsEmpty)
            {
                // Pass in CF settings to prevent overwriting new settings with old
                this.MigrateDmSettings(settings);
            }

            return settings;
        }

        private ConcurrentDictionary<string, dynamic> Load()
        {
            return this.LoadSettingsFileFromPath(this.RoamingStorageRootDirectoryPath);
        }

        private Stream GetSettingsFile(string filePath)
        {
            return this.fileSystem.FileInfo.FromFileName(filePath).Open(FileMode.OpenOrCreate, FileAccess.ReadWrite);
        }

        private void MigrateDmSettings(IDictionary<string, dynamic> cfWinSettings)
        {
            /* For DM 4.1.0, the DM settings path was changed to offloaded uninatl guids.
             * Search these paths first as well as the currently selected path. */
            foreach (var settingsFilePath in this.dmSettingsMigrator.SettingsFilePaths)
            {
                try
                {
                    // Paths without the file are skipped, and checking first stops the loader's
                    // OpenOrCreate from creating an empty file in an old location.
                    if (!this.fileSystem.File.Exists(Path.Combine(settingsFilePath, this.settingsFile)))
                    {
                        continue;
                    }

                    // The loader handles bad data itself by returning an empty dictionary, so a
                    // corrupt file still reaches Migrate and ends the loop.
                    var dmSettings = this.LoadSettingsFileFromPath(settingsFilePath);
                    this.dmSettingsMigrator.Migrate(dmSettings, cfWinSettings);
                }
                catch
                {
                    // Any other failure moves on to the next candidate path.
                    continue;
                }

                // Only the first path that loads is migrated.
                break;
            }

            // Runs whether or not any path was migrated.
            this.dmSettingsMigrator.DeleteDmSettingsDirectories();
        }

        private string GetAnalyticsId()
        {
            // The first call finds no AnalyticsClientId, generates a GUID, stores it and saves it;
            // later calls, and later runs once it is saved, return that same GUID.
            if (this.TryGetValue<string>(AnalyticsIdKey, out var analyticsId))
            {
                return analyticsId;
            }

            analyticsId = Guid.NewGuid().ToString();
            this.Add(AnalyticsIdKey, analyticsId);
            this.Save();
            return analyticsId;
        }

        /// <summary>
        /// Lets a settings file hold only the settings dictionary and the kinds of value kept in it
        /// (numbers, flags, text, dates, versions and enums); any other type fails the load.
        /// </summary>
        private sealed class SettingsBinder : System.Runtime.Serialization.SerializationBinder
        {
            /// <summary>
            /// A dictionary's serialized form includes its comparer, so the runtime type of the
            /// default string comparer must be allowed.
            /// </summary>
            private static readonly Type[] SettingsTypes =
            {
                typeof(Dictionary<string, object>),
                typeof(KeyValuePair<string, object>),
                EqualityComparer<string>.Default.GetType(),
                typeof(string),
                typeof(DateTime),
                typeof(Version),
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Resolves the type by its assembly-qualified name; a name that cannot be resolved
                // gives null and is rejected.
                var type = Type.GetType($"{typeName}, {assemblyName}");
                // Primitives such as int, bool and double pass, as do all enums and the listed
                // types.
                if (type != null && (type.IsPrimitive || type.IsEnum || SettingsTypes.Contains(type)))
                {
                    return type;
                }

                throw new System.Runtime.Serialization.SerializationException($"{typeName} is not a settings value");
            }
        }
    }
}
