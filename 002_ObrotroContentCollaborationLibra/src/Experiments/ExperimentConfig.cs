using System;
using System.Collections.Generic;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags.Experiments
{
    /// <summary>
    /// Experiment Config Object. It is an immutable record.
    /// </summary>
    /// <typeparam name="TAction"></typeparam>
    public class ExperimentConfig<TAction> where TAction : class
    {
#nullable enable
        /// <summary>
        /// Control Option
        /// </summary>
        public TAction? Control { get; }

        /// <summary>
        /// Candidate Option
        /// </summary>
        public TAction? Candidate { get; }

        /// <summary>
        /// State 
        /// </summary>
        public string State { get; }

        /// <summary>
        /// IsEnabled flag
        /// </summary>
        public bool IsEnabled { get; }

        /// <summary>
        /// State is a plain string that is not checked; the factory methods below use "running",
        /// "confirming", "successful" and "off".
        /// </summary>
        public ExperimentConfig(TAction? control, TAction? candidate, string state, bool isEnabled)
        {
            Control = control;
            Candidate = candidate;
            State = state;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// Enabled, so the experiment provider picks how to run the control and the candidate.
        /// </summary>
        internal static ExperimentConfig<TAction> GetRunningConfig(TAction control, TAction candidate) =>
           new(control, candidate, "running", true);

        /// <summary>
        /// Callers pass the candidate first, so in the confirming state Control holds the new path.
        /// </summary>
        internal static ExperimentConfig<TAction> GetConfirmingConfig(TAction control, TAction candidate) =>
            new(control, candidate, "confirming", true);

        /// <summary>
        /// The winning candidate is stored as Control with no Candidate, and being disabled it runs
        /// directly.
        /// </summary>
        internal static ExperimentConfig<TAction> GetSuccessfulConfig(TAction candidate) =>
            new(candidate, null, "successful", false);

        /// <summary>
        /// Only the control runs; the config is disabled, so the experiment provider is bypassed.
        /// </summary>
        internal static ExperimentConfig<TAction> GetOffConfig(TAction control) =>
            new(control, null, "off", false);

    }

    /// <summary>
    /// Outcome of running one side of an experiment, holding its raw and cleaned value, its
    /// duration and any exception.
    /// </summary>
    public class ExperimentObservation<TResult, TClean>
    {
        /// <summary>
        /// Name of the experiment action.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Result of the action passed to experiment feature builder.
        /// </summary>
        public TResult Value { get; }

        /// <summary>
        /// Result after action passed to experiment feature builder.
        /// </summary>
        public TClean CleanedValue { get; }

        /// <summary>
        /// It will represent the time taken to execute action.
        /// </summary>
        public TimeSpan Duration { get; }

        /// <summary>
        /// Any exception thrown during action execution.
        /// </summary>
        public Exception? Exception { get; }

        /// <summary>
        /// True whenever an exception was captured, whatever Value holds.
        /// </summary>
        public bool ExceptionThrown => Exception != null;

        public ExperimentObservation(string name, TResult value, TClean cleanedValue, TimeSpan duration, Exception? exception)
        {
            Name = name;
            Value = value;
            CleanedValue = cleanedValue;
            Duration = duration;
            Exception = exception;
        }
    }

    /// <summary>
    /// Pairs the control and candidate observations with whether their outputs matched.
    /// </summary>
    public class ExperimentResult<TResult, TClean>
    {
        /// <summary>
        /// Name of the experiment that was passed to the experiment flag.
        /// </summary>
        public string ExperimentName { get; }

        /// <summary>
        /// Experiment observation for experimental action running control.
        /// </summary>
        public ExperimentObservation<TResult, TClean> Control { get; }

        /// <summary>
        /// Experiment observation for experimental action running candidate.
        /// </summary>
        public ExperimentObservation<TResult, TClean> Candidate { get; }

        /// <summary>
        /// Flag indicating if both the control and candidate outputs match.
        /// </summary>
        public bool IsMatched { get; }

        /// <summary>
        /// Additional context that can be used to configure experiments, such as timeouts for tasks.
        /// </summary>
        public IReadOnlyDictionary<string, object> Contexts { get; }

        public ExperimentResult(string experimentName, ExperimentObservation<TResult, TClean> control, ExperimentObservation<TResult, TClean> candidate, bool isMatched, IReadOnlyDictionary<string, object> contexts)
        {
            ExperimentName = experimentName;
            Control = control;
            Candidate = candidate;
            IsMatched = isMatched;
            Contexts = contexts;
        }
    }
}
