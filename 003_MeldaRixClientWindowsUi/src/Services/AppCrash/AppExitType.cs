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
        UnobservedCrash
    }
}
