using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// A battery's capacity attributes — the typed block an item of family <c>BATTERY</c> carries.
/// </summary>
/// <remarks>
/// Shaped to the web's battery schema. Compatibility with a device belongs on the product master
/// this block is read beside, not in it.
/// </remarks>
/// <param name="Chemistry">A <see cref="BatteryChemistry"/> value.</param>
/// <param name="NominalVoltageV">
/// Per unit as specified — a cell's voltage, or a pack's. Positive.
/// </param>
/// <param name="CapacityAh">Per unit as specified. On a pack: the per-branch capacity, not the sum. Positive.</param>
/// <param name="EnergyWh">
/// Per unit as specified, when stated — it is rarely more than a restatement of nominal
/// voltage times <see cref="CapacityAh"/>, but it is sometimes the only rating the source
/// gives. Positive.
/// </param>
/// <param name="CellCount">
/// Cells in series, for a pack.
/// </param>
/// <param name="Configuration">
/// Cell topology, as the source states it.
/// Null where the source does not state it: absence means unidentified, not a 1S cell.
/// </param>
public sealed record BatteryAttributes(
    [property: JsonPropertyName("chemistry")] string Chemistry,
    [property: JsonPropertyName("nominalVoltageV")] decimal NominalVoltageV,
    [property: JsonPropertyName("capacityAh")] decimal CapacityAh,
    [property: JsonPropertyName("energyWh")] decimal? EnergyWh,
    [property: JsonPropertyName("cellCount")] int CellCount,
    [property: JsonPropertyName("configuration")] string? Configuration);

/// <summary>
/// An AC adapter's conversion attributes — the typed block an item of family <c>ADAPTER</c>
/// carries.
/// </summary>
/// <remarks>
/// Shaped to the web's adapter schema. An adapter converts, where a power bank stores.
/// <see cref="Connector"/> rides along, but compatibility stays on the product master the block
/// is read beside rather than here — this block describes the conversion.
/// </remarks>
/// <param name="InputVoltageV">
/// Per unit as specified, when stated.
/// </param>
/// <param name="OutputVoltageV">The output voltage as specified.</param>
/// <param name="OutputCurrentA">The output current as specified.</param>
/// <param name="PowerW">
/// Per unit as specified, when stated. Redundant with
/// <see cref="OutputVoltageV"/> times <see cref="OutputCurrentA"/>. Positive.
/// </param>
/// <param name="Connector">
/// The <i>tip</i> — <see cref="AdapterConnector"/> — when stated. Null where not stated.
/// </param>
public sealed record AdapterAttributes(
    [property: JsonPropertyName("inputVoltageV")] decimal? InputVoltageV,
    [property: JsonPropertyName("outputVoltageV")] decimal OutputVoltageV,
    [property: JsonPropertyName("outputCurrentA")] decimal OutputCurrentA,
    [property: JsonPropertyName("powerW")] decimal? PowerW,
    [property: JsonPropertyName("connector")] string? Connector);

/// <summary>
/// A cable's attributes — the typed block an item of family <c>CABLE</c> carries.
/// </summary>
/// <remarks>
/// What a cable does when connected to a particular charger belongs on a snapshot where it is
/// <i>measured</i>, never on the master where it would be assumed. Compatibility stays on the
/// shared product master where every accessory family has it.
/// </remarks>
/// <param name="Function">
/// <see cref="CableFunctions"/>: <c>data</c> or <c>charging</c>. A combo is one item and one
/// function, not a third value.
/// </param>
/// <param name="ConnectorA">End A.</param>
/// <param name="ConnectorB">End B.</param>
/// <param name="PowerRatingW">Per unit as specified. Positive.</param>
/// <param name="LengthM">
/// Per unit as specified — the length actually received. Positive where present.
/// </param>
public sealed record CableAttributes(
    [property: JsonPropertyName("function")] string? Function,
    [property: JsonPropertyName("connectorA")] string? ConnectorA,
    [property: JsonPropertyName("connectorB")] string? ConnectorB,
    [property: JsonPropertyName("powerRatingW")] decimal? PowerRatingW,
    [property: JsonPropertyName("lengthM")] decimal? LengthM);
