using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dalvodor.Windows.ClientGate.Domain.Masters;

/// <summary>
/// One validated import, parsed, checked and (when applied) recorded under a batch id — the
/// acknowledge-then-report receipt. <see cref="IsPreview"/> is
/// true for a validate-only importer, which reports what an apply would do and records nothing.
/// <paramref name="Replayed"/> is true when an applied batch under the same client-chosen id
/// already existed and this call merely returned it rather than recording it twice.
/// <para>
/// <paramref name="AcceptedCount"/> counts the rows named — created new or matched to a record
/// already there; <paramref name="RejectedCount"/> those turned away, each carrying the
/// row-and-column's worth of plain-language reason in its <see cref="ImportRowOutcome.Reason"/>.
/// </para>
/// </summary>
public sealed record ImportBatch(
    [property: JsonPropertyName("batchId")] Guid BatchId,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("rowCount")] int RowCount,
    [property: JsonPropertyName("acceptedCount")] int AcceptedCount,
    [property: JsonPropertyName("rejectedCount")] int RejectedCount,
    [property: JsonPropertyName("replayed")] bool Replayed,
    [property: JsonPropertyName("rows")] IReadOnlyList<ImportRowOutcome> Rows)
{
    /// <summary>
    /// Compared ordinally, so only the exact lowercase "preview" marks a preview. "Preview", "
    /// preview" or a null mode all read as an applied import. Any mode other than "preview" is
    /// treated as applied, and the batch may have been recorded.
    /// </summary>
    public bool IsPreview => string.Equals(Mode, "preview", StringComparison.Ordinal);
};
