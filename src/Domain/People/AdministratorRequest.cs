using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.People;

/// <summary>A pending change to the administrator role, proposed by one person and open until it expires.</summary>
public sealed record AdministratorRequest(
    [property: JsonPropertyName("requestId")] Guid RequestId,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("proposedBy")] string ProposedBy,
    [property: JsonPropertyName("expiresAt")] DateTimeOffset ExpiresAt);
