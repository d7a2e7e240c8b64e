namespace Dalvodor.Windows.ClientGate.Domain.Inventory;

/// <summary>Counting stock against the ledger: what to record and the arithmetic to check.</summary>
internal static class StockCount
{
    /// <summary>
    /// The adjustment the count makes against what the ledger says is on hand, and what the clerk
    /// must still fill in before it can be recorded.
    /// </summary>
    internal static (decimal Adjustment, string? Why) Compare(
        decimal counted, decimal onHand, bool serialTracked, IReadOnlyList<string>? changedSerials, string? reason)
    {
        // This check comes before any arithmetic, so a bad count always reports no adjustment.
        if (counted < 0m || (serialTracked && counted != decimal.Truncate(counted)))
        {
            return (0m, "Enter a counted quantity of zero or more. Individual batteries need a whole number.");
        }

        var adjustment = counted - onHand;
        if (adjustment == 0m)
        {
            return (0m, changedSerials is { Count: > 0 }
                ? "The quantity matches. Leave changed serials blank, or record separate missing and newly found counts."
                : null);
        }

        if (serialTracked)
        {
            // The number of serials must equal the size of the gap. For example, counted 8 against
            // 10 on hand gives -2, which needs two missing serials.
            if (changedSerials is null || changedSerials.Count != Math.Abs(adjustment))
            {
                return (adjustment, adjustment < 0m
                    ? "Enter one missing serial for each unit short of the ledger."
                    : "Enter one newly found serial for each unit above the ledger.");
            }
            // Duplicates are found by ordinal comparison, so serials that differ only in letter
            // case count as two.
            if (changedSerials.Distinct(StringComparer.Ordinal).Count() != changedSerials.Count)
            {
                return (adjustment, "A serial was entered twice. List each changed battery once.");
            }
        }

        // Any non-zero difference needs a reason. A null Why means the adjustment is ready to
        // record.
        return (adjustment, string.IsNullOrWhiteSpace(reason) ? "Say why the count differs, in a few words." : null);
    }
}
