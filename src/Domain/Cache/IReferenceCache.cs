using System;
using System.Collections.Generic;

namespace Dalvodor.Windows.ClientGate.Domain.Cache;

/// <summary>Local reference reads, each page stamped with when it was read.</summary>
public interface IReferenceCache
{
    /// <summary>The held page under the key, if any.</summary>
    CachedList<T> Read<T>(string key);

    /// <summary>
    /// The readAt stamp is kept with the page, so a later reader can tell how old it is.
    /// </summary>
    void Write<T>(string key, IReadOnlyList<T> items, DateTimeOffset readAt);

    /// <summary>Drops every entry under the key prefix.</summary>
    void Forget(string prefix);

    /// <summary>
    /// Clear empties every entry; Forget removes only the entries under one prefix.
    /// </summary>
    void Clear();
}
