/*
 * Wraps a chart body in a card made of a "CardTitle" heading, a "CardNote" description spaced 3
 * above and 18 below, and then the body, all inside a Border styled with the "Card" resource.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Dalvodor.Windows.ClientGate.Charts;

internal static class ChartCard
{
    public static Border Build(FrameworkElement scope, string title, string note, UIElement body)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(body);

        var content = new StackPanel();
        content.Children.Add(ChartPrimitives.Text(scope, title, "CardTitle"));
        TextBlock description = ChartPrimitives.Text(scope, note, "CardNote");
        description.Margin = new Thickness(0, 3, 0, 18);
        content.Children.Add(description);
        content.Children.Add(body);
        // FindResource throws if no "Card" resource is reachable from scope, so the card can only
        // be built within a resource scope that defines it.
        return new Border { Style = (Style)scope.FindResource("Card"), Child = content };
    }
}
