namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    /// <summary>
    /// How the last run of the application ended, as stored for the next start.
    /// </summary>
    public enum AppExitType
    {
        NotSet,
        Normal,
        ObservedCrash,

        /// <summary>
        /// Stored at start until the run's exit is marked, so a run that ends unmarked reads as
        /// NotSet, the crash nobody saw (App.HandleLastInstanceCrashesIfAny).
        /// </summary>
        UnobservedCrash = NotSet
    }
}
