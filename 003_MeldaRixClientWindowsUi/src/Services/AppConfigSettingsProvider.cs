/*
 * Every read goes through TryGetValue. It looks the key up in appSettings and, for types other
 * than string or object, converts the text with the type's TypeDescriptor converter under the
 * invariant culture.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// Reads the appSettings of the application's config file; a missing key or a value that does
    /// not convert to the asked type counts as absent.
    /// </summary>
    public class AppConfigSettingsProvider : IAppConfigSettingsProvider
    {
        public bool ContainsKey<T>(string key)
        {
            return TryGetValue<T>(key, out _);
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            return TryGetValue(key, out T value) ? value : defaultValue;
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            value = default;
            var text = ConfigurationManager.AppSettings[key];
            if (text == null)
            {
                return false;
            }

            // Strings and object get the raw text without conversion, so an empty value still
            // counts as present.
            if (typeof(T) == typeof(object) || typeof(T) == typeof(string))
            {
                value = (T)(object)text;
                return true;
            }

            try
            {
                // For example, "1.5" reads as 1.5 for double whatever the user's locale, while
                // "abc" for int fails inside the converter and yields false.
                value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, text);
                return true;
            }
            catch (Exception e) when (e is FormatException || e is NotSupportedException || e.InnerException is FormatException || e.InnerException is OverflowException)
            {
                return false;
            }
        }
    }
}
