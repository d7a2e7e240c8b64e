using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;

using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Shell;
using Dalvodor.Windows.ClientGate.Domain.Access;
using Dalvodor.Windows.ClientGate.Evidence;
using Dalvodor.Windows.ClientGate.Printing;
using Dalvodor.Windows.ClientGate.Register;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// The cell unit register: filter chips, search, a dependency drill, export and print.
///
/// The evidence log records the time to generate the rows, the time to paint the first screenful
/// after binding, and the time a jump to the far end of the register takes.
/// </summary>
public partial class RegisterView : UserControl
{
    /// <summary>
    /// Raised when the operator asks for a different number of rows, so the shell regenerates and
    /// records a fresh fixture rather than rebinding one already on screen.
    /// </summary>
    public event EventHandler<int>? RowCountRequested;

    private GateEvidenceLog? evidence;
    private IReadOnlyList<CellUnitRow> register = [];
    private IReadOnlyList<CellUnitRow> visible = [];
    private RegisterDrill? drill;
    private readonly StringBuilder typeAhead = new();
    private DateTimeOffset lastTypeAheadKeystroke = DateTimeOffset.MinValue;
    private double lastGenerationMilliseconds;

    /// <summary>Builds the view and offers the row counts the operator may ask for.</summary>
    public RegisterView()
    {
        InitializeComponent();
        RowCountBox.ItemsSource = SampleRegister.OfferedRowCounts;
        // Setting the selection here raises SelectionChanged before the view is loaded;
        // OnRowCountChanged ignores it, so no regeneration is requested at start.
        RowCountBox.SelectedItem = 100000;
    }

    /// <summary>
    /// Applies what this person's role permits on the register. Printing only: a register carries no
    /// write and no configuration action, so any signed-in role may filter and export it, and the
    /// Print control is shown only where "devices.printing" appears in the role's grants.
    /// </summary>
    /// <param name="who">The signed-in principal; it carries no secret, so it may cross the shell's boundary.</param>
    public void ApplyAccess(Principal who)
    {
        ArgumentNullException.ThrowIfNull(who);
        // Only the Print button depends on the role; export and filtering stay available to every
        // principal.
        PrintButton.Visibility = who.Has("devices.printing") ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Gives the view the log, so each bind can record what it measured.</summary>
    public void UseEvidence(GateEvidenceLog log)
    {
        evidence = log;
    }

    /// <summary>
    /// Shows the register, restates the view, and records the bind. Called with the method's output.
    /// </summary>
    /// <param name="rows">The whole register, as the method returned it.</param>
    /// <param name="generationMilliseconds">The method's own report of how long building the frozen rows took.</param>
    public void Show(IReadOnlyList<CellUnitRow> rows, double generationMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // The list is kept by reference, so the view assumes the caller does not change it after
        // handing it over.
        register = rows;
        lastGenerationMilliseconds = generationMilliseconds;
        RefreshChipCounts();
        ApplyFilter(measure: true);
    }

    /// <summary>
    /// Switches to the whole register, clears the search, and narrows the view to what the drill
    /// matches — the landing end of the dependency drill from a profile, a lot or a batch elsewhere.
    /// </summary>
    /// <param name="requested">What the operator drilled in from, in field terms.</param>
    public void ApplyDrill(RegisterDrill requested)
    {
        ArgumentNullException.ThrowIfNull(requested);
        drill = requested;
        // Checking AllChip raises OnFilterChanged, and Clear raises OnFindTextChanged, each
        // filtering once before the drill's own ApplyFilter below; the drill field is set first so
        // those passes already narrow by it.
        AllChip.IsChecked = true;
        FindBox.Clear();
        RefreshDrillChip();
        ApplyFilter(measure: false);
        FocusGrid();
    }

    private void OnClearDrillClicked(object sender, RoutedEventArgs e)
    {
        drill = null;
        RefreshDrillChip();
        ApplyFilter(measure: false);
        FocusGrid();
    }

    private void RefreshDrillChip()
    {
        if (drill is { } active)
        {
            DrillChipText.Text = active.Label;
            DrillChip.Visibility = Visibility.Visible;
        }
        else
        {
            DrillChip.Visibility = Visibility.Collapsed;
        }
    }

    private RegisterFilter SelectedFilter =>
        ReadyChip.IsChecked == true ? RegisterFilter.ReadyToMatch :
        HeldChip.IsChecked == true ? RegisterFilter.Quarantined :
        RejectChip.IsChecked == true ? RegisterFilter.Rejected :
        RegisterFilter.All;

    private void RefreshChipCounts()
    {
        // Chip counts are taken over the whole register, not the filtered view, so they do not
        // change while searching or drilling; they are refreshed only when Show binds new rows.
        AllChip.Content = Chip("All", register.Count);
        ReadyChip.Content = Chip("Ready to match", register.Count(IsReadyToMatch));
        HeldChip.Content = Chip("Quarantined", register.Count(row => row.State == "quarantined"));
        RejectChip.Content = Chip("Rejected", register.Count(row => row.Grade == "reject"));
    }

    private static string Chip(string label, int count) => $"{label}  {count:N0}";

    /// <summary>
    /// A row is ready to match only when it is graded, not a reject, and has no match group yet; an
    /// empty MatchGroup means unassigned.
    /// </summary>
    private static bool IsReadyToMatch(CellUnitRow row) =>
        row.Grade != "reject" && row.MatchGroup.Length == 0 && row.State == "graded";

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        // Checking AllChip in XAML raises Checked during InitializeComponent, before FindBox and
        // the register exist; the IsLoaded guard keeps that early call out of ApplyFilter.
        if (IsLoaded)
        {
            ApplyFilter(measure: false);
        }
    }

    private void OnFindTextChanged(object sender, TextChangedEventArgs e)
    {
        FindPlaceholder.Visibility = FindBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The placeholder is still updated before the guard, so it stays correct even for text set
        // before the view loads.
        if (IsLoaded)
        {
            ApplyFilter(measure: false);
        }
    }

    private void ApplyFilter(bool measure)
    {
        var filter = SelectedFilter;
        var term = FindBox.Text.Trim();

        IEnumerable<CellUnitRow> query = filter switch
        {
            RegisterFilter.ReadyToMatch => register.Where(IsReadyToMatch),
            RegisterFilter.Quarantined => register.Where(row => row.State == "quarantined"),
            RegisterFilter.Rejected => register.Where(row => row.Grade == "reject"),
            _ => register,
        };

        // A dependency drill narrows the view in addition to the filter chip and the search: the
        // register then shows the cell units one profile, lot or batch actually fans out to.
        if (drill is { } narrower)
        {
            query = query.Where(narrower.Matches);
        }

        if (term.Length > 0)
        {
            query = query.Where(row => Matches(row, term));
        }

        // The stopwatch starts before the rows are materialised, so the reported render time
        // includes building the filtered list and binding it, not only painting.
        var render = System.Diagnostics.Stopwatch.StartNew();
        // The query is lazy; materialising it here fixes the snapshot that search, Go To Row,
        // export and print all index into until the next filter.
        visible = [.. query];
        Grid.ItemsSource = visible;

        SubtitleText.Text = visible.Count == register.Count
            ? $"{register.Count:N0} cell units"
            : $"{visible.Count:N0} of {register.Count:N0} cell units";

        // Only a fresh bind from Show is timed and logged; filter, search and drill changes reuse
        // the same rows and would only add noise to the evidence.
        if (!measure)
        {
            return;
        }

        // The dispatcher queue runs this after the grid has been measured, arranged and got ready to
        // draw. It is the first frame the operator sees, so it is the figure the limit is about.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ContextIdle,
            () =>
            {
                render.Stop();
                var renderMilliseconds = render.Elapsed.TotalMilliseconds;
                Report(renderMilliseconds);
            });
    }

    private void Report(double renderMilliseconds)
    {
        MeasurementText.Text =
            $"{visible.Count:N0} rows  ·  {Grid.Columns.Count} columns  ·  " +
            $"generated in {lastGenerationMilliseconds:F0} ms  ·  first painted frame {renderMilliseconds:F0} ms after binding";

        evidence?.Record(new GridObservation(
            RowCount: visible.Count,
            GenerationMilliseconds: lastGenerationMilliseconds,
            FirstRenderMilliseconds: renderMilliseconds,
            Note: "Initial bind of the cell-unit register, with pills, chips and in-cell bars.",
            ObservedAt: DateTimeOffset.Now));
    }

    private void OnRowCountChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignore the transient SelectionChanged that fires when the window first lays the control out,
        // before anything is loaded or bound.
        if (!IsLoaded || RowCountBox.SelectedItem is not int rows)
        {
            return;
        }

        RowCountRequested?.Invoke(this, rows);
    }

    private string ViewDescription()
    {
        var parts = new List<string>();
        if (SelectedFilter != RegisterFilter.All)
        {
            parts.Add(SelectedFilter switch
            {
                RegisterFilter.ReadyToMatch => "ready to match",
                RegisterFilter.Quarantined => "quarantined",
                RegisterFilter.Rejected => "rejected",
                _ => string.Empty,
            });
        }
        if (drill is { } narrower)
        {
            parts.Add(narrower.Label);
        }
        if (FindBox.Text.Trim() is { Length: > 0 } term)
        {
            parts.Add($"matching '{term}'");
        }
        return parts.Count == 0 ? "All cell units" : string.Join(", ", parts);
    }

    private void OnExportClicked(object sender, RoutedEventArgs e)
    {
        // One capture time is used for the suggested file name, so the name reflects when export
        // began, not when the dialog closed.
        var capturedAt = DateTimeOffset.Now;
        var dialog = new SaveFileDialog
        {
            FileName = RegisterCsv.SuggestedFileName(ViewDescription(), capturedAt),
            Filter = "Comma-separated values|*.csv|All files|*.*",
            DefaultExt = ".csv",
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // The wait cursor is reset in finally, so a failed write does not leave the pointer stuck;
        // the failure itself is said in place of the summary.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            File.WriteAllText(dialog.FileName, RegisterCsv.Write(visible), RegisterCsv.FileEncoding);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MeasurementText.Text = $"The file could not be written: {ex.Message}";
            return;
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // The summary is rebuilt after the write, from the same visible list the file holds.
        MeasurementText.Text = $"Exported {visible.Count:N0} rows ({ViewDescription()}) to {dialog.FileName}";
    }

    private void OnPrintClicked(object sender, RoutedEventArgs e)
    {
        // Over 2000 rows the print is refused before any report is built or dialog shown, so an
        // oversized view never reaches the spooler.
        if (visible.Count > RegisterReport.MaximumRows)
        {
            MeasurementText.Text =
                $"{visible.Count:N0} rows is {RegisterReport.PagesFor(visible.Count):N0} pages, past the " +
                $"{RegisterReport.MaximumRows:N0}-row print limit. Filter the view down first.";
            return;
        }

        var printedAt = DateTimeOffset.Now;
        // The report is built before the dialog, with the time the button was pressed, which is
        // also the time written to the evidence log.
        var report = new RegisterReport(visible, ViewDescription(), printedAt);

        // The print dialog is the operator's explicit choice of printer; there is no silent default
        // printing.
        var dialog = new PrintDialog { UserPageRangeEnabled = true };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            dialog.PrintDocument(report, "Dalvodor — cell unit register");
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        MeasurementText.Text =
            $"Sent {visible.Count:N0} rows over {report.PageCount:N0} page(s) to '{dialog.PrintQueue.FullName}'. " +
            "The spooler accepting it is not the same as paper coming out.";

        evidence?.Record(new GridObservation(
            RowCount: visible.Count,
            GenerationMilliseconds: lastGenerationMilliseconds,
            FirstRenderMilliseconds: 0,
            Note: $"Printed the register view ({ViewDescription()}) as {report.PageCount} A4 page(s) to '{dialog.PrintQueue.FullName}'.",
            ObservedAt: printedAt));
    }

    private void OnJumpToEndClicked(object sender, RoutedEventArgs e)
    {
        if (visible.Count == 0)
        {
            return;
        }

        // The last row of the filtered view, not of the whole register, is the target, so a
        // narrowed view measures a shorter jump.
        var last = visible[^1];
        // The stopwatch spans scrolling, selection and the dispatcher reaching ContextIdle, so the
        // figure includes realising the rows near the end.
        var jump = System.Diagnostics.Stopwatch.StartNew();
        Grid.ScrollIntoView(last);
        Grid.SelectedItem = last;
        Grid.CurrentItem = last;

        // The jump to the far end of the list is the part of the experiment a first screenful does not
        // reach: the virtualising panel has to realise the tail of the list. The elapsed time here
        // measures the jump itself, from the click to the next idle of the dispatcher queue.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ContextIdle,
            () =>
            {
                jump.Stop();
                var elapsedMilliseconds = jump.Elapsed.TotalMilliseconds;
                MeasurementText.Text = $"{visible.Count:N0} rows  ·  jump from the top to the last row took {elapsedMilliseconds:F0} ms";
                evidence?.Record(new GridObservation(
                    RowCount: visible.Count,
                    GenerationMilliseconds: lastGenerationMilliseconds,
                    FirstRenderMilliseconds: elapsedMilliseconds,
                    Note: "Jump to the last row, which forces the virtualising panel to realise the far end of the register.",
                    ObservedAt: DateTimeOffset.Now));
                // Focus is returned only after the measurement, so focusing does not fall inside
                // the timed part.
                FocusGrid();
            });
    }

    // --- Find, Find Next and Go To Row ---------------------------------------------------------
    //
    // Every one of them returns focus to the grid, so the keyboard never has to leave it. The search
    // always lands the row it finds as the single selection.

    /// <summary>Moves the keyboard to the search box, with its content selected.</summary>
    public void FocusFind()
    {
        FindBox.Focus();
        FindBox.SelectAll();
    }

    /// <summary>
    /// Moves the selection to the numbered row of the (filtered) view and brings it on screen, then
    /// returns the keyboard to the grid. <see cref="GoToRowDialog"/> reports rows numbered
    /// from one, because that is how an operator counts a register.
    /// </summary>
    public void GoToRow()
    {
        // With an empty view the dialog is never opened, since there is no valid row number to
        // offer.
        if (visible.Count == 0)
        {
            return;
        }

        var dialog = new GoToRowDialog(visible.Count) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() == true && dialog.RowNumber is { } number)
        {
            // The dialog numbers rows from one and Select indexes from zero; row 1 is index 0.
            Select(number - 1);
        }
    }

    /// <summary>
    /// Moves to the next row, or the previous, whose serial, lot number, location, group or supplier
    /// code contains what the search box holds, wrapping round the view.
    /// </summary>
    /// <param name="forward">Whether to move down the register rather than up.</param>
    public void Find(bool forward)
    {
        var term = FindBox.Text.Trim();
        if (term.Length == 0 || visible.Count == 0)
        {
            return;
        }

        // With nothing selected, current is -1, so a forward search starts at row 0 and a backward
        // one at the last row.
        var current = Grid.SelectedItem is CellUnitRow selected ? IndexOf(visible, selected) : -1;
        var step = forward ? 1 : -1;
        // Offsets run up to Count, so every row is tried once and the selected row itself is tried
        // last; the only match comes back to itself rather than being skipped.
        for (var offset = 1; offset <= visible.Count; offset++)
        {
            // The double modulo keeps the index in range when stepping backwards: with 10 rows,
            // current 0 and step -1, (0 - 1) % 10 is -1 in C#, and (-1 + 10) % 10 gives 9, the
            // last row.
            var index = ((current + (step * offset)) % visible.Count + visible.Count) % visible.Count;
            if (Matches(visible[index], term))
            {
                Select(index);
                return;
            }
        }
    }

    private static int IndexOf(IReadOnlyList<CellUnitRow> rows, CellUnitRow row)
    {
        for (var index = 0; index < rows.Count; index++)
        {
            // Reference equality finds the exact selected row object, so two rows with equal
            // values cannot be confused with each other.
            if (ReferenceEquals(rows[index], row))
            {
                return index;
            }
        }
        return -1;
    }

    private static bool Matches(CellUnitRow row, string term) =>
        row.Serial.Contains(term, StringComparison.OrdinalIgnoreCase) ||
        row.MaterialLot.Contains(term, StringComparison.OrdinalIgnoreCase) ||
        row.Location.Contains(term, StringComparison.OrdinalIgnoreCase) ||
        row.MatchGroup.Contains(term, StringComparison.OrdinalIgnoreCase) ||
        row.SupplierCode.Contains(term, StringComparison.OrdinalIgnoreCase);

    private void OnFindBoxKeyDown(object sender, KeyEventArgs e)
    {
        // Enter in the search box finds the next match; Escape clears it and hands the keyboard back
        // to the grid.
        if (e.Key == Key.Return)
        {
            Find(forward: true);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            FindBox.Clear();
            FocusGrid();
            e.Handled = true;
        }
    }

    // --- The grid's own keyboard --------------------------------------------------------------
    //
    // Up, Down, Page Up, Page Down, Home and End move the selection through the DataGrid already. What
    // is added is typing a serial digit to select the row that starts with those digits; whatever has
    // not been consumed still reaches the grid's own handling, so the navigation above still works.

    private void OnGridPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // Escape restarts the type-ahead buffer.
            typeAhead.Clear();
            return;
        }

        var typed = KeyToText(e.Key);
        if (typed.Length == 0)
        {
            return;
        }

        var now = DateTimeOffset.Now;
        // A pause of more than 900 ms starts a new prefix, so typing "12", waiting, then "3" looks
        // for serials starting "3", not "123".
        if (now - lastTypeAheadKeystroke > TimeSpan.FromMilliseconds(900))
        {
            typeAhead.Clear();
        }
        lastTypeAheadKeystroke = now;
        typeAhead.Append(typed);

        var prefix = typeAhead.ToString();
        for (var index = 0; index < visible.Count; index++)
        {
            // The first row in view order wins, so repeated typing of the same prefix does not
            // cycle through matches.
            if (visible[index].Serial.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                Select(index);
                e.Handled = true;
                return;
            }
        }

        // Nothing starts with what has been typed: leave the selection where it is, but consume the
        // key rather than letting the platform move the selection somewhere unintended.
        e.Handled = true;
    }

    /// <summary>
    /// The keyboard letter or digit a key produces, for the unmodified grid only. A key with Control or
    /// Alt held is a command that belongs to somewhere else and must not be swallowed into the row
    /// selection. Shift is allowed: it is how a symbol is typed.
    /// </summary>
    private static string KeyToText(Key key)
    {
        // Any Control, Alt or Windows modifier returns empty, so shortcuts pass through to the
        // grid and the window untouched.
        if (Keyboard.Modifiers is not (ModifierKeys.None or ModifierKeys.Shift))
        {
            return string.Empty;
        }

        if (key >= Key.A && key <= Key.Z)
        {
            // Letters are always upper case; the prefix match ignores case, so Shift makes no
            // difference to the result.
            return ((char)('A' + (key - Key.A))).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (key >= Key.D0 && key <= Key.D9)
        {
            return ((char)('0' + (key - Key.D0))).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        if (key >= Key.NumPad0 && key <= Key.NumPad9)
        {
            return ((char)('0' + (key - Key.NumPad0))).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        // OemMinus yields "-" whether or not Shift is held, since the key code does not tell the
        // two apart.
        if (key is Key.OemMinus)
        {
            return "-";
        }

        return string.Empty;
    }

    /// <summary>
    /// Selects the row at the given position of the visible register — the landing end of search,
    /// Go To Row and type-ahead — and brings it into view.
    /// </summary>
    private void Select(int index)
    {
        var row = visible[index];
        Grid.SelectedItem = row;
        Grid.CurrentItem = row;
        Grid.ScrollIntoView(row);
        FocusGrid();
    }

    private void FocusGrid()
    {
        // Selecting the top row only when nothing is selected keeps an existing selection across
        // filter changes, as long as the row is still in view.
        if (Grid.SelectedItem is null && visible.Count > 0)
        {
            // With nothing selected, fall back to the top row rather than leaving the grid with no
            // selection.
            Grid.SelectedItem = visible[0];
        }
        Grid.Focus();
    }
}
