using System.Windows;
using System.Windows.Media;
using Microsoft.Win32;

namespace Dalvodor.Windows.ClientGate.Design;

/// <summary>
/// Scales a window's content by the Windows text size (Settings › Accessibility › Text size),
/// which WPF does not read on its own, and follows the slider while the program runs.
/// </summary>
public static class TextScale
{
    public static void Attach(FrameworkElement root)
    {
        ArgumentNullException.ThrowIfNull(root);
        Apply(root);
        UserPreferenceChangedEventHandler changed = (_, e) =>
        {
            if (e.Category == UserPreferenceCategory.Accessibility) root.Dispatcher.Invoke(() => Apply(root));
        };
        SystemEvents.UserPreferenceChanged += changed;
        root.Unloaded += (_, _) => SystemEvents.UserPreferenceChanged -= changed;
    }

    /// <summary>The slider's percentage, 100 to 225; 100 when it was never moved.</summary>
    private static double Factor() =>
        Registry.GetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Accessibility", "TextScaleFactor", 100) is int percent
            ? Math.Clamp(percent, 100, 225) / 100.0
            : 1.0;

    private static void Apply(FrameworkElement root)
    {
        var factor = Factor();
        root.LayoutTransform = factor == 1.0 ? Transform.Identity : new ScaleTransform(factor, factor);
    }
}
