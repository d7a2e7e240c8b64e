using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace Dalvodor.Windows.ClientGate.Shell;

/// <summary>
/// A small modal "Go to row" prompt: asks for a 1-based row number between 1
/// and the row count, and reports the chosen row via <see cref="RowNumber"/>
/// when the person confirms (the caller checks <c>ShowDialog() == true</c> and
/// reads the result).
/// </summary>
public partial class GoToRowDialog : Window
{
    private readonly int rowCount;

    /// <summary>
    /// A prompt whose text reads <c>"Row number, 1 to {rowCount}"</c>, with a
    /// hint that rewords itself to the same range when the typed number is out
    /// of range. <c>DialogResult == true</c> means the person confirmed a valid
    /// row number, read from <see cref="RowNumber"/>.
    /// </summary>
    public GoToRowDialog(int rowCount)
    {
        // A zero or negative count throws, so the accepted range 1..rowCount is never empty.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(rowCount);
        InitializeComponent();
        this.rowCount = rowCount;
        // The count is formatted for the current culture (12345 shows as "12,345" in en-US).
        // Commit parses with AllowThousands in the same culture, so a number typed the way it is
        // shown is accepted.
        PromptText.Text = $"Row number, 1 to {rowCount.ToString("N0", CultureInfo.CurrentCulture)}";

        // Focus is set on Loaded because before that the box cannot take it.
        Loaded += (_, _) =>
        {
            RowNumberBox.Focus();
        };
    }

    /// <summary>
    /// The row number the person chose, set only when the dialog closed with a
    /// valid row number; null otherwise.
    /// </summary>
    public int? RowNumber { get; private set; }

    private void OnGoClicked(object sender, System.Windows.RoutedEventArgs e) => Commit();

    private void OnRowNumberKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            Commit();
            e.Handled = true;
        }
    }

    private void Commit()
    {
        // Non-numeric or out-of-range input keeps the dialog open. A leading sign parses, but any
        // value below 1 fails the range check.
        if (int.TryParse(
                RowNumberBox.Text.Trim(),
                NumberStyles.Integer | NumberStyles.AllowThousands,
                CultureInfo.CurrentCulture,
                out int parsed) && parsed >= 1 && parsed <= rowCount)
        {
            RowNumber = parsed;
            // Setting DialogResult closes the modal window, and ShowDialog returns true.
            DialogResult = true;
            return;
        }

        // A failed attempt rewords the prompt and selects the typed text so the next entry
        // replaces it.
        PromptText.Text = $"Enter a row number between 1 and {rowCount.ToString("N0", CultureInfo.CurrentCulture)}.";
        RowNumberBox.SelectAll();
        RowNumberBox.Focus();
    }
}
