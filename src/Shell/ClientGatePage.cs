using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dalvodor.Windows.ClientGate.Shell;

/// <summary>
/// The page role a control played on a screen before the shell
/// folded its heading, toolbar, and result views into the one
/// chrome (<see cref="PageChrome.Adopt"/>,
/// <c>docs/008-client-gate-shell.md</c>).
/// </summary>
public enum PageChromeRole
{
    /// <summary>
    /// Default for every element; elements still carrying None are never collected for adoption.
    /// </summary>
    None,
    /// <summary>The screen's own heading.</summary>
    Title,
    /// <summary>
    /// The action lane: saving, clearing, guard checking,
    /// refreshing, receiving, drill controls.
    /// </summary>
    Toolbar,
    /// <summary>
    /// The screen's result views - the data grid, the receiving
    /// preview, the drill chips - that become the collapsible
    /// results drawer.
    /// </summary>
    Views,
}

/// <summary>
/// The live framework elements one screen contributes to the shared
/// page chrome (<c>docs/008-client-gate-shell.md</c>:
/// <i>Adaptation</i>). <see cref="Adopt"/> reparents the marked
/// elements out of the screen and returns these three parts for the
/// shell's chrome: the toolbar element (or <see langword="null"/>
/// when the screen marks none), the heading the screen already
/// builds - so always-visible status the screen resolved for itself
/// survives behind the chrome (loud, always-visible guard status)
/// - and the result views.
/// </summary>
public sealed record PageChromeParts(
    FrameworkElement? Toolbar,
    TextBlock? Subtitle,
    FrameworkElement? Views);

/// <summary>
/// Marks screen elements with their chrome role and lifts them into
/// the shell's shared chrome instead of letting each screen build
/// its own toolbar and heading
/// (<c>docs/008-client-gate-shell.md</c>: the page chrome stays
/// one component).
/// </summary>
/// <remarks>
/// The mark is ambient (<c>PageChrome.Role</c> XAML attached
/// property) so a screen's authored layout and its view logic stay
/// untouched - the controls keep their names and their existing
/// logic - and <see cref="Adopt"/> is the only seam between a
/// screen and the chrome. Elements carry only the mark until a
/// screen adopts, so a screen hosted without a shell still shows a
/// normal, complete page: adopting is the shell's choice
/// (<c>ClientGateShell.ShowArea</c>), never the screen's.
/// </remarks>
public static class PageChrome
{
    /// <summary>
    /// Plain metadata, not inherited, so only the element that carries the mark is lifted, never
    /// its children on their own.
    /// </summary>
    public static readonly DependencyProperty RoleProperty =
        DependencyProperty.RegisterAttached(
            "Role",
            typeof(PageChromeRole),
            typeof(PageChrome),
            new PropertyMetadata(PageChromeRole.None));

    /// <summary>
    /// XAML resolves PageChrome.Role through this Get/Set pair, so their names and signatures must
    /// stay as they are.
    /// </summary>
    public static PageChromeRole GetRole(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);

        return (PageChromeRole)element.GetValue(RoleProperty);
    }

    public static void SetRole(DependencyObject element, PageChromeRole value)
    {
        ArgumentNullException.ThrowIfNull(element);

        element.SetValue(RoleProperty, value);
    }

    /// <summary>
    /// Lift a screen's marked elements out of it. Run once per
    /// screen instance - the parts are live elements. Marks whose
    /// host cannot be reparented (a direct window content, for
    /// example) are left in place: a screen that is still useful
    /// standalone beats a chrome with a hole.
    /// </summary>
    public static PageChromeParts Adopt(FrameworkElement screen)
    {
        ArgumentNullException.ThrowIfNull(screen);

        FrameworkElement? toolbar = null;
        TextBlock? subtitle = null;
        FrameworkElement? views = null;

        // Marked hands back a finished list. Reparenting below would otherwise change the logical
        // tree while Descendants is still walking it.
        foreach (var marked in Marked(screen))
        {
            switch (GetRole(marked))
            {
                case PageChromeRole.Title:
                    // The chrome names the area in its shared
                    // header; the screen's own heading block would
                    // say the same thing twice. Its supporting line
                    // (the second block, when the column has one)
                    // is the screen's own always-visible status
                    // (its guard status), so it
                    // moves behind the chrome instead of vanishing.
                    marked.Visibility = Visibility.Collapsed;
                    // The walk is depth-first, so the first TextBlock (the heading) is skipped and
                    // the next one becomes the subtitle. It stays inside the collapsed heading,
                    // and only the first marked title supplies one.
                    subtitle ??= Descendants(marked)
                        .OfType<TextBlock>()
                        .Skip(1)
                        .FirstOrDefault();
                    break;

                case PageChromeRole.Toolbar:
                    // Only the first toolbar whose parent is a Panel is taken. Later toolbar
                    // marks, and marks under a non-panel host, stay in the screen.
                    if (toolbar is null
                        && marked.Parent is Panel side)
                    {
                        // A WPF element has one logical parent, so it must leave the screen's
                        // panel before the chrome can host it.
                        side.Children.Remove(marked);
                        marked.Margin = new Thickness(0);
                        marked.VerticalAlignment = VerticalAlignment.Center;
                        marked.HorizontalAlignment =
                            marked is Button
                                ? HorizontalAlignment.Left
                                : HorizontalAlignment.Stretch;

                        // A horizontal stack of wide buttons
                        // forces the chrome wider than the window
                        // at 768x768; the chrome's action lane is
                        // a wrapping row instead, so the controls
                        // reflow rather than widening the window.
                        if (marked is StackPanel stacked
                            && stacked.Orientation == Orientation.Horizontal)
                        {
                            var wrapping = new WrapPanel
                            {
                                VerticalAlignment =
                                    VerticalAlignment.Center,
                            };

                            // Each child leaves the stack before it joins the wrap panel, for the
                            // same single-parent reason. The emptied stack itself is dropped.
                            while (stacked.Children.Count > 0)
                            {
                                var child = stacked.Children[0];
                                stacked.Children.RemoveAt(0);
                                wrapping.Children.Add(child);
                            }

                            toolbar = wrapping;
                        }
                        else
                        {
                            toolbar = marked;
                        }
                    }

                    break;

                case PageChromeRole.Views:
                    if (views is null
                        && marked.Parent is Panel column)
                    {
                        // Collapsing the column keeps the screen
                        // free of a permanently empty region once
                        // its views have moved into the chrome's
                        // results drawer.
                        CloseColumn(column, marked);
                        column.Children.Remove(marked);
                        marked.Margin = new Thickness(0);

                        // The results drawer stays short: a tall
                        // grid next to a form pushes the chrome's
                        // action lane off-screen at 768x768, and
                        // an unbounded one can reach hundreds of
                        // rows. Keep this host finite so the drawer
                        // is never unbounded.
                        var scroll = new ScrollViewer
                        {
                            Content = marked,
                            VerticalScrollBarVisibility =
                                ScrollBarVisibility.Auto,
                            HorizontalScrollBarVisibility =
                                ScrollBarVisibility.Disabled,
                            MaxHeight = 200d,
                            Focusable = false,
                        };

                        // The drawer part is the scroll host, not the marked element. With
                        // horizontal scrolling disabled the views take the drawer's width, and
                        // Focusable false keeps the scroller out of the tab order.
                        views = scroll;
                    }

                    break;
            }
        }

        return new PageChromeParts(toolbar, subtitle, views);
    }

    private static void CloseColumn(
        Panel side, FrameworkElement part)
    {
        // Only a grid with at least two columns has a column to give up. In any other host the
        // views simply leave and the layout is untouched.
        if (side is not Grid grid
            || grid.ColumnDefinitions.Count < 2)
        {
            return;
        }

        // Grid.GetColumn is 0 for an element that never set Grid.Column.
        int column = Grid.GetColumn(part);
        Collapse(grid.ColumnDefinitions[column]);

        // A column separator stays behind an emptied reading column;
        // hide the one that follows it and give up its width too.
        foreach (var splitter in grid.Children
            .OfType<GridSplitter>()
            .Where(splitter =>
                Grid.GetColumn(splitter) == column + 1))
        {
            // Only splitters in the next column are hidden; a splitter before the emptied column
            // stays.
            splitter.Visibility = Visibility.Collapsed;
            Collapse(
                grid.ColumnDefinitions[column + 1]);
        }
    }

    private static void Collapse(
        ColumnDefinition column)
    {
        // A non-zero MinWidth would keep the column open even with a zero Width, so both are
        // cleared.
        column.MinWidth = 0d;
        column.Width = new GridLength(0d);
    }

    private static List<FrameworkElement> Marked(
        DependencyObject root)
    {
        var marked = new List<FrameworkElement>();

        foreach (var child in Descendants(root))
        {
            if (child is FrameworkElement element
                && GetRole(element) != PageChromeRole.None)
            {
                marked.Add(element);
            }
        }

        return marked;
    }

    /// <summary>
    /// Depth-first walk over the screen's logical children.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(
        DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            // LogicalTreeHelper.GetChildren also yields plain content such as strings. Only
            // dependency objects carry a role or have children to walk.
            if (child is not DependencyObject node)
            {
                continue;
            }

            // Each parent is yielded before its children, so marks are handled in document order.
            yield return node;

            foreach (var descendant in Descendants(node))
            {
                yield return descendant;
            }
        }
    }
}
