using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    /// <summary>
    /// Holds the execution information from the feature flag.
    /// </summary>
    public class FlagExecutionContext
    {
        /// <summary>
        /// Gets the name of the flag.
        /// </summary>
        /// <value>The name of the flag.</value>
        public string FlagName { get; }

        /// <summary>
        /// Gets the time it takes to execute the flag.
        /// </summary>
        /// <value>The execution time in ms.</value>
        public long ExecutionTimeInMs { get; }

        /// <summary>
        /// Gets a value indicating whether the execution is successful.
        /// </summary>
        /// <value><c>true</c> if this execution is success; otherwise, <c>false</c>.</value>
        public bool IsSuccess { get; }

        /// <summary>
        /// Gets the exception that happened during the flag execution.
        /// </summary>
        /// <value>The exception.</value>
        public Exception Exception { get; }

        /// <summary>
        /// Gets the variant of the executed flag.
        /// This property is set if the feature flag is defined as Variant or Experiment, holding the variant that's selected.
        /// </summary>
        /// <value>The variant.</value>
        /// <remarks>Only one of variant, isEnabled, and numericVariant can have a value</remarks>
        public string Variant { get; }

        /// <summary>
        /// Gets a value indicating whether the toggle was turned on or off
        /// This property is set if the feature flag is defined as Toggle. Otherwise, this property will be null.
        /// </summary>
        /// <value><c>true</c> if this toggle is turned on; otherwise, <c>false</c> if the toggle is turned off. <c>null</c> if the flag is not defined as a simple toggle.</value>
        /// <remarks>Only one of variant, isEnabled, and numericVariant can have a value</remarks>
        public bool? IsEnabled { get; }

        /// <summary>
        /// Gets the numeric variant.
        /// </summary>
        /// <value>The numeric variant.</value>
        /// <remarks>Only one of variant, isEnabled, and numericVariant can have a value</remarks>
        public int? NumericVariant { get; }

        /// <summary>
        /// Gets the <see cref="UserContext"/> that's passed into the flag during execution.
        /// </summary>
        /// <value>The user context.</value>
        public UserContext UserContext { get; }

        /// <summary>
        /// Private so that instances come only from Builder.ToContext(). The checks below reject
        /// inconsistent results when the context is built.
        /// </summary>
        private FlagExecutionContext(string flagName, long executionTimeInMs, bool isSuccess, Exception exception, string variant, bool? isEnabled, int? numericVariant, UserContext userContext)
        {
            // FlagName and UserContext are required. Builder.WithFlagName and WithUserContext must
            // have been called with non-null values before ToContext().
            FlagName = flagName ?? throw new ArgumentNullException(nameof(flagName));
            ExecutionTimeInMs = executionTimeInMs;
            IsSuccess = isSuccess;
            Exception = exception;
            Variant = variant;
            IsEnabled = isEnabled;
            NumericVariant = numericVariant;
            UserContext = userContext ?? throw new ArgumentNullException(nameof(userContext));

            // Success and exception must agree. Successful runs carry no exception, and failed
            // runs must carry the exception that was raised.
            if (isSuccess && exception != null)
            {
                throw new ArgumentException("If isSuccess=true, then exception must be null.");
            }

            if (!isSuccess && exception == null)
            {
                throw new ArgumentException("If isSuccess=false, then exception must be set.");
            }

            //Can only have one out of variant, isEnabled, or numericVariant
            if (string.IsNullOrEmpty(variant) && !isEnabled.HasValue && !numericVariant.HasValue)
            {
                throw new ArgumentException("Either variant, isEnabled, or numericVariant must be provided.");
            }

            // Rejects combinations where more than one kind of result is set. For example, a
            // variant plus isEnabled gives (true ^ true) == false, which matches no numeric
            // variant, so it throws.
            if ((string.IsNullOrEmpty(variant) == false ^ isEnabled.HasValue) == numericVariant.HasValue)
            {
                throw new ArgumentException("Only one of variant, isEnabled, and numericVariant can be provided.");
            }
        }

        /// <summary>
        /// Used to sequencially setup a `FlagExecutionContext`
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// Gets the name of the flag.
            /// </summary>
            /// <value>The name of the flag.</value>
            public string FlagName { get; private set; }

            /// <summary>
            /// Gets the time it takes to execute the flag.
            /// </summary>
            /// <value>The execution time in ms.</value>
            public long ExecutionTimeInMs { get; private set; }

            /// <summary>
            /// Gets a value indicating whether the execution is successful.
            /// </summary>
            /// <value><c>true</c> if this execution is success; otherwise, <c>false</c>.</value>
            public bool IsSuccess { get; private set; }

            /// <summary>
            /// Gets the exception that happened during the flag execution.
            /// </summary>
            /// <value>The exception.</value>
            public Exception Exception { get; private set; }

            /// <summary>
            /// Gets the variant of the executed flag.
            /// This property is set if the feature flag is defined as Variant or Experiment, holding the variant that's selected.
            /// </summary>
            /// <value>The variant.</value>
            /// <remarks>Only one of variant, isEnabled, and numericVariant can have a value</remarks>
            public string Variant { get; private set; }

            /// <summary>
            /// Gets a value indicating whether the toggle was turned on or off
            /// This property is set if the feature flag is defined as Toggle. Otherwise, this property will be null.
            /// </summary>
            /// <value><c>true</c> if this toggle is turned on; otherwise, <c>false</c> if the toggle is turned off. <c>null</c> if the flag is not defined as a simple toggle.</value>
            /// <remarks>Only one of variant, isEnabled, and numericVariant can have a value</remarks>
            public bool? IsEnabled { get; private set; }

            /// <summary>
            /// Gets the numeric variant.
            /// </summary>
            /// <value>The numeric variant.</value>
            /// <remarks>Only one of variant, isEnabled, and numericVariant can have a value</remarks>
            public int? NumericVariant { get; private set; }

            /// <summary>
            /// Gets the <see cref="UserContext"/> that's passed into the flag during execution
            /// </summary>
            /// <value>The user context.</value>
            public UserContext UserContext { get; private set; }

            /// <summary>
            /// Creates the <see cref="FlagExecutionContext"/> from the values held in the builder.
            /// </summary>
            /// <returns>FlagExecutionContext.</returns>
            public FlagExecutionContext ToContext() => new FlagExecutionContext(FlagName, ExecutionTimeInMs, IsSuccess, Exception, Variant, IsEnabled, NumericVariant, UserContext);

            /// <summary>
            /// Sets the name of the flag.
            /// </summary>
            /// <param name="flagName">The flag name.</param>
            /// <returns>Builder for <see cref="FlagExecutionContext"/>.</returns>
            public Builder WithFlagName(string flagName)
            {
                // Null is accepted here and only rejected when ToContext() runs the constructor.
                FlagName = flagName;
                return this;
            }

            /// <summary>
            /// Sets the execution time of the flage execution.
            /// </summary>
            /// <param name="executionTimeInMs">The execution time in ms.</param>
            /// <returns>Builder for <see cref="FlagExecutionContext"/>.</returns>
            public Builder WithExecutionTimeInMs(long executionTimeInMs)
            {
                ExecutionTimeInMs = executionTimeInMs;
                return this;
            }

            /// <summary>
            /// Sets the flag execution as successful.
            /// </summary>
            /// <returns>Builder for <see cref="FlagExecutionContext"/></returns>
            public Builder WithSuccessfulStatus()
            {
                IsSuccess = true;
                // Clears any earlier exception so the success/exception consistency check passes.
                Exception = null;
                return this;
            }

            /// <summary>
            /// Sets an exception was thrown when the flag was executed.
            /// </summary>
            /// <param name="exception">The exception.</param>
            /// <returns>Builder for <see cref="FlagExecutionContext"/></returns>
            public Builder WithException(Exception exception)
            {
                // Passing a null exception here makes ToContext() throw, because a failure must
                // carry an exception.
                IsSuccess = false;
                Exception = exception;
                return this;
            }

            /// <summary>
            /// Sets the variant.
            /// </summary>
            /// <param name="variant">The variant.</param>
            /// <returns>Builder for <see cref="FlagExecutionContext"/></returns>
            public Builder WithVariant(string variant)
            {
                // Set the other type to null if it's not set
                Variant = variant;
                IsEnabled = null;
                // Passing null as the variant keeps an already-set numeric variant, so clearing
                // the variant does not also wipe the numeric result.
                NumericVariant = (variant == null) ? NumericVariant : null;
                return this;
            }

            /// <summary>
            /// Sets the isEnabled property. This is used when the toggle is turned on or off.
            /// </summary>
            /// <param name="isEnabled">Whether the flag is enabled.</param>
            /// <returns>Builder for <see cref="FlagExecutionContext"/></returns>
            public Builder WithIsEnabled(bool? isEnabled)
            {
                // Set the other type to null if it's not set
                IsEnabled = isEnabled;
                // A null isEnabled leaves the other result kinds untouched. A value clears them so
                // only one kind is set.
                Variant = !isEnabled.HasValue ? Variant : null;
                NumericVariant = !isEnabled.HasValue ? NumericVariant : null;
                return this;
            }

            /// <summary>
            /// Sets the numeric variant.
            /// </summary>
            /// <param name="number">The number.</param>
            /// <returns>Builder for <see cref="FlagExecutionContext"/></returns>
            public Builder WithNumericVariant(int? number)
            {
                // Set the other type to null if it's not set
                IsEnabled = null;
                // A null number keeps the current Variant, which mirrors WithVariant's handling of
                // null.
                Variant = number.HasValue ? null : Variant;
                NumericVariant = number;
                return this;
            }

            /// <summary>
            /// Sets the user context that's passed into the flag during execution.
            /// </summary>
            /// <param name="userContext">The user context.</param>
            /// <returns>Builder for <see cref="FlagExecutionContext"/></returns>
            public Builder WithUserContext(UserContext userContext)
            {
                // Null is accepted here and only rejected when ToContext() runs the constructor.
                UserContext = userContext;
                return this;
            }
        }
    }
}
