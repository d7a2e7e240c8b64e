namespace Dalvodor.Windows.ClientGate.Shell;

/// <summary>
/// Which state the gate shell is showing.
/// </summary>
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

/// <summary>
/// The part of the page chrome an element fills; None marks one with no chrome role.
/// </summary>
public enum PageChromeRole
{
    None,
    Title,
    Toolbar,
    Views,
}
