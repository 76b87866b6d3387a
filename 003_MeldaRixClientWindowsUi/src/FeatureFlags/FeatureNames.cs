
/*
 * String keys for feature flags, kept as named constants so each flag is referred to through a
 * single identifier.
 */
namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    /// <summary>
    /// Because these are const, their text is copied into calling assemblies at compile time, and a
    /// changed value reaches other assemblies only after they are rebuilt.
    /// </summary>
    public static class FeatureNames
    {
        public const string SentryReporting = "sentry-reporting";
        public const string ENSV2Support = "ens-v2-support";
        public const string DirectGraphUpload = "direct-graph-upload";
        /// <summary>
        /// Member names and key text differ in places; CrashReporting maps to
        /// unhandled-crash-reporting, so search by the key text when tracing a flag.
        /// </summary>
        public const string CrashReporting = "unhandled-crash-reporting";
        public const string CrashLogCollection = "crash-log-collection";
        public const string OfficeAddIn = "office-addin";
        public const string NoAuthCookie = "no-auth-cookie";
        public const string EnableProjFS = "enable-ProjFS";
        public const string UseWebView2 = "use-webview2";
        public const string LoginReminder = "login-reminder";
        public const string ShareLinkWithUI = "share-link-with-ui";
        public const string CustomSharedKeySupport = "custom-shared-key-support";
        public const string CloudNativeStandardUploadThreshold = "cloud-native-standard-upload-threshold";
        public const string CloudNativeMultiPartUpload = "cloud-native-multi-part-upload";
        public const string EnsSubscriptionFileSystemCallbacks = "ens-subscription-filesystem";
        public const string EnsSubscriptionUserFolderNavigation = "ens-subscription-user-navigation";
        public const string CnsSubscriptionForGDrive = "cns-subscription-for-googledrive";
        public const string AllowNonAtomicMoves = "allow-non-atomic-moves";
    }
}
