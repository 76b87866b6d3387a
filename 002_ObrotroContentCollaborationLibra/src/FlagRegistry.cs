/*
 * Name-keyed store of flags backed by a ConcurrentDictionary, with typed retrieval by casting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    public class FlagRegistry : IConcurrentFlagRegistry<string>
    {
        private readonly ConcurrentDictionary<string, IFlag> _registry
            = new ConcurrentDictionary<string, IFlag>();

        /// <summary>
        /// Throws KeyNotFoundException for a missing key and InvalidCastException if the stored
        /// flag is of another type.
        /// </summary>
        public TFlag Get<TFlag>(string key) where TFlag : IFlag => (TFlag)_registry[key];

        public bool TryAdd<TFlag>(TFlag flag) where TFlag : IFlag
        {
            // Keyed by the flag's own Name. On a duplicate it returns false and keeps the existing
            // entry.
            return _registry.TryAdd(flag.Name, flag);
        }

        public bool TryAdd<TFlag>(string key, TFlag flag) where TFlag : IFlag
        {
            return _registry.TryAdd(key, flag);
        }

        public TFlag GetOrAdd<TFlag>(string key, Func<TFlag> flagDefinition) where TFlag : IFlag
        {
            // Under contention, flagDefinition can run more than once, but only one result is
            // stored and returned.
            return (TFlag)_registry.GetOrAdd(key, _ => flagDefinition());
        }

        public IEnumerator<KeyValuePair<string, IFlag>> GetEnumerator() => _registry.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
