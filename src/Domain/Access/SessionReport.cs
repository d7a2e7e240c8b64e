namespace Dalvodor.Windows.ClientGate.Domain.Access;

/// <summary>
/// The renderable shell of any backend outcome — who owns the session now,
/// what to say about it, and whether the session is still usable.
/// </summary>
public sealed record SessionReport(
    SessionState State,
    string Headline,
    string Detail,
    string? Source = null,
    bool PlatformAdmin = false,
    bool SessionKept = false);
