using System.Globalization;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.People;

/// <summary>One person of the tenant. Property names match the JSON, so the record binds directly.</summary>
public sealed record Person(
    [property: JsonPropertyName("subject")] string Subject,
    [property: JsonPropertyName("displayName")] string? DisplayName,
    [property: JsonPropertyName("phoneE164")] string? PhoneE164,
    [property: JsonPropertyName("isMember")] bool IsMember,
    [property: JsonPropertyName("roles")] IReadOnlyList<string> Roles,
    [property: JsonPropertyName("addedBy")] string? AddedBy,
    [property: JsonPropertyName("addedAt")] DateTimeOffset? AddedAt,
    [property: JsonPropertyName("lastEventKind")] string? LastEventKind,
    [property: JsonPropertyName("lastEventAt")] DateTimeOffset? LastEventAt,
    [property: JsonPropertyName("pendingRequest")] AdministratorRequest? PendingRequest)
{
    /// <summary>Role claim that marks a person as administrator.</summary>
    public const string AdministratorRole = "tenant-admin";

    /// <summary>The part of the subject after its last colon.</summary>
    public string PersonId => Subject[(Subject.LastIndexOf(':') + 1)..];

    /// <summary>Whether the person currently holds the administrator role.</summary>
    public bool IsAdministrator => Roles.Contains(AdministratorRole, StringComparer.Ordinal);

    /// <summary>The name to put on screen: the display name when there is one, otherwise "Member …" and the last digits of the person id.</summary>
    public string Name => DisplayName ?? string.Create(CultureInfo.InvariantCulture, $"Member …{(PersonId.Length > 6 ? PersonId[^6..] : PersonId)}");

    /// <summary>The number with its middle masked: first three characters and last four visible. "Number not recorded" when there is no number long enough to mask.</summary>
    public string MaskedPhone => PhoneE164 is { Length: > 6 } phone
        ? phone[..3] + " ••••• " + phone[^4..]
        : "Number not recorded";
}
