namespace Dalvodor.Windows.ClientGate.Design;

/// <summary>
/// Orders document numbers the way people read them: a run of digits counts as a number, so
/// INV/26-27/10 comes after INV/26-27/9; letters compare without regard to case.
/// </summary>
internal sealed class NaturalOrder : IComparer<string>
{
    public static NaturalOrder Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsAsciiDigit(x[i]) && char.IsAsciiDigit(y[j]))
            {
                int fromX = i, fromY = j;
                while (i < x.Length && char.IsAsciiDigit(x[i])) i++;
                while (j < y.Length && char.IsAsciiDigit(y[j])) j++;
                // Leading zeros add nothing to a number's size: the longer run is the larger
                // number, and runs of one length compare digit by digit.
                var left = x[fromX..i].TrimStart('0');
                var right = y[fromY..j].TrimStart('0');
                int byNumber = left.Length != right.Length
                    ? left.Length.CompareTo(right.Length)
                    : string.CompareOrdinal(left, right);
                if (byNumber != 0) return byNumber;
                continue;
            }

            int byLetter = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
            if (byLetter != 0) return byLetter;
            i++;
            j++;
        }

        // The one that still has characters left comes after the one that ran out.
        return (x.Length - i).CompareTo(y.Length - j);
    }
}
