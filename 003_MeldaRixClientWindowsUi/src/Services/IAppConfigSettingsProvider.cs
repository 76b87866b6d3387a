namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Typed reads of the appSettings of the application's config file.
    /// </summary>
    public interface IAppConfigSettingsProvider
    {
        bool ContainsKey<T>(string key);

        T GetValueOrDefault<T>(string key, T defaultValue);

        bool TryGetValue<T>(string key, out T value);
    }
}
