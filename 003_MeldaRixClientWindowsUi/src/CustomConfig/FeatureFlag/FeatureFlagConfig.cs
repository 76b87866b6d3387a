using System.Configuration;

namespace MeldaRix.Client.Windows.Ui.CustomConfig.FeatureFlag
{
    /// <summary>
    /// The "featureFlags" section of the config file: a list of features, each with an on/off
    /// switch and an optional number.
    /// </summary>
    public class FeatureFlagConfig : ConfigurationSection
    {
        [ConfigurationProperty("features")]
        [ConfigurationCollection(typeof(FeatureFlagElement))]
        public FeatureFlagElementCollection Features => (FeatureFlagElementCollection)this["features"];
    }

    public class FeatureFlagElementCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new FeatureFlagElement();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((FeatureFlagElement)element).Feature;
        }
    }
}
