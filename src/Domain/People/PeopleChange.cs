using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.People;

/// <summary>A notice that one person's entry has changed.</summary>
public sealed record PeopleChange(
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("replay")] bool Replay,
    [property: JsonPropertyName("requestId")] Guid? RequestId)
{
}
