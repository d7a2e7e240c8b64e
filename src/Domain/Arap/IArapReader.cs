/*
 * Declares the receivables and payables calls, each answered asynchronously as a CellResult. Reads
 * take an entity and an as-at date; ageing and open items are narrowed by a side string, open
 * items also by kind, and statements by a party and a from-through range. Settling and writing off
 * take a command and a caller-supplied Guid key, and settling also takes an action string.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>The receivables and payables reader: summaries, ageing, open
/// items, statements, chasing, reconciliation, settlements, and write-offs.</summary>
public interface IArapReader
{
    Task<CellResult<ArapSummary>> SummaryAsync(Guid entity, DateOnly asAt);

    Task<CellResult<IReadOnlyList<PartyAgeing>>> AgeingAsync(Guid entity, string side, DateOnly asAt);

    Task<CellResult<IReadOnlyList<OpenItemView>>> OpenItemsAsync(Guid entity, string side, string kind, DateOnly asAt);

    Task<CellResult<PartyStatement>> StatementAsync(Guid entity, Guid party, string side, DateOnly from, DateOnly through);

    Task<CellResult<IReadOnlyList<ChaseEntry>>> ChaseAsync(Guid entity, DateOnly asAt);

    Task<CellResult<ControlAccountReconciliation>> ReconcileAsync(Guid entity, DateOnly asAt);

    Task<CellResult<SettlementRecorded>> SettleAsync(string action, SettlementCommand command, Guid key);

    Task<CellResult<WriteOffDrafted>> WriteOffAsync(WriteOffCommand command, Guid key);
}
