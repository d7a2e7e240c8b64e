using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dalvodor.Windows.ClientGate.Charts;
using Dalvodor.Windows.ClientGate.Domain.Inventory;

namespace Dalvodor.Windows.ClientGate.Views;

public partial class InventoryView
{
    private static readonly string[] SortOrders = ["Lowest cover first", "Highest value first", "Most moved first", "By name"];

    // The four statuses a unit can hold, in their own words rather than their storage names.
    private static readonly StatusChoice[] Statuses =
    [
        new("available", "Available"),
        new("quarantined", "In quarantine"),
        new("on_hold", "On hold"),
        new("rejected", "Rejected"),
    ];

    /// <summary>
    /// One figure of the summary grid: the label on the first row and the value below it,
    /// both in the given column. The first column keeps a gap to its neighbour.
    /// </summary>
    private void Metric(string label, string quantity, int column, Grid figures)
    {
        var span = ChartPrimitives.Text(this, label, "RegisterLabel");
        Grid.SetColumn(span, column);
        figures.Children.Add(span);

        var figure = ChartPrimitives.Text(this, quantity, "StatValue");
        figure.FontSize = 20;
        figure.TextWrapping = TextWrapping.Wrap;
        // Only column 0 gets the 10-unit right margin; the other figures sit flush.
        figure.Margin = new Thickness(0, 4, column == 0 ? 10 : 0, 0);
        Grid.SetColumn(figure, column);
        Grid.SetRow(figure, 1);
        figures.Children.Add(figure);
    }

    /// <summary>
    /// Serial lookup for one item: Find, or Enter in the search box while Find is enabled,
    /// lists the matching serials with where each unit sits. A result that arrives after
    /// the lookup has left the detail panel is dropped.
    /// </summary>
    private void WireSerialFind(
        IInventoryReader stock,
        Guid itemId,
        StackPanel host,
        TextBox search,
        Button find,
        TextBox results,
        TextBlock note)
    {
        find.Click += async (_, _) => await FindSerialsAsync();
        search.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter && find.IsEnabled)
            {
                // Marking Enter handled keeps the key from reaching other handlers once it has
                // started a lookup.
                e.Handled = true;
                await FindSerialsAsync();
            }
        };

        async Task FindSerialsAsync()
        {
            // Disabling Find also stops Enter from starting a second lookup while this one runs,
            // because the key handler checks IsEnabled.
            find.IsEnabled = false;
            var result = await stock.ListSerialsAsync(itemId, search.Text.Trim(), default);
            // The lookup is awaited with no cancellation, so the panel may have been replaced
            // meanwhile; writing into a detached panel would be wasted, and Find stays disabled
            // with it.
            if (!DetailHost.Children.Contains(host))
                return;

            find.IsEnabled = true;
            if (!result.Ok)
            {
                results.Text = "Serials could not be read. Use Find to try again.";
                note.Text = result.Failure.Detail;
                return;
            }

            results.Text = result.Value.Count == 0
                ? "No matching serials."
                : string.Join(Environment.NewLine, result.Value.Select(unit =>
                    unit.Serial + "  ·  " + (unit.WarehouseCode is { } code
                        ? code + " · " + InventoryWords.StatusLabel(unit.Status ?? string.Empty)
                        : "out of stock")));

            // A count of exactly 200 is read as a capped result, so the note asks for a narrower
            // search instead of giving a total.
            note.Text = result.Value.Count == 200
                ? "First 200 matches. Narrow the search to find a specific battery. Select text to copy."
                : string.Create(
                    CultureInfo.CurrentCulture,
                    $"{result.Value.Count:N0} {(result.Value.Count == 1 ? "serial" : "serials")} shown. Select text to copy. Units out of stock remain in the traceability history.");
        }
    }
}
