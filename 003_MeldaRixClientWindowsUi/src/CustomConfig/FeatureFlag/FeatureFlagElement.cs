using System.Configuration;
using System.Globalization;

namespace MeldaRix.Client.Windows.Ui.CustomConfig.FeatureFlag
{
    /// <summary>
    /// One feature of the "featureFlags" section, e.g. &lt;add feature="ProjFS" enabled="true" /&gt;;
    /// an absent or unreadable enabled or value attribute reads as null.
    /// </summary>
    public class FeatureFlagElement : ConfigurationElement
    {
        [ConfigurationProperty("feature", IsKey = true, IsRequired = true)]
        public string Feature => (string)this["feature"];

        [ConfigurationProperty("enabled")]
        private string EnabledText => (string)this["enabled"];

        [ConfigurationProperty("value")]
        private string ValueText => (string)this["value"];

        public bool? Enabled => bool.TryParse(EnabledText, out var enabled) ? enabled : (bool?)null;

        public int? Value => int.TryParse(ValueText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : (int?)null;
    }
}
