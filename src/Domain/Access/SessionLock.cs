/*
 * Holds a phone hint, a code-sent flag, a message and a problem flag.
 */
namespace Dalvodor.Windows.ClientGate.Domain.Access;

public sealed record SessionLock(
    string PhoneHint,
    bool CodeSent,
    string Message,
    bool Problem = false);
