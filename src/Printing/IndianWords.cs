using System.Text;

namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Writes a rupee amount in words in the Indian convention, the way it appears at the
/// foot of an Indian tax invoice: "Rupees One Lakh Twenty-Three Thousand ... Only".
/// Lakh and crore are used rather than million and billion, because that is what every
/// printed tax invoice in India structurally carries.
/// </summary>
public static class IndianWords
{
    private static readonly string[] Ones =
    [
        "Zero", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine",
        "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen",
        "Seventeen", "Eighteen", "Nineteen",
    ];

    private static readonly string[] Tens =
    [
        string.Empty, string.Empty, "Twenty", "Thirty", "Forty", "Fifty", "Sixty",
        "Seventy", "Eighty", "Ninety",
    ];

    /// <summary>Converts an amount in paise to its rupee words; a negative amount is
    /// prefixed with "Minus".</summary>
    public static string Rupees(long paise)
    {
        if (paise < 0)
        {
            // The negation is checked, so long.MinValue throws instead of staying negative and
            // recursing without end.
            return "Minus " + Rupees(checked(0 - paise));
        }

        var rupees = paise / 100;
        // The amount is non-negative here, so the value is 0–99.
        var remainingPaise = checked((int)(paise % 100));

        var words = new StringBuilder("Rupees ");
        words.Append(Whole(rupees));

        if (remainingPaise > 0)
        {
            words.Append(" and ").Append(Below100(remainingPaise)).Append(" Paise");
        }

        return words.Append(" Only").ToString();
    }

    /// <summary>Converts a whole number to Indian-system words, without currency.</summary>
    public static string Whole(long number)
    {
        // Zero is spelt out, so 50 paise gives "Rupees Zero and Fifty Paise Only".
        if (number == 0)
        {
            return Ones[0];
        }

        var parts = new List<string>();

        // The crore count is itself converted recursively, so 1,00,00,00,000 reads "One Hundred
        // Crore".
        var crore = number / 10_000_000;
        if (crore > 0)
        {
            parts.Add(Whole(crore) + " Crore");
        }

        // For 12,34,567 this gives lakh 12, thousand 34, hundred 5 and remainder 67: "Twelve Lakh
        // Thirty-Four Thousand Five Hundred Sixty-Seven".
        var lakh = checked((int)((number / 100_000) % 100));
        var thousand = checked((int)((number / 1_000) % 100));
        var hundred = checked((int)((number / 100) % 10));
        var remainder = checked((int)(number % 100));

        if (lakh > 0)
        {
            parts.Add(Below100(lakh) + " Lakh");
        }

        if (thousand > 0)
        {
            parts.Add(Below100(thousand) + " Thousand");
        }

        if (hundred > 0)
        {
            parts.Add(Ones[hundred] + " Hundred");
        }

        if (remainder > 0)
        {
            parts.Add(Below100(remainder));
        }

        return string.Join(" ", parts);
    }

    private static string Below100(int number)
    {
        // Numbers below twenty have their own words, so Tens[0] and Tens[1] are never read.
        if (number < 20)
        {
            return Ones[number];
        }

        return number % 10 == 0
            ? Tens[number / 10]
            : Tens[number / 10] + "-" + Ones[number % 10];
    }
}
