/*
 * Lists per-feature overrides read from configuration.
 */
namespace MeldaRix.Client.Windows.Ui.Settings
{
    /// <summary>
    /// Feature switches read from the config file; null when a switch is not configured.
    /// </summary>
    public interface IFeatureSettings
    {
        /// <summary>
        /// Every switch is nullable, so each caller decides the behaviour when a switch is absent.
        /// </summary>
        bool? IsProjFSEnabled { get; }

        bool? IsNoAuthCookieEnabled { get; }

        bool? IsOfficeAddinEnabled { get; }

        bool? IsUnhandledCrashReportEnabled { get; }

        bool? IsLogCollectionOnCrashEnabled { get; }

        bool? IsDirectUploadToGraphEnabled { get; }

        bool? IsSentryReportingEnabled { get; }

        bool? IsNewEnsEnabled { get; }

        bool? UseWebView2 { get; }

        bool? LoginReminder { get; }

        bool? ShareLinkWithUI { get; }

        bool? CustomSharedKeySupport { get; }

        /// <summary>
        /// The int? entries carry values rather than on/off states, and are also null when not
        /// configured.
        /// </summary>
        int? CloudNativeStandardUploadThreshold { get; }

        bool? CloudNativeMultiPartUpload { get; }

        int? EnsSubscriptionFileSystemCallbacks { get; }

        int? EnsSubscriptionUserFolderNavigation { get; }

        bool? CnsSubscriptionForGDrive { get; }

        bool? AllowNonAtomicMoves { get; }
    }
}
