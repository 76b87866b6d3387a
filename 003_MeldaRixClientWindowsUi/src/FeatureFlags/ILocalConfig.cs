/*
 * Local feature config: default flag and variant values by name, plus checks for whether flag,
 * numeric or variant entries exist.
 */
namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    public interface ILocalConfig
    {
        bool GetFlagDefaultValue(string featureName);

        string GetVariantDefaultValue(string featureName);

        bool IsFlagDefined(string featureName);

        bool IsNumericDefined(string featureName);

        bool IsVariantDefined(string featureName);
    }
}
