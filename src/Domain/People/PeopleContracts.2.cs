/*
 * Describes one permission as its JSON carries it: key, display name, area, action and entry
 * point.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.People;

public sealed record PermissionDefinition(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("displayName")] string DisplayName,
    [property: JsonPropertyName("area")] string Area,
    [property: JsonPropertyName("action")] string Action,
    [property: JsonPropertyName("entryPoint")] string EntryPoint);
