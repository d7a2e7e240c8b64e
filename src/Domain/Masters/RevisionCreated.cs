/*
 * Response receipts that each carry one value read from a camelCase JSON property: the id of a new
 * revision, item, brand or alias, or the state string returned by a deactivation.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Masters;

using System;
using System.Text.Json.Serialization;

public sealed record RevisionCreated([property: JsonPropertyName("revisionId")] Guid RevisionId);

public sealed record ItemCreated([property: JsonPropertyName("itemId")] Guid ItemId);

public sealed record BrandCreated([property: JsonPropertyName("brandId")] Guid BrandId);

public sealed record AliasCreated([property: JsonPropertyName("aliasId")] Guid AliasId);

public sealed record Deactivated([property: JsonPropertyName("state")] string State);
