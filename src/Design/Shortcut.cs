using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Dalvodor.Windows.ClientGate.Design;

/// <summary>
/// The keyboard shortcut a control answers to, written on the control itself so the action's name
/// and its shortcut stay one fact. The shell finds Ctrl+N and Ctrl+P by it; a control without a
/// tooltip shows the shortcut as one, and screen readers announce it.
/// </summary>
public static class Shortcut
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(string), typeof(Shortcut), new PropertyMetadata(null, OnHintChanged));

    public static void SetHint(DependencyObject element, string? value) => element.SetValue(HintProperty, value);

    public static string? GetHint(DependencyObject element) => (string?)element.GetValue(HintProperty);

    /// <summary>"Alt+R" for content that marks R as its access key ("_Refresh"); null otherwise.</summary>
    public static string? AccessKeyOf(object? content)
    {
        if (content is not string text) return null;
        var marker = text.IndexOf('_');
        // A doubled underscore is a literal underscore, not a marker.
        while (marker >= 0 && marker + 1 < text.Length && text[marker + 1] == '_')
            marker = text.IndexOf('_', marker + 2);
        return marker >= 0 && marker + 1 < text.Length && char.IsLetterOrDigit(text[marker + 1])
            ? "Alt+" + char.ToUpperInvariant(text[marker + 1])
            : null;
    }

    private static void OnHintChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        AutomationProperties.SetAcceleratorKey(element, e.NewValue as string ?? string.Empty);
        if (element is FrameworkElement control && (control.ToolTip is null || Equals(control.ToolTip, e.OldValue)))
            control.ToolTip = e.NewValue;
    }
}
