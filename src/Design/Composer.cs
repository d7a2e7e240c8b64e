using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Dalvodor.Windows.ClientGate.Design;

/// <summary>A traditional data-entry card reshaped as a worksheet: inside a tinted stripe, a
/// title, an instruction note, then lines side by side, fields in puddled rows, and the totals,
/// carried on top of the screenshot.</summary>
internal sealed class Composer
{
    /// <summary>Card width when a line editor sits beside the fields.</summary>
    public const double WideWidth = 1180;

    /// <summary>Card width while there are no line editors — a plain dialog.</summary>
    public const double NarrowWidth = 720;

    /// <summary>The width of a field in a puddle.</summary>
    public const double FieldWidth = 255;

    private readonly Border card, result;
    private readonly Grid body;
    private readonly string tint;
    private Border? summaryBand;
    private TextBlock? title, previewNote;
    private readonly ButtonBase cancel;
    private ButtonBase? submit, addLine;
    private readonly Grid overlay;
    private readonly DockPanel stage;
    private readonly TextBlock total;
    private ScrollViewer? scroller;
    private Panel? cardHome, resultHome;
    private int cardIndex, resultIndex;

    /// <summary>Fires when a composer card comes up or goes down, with the card's title while it is
    /// up and null when it goes.</summary>
    public static event EventHandler<string?>? TitleShown;

    /// <summary>Siblings hidden while the card is up, so the deck can return exactly what it cleared.</summary>
    private readonly List<(UIElement Element, Visibility Visibility)> above = [];

    /// <summary>The puddles of fields, each shown only while it holds something to show.</summary>
    private readonly List<Border> groups = [];

    /// <summary>Every line editor on the card.</summary>
    private readonly List<ItemsControl> lines = [];

    /// <param name="card">The screen's card, in the visual tree.</param>
    /// <param name="result">The card's result panel, when it has one.</param>
    /// <param name="cancel">Closes the form without saving.</param>
    /// <param name="tint">The name each token is derived from: "Red" resolves TintRed,
    /// TintRedSoft and TintRedDark.</param>
    private Composer(Border card, Border? result, ButtonBase cancel, Grid overlay, DockPanel stage, TextBlock total, Grid body, string tint)
    {
        this.card = card;
        this.result = result;
        this.body = body;
        this.tint = tint;
        this.cancel = cancel;
        this.overlay = overlay;
        this.stage = stage;
        this.total = total;
    }

    /// <summary>Reshapes the card and lays an overlay over its grid that carries the card while it
    /// is shown; the result panel rides along above it.</summary>
    /// <remarks><paramref name="tint"/> is interpolated into resource keys.</remarks>
    public static Composer Attach(Border card, Border? result, ButtonBase submit, ButtonBase cancel, string tint)
    {
        ArgumentException.ThrowIfNullOrEmpty(tint);
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(submit);
        ArgumentNullException.ThrowIfNull(cancel);
        // The fields must arrive as one StackPanel because its children are lifted out one by one
        // and re-sorted into the worksheet.
        if (card.Child is not StackPanel fields)
        {
            throw new InvalidOperationException("A composer card holds its fields in one StackPanel.");
        }

        // This takes the nearest logical ancestor Grid with at least three columns, so an inner
        // Grid with fewer columns is passed over. The overlay then spans all of that grid's
        // columns and rows.
        Grid body = Ancestors(card).OfType<Grid>().FirstOrDefault(grid => grid.ColumnDefinitions.Count >= 3)
            ?? throw new InvalidOperationException("The form card is not inside a list-and-pane grid.");
        var total = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 4) };
        total.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        var stage = new DockPanel { LastChildFill = true };
        var overlay = new Grid { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 16) };
        overlay.SetResourceReference(Panel.BackgroundProperty, "Bg");
        overlay.Children.Add(stage);
        Grid.SetColumnSpan(overlay, body.ColumnDefinitions.Count);
        // A grid with no row definitions still lays out one implicit row, so the span never drops
        // below 1.
        Grid.SetRowSpan(overlay, Math.Max(1, body.RowDefinitions.Count));
        // Z-index 50 puts the overlay above the body's other children while it is visible.
        Panel.SetZIndex(overlay, 50);
        body.Children.Add(overlay);

        var composer = new Composer(card, result, cancel, overlay, stage, total, body, tint);
        composer.Reshape(fields, submit);
        composer.submit = submit;
        // This is null when no button has the automation name "Add a line"; the Ctrl+L hint, the
        // handler and the shortcut then stay off.
        composer.addLine = FindButton(card, "Add a line");
        Shortcut.SetHint(submit, "Ctrl+S");
        Shortcut.SetHint(cancel, "Esc");
        if (composer.addLine is not null)
        {
            Shortcut.SetHint(composer.addLine, "Ctrl+L");
            // Focusing waits until Loaded priority so the new line's container has been generated.
            // Without the wait, ContainerFromIndex would return null.
            composer.addLine.Click += (_, _) =>
                overlay.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(composer.FocusLastLineItem));
        }

        // Opening and closing follow the card's own Visibility, so the screen keeps showing and
        // hiding the card as it did before.
        DependencyPropertyDescriptor
            .FromProperty(UIElement.VisibilityProperty, typeof(Border))
            .AddValueChanged(card, composer.OnCardVisibilityChanged);
        overlay.PreviewKeyDown += composer.OnKeyDown;
        // Any text or selection change anywhere inside the overlay recounts, because a line's
        // amount may hang on either.
        overlay.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler((_, _) => composer.Recount()));
        overlay.AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler((_, _) => composer.Recount()));
        // A click may add or remove a line; the count waits until that change has landed.
        overlay.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, _) =>
            overlay.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (Action)composer.Recount)));
        return composer;
    }

    /// <summary>True while the overlay carries the card.</summary>
    public bool IsOpen => overlay.Visibility == Visibility.Visible;

    /// <summary>Sets the title, note, fields and buttons into the worksheet layout.</summary>
    private void Reshape(StackPanel fields, ButtonBase submit)
    {
        // Children are copied before the clear because each one moves to a new parent. An element
        // can have only one logical parent, so it must leave this panel first.
        UIElement[] children = fields.Children.Cast<UIElement>().ToArray();
        fields.Children.Clear();
        int from = 0;
        TextBlock? note = null;

        var inner = new StackPanel();
        var band = new Border { Height = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 0, 12) };
        band.SetResourceReference(Border.BackgroundProperty, Token(""));
        inner.Children.Add(band);
        // A title is taken only when the first child is a TextBlock, and a note only when the
        // second one is as well. With no title, no note is looked for.
        if (children.Length > 0 && children[0] is TextBlock head)
        {
            title = head;
            // The title is collapsed, but its text changes still announce the title while the card
            // is open.
            head.Visibility = Visibility.Collapsed;
            inner.Children.Add(head);
            from = 1;
            DependencyPropertyDescriptor
                .FromProperty(TextBlock.TextProperty, typeof(TextBlock))
                .AddValueChanged(head, (_, _) => AnnounceTitle());
            if (children.Length > 1 && children[1] is TextBlock lead)
            {
                note = lead;
                from = 2;
            }
        }
        if (note is not null)
        {
            note.Margin = new Thickness(0);
            note.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            var notice = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 0, 10), Child = note };
            notice.SetResourceReference(Border.BackgroundProperty, Token("Soft"));
            DependencyPropertyDescriptor
                .FromProperty(TextBlock.TextProperty, typeof(TextBlock))
                .AddValueChanged(note, (_, _) => notice.Visibility = string.IsNullOrWhiteSpace(note.Text) ? Visibility.Collapsed : Visibility.Visible);
            // The value-changed hook fires only on later changes, so the note's starting
            // visibility is set here from its current text.
            notice.Visibility = string.IsNullOrWhiteSpace(note.Text) ? Visibility.Collapsed : Visibility.Visible;
            inner.Children.Add(notice);
        }

        // The last panel holding the submit button is the button bar.
        UIElement? buttons = children.LastOrDefault(child => child is Panel panel && Contains(panel, submit));
        // The preview note, when there is one, joins the band beside the total; found by it,
        // never taken for a button.
        UIElement? preview = Enumerable.Reverse(children)
            .SkipWhile(child => child != buttons)
            .Skip(1)
            .FirstOrDefault(child => child is TextBlock block && block.Name == "PreviewNote");

        // The footer: the summary band on the left, the buttons on the right.
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(0, 12, 0, 0),
            Margin = new Thickness(0, 12, 0, 0),
        };
        footer.SetResourceReference(Border.BorderBrushProperty, "Line");

        var foot = new Grid();
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var money = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        total.SetResourceReference(TextBlock.ForegroundProperty, Token(""));
        money.Children.Add(total);
        if (preview is TextBlock previewText)
        {
            previewText.Margin = new Thickness(0);
            money.Children.Add(previewText);
            previewNote = previewText;
            DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock)).AddValueChanged(previewText, (_, _) => ShowSummary());
            DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(TextBlock)).AddValueChanged(previewText, (_, _) => ShowSummary());
        }
        summaryBand = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 9, 14, 9),
            Margin = new Thickness(0, 0, 24, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Child = money,
            Visibility = Visibility.Collapsed,
        };
        summaryBand.SetResourceReference(Border.BackgroundProperty, Token("Soft"));
        foot.Children.Add(summaryBand);
        if (buttons is FrameworkElement bar)
        {
            bar.Margin = new Thickness(0);
            bar.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(bar, 1);
            foot.Children.Add(bar);
        }
        footer.Child = foot;

        var workspace = new StackPanel();
        WrapPanel? fieldGroup = null;
        // Fields pack into wrapping puddles; a line editor or the settings rows close the group
        // and sit at the card's width of their own.
        foreach (UIElement item in children.Skip(from))
        {
            // The button bar and the preview already sit in the footer, so they are not placed
            // twice.
            if (item == buttons || item == preview) continue;
            // Blocks with these names stay inside a puddle at its full width, while any line
            // editors they hold are still collected.
            bool packs = item is FrameworkElement { Name: "ChecksRow" or "RolesPanel" or "FormPanel" };
            // The pattern [_, ..] means Lines found at least one line editor under the item.
            if (packs || item is ItemsControl || Lines(item) is [_, ..] || item is FrameworkElement { Name: "SettingsRows" })
            {
                foreach (ItemsControl control in Lines(item))
                {
                    lines.Add(control);
                }
                if (!packs)
                {
                    // The group is reset, so fields that follow this item start a new puddle below
                    // it.
                    fieldGroup = null;
                    workspace.Children.Add(item);
                    continue;
                }
            }

            if (fieldGroup is null)
            {
                fieldGroup = new WrapPanel();
                var puddle = new Border
                {
                    CornerRadius = new CornerRadius(6),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(16, 8, 0, 12),
                    Margin = new Thickness(0, 0, 0, 14),
                    Child = fieldGroup,
                };
                puddle.SetResourceReference(Border.BackgroundProperty, "Surface2");
                puddle.SetResourceReference(Border.BorderBrushProperty, "Line");
                workspace.Children.Add(puddle);
                groups.Add(puddle);
            }
            if (packs)
            {
                // Packed blocks take the whole width of the group.
                if (item is FrameworkElement block)
                {
                    block.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = fieldGroup });
                    block.Margin = new Thickness(0, 0, 0, 8);
                }
            }
            else if (item is TextBlock line)
            {
                line.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = fieldGroup });
                line.Margin = new Thickness(0, 0, 0, 8);
                DependencyPropertyDescriptor
                    .FromProperty(TextBlock.TextProperty, typeof(TextBlock))
                    .AddValueChanged(line, (_, _) => ShowGroups());
            }
            else if (item is FrameworkElement box)
            {
                if (NamedNote(box) is TextBox notes)
                {
                    // A note is a field of its own, but with lines to write in.
                    box.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth") { Source = fieldGroup });
                    box.Margin = new Thickness(0, 0, 0, 4);
                    notes.MinHeight = 64;
                    notes.AcceptsReturn = true;
                    notes.TextWrapping = TextWrapping.Wrap;
                    notes.VerticalContentAlignment = VerticalAlignment.Top;
                    notes.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                }
                else
                {
                    box.Margin = new Thickness(0, 0, 20, 4);
                    box.Width = FieldWidth;
                }
            }
            // Every placed item reports visibility changes, so a puddle collapses once nothing
            // visible is left in it.
            DependencyPropertyDescriptor
                .FromProperty(UIElement.VisibilityProperty, typeof(UIElement))
                .AddValueChanged(item, (_, _) => ShowGroups());
            if (item is Grid rows)
            {
                // Grids in a puddle close the gaps left by their hidden fields.
                FuseColumns(rows);
            }
            fieldGroup.Children.Add(item);
        }

        scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(0, 0, 8, 0),
            Content = workspace,
        };
        // DockPanel fills with its last child, so the scroller, added last, takes the height left
        // between the title block at the top and the footer at the bottom.
        var layout = new DockPanel();
        DockPanel.SetDock(inner, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(inner);
        layout.Children.Add(footer);
        layout.Children.Add(scroller);
        card.Child = layout;
        card.Padding = new Thickness(20, 16, 24, 16);
        card.Margin = new Thickness(0);
    }

    /// <summary>A card showing brings the deck up; a card collapsing lowers it.</summary>
    private void OnCardVisibilityChanged(object? sender, EventArgs e)
    {
        // Both branches also check IsOpen, so a repeated visibility change never opens or closes
        // twice.
        if (card.Visibility == Visibility.Visible && !IsOpen)
        {
            Open();
        }
        else if (card.Visibility != Visibility.Visible && IsOpen)
        {
            Close();
        }
    }

    /// <summary>Moves the card — and its result panel — onto the overlay, which lays them out in
    /// the same shell grid the screen used before.</summary>
    private void Open()
    {
        // The index is kept so the card goes back to the same slot in its old panel. It is -1 when
        // the card's parent is not a Panel.
        cardHome = Move(card, out cardIndex);
        if (result is not null)
        {
            resultHome = Move(result, out resultIndex);
            DockPanel.SetDock(result, Dock.Top);
            stage.Children.Add(result);
        }
        stage.Children.Add(card);
        card.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        overlay.Visibility = Visibility.Visible;
        // The body's siblings step aside; closing brings them back.
        HideAbove();
        AnnounceTitle();
        // The card widens once its first line editor appears.
        card.LayoutUpdated += OnCardLayoutUpdated;
        overlay.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            Fit();
            ShowGroups();
            Recount();
            // Moving the focus may scroll the first field into view, so the top is restored after it.
            scroller?.ScrollToHome();
            card.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
            scroller?.ScrollToHome();
        }));
    }

    /// <summary>Returns everything to the deck before the card goes back to it.</summary>
    private void Close()
    {
        card.LayoutUpdated -= OnCardLayoutUpdated;
        overlay.Visibility = Visibility.Collapsed;
        // A null title tells listeners that no composer card is up.
        TitleShown?.Invoke(this, null);
        foreach ((UIElement element, Visibility visibility) in above)
        {
            element.Visibility = visibility;
        }
        above.Clear();
        // Clearing the stage detaches the card and the result panel before they go home.
        stage.Children.Clear();
        // The width cap and alignment set by Fit are undone, so the card lays out as it did before
        // opening.
        card.MaxWidth = double.PositiveInfinity;
        card.VerticalAlignment = VerticalAlignment.Stretch;
        // The result panel left its home after the card, so it goes back first and each index
        // points at the slot it was taken from.
        if (result is not null)
        {
            result.MaxWidth = double.PositiveInfinity;
            Return(result, resultHome, resultIndex);
        }
        Return(card, cardHome, cardIndex);
    }

    /// <summary>Collapses the visible siblings of the body grid while the composer is up; closing
    /// restores them.</summary>
    private void HideAbove()
    {
        // The list is emptied first so that only the siblings hidden by this opening are restored.
        above.Clear();
        if (body.Parent is not Panel parent)
        {
            return;
        }
        foreach (UIElement element in parent.Children.OfType<UIElement>())
        {
            // Siblings that were already collapsed are not recorded, so closing does not show what
            // the screen had hidden.
            if (element != body && element.Visibility != Visibility.Collapsed)
            {
                above.Add((element, element.Visibility));
                element.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>Shows a group while one of its children is visible and is not an empty text block,
    /// and collapses it otherwise.</summary>
    private void ShowGroups()
    {
        foreach (Border group in groups)
        {
            bool any = group.Child is Panel panel && panel.Children.OfType<UIElement>().Any(child =>
                child.Visibility == Visibility.Visible && child is not TextBlock { Text.Length: 0 });
            group.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Names the form in the window title while it is on the desk.</summary>
    private void AnnounceTitle()
    {
        if (IsOpen && title is { Text.Length: > 0 } text)
        {
            TitleShown?.Invoke(this, text.Text);
        }
    }

    /// <summary>
    /// With tint "Red", Token("Soft") gives "TintRedSoft" and Token("") gives "TintRed".
    /// </summary>
    private string Token(string suffix) => $"Tint{tint}{suffix}";

    /// <summary>Shows the line's band while there is something to read — the total, or the part
    /// preview — and collapses it while there is not, so no empty slab sits under the card's
    /// buttons.</summary>
    private void ShowSummary()
    {
        if (summaryBand is null)
        {
            return;
        }
        // The preview counts only while it is visible and its text is not blank.
        bool shown = previewNote is { Visibility: Visibility.Visible } note && !string.IsNullOrWhiteSpace(note.Text);
        summaryBand.Visibility = total.Visibility == Visibility.Visible || shown
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnCardLayoutUpdated(object? sender, EventArgs e) => Fit();

    /// <summary>Widens the card while a line editor is shown and narrows it otherwise; a narrow
    /// card sits at the top instead of stretching.</summary>
    private void Fit()
    {
        // Visibility is checked up through the logical parents to the card, so a line editor
        // inside a collapsed block does not widen the card.
        bool wide = lines.Any(Shown);
        double width = wide ? WideWidth : NarrowWidth;
        // An exact compare is enough here, since the value is only ever one of the two constants
        // or infinity.
        if (card.MaxWidth != width)
        {
            card.MaxWidth = width;
            card.VerticalAlignment = wide ? VerticalAlignment.Stretch : VerticalAlignment.Top;
            if (result is not null)
            {
                result.MaxWidth = width;
            }
        }
    }

    /// <summary>Collapses the columns of a grid that hold a hidden field, and its empty columns with
    /// them, so the visible cells close up; the widths come back as the fields show again.</summary>
    private static void FuseColumns(Grid grid)
    {
        if (grid.ColumnDefinitions.Count < 2)
        {
            return;
        }
        // The designed widths are captured once, so a column comes back to its exact original
        // width when its field shows again.
        GridLength[] original = grid.ColumnDefinitions.Select(column => column.Width).ToArray();
        DependencyPropertyDescriptor watch = DependencyPropertyDescriptor.FromProperty(UIElement.VisibilityProperty, typeof(UIElement));
        foreach (UIElement child in grid.Children.OfType<UIElement>())
        {
            watch.AddValueChanged(child, Restretch);
        }
        // The widths are applied once here for the fields as they stand now, and again on every
        // visibility change.
        Restretch(null, EventArgs.Empty);

        void Restretch(object? sender, EventArgs e)
        {
            // This collects the columns of children that are not visible. For example, with four
            // columns, a hidden field in column 2 and nothing in column 3, both get width 0. Once
            // no child is hidden, all four columns return to their original widths.
            HashSet<int> hidden = [.. grid.Children.OfType<UIElement>()
                .Where(child => child.Visibility != Visibility.Visible)
                .Select(Grid.GetColumn)];
            bool fused = hidden.Count > 0;
            for (int column = 0; column < original.Length; column++)
            {
                bool hasChild = grid.Children.OfType<UIElement>()
                    .Any(child => Grid.GetColumn(child) == column);
                // A column holding a hidden field collapses; while any does, so do empty columns.
                grid.ColumnDefinitions[column].Width = hidden.Contains(column) ? new GridLength(0)
                    : !hasChild && fused ? new GridLength(0)
                    : original[column];
            }
        }
    }

    /// <summary>Whether the element and every logical parent up to the card is visible.</summary>
    private bool Shown(FrameworkElement element)
    {
        // The walk stops at the card, so the card's own Visibility and anything above it are never
        // checked.
        for (DependencyObject? node = element; node is not null && !ReferenceEquals(node, card); node = LogicalTreeHelper.GetParent(node))
        {
            if (node is UIElement visible && visible.Visibility != Visibility.Visible)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Escape closes the card; Ctrl+S or Ctrl+Enter saves and Ctrl+L adds a line.</summary>
    /// <remarks>Escape over an open picker is the picker's and is left to it.</remarks>
    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (!IsOpen)
        {
            return;
        }
        // Other modifiers held together with Ctrl still count as Ctrl.
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        if (e.Key == Key.Escape)
        {
            // While a ComboBox dropdown is open, Escape is left to close that dropdown and not the
            // form.
            if (InOpenPicker(e.OriginalSource as DependencyObject))
            {
                return;
            }
            e.Handled = true;
            Cancel();
        }
        else if (ctrl && e.Key is Key.S or Key.Enter)
        {
            if (submit is { IsEnabled: true, IsVisible: true })
            {
                e.Handled = true;
                // Moving focus off the editor first lets a TextBox push its text to its binding on
                // lost focus before the submit handlers read it.
                if (Keyboard.FocusedElement is UIElement editor)
                {
                    editor.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                }
                // Only the Click event is raised here, and only while submit is enabled and
                // visible.
                submit.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, submit));
            }
        }
        else if (ctrl && e.Key == Key.L && addLine is { IsEnabled: true, IsVisible: true })
        {
            e.Handled = true;
            addLine.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, addLine));
        }
    }

    /// <summary>Whether the node sits inside a dropdown that is open.</summary>
    private static bool InOpenPicker(DependencyObject? node)
    {
        while (node is not null)
        {
            if (node is ComboBox { IsDropDownOpen: true })
            {
                return true;
            }
            // Visual parents are followed where they exist, and logical parents everywhere else,
            // so the walk can climb out of a dropdown's popup content.
            node = node is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>Puts the focus on the first picker of the last line in the first shown line editor
    /// that has one.</summary>
    private void FocusLastLineItem()
    {
        foreach (ItemsControl control in lines.Where(Shown))
        {
            // ContainerFromIndex returns null for a line whose container has not been generated
            // yet, and that editor is then skipped.
            if (control.Items.Count > 0
                && control.ItemContainerGenerator.ContainerFromIndex(control.Items.Count - 1) is DependencyObject container
                && Descendant<ComboBox>(container) is { } first)
            {
                first.Focus();
                return;
            }
        }
    }

    /// <summary>The first element of a line, by tree walk when the template buries it.</summary>
    private static T? Descendant<T>(DependencyObject root) where T : DependencyObject
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, index);
            if (child is T match)
            {
                return match;
            }
            if (Descendant<T>(child) is T inner)
            {
                return inner;
            }
        }
        return null;
    }

    /// <summary>The notes box, named NotesInput, anywhere under the element.</summary>
    private static TextBox? NamedNote(DependencyObject root)
    {
        if (root is TextBox { Name: "NotesInput" } named)
        {
            return named;
        }
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is DependencyObject dependency && NamedNote(dependency) is TextBox found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>The button with the given automation name, on any panel that holds one.</summary>
    private static ButtonBase? FindButton(DependencyObject root, string name)
    {
        foreach (object child in LogicalTreeHelper.GetChildren(root))
        {
            if (child is ButtonBase { } button && AutomationProperties.GetName(button) == name)
            {
                return button;
            }
            if (child is DependencyObject dependency && FindButton(dependency, name) is { } found)
            {
                return found;
            }
        }
        return null;
    }

    /// <summary>Closes only when the screen has not disabled the cancel button.</summary>
    private void Cancel()
    {
        // A disabled cancel button blocks Escape too, so the screen keeps control of when the form
        // may close.
        if (cancel.IsEnabled)
        {
            cancel.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, cancel));
        }
    }

    /// <summary>The running total of the visible lines; it is hidden while no line has an amount.</summary>
    private void Recount()
    {
        // The sum is kept in decimal so money adds exactly. Lines whose Amount is null are skipped
        // and not counted.
        decimal sum = 0;
        int counted = 0;
        foreach (ItemsControl control in lines.Where(Shown))
        {
            foreach (ILineAmount line in control.Items.OfType<ILineAmount>())
            {
                if (line.Amount is { } amount)
                {
                    sum += amount;
                    counted++;
                }
            }
        }
        // A line with an amount of zero still counts, so the total shows even when it reads ₹0.00.
        total.Visibility = counted > 0 ? Visibility.Visible : Visibility.Collapsed;
        // In the current culture, amounts of 100.50 and 20 give something like "Lines: ₹120.50
        // before GST", using that culture's separators.
        total.Text = string.Create(CultureInfo.CurrentCulture, $"Lines: ₹{sum:N2} before GST");
        total.FontWeight = FontWeights.SemiBold;
        ShowSummary();
    }

    private static Panel? Move(FrameworkElement element, out int index)
    {
        if (element.Parent is not Panel home)
        {
            index = -1;
            return null;
        }
        index = home.Children.IndexOf(element);
        home.Children.Remove(element);
        return home;
    }

    private static void Return(FrameworkElement element, Panel? home, int index)
    {
        if (element.Parent is Panel parent)
        {
            parent.Children.Remove(element);
        }
        // The index is clamped in case the home panel lost children while the card was away. A -1
        // index inserts at the front, but only when there is a home panel.
        home?.Children.Insert(Math.Clamp(index, 0, home.Children.Count), element);
    }

    private static IEnumerable<DependencyObject> Ancestors(DependencyObject start)
    {
        for (DependencyObject? node = LogicalTreeHelper.GetParent(start); node is not null; node = LogicalTreeHelper.GetParent(node))
        {
            yield return node;
        }
    }

    private static bool Contains(DependencyObject root, DependencyObject target)
    {
        if (ReferenceEquals(root, target))
        {
            return true;
        }
        return LogicalTreeHelper.GetChildren(root)
            .OfType<DependencyObject>()
            .Any(child => Contains(child, target));
    }

    /// <summary>A line editor is always a list — its items are the lines.</summary>
    /// <remarks>Comboboxes carry a dropdown list of their own, inside the template.</remarks>
    private static List<ItemsControl> Lines(UIElement root)
    {
        var found = new List<ItemsControl>();
        void Walk(object node)
        {
            // Selectors such as ComboBox and ListBox are ItemsControls but not line editors. The
            // walk stops at the first list it finds, so lists nested inside it are not collected.
            if (node is ItemsControl list and not Selector)
            {
                found.Add(list);
                return;
            }
            if (node is DependencyObject dependency)
            {
                foreach (object child in LogicalTreeHelper.GetChildren(dependency))
                {
                    Walk(child);
                }
            }
        }
        Walk(root);
        return found;
    }
}
