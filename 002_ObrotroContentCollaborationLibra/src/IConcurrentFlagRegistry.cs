/*
 * Adds writes to the read-only flag registry: TryAdd with or without an explicit key, and
 * GetOrAdd, which takes a string key and a factory for the flag.
 */
using System;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    public interface IConcurrentFlagRegistry<TKey> : IReadOnlyFlagRegistry<TKey>
    {
        bool TryAdd<TFlag>(TFlag flag) where TFlag : IFlag;
        bool TryAdd<TFlag>(TKey key, TFlag flag) where TFlag : IFlag;
        TFlag GetOrAdd<TFlag>(string key, Func<TFlag> flagDefinition) where TFlag : IFlag;
    }
}
