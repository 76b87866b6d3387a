/*
 * Exposes feature flags read from the "featureFlags" section of the application configuration
 * file. The section is read once, on first property access, into an immutable dictionary keyed by
 * feature name. Each entry holds an optional enabled flag and an optional integer value. Every
 * property looks up one key and returns null when that key is absent. Otherwise it returns the
 * Enabled part, or for the three integer properties the Value part, and either part can itself be
 * null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Configuration;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.CustomConfig.FeatureFlag;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    internal class FeatureSettings : IFeatureSettings
    {
        /// <summary>
        /// Lazy keeps the configuration read out of the constructor and performs it at most once.
        /// </summary>
        private readonly Lazy<ImmutableDictionary<string, (bool? Enabled, int? Value)>> features;
        
        public FeatureSettings()
        {
            this.features = new Lazy<ImmutableDictionary<string, (bool? Enabled, int? Value)>>(this.GetFeatureFlags);
        }

        private ImmutableDictionary<string, (bool? Enabled, int? Value)> GetFeatureFlags()
        {
            Dictionary<string, (bool? Enabled, int? Value)> result = new Dictionary<string, (bool? Enabled, int? Value)>();
            
            var featureFlagSection = (FeatureFlagConfig)ConfigurationManager.GetSection("featureFlags");
            // A missing section or feature collection yields an empty dictionary, so every
            // property then returns null.
            if (featureFlagSection?.Features != null)
            {
                foreach (FeatureFlagElement feature in featureFlagSection.Features)
                {
                    // Assigning through the indexer lets a later element with the same feature
                    // name replace an earlier one instead of throwing.
                    result[feature.Feature] = (feature.Enabled, feature.Value);
                }
            }

            // Built with the default string comparer, so lookups are case sensitive: "projfs"
            // would not match the "ProjFS" key.
            return result.ToImmutableDictionary();
        }

        public bool? IsProjFSEnabled => this.features.Value.TryGetValue("ProjFS", out var pair) ? pair.Enabled : null;
        public bool? IsNoAuthCookieEnabled => this.features.Value.TryGetValue("NoAuthCookie", out var pair) ? pair.Enabled : null;
        public bool? IsOfficeAddinEnabled => this.features.Value.TryGetValue("OfficeAddin", out var pair) ? pair.Enabled : null;
        public bool? IsUnhandledCrashReportEnabled => this.features.Value.TryGetValue("UnhandledCrashReport", out var pair) ? pair.Enabled : null;
        public bool? IsLogCollectionOnCrashEnabled => this.features.Value.TryGetValue("LogCollectionOnCrash", out var pair) ? pair.Enabled : null;
        public bool? IsDirectUploadToGraphEnabled => this.features.Value.TryGetValue("DirectUploadToGraph", out var pair) ? pair.Enabled : null;
        public bool? IsSentryReportingEnabled => this.features.Value.TryGetValue("SentryReporting", out var pair) ? pair.Enabled : null;
        public bool? IsNewEnsEnabled => this.features.Value.TryGetValue("NewEns", out var pair) ? pair.Enabled : null;
        public bool? UseWebView2 => this.features.Value.TryGetValue("UseWebView2", out var pair) ? pair.Enabled : null;
        public bool? LoginReminder => this.features.Value.TryGetValue("LoginReminder", out var pair) ? pair.Enabled : null;
        public bool? ShareLinkWithUI => this.features.Value.TryGetValue("ShareLinkWithUI", out var pair) ? pair.Enabled : null;
        /// <summary>
        /// The configuration key differs from the property name here, as it also does for the two
        /// Ens subscription properties and the Google Drive property below.
        /// </summary>
        public bool? CustomSharedKeySupport => this.features.Value.TryGetValue("CustomSharedKey", out var pair) ? pair.Enabled : null;
        /// <summary>
        /// Reads the integer part of the entry; a flag present with only Enabled set still returns
        /// null here.
        /// </summary>
        public int? CloudNativeStandardUploadThreshold => this.features.Value.TryGetValue("CloudNativeStandardUploadThreshold", out var pair) ? pair.Value : null;
        public bool? CloudNativeMultiPartUpload => this.features.Value.TryGetValue("CloudNativeMultiPartUpload", out var pair) ? pair.Enabled : null;
        public int? EnsSubscriptionFileSystemCallbacks => this.features.Value.TryGetValue("EnsSubscriptionForFilesystemCallbacks", out var pair) ? pair.Value : null;
        public int? EnsSubscriptionUserFolderNavigation => this.features.Value.TryGetValue("EnsSubscriptionOnUserFolderNavigation", out var pair) ? pair.Value : null;
        public bool? CnsSubscriptionForGDrive => this.features.Value.TryGetValue("CnsSubscriptionForGoogleDrive", out var pair) ? pair.Enabled : null;
        public bool? AllowNonAtomicMoves => this.features.Value.TryGetValue("AllowNonAtomicMoves", out var pair) ? pair.Enabled : null;
    }
}
