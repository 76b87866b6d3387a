/*
 * Holds the state shared by every experiment builder: control and candidate delegates of type
 * TAction, a match function over TMatch, the default state, the experiment provider and the result
 * publisher, all settable only from derived classes. The constructor starts DefaultState at Off,
 * and SetDefaults supplies DefaultMatch when no match was given.
 */
using Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments;
using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Builders.ExperimentBuilder
{
    public abstract class BaseFeatureExperimentBuilder<TAction, TMatch> : BaseFeatureBuilder
    {
        protected BaseFeatureExperimentBuilder(string featureName)
            : base(featureName)
        {
            DefaultState = ExperimentState.Off;
        }

        protected static bool DefaultMatch(TMatch control, TMatch candidate)
        {
            // Example: two null strings match, null against "a" does not, and "a" against "a"
            // falls through to Equals and matches.
            return (control is null && candidate is null) || (!(control is null) && !(candidate is null) && control.Equals(candidate));
        }

        protected void SetDefaults()
        {
            if (Match is null)
            {
                Match = DefaultMatch;
            }
        }

        protected internal TAction ControlAction { get; protected set; }
        protected internal TAction CandidateAction { get; protected set; }
        protected internal Func<TMatch, TMatch, bool> Match { get; protected set; }
        protected internal ExperimentState DefaultState { get; protected set; }
        protected internal IExperimentProvider ExperimentProvider { get; protected set; }
        protected internal IExperimentResultPublisher ResultPublisher { get; protected set; }
    }
}
