namespace Dalvodor.Windows.ClientGate.Domain.Manufacturing;

/// <summary>Read model for BOMs.</summary>
public sealed record BomEvent(
    Guid EventId,
    int Version,
    string Kind,
    string ActorSubject,
    string? Reason,
    DateTimeOffset OccurredAt);

/// <summary>Read model for BOMs.</summary>
public sealed record BomDetail(
    BomSummary Summary,
    string AuthorSubject,
    string? SubmittedBySubject,
    string? ApprovedBySubject,
    IReadOnlyList<BomComponent> Components,
    IReadOnlyList<BomEvent> Events,
    int? PreviousVersion,
    IReadOnlyList<BomComponent>? PreviousComponents);
