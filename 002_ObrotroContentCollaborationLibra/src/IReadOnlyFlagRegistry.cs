/*
 * Enumerates registered flags as key/flag pairs and fetches one by key as the caller's requested
 * TFlag.
 */
using System.Collections.Generic;

namespace Obrotro.ContentCollaboration.Libraries.FluentFlags
{
    public interface IReadOnlyFlagRegistry<TKey> : IEnumerable<KeyValuePair<TKey, IFlag>>
    {
        TFlag Get<TFlag>(TKey key) where TFlag : IFlag;
    }
}
