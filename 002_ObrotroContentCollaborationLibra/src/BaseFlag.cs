/*
 * Shared state for flags: a name and a configuration provider that subclass constructors set, plus
 * an optional execution hook fixed at construction.
 */
using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    public class BaseFlag : IFlag {
        public string Name { get; protected set; }
        protected FeatureConfigurationProvider _configurationProvider;
        protected readonly Action<FlagExecutionContext> _onExecution;

        public BaseFlag() { }
        public BaseFlag(Action<FlagExecutionContext> onExecution) {
            _onExecution = onExecution;
        }
    }
}
