namespace Dalvodor.Windows.ClientGate.Domain.Cache;

/// <summary>
/// What a list's last good answer looks like, together with the time it was read.
/// </summary>
public sealed record CachedList<T>(IReadOnlyList<T> Items, DateTimeOffset ReadAt);
