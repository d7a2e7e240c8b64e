/*
 * Record holding optional battery, adapter and cable attribute blocks; each may be null.
 */
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

public sealed record ItemAttributes(
    [property: JsonPropertyName("battery")] BatteryAttributes? Battery,
    [property: JsonPropertyName("adapter")] AdapterAttributes? Adapter,
    [property: JsonPropertyName("cable")] CableAttributes? Cable);
