/*
 * Lists the internal kinds of feature flag: on/off, string variant, numeric variant and
 * experiment.
 */
namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Enums
{
    internal enum FeatureFlagType
    {
        OnOff,
        StringVariant,
        NumericVariant,
        Experiment
    }
}
