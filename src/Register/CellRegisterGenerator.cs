namespace Dalvodor.Windows.ClientGate.Register;

/// <summary>One row of the material match register.</summary>
public sealed class CellUnitRow
{
    /// <summary>
    /// Every property is required, so a row can only be built with all of its values set.
    /// </summary>
    public required int RowNumber { get; init; }
    public required string Serial { get; init; }
    public required string SupplierCode { get; init; }
    public required string MaterialLot { get; init; }
    public required string Chemistry { get; init; }
    public required string FormFactor { get; init; }
    public required DateOnly ReceivedOn { get; init; }
    public required decimal OpenCircuitVolts { get; init; }
    public required decimal InternalResistanceMilliOhms { get; init; }
    public required int CapacityMilliampHours { get; init; }
    public required decimal SelfDischargeMillivoltsPerDay { get; init; }
    public required string Grade { get; init; }
    public required string State { get; init; }
    public required string Location { get; init; }
    public required string MatchGroup { get; init; }
}

/// <summary>
/// Deterministic pseudo-random generator (xorshift64*): the same seed
/// always yields the same register, on every machine — the spreadsheet
/// fixture must be reproducible.
/// </summary>
internal sealed class DeterministicRandom
{
    private ulong state;

    public DeterministicRandom(ulong seed)
    {
        // xorshift must never sit in the all-zero state.
        state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;
    }

    public ulong NextUInt64()
    {
        // The state keeps the plain xorshift value and only the returned copy is multiplied, so
        // the sequence itself comes from the shifts alone.
        ulong value = state;
        value ^= value >> 12;
        value ^= value << 25;
        value ^= value >> 27;
        state = value;
        return value * 2685821657736338717UL;
    }

    /// <summary>Integer in [0, exclusiveUpperBound).</summary>
    public int Next(int exclusiveUpperBound)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(exclusiveUpperBound);
        // The result lies in 0 to exclusiveUpperBound - 1.
        return (int)(NextUInt64() % (ulong)exclusiveUpperBound);
    }

    /// <summary>Integer in [inclusiveLowerBound, exclusiveUpperBound).</summary>
    public int Next(int inclusiveLowerBound, int exclusiveUpperBound)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(
            inclusiveLowerBound,
            exclusiveUpperBound);
        // This shifts a zero-based draw: Next(3, 7) draws Next(4) and returns 3 to 6.
        return inclusiveLowerBound + Next(exclusiveUpperBound - inclusiveLowerBound);
    }

    /// <summary>
    /// Value drawn from whole steps of 10^-decimals across
    /// [minimum, maximum] — exactly representable in decimal, so the
    /// CSV field keeps the designed spacing.
    /// </summary>
    public decimal NextDecimal(decimal minimum, decimal maximum, int decimals)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(minimum, maximum);
        ArgumentOutOfRangeException.ThrowIfNegative(decimals);

        var scale = 1m;
        for (int power = 0; power < decimals; power++)
        {
            scale *= 10m;
        }

        // Both ends are reachable. Minimum 3.000, maximum 3.010 and decimals 3 give scale 1000, 10
        // steps and 11 values, 3.000 through 3.010.
        var steps = (int)((maximum - minimum) * scale);
        return minimum + Next(steps + 1) / scale;
    }

    public T Pick<T>(IReadOnlyList<T> options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // An empty list throws here instead of indexing past its end.
        ArgumentOutOfRangeException.ThrowIfZero(options.Count);
        return options[Next(options.Count)];
    }
}
