/*
 * Answers feature-flag queries from local feature settings, acting as a local layer that a hybrid
 * provider can check before a remote source. Boolean and numeric flags map names to delegates that
 * read IFeatureSettings on each call, so a setting changed after construction is seen on the next
 * query. A setting that returns null counts as not defined. A separate table holds fallback
 * booleans for flags that are not set locally. Variants never have a local value: their queries
 * always return null.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Client.Windows.Ui.Settings;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    /// <summary>
    /// This class facilitates fetching a flag from local options
    /// This is currently not supported by LaunchDarkly SDK.
    /// </summary>

    public class LocalConfigProvider : FeatureConfigurationProvider, ILocalConfig
    {
        /// <summary>
        /// Maps a name to a getter for a boolean flag; a null result from the getter means the
        /// setting is unset, and IsFlagDefined then reports false.
        /// </summary>
        private readonly ImmutableDictionary<string, Func<bool?>> featureMap;
        /// <summary>
        /// Uses the same scheme for integer flags, read through GetNumericFlag.
        /// </summary>
        private readonly ImmutableDictionary<string, Func<int?>> numericFeatureMap;
        /// <summary>
        /// Fallback values for the boolean flags, returned by GetFlagDefaultValue regardless of the
        /// current settings.
        /// </summary>
        private readonly ImmutableDictionary<string, bool> featureDefaultsMap;

        /// <summary>
        /// Constructor for this class. Sets dependencies and initializes state.
        /// </summary>
        /// <param name="featureSettings">Instance of Feature Settings</param>
        public LocalConfigProvider(IFeatureSettings featureSettings)
        {
            // The lambdas capture featureSettings so values are read lazily; ToImmutableDictionary
            // fixes the set of keys after construction, and a duplicate key in this initializer
            // would throw.
            featureMap = new Dictionary<string, Func<bool?>>
            {
                { "enable-ProjFS", () => featureSettings.IsProjFSEnabled },
                { "no-auth-cookie", () => featureSettings.IsNoAuthCookieEnabled },
                { "office-addin", () => featureSettings.IsOfficeAddinEnabled },
                { "unhandled-crash-reporting", () => featureSettings.IsUnhandledCrashReportEnabled },
                { "crash-log-collection", () => featureSettings.IsLogCollectionOnCrashEnabled },
                { "direct-graph-upload", () => featureSettings.IsDirectUploadToGraphEnabled },
                { "sentry-reporting", () => featureSettings.IsSentryReportingEnabled },
                { "ens-v2-support", () => featureSettings.IsNewEnsEnabled },
                { "use-webview2", () => featureSettings.UseWebView2 },
                { "login-reminder", () => featureSettings.LoginReminder },
                { "share-link-with-ui", () => featureSettings.ShareLinkWithUI },
                { "custom-shared-key-support", () => featureSettings.CustomSharedKeySupport },
                { "cloud-native-multi-part-upload", () => featureSettings.CloudNativeMultiPartUpload },
                { "cns-subscription-for-googledrive", () => featureSettings.CnsSubscriptionForGDrive },
                { "allow-non-atomic-moves", () => featureSettings.AllowNonAtomicMoves },
            }.ToImmutableDictionary();

            // Numeric flags have no entries in featureDefaultsMap; their fallback is the
            // defaultValue the caller passes to GetInt.
            numericFeatureMap = new Dictionary<string, Func<int?>>
            {
                { "cloud-native-standard-upload-threshold", () => featureSettings.CloudNativeStandardUploadThreshold },
                { "ens-subscription-filesystem", () => featureSettings.EnsSubscriptionFileSystemCallbacks },
                { "ens-subscription-user-navigation", () => featureSettings.EnsSubscriptionUserFolderNavigation },
            }.ToImmutableDictionary();

            // Holds the same fifteen names as featureMap; a name missing here falls back to false
            // in GetFlagDefaultValue.
            featureDefaultsMap = new Dictionary<string, bool>
            {
                { "enable-ProjFS", false },
                { "no-auth-cookie", false },
                { "office-addin", false },
                { "unhandled-crash-reporting", false },
                { "crash-log-collection", false },
                { "direct-graph-upload", true },
                { "sentry-reporting", true },
                { "ens-v2-support", true },
                { "use-webview2", true },
                { "login-reminder", true },
                { "share-link-with-ui", false },
                { "custom-shared-key-support", false },
                { "cloud-native-multi-part-upload", false },
                { "cns-subscription-for-googledrive", false },
                { "allow-non-atomic-moves", false },
            }.ToImmutableDictionary();
        }

        /// <inheritdoc/>
        public override string GetVariant(string featureName, UserContext context)
        {
            // Variant flags have no local source; because IsVariantDefined is always false,
            // callers must look elsewhere for them.
            return null;
        }

        /// <inheritdoc/>
        public override int GetInt(string featureName, int defaultValue, UserContext context)
        {
            // Example: if CloudNativeStandardUploadThreshold returns null, or the name is unknown,
            // the caller's defaultValue is returned.
            return this.GetNumericFlag(featureName) ?? defaultValue;
        }

        /// <inheritdoc/>
        public override bool IsEnabled(string featureName, UserContext context)
        {
            // Default value is "false", if a flag is not found
            return this.GetFlag(featureName) ?? false;
        }

        /// <inheritdoc/>
        public bool IsFlagDefined(string featureName)
        {
            // True only when the name is mapped and its setting currently holds a value; an
            // explicit false still counts as defined.
            return this.GetFlag(featureName) != null;
        }

        /// <inheritdoc/>
        public bool IsVariantDefined(string featureName)
        {
            return false;
        }

        /// <inheritdoc/>
        public bool IsNumericDefined(string featureName)
        {
            return this.GetNumericFlag(featureName) != null;
        }


        /// <inheritdoc/>
        public bool GetFlagDefaultValue(string featureName)
        {
            // Example: "direct-graph-upload" yields true here even when its setting is null;
            // unknown names yield false.
            if (this.featureDefaultsMap.TryGetValue(featureName, out bool returnvalue))
            {
                return returnvalue;
            }

            return false;
        }

        /// <inheritdoc/>
        public string GetVariantDefaultValue(string featureName)
        {
            return null;
        }

        /// <summary>
        /// Returns the value of the requested boolean flag from the options
        /// </summary>
        /// <param name="featureName">Name of the flag</param>
        /// <returns>Boolean value if found, empty otherwise</returns>
        private bool? GetFlag(string featureName)
        {
            // Invokes the getter on every call, so the result tracks the current settings rather
            // than a snapshot.
            if (this.featureMap.TryGetValue(featureName, out Func<bool?> returnValue))
            {
                return returnValue();
            }

            return null;
        }

        /// <summary>
        /// Returns the value of the requested numeric flag from the options
        /// </summary>
        /// <param name="featureName">Name of the flag</param>
        /// <returns>Integer value if found, empty otherwise</returns>
        private int? GetNumericFlag(string featureName)
        {
            // Unknown names return null, which GetInt turns into the caller's default.
            if (this.numericFeatureMap.TryGetValue(featureName, out Func<int?> returnValue))
            {
                return returnValue();
            }

            return null;
        }
    }
}
