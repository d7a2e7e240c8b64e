namespace Dalvodor.Windows.ClientGate.Printing;

/// <summary>
/// Lays out plain text in a fixed number of character columns, for printers that cannot
/// choose a typeface and keep only what will fit.
/// </summary>
internal static class FixedWidthText
{
    /// <summary>Fits text to exactly <paramref name="width"/> columns, padding or cutting.</summary>
    public static string Left(string value, int width)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfNegative(width);

        // Overlong text loses its end.
        return value.Length >= width ? value[..width] : value.PadRight(width);
    }

    /// <summary>Right-aligns text within <paramref name="width"/> columns.</summary>
    public static string Right(string value, int width)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfNegative(width);

        // Overlong text loses its start: "123456" in 4 columns gives "3456", so an oversized
        // amount drops its leading digits.
        return value.Length >= width ? value[^width..] : value.PadLeft(width);
    }

    /// <summary>Centres text within <paramref name="width"/> columns.</summary>
    public static string Centre(string value, int width)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfNegative(width);

        if (value.Length >= width)
        {
            return value[..width];
        }

        // An odd spare column goes to the right: "ab" in 5 columns gives " ab  ".
        int leading = (width - value.Length) / 2;
        return value.PadLeft(leading + value.Length).PadRight(width);
    }

    /// <summary>Breaks text at spaces into lines no wider than <paramref name="width"/>.</summary>
    public static IReadOnlyList<string> Wrap(string value, int width)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);

        List<string> lines = [];
        string remaining = value.Trim();

        while (remaining.Length > width)
        {
            // The search starts at index width, so a space just past the limit still yields a
            // full-width line. For example, "abcde fg" at width 5 breaks into "abcde" and "fg".
            int breakAt = remaining.LastIndexOf(' ', width);
            if (breakAt <= 0)
            {
                // No space anywhere in reach: cut the word rather than overrun the line.
                breakAt = width;
            }

            lines.Add(remaining[..breakAt].TrimEnd());
            remaining = remaining[breakAt..].TrimStart();
        }

        // The remainder is always added, so empty or all-space input gives one empty line.
        lines.Add(remaining);
        return lines;
    }

    /// <summary>A horizontal rule <paramref name="width"/> columns long.</summary>
    public static string Rule(char character, int width)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(width);

        return new string(character, width);
    }
}
