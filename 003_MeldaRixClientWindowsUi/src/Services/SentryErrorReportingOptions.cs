namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Settings of the Sentry error reports; an empty DSN leaves the Sentry client disabled.
    /// </summary>
    public class SentryErrorReportingOptions
    {
        public string Dsn { get; set; } = string.Empty;
    }
}
