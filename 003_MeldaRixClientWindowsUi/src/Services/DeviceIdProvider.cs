/*
 * Holds the device identifier in memory, loading it once in the constructor and saving it only
 * when the value changes. Under XenApp it is kept in a BinaryFormatter file in roaming storage,
 * guarded by RoamingFileLock, while everywhere else it goes through the registry wrapper. In file
 * reads and writes, exceptions that IsOfType matches as serialization, cryptographic or
 * roaming-lock errors are logged as warnings, and any other exception is passed to the reporting
 * service. No exception leaves the class.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Auth;
using MeldaRix.Client.Windows.Cbfs.Extensions;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Settings;
using System.Security.Cryptography;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class DeviceIdProvider : IDeviceIdProvider
    {
        private readonly string LogTag = "[DeviceIdProvider]";
        private const string DefaultDeviceIdFile = "deviceid.cfg";

        private readonly string deviceIdPath;
        private readonly IFileSystem fileSystem;
        private readonly ILogger logger;
        private readonly IAuthRegistryWrapper registryHelper;
        private readonly IReportingService reportingService;
        private string deviceId;
        [PreferredConstructor]
        public DeviceIdProvider(IFileSystem fileSystem, ILogger logger, ISettingsProvider settingsProvider,
            IAuthRegistryWrapper registryHelper, IReportingService reportingService)
            : this(null, fileSystem, logger, settingsProvider, registryHelper, reportingService)
        {
        }

        /// <summary>
        /// A null deviceIdFile selects "deviceid.cfg" under RoamingStorageRootDirectoryPath. The
        /// fields are assigned before Load because loading uses the path, file system, logger and
        /// registry wrapper.
        /// </summary>
        public DeviceIdProvider(string deviceIdFile, IFileSystem fileSystem, ILogger logger, ISettingsProvider settingsProvider,
            IAuthRegistryWrapper registryHelper, IReportingService reportingService)
        {
            string usedDeviceIdFile = deviceIdFile ??
                DefaultDeviceIdFile;
            this.fileSystem = fileSystem;
            this.logger = logger;
            this.registryHelper = registryHelper;
            this.reportingService = reportingService;
            this.deviceIdPath = System.IO.Path.Combine(
                settingsProvider.RoamingStorageRootDirectoryPath,
                usedDeviceIdFile);

            Load();
        }

        public string DeviceId
        {
            get { return deviceId; }
            // Assigning the value already held does nothing, so no registry or file write happens.
            set
            {
                if (deviceId != value)
                {
                    deviceId = value;
                    Save(value);
                }
            }
        }

        private void Save(string deviceId)
        {
            if (RuntimeEnvironment.IsXenApp)
            {
                // SaveToFile writes the field rather than the parameter. The two match because the
                // setter assigns the field first.
                SaveToFile();
            }
            else
            {
                registryHelper.SetDeviceId(deviceId);
            }
        }

        private void Load()
        {
            // The id is null when the file is missing, empty or unreadable. The registry path
            // returns whatever the wrapper reports.
            deviceId = RuntimeEnvironment.IsXenApp ? LoadDeviceIdFileFromPath() : registryHelper.GetDeviceId();
        }

        private void SaveToFile()
        {
            try
            {
                using (RoamingFileLock.Acquire(this.deviceIdPath, this.fileSystem))
                {
                    // FileMode.Create replaces any earlier content, so the file always holds only
                    // the latest id.
                    using (Stream stream = this.fileSystem.File.Open(this.deviceIdPath, FileMode.Create, FileAccess.ReadWrite))
                    {
                        new BinaryFormatter().Serialize(stream, this.deviceId);
                    }
                }
            }
            catch (Exception exception) when (exception.IsOfType<SerializationException>() || exception.IsOfType<CryptographicException>() || exception.IsOfType<RoamingFileLockException>())
            {
                this.logger.Warn(LogTag + " Save - " + exception.GetType().Name + " for device id path " + this.deviceIdPath + ": " + exception.Message);
            }
            catch (Exception exception) 
            {
                this.reportingService.HandledException(exception);
            }
        }

        private string LoadDeviceIdFileFromPath()
        {
            string deviceId = null;
            try
            {
                if (this.fileSystem.File.Exists(this.deviceIdPath))
                {
                    using (RoamingFileLock.Acquire(this.deviceIdPath, this.fileSystem))
                    {
                        using (Stream stream = this.fileSystem.File.Open(deviceIdPath, FileMode.Open, FileAccess.Read))
                        {
                            // An empty file leaves deviceId null instead of failing during
                            // deserialization.
                            if ((stream.Length > 0L))
                            {
                                // With NoTypesBinder set, any record that needs a type to be bound
                                // makes the binder throw a SerializationException. The first catch
                                // logs it as a warning and the method returns null.
                                deviceId = (string)new BinaryFormatter { Binder = new NoTypesBinder() }.Deserialize(stream);
                            }
                        }
                    }
                }
                else
                    this.logger.Info(LogTag + " " + this.deviceIdPath + " does not exist");
            }
            catch (Exception ex) when (ex.IsOfType<SerializationException>() || ex.IsOfType<CryptographicException>() || ex.IsOfType<RoamingFileLockException>())
            {
                this.logger.Warn(LogTag + " LoadDeviceIdFileFromPath - " + ex.GetType().Name + " for device id path " + this.deviceIdPath + ": " + ex.Message);
            }
            catch (Exception exception) 
            {
                this.reportingService.HandledException(exception);
            }
            return deviceId;
        }

        /// <summary>
        /// Rejects every type name it is asked to bind, so only content the formatter reads without
        /// binding a type, such as the serialized string, can be deserialized.
        /// </summary>
        private sealed class NoTypesBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                throw new SerializationException("Unexpected type " + typeName + " in device id file");
            }
        }
    }
}
