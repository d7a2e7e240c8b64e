using System.Windows;
using System.Windows.Markup;

namespace Dalvodor.Windows.ClientGate.Design;

/// <summary>
/// Whether the window follows the workstation's theme or holds a light or
/// dark choice of its own.
/// </summary>
public enum ThemeChoice
{
    /// <summary>
    /// Auto follows the workstation's theme; Light and Dark keep the window's own choice.
    /// </summary>
    Auto,
    Light,
    Dark,
}
