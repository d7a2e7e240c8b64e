using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Domain.Arap;

/// <summary>The answer to a write-off request: the drafted intent, its
/// amount and account, and the lifecycle state it is in.</summary>
public sealed record WriteOffDrafted(
    Guid DraftId,
    long AmountMinor,
    Guid AccountId,
    string LifecycleState);
