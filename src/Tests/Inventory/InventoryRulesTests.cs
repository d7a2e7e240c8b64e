using Dalvodor.Windows.ClientGate.Domain;
using Dalvodor.Windows.ClientGate.Domain.Inventory;
using Xunit;

namespace Dalvodor.Windows.ClientGate.Tests.Inventory;

/// <summary>The clerk's words, the usage figures and the valuation file under the Inventory screen.</summary>
public sealed class InventoryRulesTests
{
    /// <summary>
    /// Known refusal codes become the clerk's own sentence, with the unit and the warehouse filled
    /// in. Any other code falls back to the cell's message. A 403 and a tenant_access_denied
    /// refusal read the same.
    /// </summary>
    [Theory]
    [InlineData("inventory_insufficient_stock", "There isn't that much in WH-A. Check what is on hand there and try a smaller quantity.")]
    [InlineData("inventory_unit_cost_required", "Enter what it cost per KG. There is nothing on hand to take an average from.")]
    [InlineData("http_403", "You do not have permission to record this. Ask for the stores role.")]
    [InlineData("tenant_access_denied", "You do not have permission to record this. Ask for the stores role.")]
    [InlineData("inventory_something_new", "The cell's own words.")]
    public void DescribesARefusalInTheClerksWords(string code, string expected)
    {
        // The status here is 409 for every row, so the http_403 case shows that the code alone
        // chooses the sentence.
        Assert.Equal(expected, InventoryWords.Describe(new CellFailure(409, code, "The cell's own words."), "KG", "WH-A"));
    }

    /// <summary>
    /// A known key gets its label; an unknown key is shown exactly as sent (cycle_count,
    /// in_transit, tools).
    /// </summary>
    [Theory]
    [InlineData("sales_return", "Customer return", "on_hold", "on hold", "adapter", "Chargers")]
    [InlineData("cycle_count", "cycle_count", "in_transit", "in_transit", "tools", "Tools")]
    public void NamesKindsStatusesAndCategoriesAndFallsBackToTheKey(
        string kind, string kindLabel, string status, string statusLabel, string category, string categoryLabel)
    {
        Assert.Equal(
            (kindLabel, statusLabel, categoryLabel),
            (InventoryWords.KindLabel(kind), InventoryWords.StatusLabel(status), InventoryWords.CategoryLabel(category)));
    }

    [Fact]
    public void WorksTheWeeklyBalancesBackFromOnHandAndCountsThirtyDaysOfMovement()
    {
        // On hand is 50. Stepping back a week undoes the +10 of today, giving 40. Another week
        // undoes the -5 from ten days ago, giving 45. The list runs oldest first.
        var asAt = new DateOnly(2026, 5, 5);
        (DateOnly, decimal)[] moved = [(asAt, 10m), (asAt.AddDays(-10), -5m), (asAt.AddDays(-29), -4m), (asAt.AddDays(-30), 100m)];

        Assert.Equal([45d, 40d, 50d], StockHistory.Weekly(50m, moved, asAt, 3));
        // The net is 10 - 5 - 4 = 1. The +100 exactly thirty days back falls outside the window.
        Assert.Equal(1m, StockHistory.NetSince(moved, asAt, 30));
    }

    [Fact]
    public void WritesTheValuationWithItsTotalAndLeavesAMissingCostEmpty()
    {
        // The header keeps the offset as given (+05:30) rather than converting it to another zone.
        var asAt = new DateTimeOffset(2026, 5, 5, 9, 30, 0, TimeSpan.FromHours(5.5));
        // The cost of 102.4523 is written as 102.45, and the value of 12345.5 as 12345.50.
        // Quantities keep only the decimals they have. A null cost leaves its field empty.
        ValuationRow[] rows =
        [
            new("CELL-21700", "Cell, 21700", "Cells", "NOS", 120.5m, 100.5m, 20m, 0m, 0m, 102.4523m, 12345.5m, 150m, true),
            new("=PACK", "Pack", "Finished packs", "NOS", 0m, 0m, 0m, 0m, 0m, null, 0m, 0m, false),
        ];

        // The field holding a comma is quoted. The code starting with = gets a leading apostrophe
        // so a spreadsheet does not read it as a formula. Lines end in CRLF, and only the valued
        // rows count towards the total.
        var csv = StockValuationCsv.Write("Acme Cells", asAt, rows);

        Assert.Equal(
            "# Stock valuation of Acme Cells as at 2026-05-05 09:30 +05:30 at the moving weighted average, in rupees\r\n"
            + StockValuationCsv.Header + "\r\n"
            + "CELL-21700,\"Cell, 21700\",Cells,NOS,120.5,100.5,20,0,0,102.45,12345.50,150,yes\r\n"
            + "'=PACK,Pack,Finished packs,NOS,0,0,0,0,0,,0.00,0,no\r\n"
            + "# Total value,12345.50\r\n",
            csv);
        // The company name is lower-cased, and its spaces and brackets collapse to single hyphens.
        // The time is written as 0930.
        Assert.Equal("stock-valuation-north-store-main-2026-05-05-0930.csv", StockValuationCsv.SuggestedFileName("North Store (Main)", asAt));
    }
}
