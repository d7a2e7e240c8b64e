using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Design;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Shows a business document as it will come out on A4 (<see cref="DocumentLayout"/>), one set of
/// pages per copy, and prints it through the Windows print dialog. Where the caller passes one, a
/// second action opens what the letterhead prints.
/// </summary>
public sealed class PrintPreviewWindow : Window
{
    private PrintPreviewWindow(PrintedDocument document, Action? letterhead)
    {
        Title = $"{document.Title} {document.Number}";
        Width = 900;
        Height = 1000;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Application.Current?.TryFindResource("Surface") as System.Windows.Media.Brush
                     ?? System.Windows.Media.Brushes.White;

        var viewer = new DocumentViewer { Document = DocumentLayout.Build(document, document.Copies, DateTimeOffset.Now) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(16, 10, 16, 10) };
        actions.Children.Add(Action("_Print", "Ctrl+P", "PrimaryButton", () => viewer.Print()));
        if (letterhead is not null)
            actions.Children.Add(Action("_Letterhead…", null, "QuietButton", letterhead));
        actions.Children.Add(Action("Close", "Esc", "QuietButton", Close));

        var layout = new DockPanel();
        DockPanel.SetDock(actions, Dock.Top);
        layout.Children.Add(actions);
        layout.Children.Add(viewer);
        Content = layout;
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
    }

    /// <summary>Shows the preview beside the main window; printing is the person's choice.</summary>
    public static void Show(PrintedDocument document, Action? letterhead = null)
    {
        ArgumentNullException.ThrowIfNull(document);
        new PrintPreviewWindow(document, letterhead) { Owner = Application.Current?.MainWindow }.Show();
    }

    private static Button Action(string words, string? shortcut, string style, Action click)
    {
        var button = new Button { Content = words, Margin = new Thickness(0, 0, 10, 0), Padding = new Thickness(14, 7, 14, 7) };
        if (Application.Current?.TryFindResource(style) is Style found) button.Style = found;
        if (shortcut is not null) Shortcut.SetHint(button, shortcut);
        button.Click += (_, _) => click();
        return button;
    }
}
