using Microsoft.Win32;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using System;
using System.Linq;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// This interface is to wrap the Registry operations used for the user update preferences
    /// </summary>
    public interface IUpdateServiceRegistryWrapper
    {
        bool IsDsaSignatureCheckDisabled();
        string GetAppCastUrl();
        Version GetMaxCanaryVersion();
    }

    /// <summary>
    /// Implementation of IUpdateServiceRegistryWrapper interface which internally uses the Windows Registry to manage update preferences.
    /// </summary>
    public class UpdateServiceRegistryWrapper : IUpdateServiceRegistryWrapper
    {
        private readonly string LogTag = "[UpdateServiceRegistryWrapper]";
        private const string AppCastUrlRegistryValueName = "AppCastUrl";
        private const string MaxCanaryVersionRegistryValueName = "MaxCanaryVersion";
        private const string DisableDsaSignatureCheckRegistryValueName = "DisableRequireDSASignature";

        private readonly IRegistryHelper registryHelper;
        private readonly AppConfig appConfig;

        public UpdateServiceRegistryWrapper(IRegistryHelper registryHelper, AppConfig appConfig)
        {
            this.registryHelper = registryHelper;
            this.appConfig = appConfig;
        }

        /// <summary>
        /// Gets the App Cast URL
        /// </summary>
        public string GetAppCastUrl()
        {
            // Opening the root key creates HKCU\SOFTWARE\Obrotro\<sub key> if it is missing, so
            // even a read has this side effect.
            using (var registryKey = GetAppRootKey(appConfig.RegistrySubKeyName))
            {
                registryHelper.TryGetValue(registryKey, AppCastUrlRegistryValueName, out string appcastUrl);
                return appcastUrl;
            }
        }

        /// <summary>
        /// Gets the maxversion configured for Canary channel
        /// </summary>
        public Version GetMaxCanaryVersion()
        {
            using (var registryKey = GetAppRootKey(appConfig.RegistrySubKeyName))
            {
                // The result is null when the value is missing or does not parse; for example,
                // "abc" gives null and "2.5.1" gives 2.5.1.
                if (registryHelper.TryGetValue(registryKey, MaxCanaryVersionRegistryValueName, out string maxVersion) && Version.TryParse(maxVersion, out Version maxCanaryVersion) )
                {
                    return maxCanaryVersion;
                }
                return null;
            }
        }

        /// <summary>
        /// Is DSA signature check disabled? DSA signature check will be enabled by default.
        /// </summary>
        public bool IsDsaSignatureCheckDisabled()
        {
            using (var registryKey = GetAppRootKey(appConfig.RegistrySubKeyName))
            {
                // Unlike the other getters, this one throws when the root key is unavailable.
                if (registryKey is null)
                {
                    throw new Exception("Unable to get App's root key from Registry.");
                }
                if (registryHelper.TryGetValue(registryKey, DisableDsaSignatureCheckRegistryValueName, out object isDsaCheckDisabled))
                {
                    // Only a value of exactly 1 disables the check, whether stored as a DWORD 1 or
                    // as the string "1".
                    int dwordValue = 0;
                    var registryValueKind = registryHelper.GetValueKind(registryKey, DisableDsaSignatureCheckRegistryValueName);
                    if (registryValueKind == RegistryValueKind.DWord)
                    {
                        dwordValue = Convert.ToInt32(isDsaCheckDisabled);
                    }
                    else if (registryValueKind == RegistryValueKind.String)
                    {
                        // If the string does not parse, TryParse sets the value to 0, so the check
                        // stays enabled. Other value kinds also leave it at 0.
                        int.TryParse(isDsaCheckDisabled as string, out dwordValue);
                    }
                    
                    return dwordValue == 1;
                }
                return false;
            }
        }

        /// <summary>
        /// Get the app's root key from Registry. Create the Key & necessary parent keys if they do not exist.
        /// </summary>
        private RegistryKey GetAppRootKey(string registrySubKeyName)
        {
            // The key is opened writable so that missing child keys can be created beneath it.
            var softwareKey = registryHelper.OpenWritableSubKey(Registry.CurrentUser, @"SOFTWARE");
            if (softwareKey is null)
            {
                return null;
            }
            softwareKey = GetRegistryKey(softwareKey, "Obrotro");
            if (softwareKey is null)
            {
                return null;
            }
            // The result is null if SOFTWARE cannot be opened writable or the Obrotro key cannot
            // be obtained.
            return GetRegistryKey(softwareKey, registrySubKeyName);
        }

        /// <summary>
        /// Helper function to get the registry key if it exists or else creates it.
        /// </summary>
        private RegistryKey GetRegistryKey(RegistryKey parentKey, string keyName)
        {
            // A missing key is created with read/write access; an existing one is opened with
            // OpenWritableSubKey.
            if (!registryHelper.GetSubKeyNames(parentKey).Any(sk => sk.Equals(keyName)))
            {
                return registryHelper.CreateSubKey(parentKey, keyName, RegistryKeyPermissionCheck.ReadWriteSubTree, RegistryOptions.None);
            }
            return registryHelper.OpenWritableSubKey(parentKey, keyName);
        }
    }
}
