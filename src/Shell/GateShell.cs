/*
 * Seven shell modes, from hidden and sign-in through offline, denied and locked.
 */
namespace Dalvodor.Windows.ClientGate.Shell;

public enum GateMode
{
    Hidden,
    SignIn,
    Browser,
    Restoring,
    Offline,
    Denied,
    Locked,
}
