namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// The result of pushing the gate's document at one queue. Recorded whether it
/// succeeded or not, because a refused submission is what changes the decision,
/// and "we tried" with nothing to show for it is exactly what this gate exists to end.
/// </summary>
public sealed record PrintAttempt(
    PrintTargetKind Kind,
    string QueueName,
    string Driver,
    string Port,
    bool Succeeded,
    uint SpoolerJobId,
    int PayloadBytes,
    string PayloadSha256,
    string Detail,
    DateTimeOffset SubmittedAt);
