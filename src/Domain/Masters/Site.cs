/*
 * Immutable record for a site of a legal entity, serialized with camelCase JSON names, carrying
 * its postal address, status and optional inactive date.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

public sealed record Site(
    [property: JsonPropertyName("siteId")]        Guid SiteId,
    [property: JsonPropertyName("legalEntityId")] Guid LegalEntityId,
    [property: JsonPropertyName("siteCode")]      string SiteCode,
    [property: JsonPropertyName("name")]          string Name,
    [property: JsonPropertyName("line1")]         string Line1,
    [property: JsonPropertyName("line2")]         string Line2,
    [property: JsonPropertyName("city")]          string City,
    [property: JsonPropertyName("stateCode")]     string StateCode,
    [property: JsonPropertyName("pincode")]       string Pincode,
    [property: JsonPropertyName("state")]         string State,
    [property: JsonPropertyName("inactiveFrom")]  DateOnly? InactiveFrom)
{
    /// <summary>
    /// Display label joining code and name, e.g. SiteCode "S01" and Name "Main" give "S01 · Main".
    /// </summary>
    public override string ToString() => $"{SiteCode} · {Name}";
}
