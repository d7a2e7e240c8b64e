/*
 * Reports a locked session as an HttpRequestException, so handlers catching that base type also
 * receive it. It carries an error code, named by the three constants here, plus a phone hint and a
 * challenge id.
 */
using System.Net.Http;

namespace Dalvodor.Windows.ClientGate.Domain.Access;

public sealed class SessionLockedException : HttpRequestException
{
    public const string ReverificationRequired = "dalvodor_reverification_required";
    public const string CodeSent = "dalvodor_code_sent";
    public const string CodeRejected = "dalvodor_code_rejected";

    public SessionLockedException(string error, string description, string phoneHint, string challengeId)
        : base(description)
    {
        Error = error;
        PhoneHint = phoneHint;
        ChallengeId = challengeId;
    }

    public string Error { get; }

    public string PhoneHint { get; }

    public string ChallengeId { get; }
}
