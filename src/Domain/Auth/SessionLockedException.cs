using System.Net.Http;

namespace Dalvodor.Windows.ClientGate.Domain.Auth;

/// <summary>
/// Thrown when the server will not go on until the session is verified again. Inspect
/// <see cref="Error"/>, <see cref="PhoneHint"/> and <see cref="ChallengeId"/> to branch
/// on data rather than on the human-readable message.
/// </summary>
public sealed class SessionLockedException : HttpRequestException
{
    /// <summary>Fresh verification is required.</summary>
    public const string ReverificationRequired = "dalvodor_reverification_required";

    /// <summary>A one-time code was sent.</summary>
    public const string CodeSent = "dalvodor_code_sent";

    /// <summary>The code was rejected.</summary>
    public const string CodeRejected = "dalvodor_code_rejected";

    /// <summary>
    /// The description becomes the exception message; callers branch on error, which is expected to
    /// be one of the codes above.
    /// </summary>
    public SessionLockedException(string error, string description, string? phoneHint, string? challengeId)
        : base(description)
    {
        this.Error = error;
        this.PhoneHint = phoneHint;
        this.ChallengeId = challengeId;
    }

    public string Error { get; }

    /// <summary>
    /// Null when the server gave no masked phone hint.
    /// </summary>
    public string? PhoneHint { get; }

    /// <summary>
    /// Null when no challenge is open, so there is nothing to answer a code against.
    /// </summary>
    public string? ChallengeId { get; }
}
