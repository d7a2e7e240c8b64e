using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using WpfTextAlignment = System.Windows.TextAlignment;
using Dalvodor.Windows.ClientGate.Design;

namespace Dalvodor.Windows.ClientGate.Charts;

/// <summary>The semantic tones a comparison tile can carry.</summary>
internal enum TileTone
{
    Neutral,
    Good,
    Warning,
    Critical,
}
