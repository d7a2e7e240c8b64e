using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// A unit conversion for an item, as returned by a catalogue read: the unit's UQC `code` and how
/// many base units it is worth.
/// </summary>
/// <remarks>
/// Twinned to the Dalvodor.Web record of the same name, but held as <c>string</c> <see cref="UqcCode"/>
/// rather than a <c>UqcUnitCode</c>: that web type enumerates the unit codes the *server* knows,
/// and a newer server may return a unit this client has not catalogued — a closed set here would
/// then throw mid-deserialise and lose the whole payload over one unknown unit. <see cref="UqcCode"/>
/// keeps that unit *and* its <see cref="FactorToBase"/>, so a read stays usable and a write can
/// only pair a unit with the factor it arrived with (re-stated, never recomputed).
/// </remarks>
/// <param name="UqcCode">The UQC unit code, e.g. <c>NOS</c>.</param>
/// <param name="FactorToBase">How many base units one of this unit equals. Positive.</param>
public sealed record ItemUnit(
    [property: JsonPropertyName("uqcCode")] string UqcCode,
    [property: JsonPropertyName("factorToBase")] decimal FactorToBase);

/// <summary>
/// A name an item is known by: its own `name`, a trade name, an OEM part number, a legacy code
/// from a predecessor system, and so on. One item usually carries several, one of them
/// marked preferred.
/// </summary>
/// <remarks>
/// <para>
/// Twinned to the Dalvodor.Web record of the same name. <see cref="AliasKind"/> and
/// <see cref="State"/> are held as <c>string</c> rather than narrowed to their web enum types,
/// for the reason given on <see cref="ItemUnit"/>: a closed set here would let one value a newer
/// server writes kill the enclosing deserialise. <see cref="State"/> keeps <see cref="IsActive"/>
/// to reach for rather than leaving callers to compare the string themselves.
/// </para>
/// <para>
/// <see cref="BrandId"/> rides along for a write that scopes an alias to a brand (a part number
/// means nothing outside its maker); <see cref="BrandName"/> is the display name a read resolves
/// it to.
/// </para>
/// </remarks>
/// <param name="AliasId">Primary key of `item_alias`.</param>
/// <param name="Alias">The name itself, as given — case, spacing and punctuation kept.</param>
/// <param name="AliasNormalised">
/// The same name folded for comparison, so the same name entered in two cases never becomes two
/// rows. Computed by the server; a read returns it, a write need not.
/// </param>
/// <param name="AliasKind">
/// Wire value — <c>name</c>, <c>trade_name</c>, <c>part_number</c>, <c>oem_part_number</c>,
/// <c>brand_model</c>, <c>abbreviation</c>, <c>alternate_spelling</c>, <c>legacy_code</c>,
/// <c>unit_market_code</c>. Carried as the string so a kind
/// added to the web between releases still deserialises here rather than failing the whole read;
/// an unrecognised kind is a thing to <i>show</i>, not to throw over.
/// </param>
/// <param name="BrandId">
/// The brand the name is scoped to, or null for an alias that applies regardless of brand.
/// </param>
/// <param name="BrandName">The scoped brand's display name, as a read resolves it; null where there is no scope.</param>
/// <param name="State">
/// <c>active</c> or <c>retired</c>. A retired alias is a name that *was* used — kept so a
/// historical record still resolves — but it is no longer offered for new stock. Wire-carried as
/// the string so an unrecognised state still reads; <see cref="IsActive"/> is what callers ask.
/// </param>
public sealed record ItemAlias(
    [property: JsonPropertyName("aliasId")] Guid AliasId,
    [property: JsonPropertyName("alias")] string Alias,
    [property: JsonPropertyName("aliasNormalised")] string AliasNormalised,
    [property: JsonPropertyName("aliasKind")] string AliasKind,
    [property: JsonPropertyName("brandId")] Guid? BrandId,
    [property: JsonPropertyName("brandName")] string? BrandName,
    [property: JsonPropertyName("state")] string State)
{
    /// <summary>
    /// Whether this name is currently in use. A retired alias still surfaces on a read — a
    /// historical record has to keep resolving — but is not offered when keying new stock.
    /// </summary>
    public bool IsActive => string.Equals(State, "active", StringComparison.Ordinal);

    /// <summary>
    /// The label to show for this name: the name itself, then the brand it is scoped to where
    /// there is one — the shape a list or combo-box entry reads with.
    /// </summary>
    public string Label =>
        string.IsNullOrEmpty(BrandName) ? Alias : $"{Alias} · {BrandName}";
}
